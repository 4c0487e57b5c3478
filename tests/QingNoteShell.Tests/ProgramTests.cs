/*
 * Starts the built shell as a separate process through ShellRun with command-line flags and reads
 * its output lines in order with Next, passing the text each line should start with. Each test
 * then checks the exit code and, through Lines, which lines never appeared. Ports come from
 * FreePort or from a TcpListener bound to port 0, and Answers, Alive and Eventually check from
 * outside whether a port answers or a process still runs. The tests cover the guide demo, starting
 * or attaching to a note server, the window self-test and the ways the shell quits.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

// The built program, started as a process the way a user or the note server starts it.
public class ProgramTests
{
    [Fact]
    public void GuideDemoBuildsTheGuideAndWritesItsShot()
    {
        using (var run = new ShellRun(false))
        {
            string shot = Path.Combine(run.Dir, "guide.png");
            // The shot path is quoted so that a space in run.Dir keeps it a single argument.
            run.Start("--guide-demo", "--local-url", "http://127.0.0.1:" + ShellRun.FreePort() + "/", "--shot", "\"" + shot + "\"");
            // The title must start with a non-space character, and the preferred size is two whole
            // numbers joined by x.
            Assert.Matches(@"^GUIDE_OK title=\S.* preferred=\d+x\d+$", run.Next("GUIDE_OK"));
            Assert.Equal("GUIDE_CMD " + Wv2GuideForm.WingetCmd, run.Next("GUIDE_CMD"));
            Assert.Equal("GUIDE_WEBVIEW2 missing", run.Next("GUIDE_WEBVIEW2"));
            Assert.Equal("GUIDE_NODES 17", run.Next("GUIDE_NODES"));
            // The last field of the GUIDE_SHOT line is the image size, such as 800x600, checked
            // against the written PNG once the process has ended.
            string size = run.Next("GUIDE_SHOT").Split(' ').Last();
            Assert.Equal(0, run.ExitCode());
            using (Image png = Image.FromFile(shot)) Assert.Equal(size, png.Width + "x" + png.Height);
        }
    }

    [Fact]
    public void HostedStartRunsTheServerAndStopsItOnQuit()
    {
        using (var run = new ShellRun())
        {
            int port = ShellRun.FreePort();
            run.Config(port);
            run.Start("--self-test-window");
            // The second field of SERVER_STARTED is the server's process id: "SERVER_STARTED 4242"
            // gives 4242.
            int server = int.Parse(run.Next("SERVER_STARTED").Split(' ')[1]);
            run.Next("READY");
            // Without the runtime's registry value there is no window, only the report.
            run.Next("WINDOW_FAIL WebView2 运行时未安装");
            // Retried, because the started server may not answer at once.
            Assert.True(ShellRun.Eventually(() => ShellRun.Answers(port)), "the server never answered");
            run.Next("EXIT");
            Assert.Equal(0, run.ExitCode());
            Assert.DoesNotContain(run.Lines, l => l.StartsWith("WINDOW_READY"));
            Assert.False(ShellRun.Alive(server));
            // Both the process and its port are gone after EXIT, so the shell stopped the server
            // it had started.
            Assert.False(ShellRun.Answers(port));
        }
    }

    [Fact]
    public void AttachesToAServerOnItsPortAndLeavesItRunning()
    {
        // Port 0 lets the system pick a free port, and the listener keeps it taken, so the shell
        // finds something there and attaches instead of starting its own server.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        try
        {
            // The port from config.json; then --port, which wins over config.json's.
            foreach (bool flag in new[] { false, true })
            {
                using (var run = new ShellRun())
                {
                    // In the second pass config.json names another free port, so attaching can
                    // only come from the --port flag.
                    run.Config(flag ? ShellRun.FreePort() : port);
                    run.Start("--self-test", flag ? "--port " + port : "");
                    run.Next("ATTACHED");
                    run.Next("EXIT_TRAY_ONLY");
                    Assert.Equal(0, run.ExitCode());
                    Assert.DoesNotContain(run.Lines, l => l.StartsWith("SERVER_STARTED"));
                    // The port still answers after the shell has quit, so attaching leaves the
                    // server running.
                    Assert.True(ShellRun.Answers(port));
                }
            }
        }
        finally { listener.Stop(); }
    }

    [Fact]
    public void QuitsWhenItsParentHasEnded()
    {
        int parent;
        // sh -c true ends at once; after WaitForExit the saved id belongs to a process that is no
        // longer running.
        using (Process p = Process.Start(new ProcessStartInfo("sh", "-c true") { UseShellExecute = false }))
        {
            p.WaitForExit();
            parent = p.Id;
        }
        using (var run = new ShellRun(false))
        {
            // No --self-test: only the parent check can end it, and it needs no server.
            run.Start("--parent-pid", parent.ToString());
            run.Next("READY");
            run.Next("EXIT", 10);
            Assert.Equal(0, run.ExitCode());
            // It neither started a server nor failed; the ended parent alone made it quit.
            Assert.DoesNotContain(run.Lines, l => l.StartsWith("SERVER_STARTED") || l.StartsWith("FATAL"));
        }
    }

    [Fact]
    public void FailsWithoutTheServerBesideIt()
    {
        using (var run = new ShellRun(false))
        {
            run.Start("--self-test");
            run.Next("FATAL 同目录缺少 qing-note-server.exe");
            // The missing server makes the exit code 1, unlike the 0 of every normal quit.
            Assert.Equal(1, run.ExitCode());
        }
    }

    [Fact]
    public void QuitsWhenItsServerEnds()
    {
        using (var run = new ShellRun())
        {
            run.Config(ShellRun.FreePort());
            run.Start("--self-test");
            // The id from SERVER_STARTED is used to kill the server from outside, and the shell
            // must report SERVER_STOPPED and then quit with 0.
            using (Process server = Process.GetProcessById(int.Parse(run.Next("SERVER_STARTED").Split(' ')[1])))
                server.Kill();
            run.Next("SERVER_STOPPED");
            run.Next("EXIT");
            Assert.Equal(0, run.ExitCode());
        }
    }

    [Fact]
    public void WindowSelfTestLoadsTheLoginPageAndProbesTheTitleBar()
    {
        using (var run = new ShellRun())
        {
            int port = ShellRun.FreePort();
            // The configured data folder is used because it exists; it holds the saved theme.
            string data = Path.Combine(run.Dir, "notes");
            string themeFile = Path.Combine(data, ".state", "shell-theme.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(themeFile));
            File.WriteAllText(themeFile, "green");
            run.Config(port, ", \"dataDir\": \"notes\"");
            run.InstallWebView2();
            run.Start("--self-test-window");
            string start = "http://127.0.0.1:" + port + "/login?shell=1";
            // The user-data folder lies under the configured notes folder, which shows that the
            // relative dataDir was used.
            Assert.StartsWith("WINDOW_READY " + start + " udf=" + Path.Combine(data, ".webview2") + " ", run.Next("WINDOW_READY"));
            // Although the file starts as green, the self-test reports night for each read, and
            // the check at the end expects green back in the file.
            Assert.Equal("THEMEFILE got=night now=night reload=night", run.Next("THEMEFILE"));
            foreach (string theme in new[] { "light", "parchment", "green", "dark", "night" })
                Assert.StartsWith("TITLEBAR " + theme + " want=#", run.Next("TITLEBAR"));
            run.Next("EXIT");
            Assert.Equal(0, run.ExitCode());
            Assert.Contains("NAV ok " + start, run.Lines);
            Assert.Equal("green", File.ReadAllText(themeFile));
        }
    }
}
