using System;
using System.IO;
using System.Reflection;
using Xunit;

// The tray menu's open actions, called in this process as the menu calls them, with the Windows
// program stand-ins on PATH behind an xdg-open that records what it is asked to open.
public class TrayMenuTests : IDisposable
{
    private readonly string _dir = ShellRun.Temp();
    private readonly string _path = Environment.GetEnvironmentVariable("PATH");
    private string Opened { get { return Path.Combine(_dir, "opened"); } }

    public TrayMenuTests()
    {
        string xdg = Path.Combine(_dir, "xdg-open");
        File.WriteAllText(xdg, "#!/bin/sh\necho \"$1\" >> \"" + Opened + "\"\n");
        using (var chmod = System.Diagnostics.Process.Start("chmod", "+x \"" + xdg + "\"")) chmod.WaitForExit();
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
}
