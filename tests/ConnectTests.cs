/*
 * Connecting to the helper, going back to waiting and reconnecting, and presence.
 */
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace PocketCrew.Tests
{
    public class ConnectTests
    {
        [Fact]
        public void WaitsThroughMissingStateAndWrongTokenThenLoadsTheDashboard()
        {
            // Deleting the state file before the window starts means it has nothing to connect
            // with, so it can only wait.
            File.Delete(Run.StateFile);
            using (var run = new Run(helper: false))
            {
                var elsewhere = Path.Combine(Run.Root, "elsewhere");
                // The helper writes its state into a separate folder, so the window cannot see it
                // until the test copies the file in.
                run.StartHelper(elsewhere);
                var state = File.ReadAllText(Path.Combine(elsewhere, "pc-window.json"));
                // The token is the first run of 32 lowercase hex digits in that state; the test
                // swaps it for 32 zeros to make a state whose token is wrong.
                var token = System.Text.RegularExpressions.Regex.Match(state, "[0-9a-f]{32}").Value;
                Thread.Sleep(2500);
                File.WriteAllText(Run.StateFile, state.Replace(token, new string('0', 32)));
                Thread.Sleep(2500);
                // Neither the missing file nor the wrong token may have led to a dashboard load,
                // which would print a "web shows http" line.
                Assert.DoesNotContain(run.Seen(), l => l.StartsWith("web shows http"));
                File.WriteAllText(Run.StateFile, state);
                // With the real state in place the dashboard must load, and the token must be
                // passed after "#t=" in the address.
                Assert.Matches(@"^web shows http://127\.0\.0\.1:\d+/#t=" + token + " ", run.Expect("web shows http"));
            }
        }

        [Fact]
        public void LostCrashAndFailedNavigationWaitAndReconnect()
        {
            // Each cause must send the dashboard back to the waiting page, the data: page whose
            // text begins "PC PocketCrew", and then reconnect. "crash" raises ProcessFailed. A GET
            // of /missing does not answer 200, so Read returns null and the navigation completes
            // failed.
            using (var run = new Run())
                foreach (var cause in new[] { "{\"cmd\":\"lost\"}", "crash", "go " + run.Field<string>("origin") + "/missing" })
                {
                    run.Type(cause);
                    run.Expect("web shows data: PC PocketCrew");
                    run.Expect("web shows http");
                }
        }

        [Fact]
        public void LockUnlockAndClosingReachTheHelperAndThePage()
        {
            using (var run = new Run())
            {
                foreach (var locked in new[] { true, false })
                {
                    // Run.Call invokes the window's session-switch handler directly, so no real
                    // lock is needed. Each lock and unlock must reach the page as a posted message
                    // and the helper as a presence report.
                    run.Call("OnSessionSwitch", null, new SessionSwitchEventArgs(locked ? SessionSwitchReason.SessionLock : SessionSwitchReason.SessionUnlock));
                    var flag = locked ? "true" : "false";
                    run.Expect("web hears {\"locked\":" + flag + "}");
                    run.Expect("presence {\"seen\":true,\"locked\":" + flag + "}");
                }
                // RemoteConnect is neither a lock nor an unlock, and the check after closing
                // expects it to have produced no presence line.
                run.Call("OnSessionSwitch", null, new SessionSwitchEventArgs(SessionSwitchReason.RemoteConnect));
                run.On(() => run.Window.Close());
                run.Expect("presence {\"closed\":true}");
                Assert.DoesNotContain(run.Seen(), l => l.StartsWith("presence"));
            }
        }
    }
}
