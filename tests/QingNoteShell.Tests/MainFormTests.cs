/*
 * Drives MainForm inside the test process and checks what it prints and what it does to its
 * WebView2 control. Open builds and shows the form, then pumps the Forms message loop until a
 * WINDOW_READY line appears. Tests then post messages or start Pages on the port and pump again
 * until an expected output line or script shows up. Dispose restores the console, disposes the
 * form and deletes the temp folder, so each test instance owns its own folder. ReadAutoLogin
 * reaches private static members of QingNoteShell by reflection.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

// MainForm in this process, built with the arguments that the program's ShowWindow gives it;
// the stand-in control lets a test act as the page.
public class MainFormTests : IDisposable
{
    /// <summary>
    /// Console output is redirected here for the whole test, and Output reads it back.
    /// </summary>
    private readonly StringWriter _out = new StringWriter();
    /// <summary>
    /// Restored in Dispose; without that, later tests in the process would keep writing into this
    /// instance's buffer.
    /// </summary>
    private readonly TextWriter _console = Console.Out;
    private readonly string _dir = ShellRun.Temp();
    private MainForm _form;

    public MainFormTests() { Console.SetOut(_out); }

    public void Dispose()
    {
        Console.SetOut(_console);
        if (_form != null) _form.Dispose();
        // A failed delete is ignored, for example while files under the folder are still held
        // open.
        try { Directory.Delete(_dir, true); } catch { }
    }

    /// <summary>
    /// Splitting on both characters with RemoveEmptyEntries turns "A\r\nB\r\n" into ["A","B"], so a
    /// CRLF pair leaves no empty line and checks can compare whole lines.
    /// </summary>
    private string[] Output { get { return _out.ToString().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries); } }

    private string ThemeFile { get { return Path.Combine(_dir, ".state", "shell-theme.txt"); } }

    private WebView2 Open(int port, string user, string pass)
    {
        // As in Main: the Forms context is in place before the first window.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        // The form gets the base URL, a WebView2 user-data folder inside _dir, the login pair
        // (null when there is none) and the theme file that AnswersThePagesMessages reads back.
        _form = new MainForm("http://127.0.0.1:" + port + "/", Path.Combine(_dir, ".webview2"), user, pass, ThemeFile);
        _form.Show();
        Pump(() => Output.Any(l => l.StartsWith("WINDOW_READY ")));
        // Single throws unless the form holds exactly one WebView2.
        return _form.Controls.OfType<WebView2>().Single();
    }

    /// <summary>
    /// Polls done, running Application.DoEvents between checks so the form's events and posted
    /// continuations run on this thread; after 20 seconds the assertion fails and shows all output
    /// so far.
    /// </summary>
    private void Pump(Func<bool> done)
    {
        DateTime until = DateTime.UtcNow.AddSeconds(20);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < until, "timed out; output:\n" + string.Join("\n", Output));
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    // The program's own reading of data/accounts.json under the app folder.
    private static void ReadAutoLogin(string appDir, out string user, out string pass)
    {
        Type shell = typeof(QingNoteShell);
        // _appDir must be set first, because the method reads the accounts file under it. Its two
        // out parameters are written back into the login array by Invoke, so index 0 is the user
        // and index 1 the password.
        shell.GetField("_appDir", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, appDir);
        object[] login = new object[2];
        shell.GetMethod("ReadAutoLogin", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, login);
        user = (string)login[0];
        pass = (string)login[1];
    }

    [Fact]
    public void ShowsTheLoadingPageUntilTheServerAnswersAndRetriesAFailedLoad()
    {
        int port = ShellRun.FreePort();
        string start = "http://127.0.0.1:" + port + "/login?shell=1";
        WebView2 web = Open(port, null, null);
        // No server listens on the port yet, so the form still shows its own loading page.
        Assert.Contains("正在启动本地服务", web.Html);
        using (new Pages(port, 500, 200))
            Pump(() => Output.Contains("NAV ok " + start));
        // Where keeps the output order, so this proves exactly one failed load of the start URL
        // came before exactly one successful one.
        Assert.Equal(new[] { "NAV fail " + start, "NAV ok " + start }, Output.Where(l => l.EndsWith(start)));

        // Closing hides the window to the tray.
        _form.Close();
        Assert.False(_form.Visible);
        // Still undisposed, so the form can be shown again.
        Assert.False(_form.IsDisposed);
    }

    [Fact]
    public void LogsInWithTheFirstAccountOnceTheLoginPageLoads()
    {
        Directory.CreateDirectory(Path.Combine(_dir, "data"));
        string accounts = Path.Combine(_dir, "data", "accounts.json");
        // The first account's name holds a quote and its password decodes from JSON to p\q'r, so
        // escaping in the filled-in script can be checked.
        File.WriteAllText(accounts, @"{ ""users"": [ { ""name"": ""o'neil"", ""password"": ""p\\q'r"" }, { ""name"": ""bob"", ""password"": ""x"" } ] }");
        string user, pass;
        ReadAutoLogin(_dir, out user, out pass);
        int port = ShellRun.FreePort();
        WebView2 web = Open(port, user, pass);
        // The loading page is loaded first: it is not the login page.
        Pump(() => Output.Contains("NAV ok about:blank"));
        // No script is injected while the blank loading page is shown; filling in waits for the
        // server's login page.
        Assert.Empty(web.Scripts);
        using (new Pages(port, 200))
            Pump(() => web.Scripts.Count > 0);
        // Only one script is injected, and in it each quote appears as \' and the password's
        // single backslash as four.
        Assert.Contains(@"u.value='o\'neil';p.value='p\\\\q\'r';", web.Scripts.Single());

        // The placeholder password counts as none.
        File.WriteAllText(accounts, @"{ ""users"": [ { ""name"": ""amy"", ""password"": ""CHANGE-ME-NOW"" } ] }");
        ReadAutoLogin(_dir, out user, out pass);
        Assert.Equal("amy", user);
        // The user is still returned; only the password is dropped.
        Assert.Null(pass);
    }

    [Fact]
    public void AnswersThePagesMessages()
    {
        WebView2 web = Open(ShellRun.FreePort(), null, null);

        web.CoreWebView2.PostWebMessage("{\"type\":\"qb-theme\",\"theme\":\"night\"}");
        // Checked without pumping, so the theme message is handled before PostWebMessage returns.
        Assert.Contains("THEME night", Output);
        Assert.Equal("night", File.ReadAllText(ThemeFile));
        web.CoreWebView2.PostWebMessage("{\"type\":\"qb-theme\",\"theme\":\"sepia\"}");
        // A theme name such as sepia that the form does not take is saved as light.
        Assert.Equal("light", File.ReadAllText(ThemeFile));

        // Recording: the chunks go to the page until the stop, then the length once. A second
        // start while recording is ignored, so no chunk follows the done.
        const string chunk = "window.__qbRecChunk&&window.__qbRecChunk('", done = "window.__qbRecDone&&window.__qbRecDone(";
        web.CoreWebView2.PostWebMessage("{\"type\":\"qb-rec-start\"}");
        Pump(() => web.Scripts.Any(s => s.StartsWith(chunk)));
        web.CoreWebView2.PostWebMessage("{\"type\":\"qb-rec-start\"}");
        // The second start is sent after the first chunk, and pumping until three chunks exist
        // gives it time to take effect.
        Pump(() => web.Scripts.Count(s => s.StartsWith(chunk)) >= 3);
        web.CoreWebView2.PostWebMessage("{\"type\":\"qb-rec-stop\"}");
        Pump(() => web.Scripts.Any(s => s.StartsWith(done)));
        DateTime settle = DateTime.UtcNow.AddMilliseconds(500);
        // Pumping 500 ms past the done call lets any late chunk show up before the checks below.
        Pump(() => DateTime.UtcNow > settle);
        byte[][] pcm = web.Scripts.Where(s => s.StartsWith(chunk))
            .Select(s => Convert.FromBase64String(s.Substring(chunk.Length, s.Length - chunk.Length - 2))).ToArray();
        Assert.All(pcm, b => Assert.True(b.Length % 2 == 0 && b.All(x => x == 0)));
        // The done value is the total chunk bytes divided by 32 with integer division: chunks
        // totalling 9600 bytes give __qbRecDone(300).
        Assert.Equal(done + pcm.Sum(b => b.Length) / 32 + ")", web.Scripts.Single(s => s.StartsWith(done)));
        Assert.StartsWith(done, web.Scripts.Last());
        Assert.DoesNotContain(Output, l => l.StartsWith("REC_FAIL "));

        // No popup window ever opens, whatever the link.
        Assert.True(web.CoreWebView2.PostNewWindow("ftp://127.0.0.1/x").Handled);
    }
}
