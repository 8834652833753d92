/*
 * Hosts the helper's dashboard in a WebView2 inside a resizable window that draws no title bar of
 * its own. Start builds a shared WebView2 environment and wires the handlers. It then shows a
 * waiting page and polls through Connect every two seconds: Connect reads the port and token from
 * a state file and calls the loopback hello endpoint. When that succeeds, ready, origin and token
 * are set and the dashboard loads, and later failures put the window back to waiting. JSON
 * messages from the page drive window commands, the keep-awake request and a side viewer WebView,
 * and Tell sends state back only while ready. The window's normal bounds are kept across runs in a
 * small text file.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;

namespace PocketCrew
{
    /// <summary>
    /// Everything that changes ready, origin or the views runs on the UI thread; the HTTP calls run
    /// on pool threads and hand their results back through the UI synchronisation context.
    /// </summary>
    sealed class MainWindow : Form
    {
        readonly WebView2 web = new WebView2();
        // The viewer shares the session above, so it reads what Claude is
        // showing beside the conversation without another sign-in.
        readonly WebView2 view = new WebView2 { Visible = false };
        /// <summary>
        /// Created once in Start and reused by the viewer, so both WebViews share one user data
        /// folder; it stays null if Start fails.
        /// </summary>
        CoreWebView2Environment env;
        /// <summary>
        /// Once set it is never reset, so every later caller awaits this same task.
        /// </summary>
        Task viewReady;             // guards against two tasks racing at the first viewer
        /// <summary>
        /// True from a "view" command until CloseView; ReportView and "viewrect" do nothing while
        /// it is false.
        /// </summary>
        bool viewOpen;
        readonly Timer retry = new Timer { Interval = 2000 };
        /// <summary>
        /// Set only after a successful hello; Waiting clears origin, so the permission and
        /// navigation checks then accept no helper page at all.
        /// </summary>
        string origin = "";
        string token = "";
        /// <summary>
        /// holding mirrors whether SetThreadExecutionState currently asks for the system to stay
        /// awake, so the call is only made on a change.
        /// </summary>
        bool ready, holding;
        /// <summary>
        /// Counts failed connection attempts and is never reset; kicked makes the helper launch
        /// happen at most once per window.
        /// </summary>
        int misses;
        bool kicked;
        /// <summary>
        /// Each Connect adds at most one miss. Connect runs at start and then on every 2-second
        /// tick, so the third miss, and the launch, comes about 4 seconds after Start when nothing
        /// answers.
        /// </summary>
        void Missed()
        {
            // Only used for testing: when this env var is set the window should not auto-restart the helper.
            if (Environment.GetEnvironmentVariable("POCKETCREW_TEST") == "1") return;
            if (ready || kicked || ++misses < 3) return;
            kicked = true;
            try {
                // Runs the script from the user's Startup folder through the system wscript.exe
                // without a window; a missing script or a failed start is ignored.
                var script = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), "claude-talk-helper.vbs");
                if (File.Exists(script))
                    Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "wscript.exe"), "\"" + script + "\"") { UseShellExecute = false, CreateNoWindow = true });
            } catch { }
        }
        /// <summary>
        /// Set by the page's "awake" message; Hold combines it with the power source.
        /// </summary>
        bool wantAwake = true;
        /// <summary>
        /// Rechecks the power source every minute, so plugging in or unplugging takes effect
        /// without a page message.
        /// </summary>
        readonly Timer power = new Timer { Interval = 60000 };

        // Where the window was and how big it was, so it opens as it was left.
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        /// <summary>
        /// A different folder name under the test variable keeps test runs' saved place and WebView
        /// profile apart from normal ones.
        /// </summary>
        static readonly string Data = Path.Combine(Environment.GetEnvironmentVariable("POCKETCREW_PREVIEW") == "1" ? Environment.GetEnvironmentVariable("LOCALAPPDATA") : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Environment.GetEnvironmentVariable("POCKETCREW_TEST") == "1" ? "PocketCrewTest" : "PocketCrew");
        /// <summary>
        /// Holds "x,y,width,height", with ",max" appended when the window closed maximised.
        /// </summary>
        static readonly string Place = Path.Combine(Data, "window.txt");
        /// <summary>
        /// The last bounds seen while neither maximised nor minimised; this is what SavePlace
        /// writes.
        /// </summary>
        Rectangle normal = Rectangle.Empty;
        bool startMax;
        /// <summary>
        /// The state as of the previous WM_WINDOWPOSCHANGED, used to detect the moment of a
        /// restore.
        /// </summary>
        bool wasZoomed, wasIconic;
        /// <summary>
        /// Size produced by a restore, held for one message dispatch; Size.Empty means none is
        /// pending.
        /// </summary>
        Size restored = Size.Empty;

        public MainWindow()
        {
            Text = Environment.GetEnvironmentVariable("POCKETCREW_PREVIEW") == "1" ? "PocketCrew crews preview" : Environment.GetEnvironmentVariable("POCKETCREW_TEST") == "1" ? "PocketCrew test" : "PocketCrew";
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            BackColor = Color.FromArgb(254, 250, 240);
            FormBorderStyle = FormBorderStyle.Sizable;
            // Px scales by system DPI, so at 144 DPI the minimum becomes 570 by 780.
            MinimumSize = new Size(Px(380), Px(520));
            StartPosition = FormStartPosition.Manual;
            // Runs before the controls exist; with Manual start position the Bounds it sets are
            // kept.
            RestorePlace();

            web.Dock = DockStyle.Fill;
            web.DefaultBackgroundColor = BackColor;
            Controls.Add(web);
            view.DefaultBackgroundColor = Color.White;
            Controls.Add(view);
            // The viewer lies over the dashboard and is placed and shown only through "viewrect"
            // messages.
            view.BringToFront();

            retry.Tick += (s, e) => Connect();
            power.Tick += (s, e) => Hold();
            // Start runs after the handle exists, which the WebView2 setup and the native calls
            // need.
            Load += async (s, e) => await Start();
            // Saving RestoreBounds while maximised would put the maximised
            // rectangle back in NormalBounds and you could never restore.
            Resize += (s, e) => { if (IsHandleCreated) { KeepNormal(); Tell("{\"maximized\":" + (Native.IsZoomed(Handle) ? "true" : "false") + "}"); } };
            Move += (s, e) => KeepNormal();
            // Maximising only after the first show leaves the restored Bounds as the rectangle to
            // return to.
            Shown += (s, e) => { if (startMax) Native.ShowWindow(Handle, Native.SW_MAXIMIZE); };
            // The place is saved while the handle still exists, the awake request is cleared, and
            // the static SystemEvents handler is removed; Presence then waits up to 2.5 seconds so
            // the closing notice can go out.
            FormClosing += (s, e) => { SavePlace(); Native.SetThreadExecutionState(Native.ES_CONTINUOUS); SystemEvents.SessionSwitch -= OnSessionSwitch; Presence("{\"closed\":true}", true); };
            SystemEvents.SessionSwitch += OnSessionSwitch;
        }

        /// <summary>
        /// Only lock and unlock matter; other session switches return early. The helper hears it
        /// over HTTP and the page through Tell.
        /// </summary>
        void OnSessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            bool? locked = e.Reason == SessionSwitchReason.SessionLock ? true : e.Reason == SessionSwitchReason.SessionUnlock ? false : null;
            if (locked == null) return;
            var flag = locked.Value ? "true" : "false";
            Presence("{\"seen\":true,\"locked\":" + flag + "}", false);
            Tell("{\"locked\":" + flag + "}");
        }

        void Presence(string json, bool wait)
        {
            if (origin == "" || token == "") return;                        // not connected yet
            // Origin and token are copied into locals before the task starts, so a later Waiting
            // that clears origin cannot change this request.
            string uri = origin + "/api/presence", tk = token;
            var sent = Task.Run(() =>
            {
                try
                {
                    var r = (HttpWebRequest)WebRequest.Create(uri);
                    // With no proxy the loopback request goes straight to the helper; after 4
                    // seconds it gives up.
                    r.Method = "POST"; r.ContentType = "application/json"; r.Headers["X-PC-Token"] = tk; r.Timeout = 4000; r.Proxy = null;
                    byte[] b = Encoding.UTF8.GetBytes(json);
                    using (var stream = r.GetRequestStream()) stream.Write(b, 0, b.Length);
                    // Only sending matters: the response is disposed unread, and any failure,
                    // including an error status thrown by GetResponse, is swallowed.
                    using (r.GetResponse()) { }
                }
                catch { }                                                  // nothing answering at the moment
            });
            // Returns after 2.5 seconds even if the request is still running; without wait the
            // call returns at once.
            if (wait) sent.Wait(2500);                                     // give it a moment before the window goes
        }

        void KeepNormal()
        {
            // Skips maximised and minimised states so normal keeps the size to restore to.
            if (!IsHandleCreated || Native.IsZoomed(Handle) || Native.IsIconic(Handle)) return;
            normal = Bounds;
        }

        public void Bring()
        {
            // A minimised window is restored first; Show and Activate alone would leave it on the
            // taskbar.
            if (Native.IsIconic(Handle)) Native.ShowWindow(Handle, Native.SW_RESTORE);
            Show(); Activate();
        }

        async Task Start()
        {
            try
            {
                Directory.CreateDirectory(Data);
                // Talk has to start without a tap.
                var options = new CoreWebView2EnvironmentOptions(
                    "--autoplay-policy=no-user-gesture-required " +
                    "--disable-background-timer-throttling --disable-renderer-backgrounding " +
                    "--disable-backgrounding-occluded-windows");
                // A null browser folder uses the installed runtime; the profile lives under Data.
                env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Data, "WebView2"), options);
                await web.EnsureCoreWebView2Async(env);
            }
            catch (Exception ex)
            {
                // On failure nothing else has started, so no timers ever run and the window simply
                // closes.
                MessageBox.Show(this, "PocketCrew needs the Microsoft Edge WebView2 Runtime, which comes with Windows 10 and 11.\n\n" + ex.Message,
                    "PocketCrew", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
                return;
            }
            var core = web.CoreWebView2;
            var settings = core.Settings;
            settings.IsStatusBarEnabled = false;
            settings.AreDevToolsEnabled = Environment.GetEnvironmentVariable("POCKETCREW_DEVTOOLS") == "1";
            settings.IsGeneralAutofillEnabled = false;
            settings.IsPasswordAutosaveEnabled = false;

            core.WebMessageReceived += (s, e) => OnMessage(e.WebMessageAsJson);
            // Pop-ups never open a WebView window; they go through the OpenOutside filter.
            core.NewWindowRequested += (s, e) => { e.Handled = true; OpenOutside(e.Uri); };
            // Microphone is what Talk records with; everything else is denied.
            core.PermissionRequested += (s, e) =>
            {
                if (origin != "" && e.Uri.StartsWith(origin + "/") && e.PermissionKind == CoreWebView2PermissionKind.Microphone)
                    e.State = CoreWebView2PermissionState.Allow;
                else e.State = CoreWebView2PermissionState.Deny;
            };
            core.NavigationStarting += (s, e) =>
            {
                // Only the helper's own pages stay in this window.
                if (e.Uri.StartsWith("data:") || e.Uri.StartsWith("about:") || (origin != "" && e.Uri.StartsWith(origin + "/"))) { CloseView(); return; }
                e.Cancel = true;
                OpenOutside(e.Uri);
            };
            // Only a failure after connecting resets, so a failed waiting page does not loop; a
            // cancelled navigation, such as a link handed to the browser, is no failure; a
            // crashed renderer always resets.
            core.NavigationCompleted += (s, e) => { if (!e.IsSuccess && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled && ready) { ready = false; Waiting(); retry.Start(); } };
            core.ProcessFailed += (s, e) => { ready = false; Waiting(); retry.Start(); };

            // Order matters: waiting page, then the awake state, then an immediate Connect, with
            // the timer retrying every 2 seconds after it.
            Waiting();
            Hold();
            power.Start();
            Connect();
            retry.Start();
        }

        static string StateFile()
        {
            // The home folder comes from this variable when set, otherwise a dot folder under the
            // user profile.
            var h = Environment.GetEnvironmentVariable("CLAUDE_TALK_HOME");
            if (string.IsNullOrEmpty(h)) h = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude-talk");
            return Path.Combine(h, "pc-window.json");
        }

        void Connect()
        {
            // A tick that arrives after connecting just stops the timer.
            if (ready) { retry.Stop(); return; }
            string port, tk;
            try
            {
                string raw = File.ReadAllText(StateFile());
                // The file is matched with patterns rather than parsed: the port must be digits
                // and the token at least 32 lowercase hex characters, so an uppercase token yields
                // "" and counts as a miss.
                port = Regex.Match(raw, "\"port\"\\s*:\\s*(\\d+)").Groups[1].Value;
                tk = Regex.Match(raw, "\"token\"\\s*:\\s*\"([0-9a-f]{32,})\"").Groups[1].Value;
                if (port == "" || tk == "") { Missed(); return; }
            }
            catch { Missed(); return; }
            // Always the loopback address, never a host name.
            string url = "http://127.0.0.1:" + port;
            Task.Run(() =>
            {
                try
                {
                    // The token rides in a header, not in the query string, so it
                    // never lands in the browser history.
                    var req = (HttpWebRequest)WebRequest.Create(url + "/api/hello");
                    req.Headers["X-PC-Token"] = tk; req.Timeout = 3000; req.Proxy = null;
                    // Only a 200 counts as up; other statuses and timeouts give false.
                    using (var r = (HttpWebResponse)req.GetResponse()) return r.StatusCode == HttpStatusCode.OK;
                }
                catch { return false; }
            }).ContinueWith(t =>
            {
                // Runs on the UI thread. The 3-second timeout is longer than the 2-second tick, so
                // two attempts can overlap; the ready check lets only the first success navigate.
                if (!t.Result && !IsDisposed) Missed();
                if (!t.Result || ready || IsDisposed) return;
                ready = true;
                retry.Stop();
                // Origin must be set before Navigate, or NavigationStarting would cancel the
                // dashboard and send it to the browser.
                origin = url; token = tk;
                // Straight into its own dashboard page.
                web.CoreWebView2.Navigate(url + "/#t=" + tk);
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        void Waiting()
        {
            // Clearing origin withdraws the microphone and in-window navigation until the next
            // successful hello. The null check makes this a no-op before the WebView exists.
            origin = "";
            web.CoreWebView2?.NavigateToString(@"<!doctype html><html><head><meta charset='utf-8'><style>
html,body{height:100%;margin:0}body{display:flex;flex-direction:column;background:#FEFAF0;color:#1E2A4A;font:16px 'Segoe UI',sans-serif}
@media (prefers-color-scheme:dark){body{background:#606677;color:#F6F0E2}}
.t{height:60px;display:flex;align-items:center;gap:12px;padding-left:14px;border-bottom:4px solid #E3A92B;user-select:none}
.l{width:40px;height:40px;border-radius:9px;background:#C64539;color:#fff;font-weight:700;display:flex;align-items:center;justify-content:center}
.b{margin-left:auto;align-self:stretch;width:46px;border:0;background:none;color:inherit;font-size:18px;cursor:pointer}
.m{margin:auto;max-width:420px;text-align:center;padding:20px}</style></head><body>
<div class='t' onmousedown='if(event.target.tagName!=""BUTTON"")chrome.webview.postMessage({cmd:""drag""})'><div class='l'>PC</div><b style='font-size:21px'>PocketCrew</b><button class='b' onclick='chrome.webview.postMessage({cmd:""close""})' aria-label='Close'>&#x2715;</button></div>
<div class='m'><p><b>Waiting for the PocketCrew helper…</b></p><p>It runs in the background on this PC and starts with Windows. This window opens the chats as soon as it answers.</p></div>
</body></html>");
        }

        void OnMessage(string json)
        {
            // The command is any run of word characters after "cmd"; unknown commands fall through
            // the switch and are ignored.
            string cmd = Regex.Match(json ?? "", "\"cmd\"\\s*:\\s*\"(\\w+)\"").Groups[1].Value;
            if (cmd.StartsWith("view")) { OnViewMessage(cmd, json); return; }
            switch (cmd)
            {
                case "min":   Native.ShowWindow(Handle, Native.SW_MINIMIZE); break;
                case "max":   Native.ShowWindow(Handle, Native.IsZoomed(Handle) ? Native.SW_RESTORE : Native.SW_MAXIMIZE); break;
                case "close": Close(); break;
                // The page reports that it lost the helper; handled like a failed navigation.
                case "lost":  if (ready) { ready = false; Waiting(); retry.Start(); } break;
                case "drag":
                    // Releasing capture and sending a caption click starts the system move loop,
                    // as dragging a title bar would.
                    Native.ReleaseCapture();
                    Native.SendMessage(Handle, Native.WM_NCLBUTTONDOWN, (IntPtr)Native.HTCAPTION, IntPtr.Zero);
                    break;
                case "flash":
                    // Flashes only when another window has the focus.
                    if (Native.GetForegroundWindow() == Handle) break;
                    // Flashes the taskbar button until the window comes to the foreground.
                    var fw = new Native.FLASHWINFO { hwnd = Handle, dwFlags = Native.FLASHW_TRAY | Native.FLASHW_TIMERNOFG };
                    fw.cbSize = (uint)Marshal.SizeOf(fw);
                    Native.FlashWindowEx(ref fw);
                    break;
                case "awake":
                    // Any message without "on": true turns keep-awake off.
                    wantAwake = Regex.IsMatch(json, "\"on\"\\s*:\\s*true");
                    Hold();
                    // Hold has already applied and reported the state; the timer only needs to run
                    // while staying awake is wanted.
                    if (wantAwake) power.Start(); else { power.Stop(); }
                    break;
            }
        }
        /// <summary>
        /// Silently does nothing before connecting or when posting fails, so any handler can call
        /// it.
        /// </summary>
        void Tell(string json) { try { if (ready) web.CoreWebView2?.PostWebMessageAsJson(json); } catch { } }

        // The built-in viewer. A session-sharing WebView on the chat window's
        // side, beside the conversation, so the page Claude is showing is
        // there without a browser.
        Task EnsureView() { return viewReady ?? (viewReady = MakeView()); }
        /// <summary>
        /// Builds the viewer once on the shared environment, carrying over the main window's
        /// devtools setting.
        /// </summary>
        async Task MakeView()
        {
            await view.EnsureCoreWebView2Async(env);
            var core = view.CoreWebView2;
            core.Settings.AreDevToolsEnabled = web.CoreWebView2.Settings.AreDevToolsEnabled;
            core.Settings.IsPasswordAutosaveEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;
            // A second window never happens: a web link opens in the viewer
            // itself.
            core.NewWindowRequested += (s, e) =>
            {
                e.Handled = true;
                // Web links replace the viewer's page; anything else goes through OpenOutside's
                // filter.
                if (e.Uri.StartsWith("http")) core.Navigate(e.Uri);
                else OpenOutside(e.Uri);
            };
            core.NavigationStarting += (s, e) =>
            {
                if (e.Uri.StartsWith("mailto:")) { e.Cancel = true; OpenOutside(e.Uri); return; }
                // Schemes other than these are cancelled without opening anything; allowed
                // navigations report loading.
                if (!e.Uri.StartsWith("http:") && !e.Uri.StartsWith("https:") && !e.Uri.StartsWith("about:") && !e.Uri.StartsWith("data:") && !e.Uri.StartsWith("blob:")) { e.Cancel = true; return; }
                ReportView(true);
            };
            // Completion reports loading false; source, history and title changes send the state
            // without a loading field.
            core.NavigationCompleted += (s, e) => ReportView(false);
            core.SourceChanged += (s, e) => ReportView(null);
            core.HistoryChanged += (s, e) => ReportView(null);
            core.DocumentTitleChanged += (s, e) => ReportView(null);
            // No permission is granted to pages in the viewer.
            core.PermissionRequested += (s, e) => e.State = CoreWebView2PermissionState.Deny;
            // Escape comes back from the page, unless the page already used it
            // or is in full screen.
            core.WebMessageReceived += (s, e) =>
            {
                // Reading a non-string message throws, and the catch ignores it.
                try { if (e.TryGetWebMessageAsString() == "esc") { CloseView(); Tell("{\"view\":{\"closed\":true}}"); } } catch { }
            };
            // Injected into every document the viewer loads, so every page gets the Escape
            // handler.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(
                "addEventListener('keydown',function(e){if(e.key==='Escape'&&!e.defaultPrevented&&!document.fullscreenElement&&window.chrome&&chrome.webview)chrome.webview.postMessage('esc')},false)");
        }

        // The chat window learns what the viewer is now: where it is, and a
        // page going away or coming back, so it can sit where its preview was.
        void ReportView(bool? loading)
        {
            var core = view.CoreWebView2;
            if (core == null || !viewOpen) return;
            // URL and title are quoted by the serializer; the rest of the JSON is fixed text.
            Tell("{\"view\":{\"url\":" + Json.Serialize(core.Source ?? "") + ",\"title\":" + Json.Serialize(core.DocumentTitle ?? "") +
                 ",\"back\":" + (core.CanGoBack ? "true" : "false") + ",\"fwd\":" + (core.CanGoForward ? "true" : "false") +
                 (loading == null ? "" : ",\"loading\":" + (loading.Value ? "true" : "false")) + "}}");
        }

        // Leaving the page is how a WebView2 stops its audio and releases the
        // camera.
        void CloseView()
        {
            // Safe to call repeatedly; only the first call after opening acts.
            if (!viewOpen) return;
            viewOpen = false;
            view.Visible = false;
            // viewOpen is already false, so the about:blank navigation sends no report to the
            // page.
            try { view.CoreWebView2?.Navigate("about:blank"); } catch { }
        }

        async void OnViewMessage(string cmd, string json)
        {
            Dictionary<string, object> m;
            // Malformed JSON drops the message. Num gives 0 for missing or unconvertible keys, and
            // Text gives "".
            try { m = Json.Deserialize<Dictionary<string, object>>(json); } catch { return; }
            double Num(string k) { try { object v; return m.TryGetValue(k, out v) && v != null ? Convert.ToDouble(v) : 0; } catch { return 0; } }
            string Text(string k) { object v; return m.TryGetValue(k, out v) && v != null ? v.ToString() : ""; }

            if (cmd == "view")
            {
                Uri u;
                // Only absolute http and https addresses open in the viewer.
                if (!Uri.TryCreate(Text("url"), UriKind.Absolute, out u) || (u.Scheme != "http" && u.Scheme != "https")) return;
                // The first open waits for the viewer to be built; a failure is reported to the
                // page instead.
                try { await EnsureView(); }
                catch (Exception ex) { Tell("{\"view\":{\"error\":" + Json.Serialize("The viewer could not start: " + ex.Message) + "}}"); return; }
                viewOpen = true;
                view.CoreWebView2.Navigate(u.AbsoluteUri);
                return;
            }
            if (cmd == "viewrect")
            {
                if (!viewOpen) return;
                // CSS pixels from the page, monitor pixels here.
                double scale = Num("dpr"); if (scale <= 0) scale = web.ZoomFactor;
                var r = new Rectangle((int)Math.Round(Num("x") * scale), (int)Math.Round(Num("y") * scale),
                                      (int)Math.Round(Num("w") * scale), (int)Math.Round(Num("h") * scale));
                // It is shown only for a boolean true and a positive size; the bounds are still
                // updated while hidden.
                bool show = m.ContainsKey("show") && m["show"] is bool && (bool)m["show"] && r.Width > 0 && r.Height > 0;
                if (view.Bounds != r) view.Bounds = r;
                if (view.Visible != show) view.Visible = show;
                return;
            }
            if (cmd == "viewnav")
            {
                // Works even after the viewer is closed, as long as it was built once.
                var core = view.CoreWebView2;
                if (core == null) return;
                string go = Text("go");
                if (go == "back" && core.CanGoBack) core.GoBack();
                else if (go == "forward" && core.CanGoForward) core.GoForward();
                else if (go == "reload") core.Reload();
                return;
            }
            if (cmd == "viewout")
            {
                string u = view.CoreWebView2?.Source ?? "";
                // OpenOutside refuses the helper's own address, but its /view/
                // pages are meant to open in the browser too.
                if (origin != "" && u.StartsWith(origin + "/view/"))
                {
                    try { Process.Start(new ProcessStartInfo(u) { UseShellExecute = true }); } catch { }
                }
                else OpenOutside(u);
                return;
            }
            // "viewhello" gets a fixed reply.
            if (cmd == "viewclose") { CloseView(); return; }
            if (cmd == "viewhello") { Tell("{\"view\":{\"hello\":true}}"); return; }
        }

        // A page that does not stay in a WebView goes to the default
        // browser, except the helper's own address and anything that is not
        // a web or mail link.
        static void OpenOutside(string uri)
        {
            Uri u;
            if (!Uri.TryCreate(uri, UriKind.Absolute, out u)) return;
            bool web = (u.Scheme == "https" || u.Scheme == "http") && u.Host != "127.0.0.1" && u.Host != "localhost";
            if (!web && u.Scheme != "mailto") return;
            try { Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true }); } catch { }
        }

        void Hold()
        {
            var ps = SystemInformation.PowerStatus;
            // A PC without a battery never counts as on battery, so a desktop stays awake whenever
            // that is wanted.
            bool battery = ps.PowerLineStatus == PowerLineStatus.Offline && ps.BatteryChargeStatus != BatteryChargeStatus.NoSystemBattery;
            bool want = wantAwake && !battery;
            // ES_CONTINUOUS alone clears the earlier request; the state belongs to the calling
            // thread, and every caller here is on the UI thread.
            if (want != holding) { Native.SetThreadExecutionState(want ? (Native.ES_CONTINUOUS | Native.ES_SYSTEM_REQUIRED) : Native.ES_CONTINUOUS); holding = want; }
            var why = battery && wantAwake ? "On battery, so this PC may sleep. It stays awake again when plugged in." : "";
            // The state is sent on every call, change or not, so the page also hears it on each
            // power tick.
            Tell("{\"awake\":" + (want ? "true" : "false") + ",\"why\":\"" + why + "\"}");
        }

        // Makes Windows ask for the frame again, through WM_NCCALCSIZE below.
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Native.SetWindowPos(Handle, IntPtr.Zero, 0, 0, 0, 0,
                Native.SWP_NOMOVE | Native.SWP_NOSIZE | Native.SWP_NOZORDER | Native.SWP_NOACTIVATE | Native.SWP_FRAMECHANGED);
        }

        protected override Size SizeFromClientSize(Size clientSize)
        {
            // Only the height is changed: the title bar is replaced by the top frame and padded
            // border, and the width keeps the base value.
            var frame = base.SizeFromClientSize(clientSize);
            if (!IsHandleCreated) return frame;
            uint dpi = Native.GetDpiForWindow(Handle);
            return new Size(frame.Width, clientSize.Height + Native.GetSystemMetricsForDpi(Native.SM_CYFRAME, dpi) + Native.GetSystemMetricsForDpi(Native.SM_CXPADDEDBORDER, dpi));
        }

        protected override void WndProc(ref Message m)
        {
            // Right after a restore from maximised or minimised, the size the
            // restore gave is held against the next size change.
            if (m.Msg == Native.WM_WINDOWPOSCHANGED)
            {
                bool z = Native.IsZoomed(Handle), ic = Native.IsIconic(Handle);
                // This is the moment of leaving maximised or minimised for the normal state. Mono
                // sends this message without a WINDOWPOS, and then there is no size to hold.
                if ((wasZoomed || wasIconic) && !z && !ic && m.LParam != IntPtr.Zero)
                {
                    var wp = Marshal.PtrToStructure<Native.WINDOWPOS>(m.LParam);
                    restored = new Size(wp.cx, wp.cy);
                    // The posted clear runs after the messages already waiting, so only size
                    // changes that arrive before it are forced back.
                    BeginInvoke(new Action(() => { restored = Size.Empty; })); // one message only
                }
                wasZoomed = z; wasIconic = ic;
            }
            else if (m.Msg == Native.WM_WINDOWPOSCHANGING && !restored.IsEmpty)
            {
                var wp = Marshal.PtrToStructure<Native.WINDOWPOS>(m.LParam);
                // Only a resize, and not while maximised.
                if ((wp.flags & Native.SWP_NOSIZE) == 0 && !Native.IsZoomed(Handle))
                { wp.cx = restored.Width; wp.cy = restored.Height; Marshal.StructureToPtr(wp, m.LParam, false); }
            }
            if (m.Msg == Native.WM_NCCALCSIZE && m.WParam != IntPtr.Zero)
            {
                // Keep the proposed top so that, after the default sizing, the area where the
                // title bar would be stays client area; the sides and bottom keep their frame.
                var saved = Marshal.PtrToStructure<Native.RECT>(m.LParam);
                base.WndProc(ref m);
                var rc = Marshal.PtrToStructure<Native.RECT>(m.LParam);
                rc.Top = saved.Top;
                // The client area takes the place of the title bar. Maximised,
                // the window reaches past the screen by its frame, so the top
                // is moved back down by that much.
                if (Native.IsZoomed(Handle))
                {
                    uint dpi = Native.GetDpiForWindow(Handle);
                    rc.Top += Native.GetSystemMetricsForDpi(Native.SM_CYFRAME, dpi) + Native.GetSystemMetricsForDpi(Native.SM_CXPADDEDBORDER, dpi);
                }
                Marshal.StructureToPtr(rc, m.LParam, false);
                // Zero accepts the adjusted rectangle as the client area.
                m.Result = IntPtr.Zero;
                return;
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// Example: at 120 DPI a size of 1180 becomes 1475; if the call fails the size is used
        /// unscaled.
        /// </summary>
        static int Px(int size) { try { return size * (int)Native.GetDpiForSystem() / 96; } catch { return size; } }
        void RestorePlace()
        {
            Rectangle r = new Rectangle(0, 0, Px(1180), Px(820));
            bool max = false;
            try
            {
                // A missing file, fewer than four parts or a bad number lands in the catch.
                var parts = File.ReadAllText(Place).Split(',');
                r = new Rectangle(int.Parse(parts[0]), int.Parse(parts[1]), int.Parse(parts[2]), int.Parse(parts[3]));
                max = parts.Length > 4 && parts[4] == "max";
            }
            catch
            {
                // Fallback: the default size, at most 40 pixels smaller than the working area,
                // centred. On a 1920 by 1040 area at 96 DPI that puts it at 370, 110.
                var area = Screen.PrimaryScreen.WorkingArea;
                r.Width = Math.Min(r.Width, area.Width - 40);
                r.Height = Math.Min(r.Height, area.Height - 40);
                r.X = area.X + (area.Width - r.Width) / 2;
                r.Y = area.Y + (area.Height - r.Height) / 2;
            }
            // Only part of the window has to land on a screen that is there now.
            bool on = false;
            foreach (var s in Screen.AllScreens)
            {
                var wa = s.WorkingArea;
                // The test covers a strip 60 pixels high along the top, at least 100 wide, which
                // is enough to grab and drag the window.
                if (wa.IntersectsWith(new Rectangle(r.X, r.Y, Math.Max(r.Width, 100), 60))) on = true;
            }
            // Only the position moves, to the primary screen's corner; the size is kept.
            if (!on) r.Location = Screen.PrimaryScreen.WorkingArea.Location;
            normal = r;
            Bounds = r;
            startMax = max;
        }
        void SavePlace()
        {
            try
            {
                Rectangle r = normal;
                // Skips saving while no usable normal size was ever recorded.
                if (r.Width < 100) return;
                // The max flag comes from the window's state at closing; the rectangle is always
                // the normal one.
                File.WriteAllText(Place, r.X + "," + r.Y + "," + r.Width + "," + r.Height + (Native.IsZoomed(Handle) ? ",max" : ""));
            }
            catch { }
        }
    }
}
