using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// The tray menu's open actions, called in this process as the menu calls them, with the Windows
// program stand-ins on PATH behind an xdg-open that records what it is asked to open; and its
// quit item, clicked in the program's own menu.
public class TrayMenuTests : IDisposable
{
    private readonly string _dir = ShellRun.Temp();
    private readonly string _path = Environment.GetEnvironmentVariable("PATH");
    private string Opened { get { return Path.Combine(_dir, "opened"); } }

    public TrayMenuTests()
    {
        string xdg = Path.Combine(_dir, "xdg-open");
        File.WriteAllText(xdg, "#!/bin/sh\necho \"$1\" >> \"" + Opened + "\"\n");
        using (var chmod = Process.Start("chmod", "+x \"" + xdg + "\"")) chmod.WaitForExit();
        Environment.SetEnvironmentVariable("PATH", _dir + ":" + Path.Combine(ShellRun.Built, "windows") + ":" + _path);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("PATH", _path);
        try { Directory.Delete(_dir, true); } catch { }
    }

    private static object Call(string method, params object[] args)
    {
        return typeof(QingNoteShell).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
    }

    private static void Set(string field, string value)
    {
        typeof(QingNoteShell).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);
    }

    private string[] WaitOpened(int count)
    {
        Assert.True(ShellRun.Eventually(() => File.Exists(Opened) && File.ReadAllLines(Opened).Length >= count), "xdg-open was not called");
        return File.ReadAllLines(Opened);
    }

    [Fact]
    public void OpensTheWebUiTheLogAndADataFolderOnlyOnceItExists()
    {
        Set("_dataDir", Path.Combine(_dir, "no-data"));
        Call("OpenDataDir");

        string url = "http://127.0.0.1:" + ShellRun.FreePort() + "/";
        Assert.True((bool)Call("OpenTarget", url, "网页端"));
        Assert.Equal(new[] { url }, WaitOpened(1));

        string log = Path.Combine(_dir, "logs", "shell.log");
        Set("_logFile", log);
        Call("OpenLog");
        Assert.Equal("", File.ReadAllText(log));
        Assert.Equal(new[] { url, log }, WaitOpened(2));

        string data = Directory.CreateDirectory(Path.Combine(_dir, "data")).FullName;
        Set("_dataDir", data);
        Call("OpenDataDir");
        Assert.Equal(new[] { url, log, data }, WaitOpened(3));
    }

    // A plain process under the server's name, in the given folder.
    private static Process Server(string folder)
    {
        string exe = Path.Combine(Directory.CreateDirectory(folder).FullName, "qing-note-server.exe");
        File.Copy("/bin/sleep", exe);
        return Process.Start(new ProcessStartInfo(exe, "60") { UseShellExecute = false });
    }

    [Fact]
    public void QuitFromTheAttachedMenuStopsThisFoldersServerOnly()
    {
        // This folder's server, started by another process, and a copy's in a folder whose name
        // begins with this one's.
        string app = Path.Combine(_dir, "app");
        Process own = Server(app), other = Server(app + "2");
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        File.WriteAllText(Path.Combine(app, "config.json"), "{ \"http\": { \"port\": " + ((IPEndPoint)listener.LocalEndpoint).Port + " } }");
        var output = new StringWriter();
        TextWriter console = Console.Out;
        FieldInfo[] statics = typeof(QingNoteShell).GetFields(BindingFlags.NonPublic | BindingFlags.Static).Where(f => !f.IsLiteral && !f.IsInitOnly).ToArray();
        object[] saved = statics.Select(f => f.GetValue(null)).ToArray();
        Console.SetOut(output);
        try
        {
            // Ticks in the modal loop of the start's guide (no WebView2), or else in Main's own.
            var click = new Timer { Interval = 100 };
            bool quit = false, ranOn = false;
            click.Tick += delegate
            {
                // A tick after the quit means the program runs on: end it, as a second quit would.
                if (quit) { ranOn = true; Call("DoQuit"); return; }
                quit = true;
                var menu = (ContextMenuStrip)typeof(QingNoteShell).GetField("_menu", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                menu.Items.OfType<ToolStripItem>().Single(i => i.Text == "关闭服务并退出").PerformClick();
                foreach (Form guide in Application.OpenForms.OfType<Wv2GuideForm>().ToArray()) guide.Close();
            };
            click.Start();
            try { Assert.Equal(0, Call("Main", new object[] { new[] { "--appdir", app } })); }
            finally { click.Dispose(); }
            Assert.False(ranOn, "the program ran on after its quit");
            string[] lines = output.ToString().Split('\n').Select(l => l.Trim()).ToArray();
            Assert.Contains("ATTACHED", lines);
            Assert.Contains("EXIT", lines);
            Assert.DoesNotContain("EXIT_TRAY_ONLY", lines);
            Assert.True(own.WaitForExit(10000), "this folder's server still runs");
            Assert.False(other.HasExited, "the copy's server was stopped");
        }
        finally
        {
            Console.SetOut(console);
            for (int i = 0; i < statics.Length; i++) statics[i].SetValue(null, saved[i]);
            listener.Stop();
            foreach (Process p in new[] { own, other }) { try { p.Kill(); } catch { } p.Dispose(); }
        }
    }
}
