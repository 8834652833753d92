/*
 * Keeps one window per session with a named mutex; a later launch signals a named auto-reset
 * event, which a background thread turns into a UI-thread Bring call.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace PocketCrew
{
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            // POCKETCREW_TEST=1 routes to a namespaced mutex/signal so a headless
            // test run never nudges or single-instance-collides with the app the
            // user has open. (Unset in production; the leading empty = the real one.)
            string ns = Environment.GetEnvironmentVariable("POCKETCREW_TEST") == "1" ? "Test" : "";

            // Single instance. Normal run is windowed appliance: no console.
            using (var mutex = new Mutex(true, @"Local\PocketCrewWindow" + ns, out bool created))
            {
                // Every launch opens the same named event; only the first listens, and each Set
                // wakes it once before it resets.
                var wake = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\PocketCrewWindowShow" + ns);
                // created is false when another process already holds the mutex, so this launch
                // signals and exits.
                if (!created) { wake.Set(); return; }   // second launch just raises this window

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                var w = new MainWindow();
                // WinForms Show/Location are thread-affine: raising the window from the
                // listener thread steals its thread affinity and the form then refuses to
                // construct, crashing the process outright. Marshal onto the UI thread.
                new Thread(() => { while (wake.WaitOne()) { try { w.BeginInvoke(new Action(w.Bring)); } catch { } } }) { IsBackground = true }.Start();
                // Run blocks until the window closes, keeping the mutex held for the window's
                // whole life.
                Application.Run(w);
            }
        }
    }
}
