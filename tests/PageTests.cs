/*
 * What the dashboard page drives through the page console: window commands, keep awake, where
 * pages go, the microphone and the viewer.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace PocketCrew.Tests
{
    public class PageTests
    {
        /// <summary>
        /// What the recording xdg-open was handed while the action ran, sorted, since each
        /// hand-off runs in a process of its own.
        /// </summary>
        static string[] Opened(Action act)
        {
            // Clearing the record first means only hand-offs made during this action are counted.
            File.Delete(Run.Opened);
            act();
            // The wait is needed because xdg-open is started without waiting for it to finish, so
            // its lines can land after the action returns.
            System.Threading.Thread.Sleep(1000);
            return File.Exists(Run.Opened) ? File.ReadAllLines(Run.Opened).OrderBy(l => l).ToArray() : new string[0];
        }

        [Fact]
        public void WindowCommandsActAndThePageHearsMaximized()
        {
            File.Delete(Path.Combine(Run.Data, "window.txt"));  // a saved ",max" would maximise at start
            using (var run = new Run())
            {
                // Run.On runs this on the UI thread, which is where the window handle is queried.
                bool Zoomed() => run.On(() => Native.IsZoomed(run.Window.Handle));
                run.Type("{\"cmd\":\"max\"}");
                // The trailing argument is the show command: 3 is SW_MAXIMIZE.
                Assert.EndsWith(", 3)", run.Expect("ShowWindow"));
                Assert.True(Zoomed());
                // The test resizes the window to make it send its maximized report, then expects
                // the page to hear true.
                run.On(() => run.Window.Size = new Size(900, 700));
                run.Expect("web hears {\"maximized\":true}");
                run.Type("{\"cmd\":\"max\"}");
                // A second "max" on a maximised window must restore it (9 is SW_RESTORE) rather
                // than maximise it again.
                Assert.EndsWith(", 9)", run.Expect("ShowWindow"));
                Assert.False(Zoomed());
                run.On(() => run.Window.Size = new Size(800, 600));
                run.Expect("web hears {\"maximized\":false}");
                run.Type("{\"cmd\":\"min\"}");
                // 6 is SW_MINIMIZE.
                Assert.EndsWith(", 6)", run.Expect("ShowWindow"));
                run.Type("{\"cmd\":\"flash\"}");
                run.Expect("user32 FlashWindowEx(");
                run.Type("{\"cmd\":\"drag\"}");
                run.Expect("user32 ReleaseCapture()");
                // Dragging releases the mouse capture and sends WM_NCLBUTTONDOWN (0xA1) with
                // HTCAPTION (2), which starts the system move loop.
                Assert.EndsWith(", 0xa1, 2, 0)", run.Expect("user32 SendMessage("));
                var bounds = run.On(() => run.Window.Bounds);
                run.Type("{\"cmd\":\"close\"}");
                Assert.True(run.Window.IsDisposed);
                // Closing must save the last position and the 800 by 600 size set above as
                // "x,y,w,h" in window.txt.
                Assert.Equal(bounds.X + "," + bounds.Y + ",800,600", File.ReadAllText(Path.Combine(Run.Data, "window.txt")));
            }
        }

        [Fact]
        public void AwakeFollowsThePageAndThePowerSource()
        {
            var power = Path.Combine(Run.Root, "power");
            // The fake power folder gets a mains supply "AC" that is offline, and a battery "BAT0"
            // that is discharging at 50 %. PowerSource.Read turns that into Offline and percent
            // 0.5, with no high, low or critical band.
            foreach (var (supply, type, name, value) in new[] { ("AC", "Mains", "online", "0"), ("BAT0", "Battery", "status", "Discharging"), ("BAT0", "Battery", "capacity", "50") })
            {
                Directory.CreateDirectory(Path.Combine(power, supply));
                File.WriteAllText(Path.Combine(power, supply, "type"), type + "\n");
                File.WriteAllText(Path.Combine(power, supply, name), value + "\n");
            }
            using (var run = new Run())
                try
                {
                    // 0x80000000 is ES_CONTINUOUS alone, which clears the keep-awake request; an
                    // empty "why" means nothing overrode the page.
                    run.Type("{\"cmd\":\"awake\",\"on\":false}");
                    run.Expect("SetThreadExecutionState(0x80000000)");
                    run.Expect("web hears {\"awake\":false,\"why\":\"\"}");
                    run.Type("{\"cmd\":\"awake\",\"on\":true}");
                    // 0x80000001 is ES_CONTINUOUS with ES_SYSTEM_REQUIRED, so the request is held.
                    run.Expect("SetThreadExecutionState(0x80000001)");
                    run.Expect("web hears {\"awake\":true,\"why\":\"\"}");
                    // From here the power getter reads the fake folder instead of
                    // /sys/class/power_supply.
                    Environment.SetEnvironmentVariable("POCKETCREW_POWER_SUPPLY", power);
                    run.Type("{\"cmd\":\"awake\",\"on\":true}");
                    // With the mains offline, the window refuses the page's "on": it clears the
                    // request and tells the page why.
                    run.Expect("SetThreadExecutionState(0x80000000)");
                    run.Expect("web hears {\"awake\":false,\"why\":\"On battery, so this PC may sleep.");
                    // Once the mains supply reads online, the same request is granted again.
                    File.WriteAllText(Path.Combine(power, "AC", "online"), "1\n");
                    run.Type("{\"cmd\":\"awake\",\"on\":true}");
                    run.Expect("SetThreadExecutionState(0x80000001)");
                    run.On(() => run.Window.Close());
                    // Closing the window must drop the request.
                    run.Expect("SetThreadExecutionState(0x80000000)");
                }
                finally { Environment.SetEnvironmentVariable("POCKETCREW_POWER_SUPPLY", null); }
        }

        [Fact]
        public void OnlyHelperPagesStayAndOtherWebLinksGoToTheBrowser()
        {
            using (var run = new Run())
            {
                var origin = run.Field<string>("origin");
                // Pages under the helper's own origin load in the dashboard, and so does
                // about:blank.
                run.Type("go " + origin + "/view/notes");
                run.Expect("web shows " + origin + "/view/notes");
                run.Type("go about:blank");
                run.Expect("web shows about:blank");
                var opened = Opened(() =>
                {
                    foreach (var uri in new[] { "https://example.org/a", "http://127.0.0.1:9/a", "http://localhost:9/a", "file:///etc/hosts", "ftp://example.org/a" })
                    {
                        run.Type("go " + uri);
                        run.Expect("web cancels " + uri);
                        Assert.True(run.Field<bool>("ready"));  // the cancelled navigation keeps the dashboard
                    }
                    // Pop-ups follow a similar rule. Outside https and mailto: go to the browser;
                    // the loopback address on another port and a helper view page do not.
                    foreach (var uri in new[] { "https://example.org/pop", "http://127.0.0.1:9/pop", "mailto:crew@example.org", origin + "/view/pop" })
                        run.Type("open " + uri);
                });
                // The list is sorted by Opened, so its order does not depend on which xdg-open
                // finished first.
                Assert.Equal(new[] { "https://example.org/a", "https://example.org/pop", "mailto:crew@example.org" }, opened);
                // None of the pop-ups, not even the helper's own view page, may load a page into
                // the dashboard.
                Assert.DoesNotContain(run.Seen(), l => l.StartsWith("web shows http"));
            }
        }

        [Fact]
        public void MicrophoneOnlyForTheDashboard()
        {
            using (var run = new Run())
            {
                run.Type("mic");
                // Act asks with the page's Source, so the answer depends on which page is showing.
                run.Expect("web mic Allow");
                run.Type("{\"cmd\":\"view\",\"url\":\"" + run.Field<string>("origin") + "/view/a\"}");
                run.Expect("view shows");
                run.Type("view mic");
                // The viewer is denied even while it shows a helper page.
                run.Expect("view mic Deny");
                run.Type("{\"cmd\":\"lost\"}");
                run.Expect("web shows data:");
                // After "lost" the dashboard shows the data: waiting page, so the same request is
                // now denied.
                run.Type("mic");
                run.Expect("web mic Deny");
            }
        }

        [Fact]
        public void ViewerOpensOnlyWebAddressesIsPlacedAndCloses()
        {
            using (var run = new Run())
            {
                var view = run.Field<WebView2>("view");
                (Rectangle, bool) Placed(string rect) { run.Type("{\"cmd\":\"viewrect\"," + rect + "}"); return run.On(() => (view.Bounds, view.Visible)); }
                // An ftp: address must not open the viewer.
                run.Type("{\"cmd\":\"view\",\"url\":\"ftp://example.org/a\"}");
                run.Type("view mic");
                // WebView2.Type prints this when no CoreWebView2 exists for the second control.
                run.Expect("view is not open");
                run.Type("{\"cmd\":\"viewhello\"}");
                run.Expect("web hears {\"view\":{\"hello\":true}}");
                run.Type("{\"cmd\":\"view\",\"url\":\"" + run.Field<string>("origin") + "/view/a\"}");
                run.Expect("view shows");
                // A dpr of 1.5 scales every figure: x 10, y 20, w 200, h 100 become 15, 30, 300,
                // 150.
                Assert.Equal((new Rectangle(15, 30, 300, 150), true), Placed("\"x\":10,\"y\":20,\"w\":200,\"h\":100,\"dpr\":1.5,\"show\":true"));
                // "show" must be the JSON true; the string "true" hides the viewer, and a missing
                // dpr counts as 1.
                Assert.Equal((new Rectangle(10, 20, 200, 100), false), Placed("\"x\":10,\"y\":20,\"w\":200,\"h\":100,\"show\":\"true\""));
                // A zero width still sets the bounds but keeps the viewer hidden.
                Assert.Equal((new Rectangle(10, 20, 0, 100), false), Placed("\"x\":10,\"y\":20,\"w\":0,\"h\":100,\"show\":true"));
                Assert.Equal((new Rectangle(10, 20, 200, 100), true), Placed("\"x\":10,\"y\":20,\"w\":200,\"h\":100,\"show\":true"));
                run.Type("{\"cmd\":\"viewclose\"}");
                // Once the viewer is closed, a placement must neither move nor show it.
                Assert.Equal((new Rectangle(10, 20, 200, 100), false), Placed("\"x\":1,\"y\":2,\"w\":300,\"h\":300,\"show\":true"));
                run.Type("{\"cmd\":\"view\",\"url\":\"" + run.Field<string>("origin") + "/view/b\"}");
                run.Expect("view shows");
                Assert.True(Placed("\"x\":10,\"y\":20,\"w\":200,\"h\":100,\"show\":true").Item2);
                // The viewer posts the JSON string "esc", which reaches WebMessageReceived. The
                // window must close the viewer and tell the dashboard.
                run.Type("view \"esc\"");
                run.Expect("web hears {\"view\":{\"closed\":true}}");
                Assert.False(run.On(() => view.Visible));
            }
        }

        [Fact]
        public void ViewerBrowsingIsReportedAndLeavesOnlyForMailAndViewOut()
        {
            using (var run = new Run())
            {
                var origin = run.Field<string>("origin");
                // Each viewer report carries its address, its title (here the page name), the back
                // and forward flags, and loading false once the page has arrived.
                string Heard(string page, bool back, bool fwd) => run.Expect("web hears {\"view\":{\"url\":\"" + origin + "/view/" + page + "\",\"title\":\"" + page + "\",\"back\":" + back.ToString().ToLower() + ",\"fwd\":" + fwd.ToString().ToLower() + ",\"loading\":false}}");
                run.Type("{\"cmd\":\"view\",\"url\":\"" + origin + "/view/a\"}");
                Heard("a", false, false);
                run.Type("view go " + origin + "/view/b");
                Heard("b", true, false);
                // Going back from b to a reverses the flags: no back, but forward.
                run.Type("{\"cmd\":\"viewnav\",\"go\":\"back\"}");
                Heard("a", false, true);
                run.Type("{\"cmd\":\"viewnav\",\"go\":\"forward\"}");
                Heard("b", true, false);
                run.Type("{\"cmd\":\"viewnav\",\"go\":\"reload\"}");
                // A reload first reports loading true, before the page arrives again.
                run.Expect("\"loading\":true");
                Heard("b", true, false);
                // A pop-up from the viewer opens inside the viewer, and its history grows.
                run.Type("view open " + origin + "/view/c");
                Heard("c", true, false);
                var opened = Opened(() =>
                {
                    // A mailto: pop-up goes to the browser, and an ftp: link is cancelled without
                    // being handed on. "viewout" hands the viewer's current page, c, to the
                    // browser.
                    run.Type("view open mailto:crew@example.org");
                    run.Type("view go ftp://example.org/a");
                    run.Expect("view cancels ftp://example.org/a");
                    run.Type("{\"cmd\":\"viewout\"}");
                });
                Assert.Equal(new[] { origin + "/view/c", "mailto:crew@example.org" }, opened);
            }
        }
    }
}
