/*
 * A dialog shown when the WebView2 runtime is missing. It offers to install it through winget,
 * copy the install command, open a download page, or open the local service URL in the browser
 * instead. The constructor builds a single top-down column of controls. Every button handler
 * reports its outcome through the shared `_tip` label. The caller reads `RetryRequested` after the
 * dialog closes to decide whether to check again.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// 缺少 WebView2 运行时时显示的向导窗口：可以一键安装、复制命令、打开下载页，
/// 或者先用浏览器打开本地服务；装好后点「重新检测」。
/// </summary>
internal sealed class Wv2GuideForm : Form
{
    /// <summary>
    /// The same string is shown in the text box, copied by OnCopy and embedded in OnInstall's
    /// PowerShell command, so an edit here changes all three. A double quote in it would break the
    /// quoted -Command argument built in OnInstall.
    /// </summary>
    internal const string WingetCmd = "winget install --id Microsoft.EdgeWebView2Runtime -e --accept-source-agreements --accept-package-agreements";
    private const string DownloadPage = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";

    /// <summary>
    /// Shown in the link label and opened by OpenBrowser. Only null is replaced by the default; an
    /// empty string is kept as is.
    /// </summary>
    private readonly string _url;
    private readonly Label _tip;

    /// <summary>
    /// Set to true only by OnRetry once the runtime is detected. OnClose sets it to false. Closing
    /// from the title bar leaves it unchanged, initially false.
    /// </summary>
    internal bool RetryRequested;

    internal Wv2GuideForm(string localUrl, bool retried)
    {
        _url = localUrl ?? "http://127.0.0.1:8080/";

        Text = "轻便签 · 还差一个运行时";
        if (QingNoteShell.AppIcon != null) Icon = QingNoteShell.AppIcon;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = true;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Font;
        // The form sizes itself to its content. The 520-pixel width limits on the labels and text
        // box effectively set the dialog's width.
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(22, 18, 22, 16);
        BackColor = Color.White;
        Font = new Font("Microsoft YaHei UI", 9.0f);

        var col = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Dock = DockStyle.Fill,
        };

        col.Controls.Add(new Label
        {
            Text = retried ? "还是没检测到 WebView2" : "当前电脑缺少 WebView2 运行时",
            Font = new Font("Microsoft YaHei UI", 13f, FontStyle.Bold),
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 8),
        });

        col.Controls.Add(new Label
        {
            Text = "窗口就是用它渲染的。缺了它只是打不开这个窗口，服务仍在运行——手机照常同步，浏览器也能看。装好之后点「重新检测」，不用重启。",
            AutoSize = true,
            MaximumSize = new Size(520, 0),
            ForeColor = Color.FromArgb(78, 75, 68),
            Margin = new Padding(0, 0, 0, 12),
        });

        col.Controls.Add(new Label
        {
            Text = "第一种：让电脑自己装（推荐，需要管理员权限）",
            Font = new Font("Microsoft YaHei UI", 9.0f, FontStyle.Bold),
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 4),
        });

        // Read-only but still selectable, so the command can be copied by hand when OnCopy fails,
        // as its error message suggests.
        var cmd = new TextBox
        {
            Text = WingetCmd,
            ReadOnly = true,
            Multiline = true,
            WordWrap = true,
            ScrollBars = ScrollBars.Vertical,
            Width = 520,
            Height = 84,
            TabStop = false,
            BackColor = Color.FromArgb(246, 244, 238),
            BorderStyle = BorderStyle.FixedSingle,
            Font = new Font("Consolas", 9.0f),
            Margin = new Padding(0, 0, 0, 6),
        };
        col.Controls.Add(cmd);

        var row = new FlowLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = true,
            Margin = new Padding(0, 0, 0, 12),
        };
        row.Controls.Add(MakeButton("一键安装（推荐）", OnInstall, true));
        row.Controls.Add(MakeButton("复制安装命令", OnCopy, false));
        row.Controls.Add(MakeButton("打开下载页", OnDownload, false));
        col.Controls.Add(row);

        col.Controls.Add(new Label
        {
            Text = "第二种：现在就用浏览器（服务已经在跑）",
            Font = new Font("Microsoft YaHei UI", 9.0f, FontStyle.Bold),
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 4),
        });

        var link = new LinkLabel
        {
            Text = _url,
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 14),
        };
        link.LinkClicked += OnOpenUrl;
        col.Controls.Add(link);

        // Hidden until Say first runs. Later messages replace earlier ones rather than appending.
        _tip = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(520, 0),
            ForeColor = Color.FromArgb(122, 90, 36),
            Margin = new Padding(0, 0, 0, 10),
            Visible = false,
        };
        col.Controls.Add(_tip);

        var act = new FlowLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = true,
            Margin = new Padding(0, 4, 0, 0),
        };
        act.Controls.Add(MakeButton("重新检测", OnRetry, true));
        act.Controls.Add(MakeButton("用浏览器打开", OnOpenUrl, false));
        act.Controls.Add(MakeButton("先不管它", OnClose, false));
        col.Controls.Add(act);

        Controls.Add(col);
        AcceptButton = null;   // 回车别误触上面三个按钮
    }

    /// <summary>
    /// Builds a button with a click handler attached. A primary button only differs by a bold font.
    /// </summary>
    private static Button MakeButton(string text, EventHandler onClick, bool primary)
    {
        var b = new Button
        {
            Text = text,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(12, 5, 12, 5),
            Margin = new Padding(0, 0, 8, 0),
            FlatStyle = FlatStyle.System,
        };
        b.Click += onClick;
        if (primary) b.Font = new Font("Microsoft YaHei UI", 9.0f, FontStyle.Bold);
        return b;
    }

    private void Say(string text)
    {
        _tip.Text = text;
        _tip.Visible = true;
    }

    private void OnInstall(object sender, EventArgs e)
    {
        // The `;` runs the echo lines after winget finishes. They use single quotes only, so they
        // can sit inside the double-quoted -Command argument below.
        string inner =
            WingetCmd + "; Write-Host ''; Write-Host '装完回到这个窗口点「重新检测」，或者关掉重开轻便签。' -ForegroundColor Green";
        // -NoExit keeps the console open so the user can read winget's output. The PowerShell
        // catch block prints a hint to use the download page instead.
        string args = "-NoExit -NoProfile -ExecutionPolicy Bypass -Command \"try { " + inner +
            " } catch { Write-Host ('安装失败：' + $_.Exception.Message) -ForegroundColor Red; Write-Host '这台电脑可能没有 winget（应用安装程序）。请改用「打开下载页」。' -ForegroundColor Yellow }\"";

        try
        {
            // The "runas" verb requires UseShellExecute. If elevation is refused or PowerShell
            // cannot start, Process.Start throws and the catch below reports it.
            Process.Start(new ProcessStartInfo("powershell.exe", args)
            {
                UseShellExecute = true,
                Verb = "runas",                 // winget 装系统级产品，必须有管理员权限
                WindowStyle = ProcessWindowStyle.Normal,
            });
            // The dialog does not wait for the installer. This message only confirms the launch;
            // the user must press retry afterwards.
            Say("已打开管理员窗口，正在从微软源下载安装（约 2~3 分钟，280MB）。装完点「重新检测」。");
        }
        catch (Exception ex)
        {
            Say("没能启动安装：" + ex.Message + "\r\n可以点「复制安装命令」，粘到「以管理员身份运行」的 PowerShell 里执行。");
        }
    }

    private void OnCopy(object sender, EventArgs e)
    {
        try
        {
            // Any exception from the clipboard, for example when it is held by another process, is
            // shown instead of escaping the handler.
            Clipboard.SetText(WingetCmd);
            Say("命令已复制。开始菜单搜索 PowerShell → 右键「以管理员身份运行」→ 粘贴回车。");
        }
        catch (Exception ex)
        {
            Say("复制失败（" + ex.Message + "），可以手动选中上面那行命令按 Ctrl+C。");
        }
    }

    private void OnDownload(object sender, EventArgs e)
    {
        try
        {
            // UseShellExecute hands the URL to the shell, which opens it in the default browser.
            Process.Start(new ProcessStartInfo(DownloadPage) { UseShellExecute = true });
            Say("已用浏览器打开下载页：选「Evergreen Bootstrapper」下载安装即可。");
        }
        catch (Exception ex)
        {
            Say("打不开浏览器：" + ex.Message + "\r\n网址：" + DownloadPage);
        }
    }

    /// <summary>
    /// Two overloads exist because LinkLabel.LinkClicked needs a LinkLabelLinkClickedEventArgs
    /// signature while Button.Click uses EventArgs. Both end in OpenBrowser.
    /// </summary>
    private void OnOpenUrl(object sender, EventArgs e) { OpenBrowser(); }

    private void OnOpenUrl(object sender, LinkLabelLinkClickedEventArgs e) { OpenBrowser(); }

    // 用默认浏览器打开本地服务地址
    private void OpenBrowser()
    {
        try
        {
            Process.Start(new ProcessStartInfo(_url) { UseShellExecute = true });
            Say("已交给默认浏览器打开。");
        }
        catch (Exception ex)
        {
            Say("打不开浏览器：" + ex.Message + "\r\n手动输入地址：" + _url);
        }
    }

    private void OnRetry(object sender, EventArgs e)
    {
        // Re-runs the runtime check. On success it closes the dialog with RetryRequested set; on
        // failure the dialog stays open with a hint.
        if (QingNoteShell.WebView2Ready())
        {
            RetryRequested = true;
            Close();
            return;
        }
        Say("还没检测到。安装窗口如果还在下载，等它跑完再点一次；实在装不上就先用浏览器。");
    }

    private void OnClose(object sender, EventArgs e)
    {
        // Set explicitly so that dismissing the dialog never signals a retry.
        RetryRequested = false;
        Close();
    }
}
