using System;
using System.Drawing;
using System.IO;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

// Main window: a WebView2 control hosting the note UI. The window's own title bar and
// minimize / maximize / close buttons provide the client's familiar window controls.
internal sealed class MainForm : Form
{
    private readonly string _url;
    private readonly string _userDataDir;
    private readonly string _autoUser;
    private readonly string _autoPass;
    // Title-bar theme persistence file; read before the first frame is drawn.
    private readonly string _themeFile;
    // Set while the self-test title-bar probe cycles themes; page theme syncs are ignored meanwhile.
    private bool _probing;
    private WebView2 _web;
    private bool _loaded;
    private bool _autoLoginTried;
    private string _startUrl;
    private int _navRetries;
    private WaveRecorder _rec;
    // The theme the shell last applied and persisted.
    private string _theme = "light";

    public MainForm(string url, string userDataDir, string autoUser, string autoPass, string themeFile)
    {
        _url = url;
        _userDataDir = userDataDir;
        _autoUser = autoUser;
        _autoPass = autoPass;
        _themeFile = themeFile;
        Text = "轻便签";
        if (QingNoteShell.AppIcon != null)
        {
            this.Icon = QingNoteShell.AppIcon;
        }
        // Manual is needed so the Location computed in ApplyDpiSize is used as given.
        StartPosition = FormStartPosition.Manual;
        ApplyDpiSize(QingNoteShell.ScaleFactor());
        // The size was already scaled by hand from the DPI, so WinForms must not scale it a second
        // time.
        AutoScaleMode = AutoScaleMode.None;
        ShowInTaskbar = true;
        BackColor = Color.White;
        Load += OnLoad;
        FormClosing += OnFormClosing;
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // The handle's DPI is known now: size the window in physical pixels, and paint the
        // title bar with the saved theme so it shows from the first frame; the web UI
        // re-syncs this every time it loads.
        ApplyDpiSize(QingNoteShell.DpiOf(Handle));
        _theme = TitleBarTheme.Load(_themeFile);
        _theme = TitleBarTheme.Apply(this, _theme);
    }

    // Size and center the window on the primary working area, scaled from a 1280x840 baseline
    // and capped at 94% of the working area.
    private void ApplyDpiSize(float scale)
    {
        // A scale below 0.5 counts as unusable and falls back to 1.
        if (scale < 0.5f) scale = 1f;
        int w = (int)Math.Round(1280 * scale);
        int h = (int)Math.Round(840 * scale);
        Rectangle work = Screen.PrimaryScreen.WorkingArea;
        // At scale 1.5 on a 1920x1040 work area: 1920x1260 is capped to 1804x977. The 640x480
        // floor applies even on a smaller screen.
        int ww = Math.Max(640, Math.Min(w, (int)(work.Width * 0.94)));
        int wh = Math.Max(480, Math.Min(h, (int)(work.Height * 0.94)));
        Size = new Size(ww, wh);
        // The minimum is capped at the chosen size so it never exceeds the window itself.
        MinimumSize = new Size(Math.Min((int)Math.Round(880 * scale), ww), Math.Min((int)Math.Round(600 * scale), wh));
        // Math.Max(0, ...) keeps the top-left corner inside the work area when the floor makes the
        // window larger than the screen.
        Location = new Point(work.Left + Math.Max(0, (work.Width - ww) / 2), work.Top + Math.Max(0, (work.Height - wh) / 2));
    }

    private void OnFormClosing(object sender, FormClosingEventArgs e)
    {
        // Always stop the microphone on any close (X button, taskbar close, etc.).
        StopRecording();
        // Only a real quit lets the close proceed. Every other close is cancelled below.
        if (QingNoteShell.IsReallyQuit()) return;

        // Normal user close → just hide (like QQ). The service keeps running.
        e.Cancel = true;
        Hide();
    }

    private async void OnLoad(object sender, EventArgs e)
    {
        // Guard so a second Load never builds a second webview.
        if (_loaded) return;
        _loaded = true;

        try
        {
            if (!string.IsNullOrEmpty(_userDataDir) && !Directory.Exists(_userDataDir))
            {
                Directory.CreateDirectory(_userDataDir);
            }

            _web = new WebView2();
            _web.Dock = DockStyle.Fill;
            Controls.Add(_web);

            // Settings and handlers need CoreWebView2, which is only non-null after
            // EnsureCoreWebView2Async completes.
            CoreWebView2Environment env =
                await CoreWebView2Environment.CreateAsync(null, _userDataDir);
            await _web.EnsureCoreWebView2Async(env);

            CoreWebView2Settings s = _web.CoreWebView2.Settings;
            s.AreDefaultContextMenusEnabled = false;
            s.IsStatusBarEnabled = false;
            s.AreDevToolsEnabled = false;

            _web.CoreWebView2.NewWindowRequested += OnNewWindow;
            _web.CoreWebView2.NavigationCompleted += OnNavigationCompleted;
            _web.CoreWebView2.WebMessageReceived += OnWebMessage;

            _startUrl = _url.TrimEnd('/') + "/login?shell=1";
            if (ServerReady())
            {
                _web.Source = new Uri(_startUrl);
            }
            else
            {
                _web.NavigateToString(LoadingPage());
                // Not awaited: polling runs on its own while the window report below goes out at
                // once.
                WaitForServerAsync();
            }

            QingNoteShell.Report("WINDOW_READY " + _startUrl + " udf=" + _userDataDir +
                " scale=" + QingNoteShell.ScaleFactor().ToString("0.##") + " size=" + Width + "x" + Height);
            if (QingNoteShell.IsSelfTestWindow()) StartTitleBarProbe();
        }
        catch (Exception ex)
        {
            QingNoteShell.Report("WINDOW_FAIL " + ex.Message);
            // Self-test never blocks on a modal box — --self-test runs unattended.
            if (!QingNoteShell.IsSelfTest())
            {
                MessageBox.Show(
                    "窗口初始化失败：\r\n" + ex.Message + "\r\n\r\n服务仍在运行，可以继续用浏览器访问：\r\n" + _url,
                    "轻便签", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }

    // Quick TCP probe so we can swap the "starting" placeholder for the real page once ready.
    private bool ServerReady()
    {
        try
        {
            // Falls back to _url when no start URL has been built yet.
            Uri u = new Uri(_startUrl != null ? _startUrl : _url);
            using (TcpClient c = new TcpClient())
            {
                IAsyncResult ar = c.BeginConnect(u.Host, u.Port, null, null);
                // The connect is capped at 350ms. Disposing the client abandons a pending attempt.
                if (!ar.AsyncWaitHandle.WaitOne(350)) return false;
                c.EndConnect(ar);
                return true;
            }
        }
        catch { return false; }
    }

    private async void WaitForServerAsync()
    {
        // 480 x 250ms ~ 2 minutes: comfortably covers a slow first start,
        // without waiting forever if the server is dead.
        for (int i = 0; i < 480 && !IsDisposed; i++)
        {
            if (ServerReady())
            {
                // The form may have closed during the last delay.
                if (!IsDisposed) _web.Source = new Uri(_startUrl);
                return;
            }
            await Task.Delay(250);
        }
        // After about 2 minutes without a server, the timeout page shows the plain address
        // instead.
        if (!IsDisposed) _web.NavigateToString(LoadingPage(true));
    }

    private string LoadingPage() { return LoadingPage(false); }

    private string LoadingPage(bool timeout)
    {
        string title = timeout ? "本地服务启动超时" : "正在启动本地服务…";
        string sub = timeout
            ? "请稍后关闭窗口重开，或直接点下面地址进浏览器版。"
            : "首次启动会整理笔记索引，通常几秒；稍等即可。";
        string link = timeout
            ? "<p class='u'>" + _url.Replace("&", "&amp;").Replace("<", "&lt;") + "</p>"
            : "";
        return
            "<!doctype html><html lang='zh-CN'><meta charset='utf-8'>\r\n" +
            "<style>\r\n" +
            "html,body{height:100%;margin:0}\r\n" +
            "body{display:flex;align-items:center;justify-content:center;background:#f5f1e8;color:#3d4742;\r\n" +
            "font-family:'Microsoft YaHei UI','Segoe UI',sans-serif}\r\n" +
            ".box{text-align:center;padding:32px 44px}\r\n" +
            ".dot{width:22px;height:22px;margin:0 auto 18px;border-radius:50%;\r\n" +
            "border:2px solid rgba(48,92,77,.18);border-top-color:#305c4d;animation:spin .9s linear infinite}\r\n" +
            "h3{margin:0 0 8px;font-size:17px;font-weight:600;letter-spacing:.02em}\r\n" +
            "p{margin:0;font-size:12.5px;color:#7b8580}\r\n" +
            ".u{margin-top:12px;font-size:12px;color:#305c4d;word-break:break-all}\r\n" +
            "@keyframes spin{to{transform:rotate(360deg)}}\r\n" +
            "</style>\r\n" +
            "<div class='box'><div class='dot'></div><h3>" + title + "</h3>" +
            "<p>" + sub + "</p>" + link + "</div>\r\n" +
            "</html>";
    }

    // Records every navigation with its outcome; a failed navigation retries the start URL
    // a few times. Auto-login fires once, only on a successfully loaded login page.
    private void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        string url;
        // Reading Source can throw. Any failure is treated as an empty URL, which is not logged.
        try { url = _web.Source == null ? "" : _web.Source.ToString(); } catch { url = ""; }
        if (!string.IsNullOrEmpty(url))
            QingNoteShell.Report("NAV " + (e.IsSuccess ? "ok" : "fail") + " " + url);

        // Success resets the counter, so the limit is 8 consecutive failures.
        if (e.IsSuccess) { _navRetries = 0; }
        else if (_navRetries < 8 && !string.IsNullOrEmpty(_startUrl))
        {
            _navRetries++;
            // A retry always goes to the start URL, never to the page that failed.
            string target = _startUrl;
            Timer retry = new Timer();
            retry.Interval = 1200;
            retry.Tick += delegate(object s, EventArgs ea)
            {
                // A one-shot Forms timer, so the retry runs on the UI thread after 1.2s.
                retry.Stop(); retry.Dispose();
                try { if (!IsDisposed && _web != null) _web.Source = new Uri(target); } catch { }
            };
            retry.Start();
        }

        if (!e.IsSuccess || _autoLoginTried) return;
        if (string.IsNullOrEmpty(_autoUser) || string.IsNullOrEmpty(_autoPass)) return;

        // The query (the start URL carries ?shell=1) is not part of the page path.
        string current = url.Split('?')[0];
        if (!current.EndsWith("/login", StringComparison.OrdinalIgnoreCase)) return;

        // Set before the script runs, so a later login page load never fills the form again.
        _autoLoginTried = true;

        string js = "(function(){var f=document.getElementById('loginForm');if(!f)return;" +
            "var u=document.getElementById('loginUser');var p=document.getElementById('loginPass');" +
            "if(!u||!p)return;u.value=" + JsString(_autoUser) + ";p.value=" + JsString(_autoPass) + ";" +
            "f.dispatchEvent(new Event('submit',{bubbles:true,cancelable:true}));})();";

        // The task is not awaited, so only exceptions thrown while starting the call are caught
        // here.
        try { _web.ExecuteScriptAsync(js); }
        catch (Exception xe) { QingNoteShell.Report("AUTO_LOGIN_FAIL " + xe.Message); }
    }

    // ---- Microphone recording, bridged from the page (window.chrome.webview) ----

    private void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        string txt;
        try { txt = e.WebMessageAsJson; } catch { return; }
        if (string.IsNullOrEmpty(txt)) return;
        // Commands are matched by substring on the raw JSON and checked in this order: start,
        // stop, theme.
        if (txt.IndexOf("qb-rec-start", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            // At most one recorder. A start while one is recording is ignored.
            if (_rec == null)
            {
                try
                {
                    _rec = new WaveRecorder(RecChunk, RecDone);
                    _rec.Start();
                }
                catch (Exception ex)
                {
                    QingNoteShell.Report("REC_FAIL " + ex.Message);
                    // Cleared so a later start can try again, and the page is told 'denied'.
                    _rec = null;
                    Eval("window.__qbRecState&&window.__qbRecState('denied')");
                }
            }
        }
        else if (txt.IndexOf("qb-rec-stop", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            StopRecording();
        }
        else if (txt.IndexOf("qb-theme", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            // The page's current theme drives the window title bar and is remembered for the next
            // start. The message carries one short string value, so a regex reads it without a serializer.
            Match m = Regex.Match(txt, "\"theme\"\\s*:\\s*\"([a-z]+)\"");
            // Only all-lowercase ids match. Anything else is dropped.
            if (m.Success) SetTheme(m.Groups[1].Value);
        }
    }

    // Paint the title bar for `id` and persist it so the next launch opens in the same colour.
    // Skips the disk write when nothing changed.
    private void SetTheme(string id)
    {
        // While the title-bar probe runs, ignore theme syncs.
        if (_probing) return;

        string applied = TitleBarTheme.Apply(this, id);
        // Apply returns the canonical id, so an unknown id arrives here as "light".
        if (applied == _theme) return;
        _theme = applied;
        TitleBarTheme.Save(_themeFile, applied);
        QingNoteShell.Report("THEME " + applied);
    }

    // Self-test diagnostic: checks the theme file round trip, then cycles every theme's
    // caption colour at 500ms, logging the longest matching horizontal pixel run and a
    // screenshot of the window for each, and finally restores the saved theme.
    private void StartTitleBarProbe()
    {
        string saved = _theme; // snapshot before the probe cycles and persists
        // The file round trip runs before _probing is set, because SetTheme does nothing while the
        // probe runs.
        SetTheme("night");
        string readback = "missing";
        try { if (File.Exists(_themeFile)) readback = File.ReadAllText(_themeFile).Trim(); }
        catch { readback = "ERR"; }
        QingNoteShell.Report("THEMEFILE got=" + readback + " now=" + _theme +
            " reload=" + TitleBarTheme.Load(_themeFile));
        SetTheme(saved);

        _probing = true;
        string[] probeThemes = new string[] { "light", "parchment", "green", "dark", "night" };
        int probeIdx = 0;

        string pending = null;
        Timer probeTimer = new Timer();
        probeTimer.Interval = 500;
        // Topmost and active, so the screen capture sees this window's caption.
        TitleBarTheme.PinTop(this, true);
        Activate();
        probeTimer.Tick += delegate(object sender, EventArgs ev)
        {
            // Each tick measures the theme applied on the previous tick, which gives DWM 500ms to
            // repaint. Five themes take six ticks.
            if (pending != null)
            {
                // Expected is the hardcoded HexOf(pending), not a re-read of the file.
                int longest = TitleBarTheme.LongestRun(TitleBarTheme.HexOf(pending));
                string shot = TitleBarTheme.SnapWindow(this, pending);
                QingNoteShell.Report("TITLEBAR " + pending + " want=#" + TitleBarTheme.HexOf(pending) +
                    " run=" + longest + " " + TitleBarTheme.LastRunInfo +
                    " shot=" + (shot == null ? "NA" : shot));
                pending = null;
            }
            if (probeIdx >= probeThemes.Length)
            {
                probeTimer.Stop();
                probeTimer.Dispose();
                _probing = false;
                TitleBarTheme.PinTop(this, false);
                // Apply was called directly during probing and never changed _theme, so this
                // restores the saved theme.
                TitleBarTheme.Apply(this, _theme);
                TitleBarTheme.Save(_themeFile, _theme);
                return;
            }
            pending = probeThemes[probeIdx++];
            TitleBarTheme.Apply(this, pending);
        };
        probeTimer.Start();
    }

    private void StopRecording()
    {
        WaveRecorder r = _rec;
        // The field is cleared before Stop, so a second call finds nothing to stop.
        _rec = null;
        if (r != null) r.Stop();
    }

    private void RecChunk(byte[] pcm)
    {
        if (pcm == null || pcm.Length == 0) return;
        // The Base64 alphabet has no quote or backslash, so the text fits a single-quoted JS
        // string as is.
        Eval("window.__qbRecChunk&&window.__qbRecChunk('" + Convert.ToBase64String(pcm) + "')");
    }

    private void RecDone(int ms)
    {
        Eval("window.__qbRecDone&&window.__qbRecDone(" + ms + ")");
    }

    // Run a page script from the UI thread; drops silently if the webview is gone.
    private void Eval(string js)
    {
        try
        {
            // Recorder callbacks may arrive on other threads. If there is no window handle the
            // throw is swallowed.
            if (InvokeRequired) { BeginInvoke(new Action<string>(Eval), js); return; }
            if (_web != null && _web.CoreWebView2 != null) _web.ExecuteScriptAsync(js);
        }
        catch { }
    }

    private static string JsString(string s)
    {
        if (s == null) return "''";
        // The backslash is escaped before the quote, otherwise the quote's added backslash would
        // be doubled. A JS string literal cannot hold a raw line break.
        return "'" + s.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", "").Replace("\n", "") + "'";
    }

    // Keep everything inside this window: deny new windows and send external links to the default browser.
    private void OnNewWindow(object sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        // Marked handled for every request, so no popup window ever opens, even for rejected
        // links.
        e.Handled = true;
        try
        {
            Uri target;
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out target)) return;
            // Only http and https links are handed to the shell.
            if (target.Scheme != Uri.UriSchemeHttp && target.Scheme != Uri.UriSchemeHttps) return;
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(target.AbsoluteUri) { UseShellExecute = true });
        }
        catch { }
    }
}
