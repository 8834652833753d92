/*
 * Stand-in for the WebView2 runtime and its Windows Forms control, which Linux lacks, with just the
 * members MainWindow uses. It runs no browser engine: a navigation raises the events a real one
 * would, fetches http(s) pages with a real GET, and the control paints the page's title, address
 * and text. The page console plays the page: each line of standard input is an action of the
 * dashboard (the first WebView2 made), or of the viewer (the second) after "view ", and every line
 * it prints starts with "web" or "view".
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2PermissionKind { UnknownPermission, Microphone }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }
    public enum CoreWebView2WebErrorStatus { Unknown, OperationCanceled }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null) { }
    }

    public class CoreWebView2Environment
    {
        /// <summary>
        /// Makes the user-data folder, as the runtime does; there is no browser process to start.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsGeneralAutofillEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string WebMessageAsJson { get; internal set; }
        /// <summary>
        /// The value of a posted JSON string; any other posted value throws.
        /// </summary>
        public string TryGetWebMessageAsString() => new JavaScriptSerializer().DeserializeObject(WebMessageAsJson) as string ?? throw new ArgumentException("The message is not a string.");
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public CoreWebView2PermissionKind PermissionKind { get; internal set; }
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }

    public class CoreWebView2
    {
        readonly string name;
        readonly SynchronizationContext ui;
        readonly Action changed;
        /// <summary>
        /// The back/forward list and the place in it; at is -1 before the first page.
        /// </summary>
        readonly List<string> history = new List<string>();
        int at = -1;
        /// <summary>
        /// Counts navigations, so a page that arrives after a newer navigation began is dropped.
        /// </summary>
        int navigation;

        internal CoreWebView2(string name, SynchronizationContext ui, Action changed) { this.name = name; this.ui = ui; this.changed = changed; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; } = "about:blank";
        public string DocumentTitle { get; private set; } = "";
        /// <summary>
        /// The page's text without its markup, for the control to paint.
        /// </summary>
        internal string Text { get; private set; } = "";
        public bool CanGoBack => at > 0;
        public bool CanGoForward => at < history.Count - 1;

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<object> ProcessFailed, SourceChanged, HistoryChanged, DocumentTitleChanged;

        public void Navigate(string uri) => Load(uri, () => { history.RemoveRange(at + 1, history.Count - at - 1); history.Add(uri); at++; });
        public void NavigateToString(string html) => Navigate("data:text/html;charset=utf-8," + Uri.EscapeDataString(html));
        public void GoBack() { if (CanGoBack) Load(history[at - 1], () => at--); }
        public void GoForward() { if (CanGoForward) Load(history[at + 1], () => at++); }
        public void Reload() => Load(Source, () => { });
        public void PostWebMessageAsJson(string json) => Print("hears " + json);
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string script) => Task.FromResult(script.GetHashCode().ToString());

        void Print(string line) => Console.WriteLine(name + " " + line);

        /// <summary>
        /// Acts on the UI thread after the call returns: NavigationStarting, then the page is read
        /// on a pool thread, and back on the UI thread the source, history, title and completion
        /// follow, or only a failed completion. As the runtime does, a navigation that the handler
        /// cancels completes failed with OperationCanceled.
        /// </summary>
        void Load(string uri, Action move) => ui.Post(_ =>
        {
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel)
            {
                Print("cancels " + uri);
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = false, WebErrorStatus = CoreWebView2WebErrorStatus.OperationCanceled });
                return;
            }
            int mine = ++navigation;
            Task.Run(() => { var html = Read(uri); ui.Post(__ => { if (mine == navigation) Loaded(uri, html, move); }, null); });
        }, null);

        void Loaded(string uri, string html, Action move)
        {
            if (html == null)
            {
                Print("fails " + uri);
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = false });
                return;
            }
            Source = uri;
            move();
            DocumentTitle = WebUtility.HtmlDecode(Regex.Match(html, @"<title>([\s\S]*?)</title>", RegexOptions.IgnoreCase).Groups[1].Value.Trim());
            Text = WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(Regex.Replace(html, @"<(style|script|title)[\s\S]*?</\1>", ""), "<[^>]*>", " "), @"\s+", " ").Trim());
            SourceChanged?.Invoke(this, EventArgs.Empty);
            HistoryChanged?.Invoke(this, EventArgs.Empty);
            DocumentTitleChanged?.Invoke(this, EventArgs.Empty);
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = true });
            Print("shows " + (uri.StartsWith("data:") ? "data: " + Text : uri) + (DocumentTitle == "" ? "" : " \"" + DocumentTitle + "\""));
            changed();
        }

        /// <summary>
        /// The page's HTML: http(s) by a GET that must answer 200, data: unescaped, about: empty;
        /// null for a failure or any other scheme.
        /// </summary>
        static string Read(string uri)
        {
            try
            {
                if (uri.StartsWith("about:")) return "";
                if (uri.StartsWith("data:")) return Uri.UnescapeDataString(uri.Substring(uri.IndexOf(',') + 1));
                if (!uri.StartsWith("http:") && !uri.StartsWith("https:")) return null;
                var request = (HttpWebRequest)WebRequest.Create(uri);
                request.Timeout = 5000; request.Proxy = null;
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                    return response.StatusCode == HttpStatusCode.OK ? reader.ReadToEnd() : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// One action of the page: "open URL" a pop-up, "go URL" a link click, "mic" a microphone
        /// request for the page's address, "crash" a renderer crash, and anything else a JSON value
        /// the page posts.
        /// </summary>
        internal void Act(string action)
        {
            if (action.StartsWith("open ")) NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs { Uri = action.Substring(5).Trim() });
            else if (action.StartsWith("go ")) Navigate(action.Substring(3).Trim());
            else if (action == "mic")
            {
                var ask = new CoreWebView2PermissionRequestedEventArgs { Uri = Source, PermissionKind = CoreWebView2PermissionKind.Microphone };
                PermissionRequested?.Invoke(this, ask);
                Print("mic " + ask.State);
            }
            else if (action == "crash") { Print("crashed"); ProcessFailed?.Invoke(this, EventArgs.Empty); }
            else WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { WebMessageAsJson = action });
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        /// <summary>
        /// The controls alive, in the order they were made: the page console's "web" is the first,
        /// "view" the second.
        /// </summary>
        static readonly List<WebView2> made = new List<WebView2>();
        static bool reading;
        readonly string name;

        public WebView2() { made.Add(this); name = made.Count == 1 ? "web" : "view"; DoubleBuffered = true; }

        public CoreWebView2 CoreWebView2 { get; private set; }
        public Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }
        public double ZoomFactor { get; set; } = 1;

        /// <summary>
        /// Makes the CoreWebView2 once, bound to the calling UI thread, and starts the reader of
        /// standard input with the first one.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 != null) return Task.CompletedTask;
            var ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
            CoreWebView2 = new CoreWebView2(name, ui, Invalidate);
            if (!reading)
            {
                reading = true;
                new Thread(() => { string line; while ((line = Console.In.ReadLine()) != null) { var l = line; ui.Post(_ => Type(l), null); } }) { IsBackground = true }.Start();
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Takes one line of the page console, on the UI thread: for the viewer after "view ",
        /// else for the dashboard.
        /// </summary>
        public static void Type(string line)
        {
            bool viewer = line.StartsWith("view ");
            var core = made.Count > (viewer ? 1 : 0) ? made[viewer ? 1 : 0].CoreWebView2 : null;
            if (core == null) Console.WriteLine((viewer ? "view" : "web") + " is not open");
            else core.Act((viewer ? line.Substring(5) : line).Trim());
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (CoreWebView2 == null) return;
            var page = (CoreWebView2.DocumentTitle + "\n" + (CoreWebView2.Source.StartsWith("data:") ? "" : CoreWebView2.Source) + "\n\n" + CoreWebView2.Text).Trim();
            // Under Mono the top 23 pixels of the title bar's area lie above the window, so the
            // text starts below them.
            using (var ink = new SolidBrush(BackColor.GetBrightness() > 0.5 ? Color.FromArgb(30, 42, 74) : Color.White))
                e.Graphics.DrawString(page, Font, ink, new RectangleF(12, 36, Width - 24, Height - 48));
        }

        protected override void Dispose(bool disposing) { made.Remove(this); base.Dispose(disposing); }
    }
}
