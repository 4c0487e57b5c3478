// Stand-in for the note server qing-note-server.exe, which is a separate program: it serves a
// login page and a home page on 127.0.0.1, logs each request, and ends on "EXIT" or when
// standard input closes. It holds no notes.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

/// <summary>
/// Answers GET or POST alike with a fixed login page at /login, a fixed home page at / and a 404
/// elsewhere, on the http port read from config.json (8080 if absent), and creates the data folder
/// without storing anything in it.
/// </summary>
internal static class QingNoteServer
{
    const string LoginPage =
        "<!doctype html><html><meta charset='utf-8'><title>轻便签 · 登录</title>" +
        "<form id='loginForm' method='post' action='/login'>" +
        "<input id='loginUser' name='name'><input id='loginPass' name='password' type='password'>" +
        "<button type='submit'>登录</button></form></html>";
    const string HomePage =
        "<!doctype html><html><meta charset='utf-8'><title>轻便签</title><p>轻便签</p></html>";

    static readonly object LogLock = new object();

    static int Main(string[] args)
    {
        string config = File.Exists("config.json") ? File.ReadAllText("config.json") : "";
        // The same keys the shell reads: "port" inside "http", and "dataDir".
        Match port = Regex.Match(config, "\"http\"[\\s\\S]*?\"port\"\\s*:\\s*(\\d+)");
        Match data = Regex.Match(config, "\"dataDir\"\\s*:\\s*\"([^\"]*)\"");
        int p = port.Success ? int.Parse(port.Groups[1].Value) : 8080;
        Directory.CreateDirectory(data.Success && data.Groups[1].Value.Trim().Length > 0 ? data.Groups[1].Value.Trim() : "data");
        Directory.CreateDirectory("logs");

        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + p + "/");
        listener.Start();
        var serve = new Thread(delegate()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); } catch { break; }
                ThreadPool.QueueUserWorkItem(delegate { Answer(ctx); });
            }
        });
        serve.IsBackground = true;
        serve.Start();

        string line;
        while ((line = Console.In.ReadLine()) != null && line.Trim() != "EXIT") { }
        listener.Close();
        return 0;
    }

    static void Answer(HttpListenerContext ctx)
    {
        string path = ctx.Request.Url.AbsolutePath;
        string page = path == "/login" ? LoginPage : path == "/" ? HomePage : null;
        ctx.Response.StatusCode = page == null ? 404 : 200;
        ctx.Response.ContentType = "text/html; charset=utf-8";
        byte[] body = Encoding.UTF8.GetBytes(page ?? "not found");
        lock (LogLock)
            File.AppendAllText(Path.Combine("logs", "server.log"), DateTime.Now.ToString("s") + " " +
                ctx.Request.HttpMethod + " " + ctx.Request.RawUrl + " " + ctx.Response.StatusCode + Environment.NewLine);
        try { ctx.Response.OutputStream.Write(body, 0, body.Length); ctx.Response.Close(); } catch { }
    }
}
