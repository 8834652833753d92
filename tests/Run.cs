/*
 * The tests' harness: one window at a time, made as Program makes it on the one UI thread, with
 * the helper stand-in beside it, their own data and home folders, and every line that the window,
 * the Win32 stand-in and the helper print kept for the test to wait on.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PocketCrew.Tests
{
    sealed class Run : IDisposable
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "pocketcrew-tests-" + Process.GetCurrentProcess().Id);
        public static readonly string Home = Path.Combine(Root, "home"), Data = Path.Combine(Root, "data", "PocketCrewTest");
        public static readonly string StateFile = Path.Combine(Home, "pc-window.json"), Opened = Path.Combine(Root, "opened.txt");
        /// <summary>
        /// What was printed so far: the window's standard output, the helper's, and the Win32
        /// stand-in's standard error, which goes to a file.
        /// </summary>
        static readonly List<string> printed = new List<string>();
        static readonly string errors = Path.Combine(Root, "stderr.txt");

        [DllImport("libc")] static extern int open(string path, int flags, int mode);
        [DllImport("libc")] static extern int dup2(int from, int to);

        static Run()
        {
            Directory.CreateDirectory(Home);
            Environment.SetEnvironmentVariable("POCKETCREW_TEST", "1");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            Environment.SetEnvironmentVariable("CLAUDE_TALK_HOME", Home);
            // A recording xdg-open stands first on PATH, for what goes to the default browser.
            Directory.CreateDirectory(Path.Combine(Root, "bin"));
            File.WriteAllText(Path.Combine(Root, "bin", "xdg-open"), "#!/bin/sh\necho \"$1\" >> \"" + Opened + "\"\n");
            Process.Start("chmod", "+x \"" + Path.Combine(Root, "bin", "xdg-open") + "\"").WaitForExit();
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
            Console.SetOut(new Lines());
            dup2(open(errors, 0x241 /* O_WRONLY | O_CREAT | O_TRUNC */, 0x1a4), 2);
            Application.EnableVisualStyles();
            var ui = new Thread(() => { foreach (var run in windows.GetConsumingEnumerable()) try { run(); } catch (Exception e) { Console.WriteLine(e); } }) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
        }

        /// <summary>
        /// Every window runs on this one UI thread, one after another: Mono's Windows Forms posts
        /// to a synchronisation context bound to the first thread that used it.
        /// </summary>
        static readonly BlockingCollection<Action> windows = new BlockingCollection<Action>();

        sealed class Lines : StringWriter { public override void WriteLine(string line) { lock (printed) printed.Add(line); } }

        public MainWindow Window;
        public Process Helper;
        int mark;

        /// <summary>
        /// Starts the helper unless told not to, then the window, and waits until it has started.
        /// </summary>
        public Run(bool helper = true, bool main = false)
        {
            lock (printed) mark = All().Count;
            if (helper) StartHelper();
            windows.Add(() => { if (main) typeof(MainWindow).Assembly.EntryPoint.Invoke(null, null); else Application.Run(Window = new MainWindow()); });
            // A quick hello can supersede the waiting page before it shows.
            try { Expect(helper ? "web shows http" : "web shows data:"); }
            catch { Dispose(); throw; }
            Window = Window ?? Application.OpenForms.OfType<MainWindow>().Single();
        }

        /// <summary>
        /// Starts the helper stand-in, which writes its state file under the home given.
        /// </summary>
        public void StartHelper(string home = null)
        {
            home = home ?? Home;
            File.Delete(Path.Combine(home, "pc-window.json"));
            var script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "helper.py");
            var start = new ProcessStartInfo("python3", "\"" + Path.GetFullPath(script) + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
            start.EnvironmentVariables["CLAUDE_TALK_HOME"] = home;
            Helper = Process.Start(start);
            Helper.OutputDataReceived += (s, e) => { if (e.Data != null) lock (printed) printed.Add(e.Data); };
            Helper.BeginOutputReadLine();
            for (int i = 0; i < 100 && !File.Exists(Path.Combine(home, "pc-window.json")); i++) Thread.Sleep(50);
        }

        /// <summary>
        /// Runs the call on the window's UI thread.
        /// </summary>
        public T On<T>(Func<T> call) => (T)Window.Invoke(call);
        public void On(Action call) => Window.Invoke(call);
        /// <summary>
        /// One line of the page console, as typed.
        /// </summary>
        public void Type(string line) => On(() => WebView2.Type(line));
        public T Field<T>(string name) => On(() => (T)typeof(MainWindow).GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(Window));
        public void Call(string name, params object[] args) => On(() => typeof(MainWindow).GetMethod(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(Window, args));

        /// <summary>
        /// Every line so far, the stand-in's standard error read in as it grows; Expect blanks the
        /// lines it has taken.
        /// </summary>
        static List<string> All()
        {
            var errs = File.ReadAllLines(errors);
            printed.AddRange(errs.Skip(errorsRead));
            errorsRead = errs.Length;
            return printed;
        }
        static int errorsRead;
        public List<string> Seen() { lock (printed) return All().Skip(mark).Where(l => l != null).ToList(); }
        /// <summary>
        /// Waits for a line of this run that holds the text and has not been taken yet.
        /// </summary>
        public string Expect(string text)
        {
            for (var wait = Stopwatch.StartNew(); wait.ElapsedMilliseconds < 10000; Thread.Sleep(50))
                lock (printed)
                {
                    var all = All();
                    int i = all.FindIndex(mark, l => l != null && l.Contains(text));
                    if (i >= 0) { var line = all[i]; all[i] = null; return line; }
                }
            throw new Xunit.Sdk.XunitException("never printed: " + text + "\n" + string.Join("\n", Seen()));
        }

        public void Dispose()
        {
            var window = Window ?? Application.OpenForms.OfType<MainWindow>().SingleOrDefault();
            try { if (window != null && !window.IsDisposed) window.Invoke(new Action(window.Close)); } catch (ObjectDisposedException) { }
            // A closed window's timers tick on, and its retries would crowd the next run's helper
            // and Mono's thread pool; they are stopped on the UI thread once the window is gone.
            if (window != null)
                windows.Add(() => { foreach (var timer in typeof(MainWindow).GetFields(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Select(f => f.GetValue(window)).OfType<System.Windows.Forms.Timer>()) timer.Stop(); });
            if (Helper != null && !Helper.HasExited) Helper.Kill();
        }
    }
}
