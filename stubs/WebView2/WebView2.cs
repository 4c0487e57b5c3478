// Stand-in for the WebView2 runtime and its WinForms control, compiled into the shell on builds
// other than Windows, where no browser engine exists. It renders no HTML and runs no script:
// setting Source fetches the address over HTTP and reports the outcome as NavigationCompleted,
// NavigateToString completes at once, and ExecuteScriptAsync only keeps the script in Scripts.
// The internal Post* methods raise the page's events, so that a test can act as the page.
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public sealed class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public sealed class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool ok) { IsSuccess = ok; }
        public bool IsSuccess { get; private set; }
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string json) { WebMessageAsJson = json; }
        public string WebMessageAsJson { get; private set; }
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) { Uri = uri; }
        public string Uri { get; private set; }
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2
    {
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        internal void PostNavigationCompleted(bool ok)
        {
            var h = NavigationCompleted;
            if (h != null) h(this, new CoreWebView2NavigationCompletedEventArgs(ok));
        }

        internal void PostWebMessage(string json)
        {
            var h = WebMessageReceived;
            if (h != null) h(this, new CoreWebView2WebMessageReceivedEventArgs(json));
        }

        internal CoreWebView2NewWindowRequestedEventArgs PostNewWindow(string uri)
        {
            var e = new CoreWebView2NewWindowRequestedEventArgs(uri);
            var h = NewWindowRequested;
            if (h != null) h(this, e);
            return e;
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private Uri _source;

        public CoreWebView2 CoreWebView2 { get; private set; }

        // The scripts ExecuteScriptAsync was given, in order, and the last HTML navigated to.
        internal readonly List<string> Scripts = new List<string>();
        internal string Html;

        public Uri Source
        {
            get { return _source; }
            set { _source = value; Complete(Task.Run(() => Fetch(value))); }
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2();
            return Task.FromResult(true);
        }

        public void NavigateToString(string htmlContent)
        {
            Html = htmlContent;
            _source = new Uri("about:blank");
            Complete(Task.FromResult(true));
        }

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            Scripts.Add(javaScript);
            return Task.FromResult("null");
        }

        // Raised later on the UI thread, as a page load finishes after the call that started it.
        private async void Complete(Task<bool> load)
        {
            await Task.Yield();
            bool ok = await load;
            if (CoreWebView2 != null) CoreWebView2.PostNavigationCompleted(ok);
        }

        // A 2xx answer is a successful load; an error status or no connection is a failed one.
        private static bool Fetch(Uri uri)
        {
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(uri);
                req.Timeout = 15000;
                using (var resp = (HttpWebResponse)req.GetResponse())
                    return (int)resp.StatusCode >= 200 && (int)resp.StatusCode < 300;
            }
            catch { return false; }
        }
    }
}
