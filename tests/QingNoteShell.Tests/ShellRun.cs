using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// The process tests and the window tests both read the program's output: run them one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Runs the built QingNoteShell.exe as a process with a temporary app folder (--appdir) and home,
// and reads its output lines in order.
internal sealed class ShellRun : IDisposable
{
    internal static readonly string Built = Path.GetDirectoryName(new Uri(typeof(MainForm).Assembly.CodeBase).LocalPath);
    public readonly string Dir = Temp();
    public readonly string Home = Temp();
    public readonly List<string> Lines = new List<string>();
    private readonly BlockingCollection<string> _queue = new BlockingCollection<string>();
    private Process _process;
    private int _serverPid;

    public ShellRun(bool withServer = true)
    {
        if (withServer) File.Copy(Path.Combine(Built, "qing-note-server.exe"), Path.Combine(Dir, "qing-note-server.exe"));
    }

    public static string Temp()
    {
        string d = Path.Combine(Path.GetTempPath(), "qns-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public static bool Answers(int port)
    {
        try { using (var c = new TcpClient()) { c.Connect(IPAddress.Loopback, port); return true; } }
        catch { return false; }
    }

    public static bool Alive(int pid)
    {
        try { using (var p = Process.GetProcessById(pid)) return !p.HasExited; }
        catch { return false; }
    }

    public void Config(int port, string more = "")
    {
        File.WriteAllText(Path.Combine(Dir, "config.json"), "{ \"http\": { \"port\": " + port + " }" + more + " }");
    }

    // The stand-in's install script, run for this home only.
    public void InstallWebView2()
    {
        var psi = new ProcessStartInfo("sh", "\"" + Path.Combine(Built, "install-webview2.sh") + "\"") { UseShellExecute = false };
        psi.EnvironmentVariables["HOME"] = Home;
        using (var p = Process.Start(psi)) { p.WaitForExit(); Assert.Equal(0, p.ExitCode); }
    }

    public void Start(params string[] args)
    {
        var psi = new ProcessStartInfo(Path.Combine(Built, "QingNoteShell.exe"), "--appdir \"" + Dir + "\" " + string.Join(" ", args))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            StandardOutputEncoding = Encoding.UTF8,
        };
        psi.EnvironmentVariables["HOME"] = Home;
        // Mono writes the console in the charset of the locale.
        psi.EnvironmentVariables["LANG"] = "C.UTF-8";
        _process = Process.Start(psi);
        _process.OutputDataReceived += (s, e) => { if (e.Data != null) _queue.Add(e.Data); else _queue.CompleteAdding(); };
        _process.BeginOutputReadLine();
    }

    // Reads on to the next line that is `token` or starts with `token` and a space.
    public string Next(string token, int seconds = 30)
    {
        DateTime until = DateTime.UtcNow.AddSeconds(seconds);
        string line;
        while (_queue.TryTake(out line, Math.Max(0, (int)(until - DateTime.UtcNow).TotalMilliseconds)))
        {
            Lines.Add(line);
            if (line.StartsWith("SERVER_STARTED ")) _serverPid = int.Parse(line.Substring(15));
            if (line == token || line.StartsWith(token + " ")) return line;
        }
        throw new Xunit.Sdk.XunitException("no line " + token + " in:\n" + string.Join("\n", Lines));
    }

    // Waits for the end, reads the rest of the output into Lines and returns the exit code.
    public int ExitCode()
    {
        Assert.True(_process.WaitForExit(30000), "the program did not end:\n" + string.Join("\n", Lines));
        _process.WaitForExit();
        string line;
        while (_queue.TryTake(out line, 5000)) Lines.Add(line);
        return _process.ExitCode;
    }

    public static bool Eventually(Func<bool> done, int seconds = 20)
    {
        DateTime until = DateTime.UtcNow.AddSeconds(seconds);
        while (!done()) { if (DateTime.UtcNow > until) return false; Thread.Sleep(100); }
        return true;
    }

    public void Dispose()
    {
        try { if (_process != null && !_process.HasExited) _process.Kill(); } catch { }
        try { if (_serverPid > 0) using (var p = Process.GetProcessById(_serverPid)) p.Kill(); } catch { }
        try { Directory.Delete(Dir, true); Directory.Delete(Home, true); } catch { }
    }
}

// Answers HTTP on 127.0.0.1 with the given statuses in turn (the last one repeats).
internal sealed class Pages : IDisposable
{
    private readonly HttpListener _http = new HttpListener();
    private int _asked;

    public Pages(int port, params int[] statuses)
    {
        _http.Prefixes.Add("http://127.0.0.1:" + port + "/");
        _http.Start();
        var serve = new Thread(delegate()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = _http.GetContext(); } catch { return; }
                ctx.Response.StatusCode = statuses[Math.Min(_asked++, statuses.Length - 1)];
                ctx.Response.Close();
            }
        });
        serve.IsBackground = true;
        serve.Start();
    }

    public void Dispose() { _http.Close(); }
}
