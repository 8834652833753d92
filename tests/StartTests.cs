/*
 * One window per session, and the window's place across runs.
 */
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace PocketCrew.Tests
{
    public class StartTests
    {
        /// <summary>
        /// Saved window place, read as x,y,width,height with an optional ",max" flag after them.
        /// </summary>
        static readonly string Place = Path.Combine(Run.Data, "window.txt");

        [Fact]
        public void SecondLaunchBringsTheFirstWindowBackRestored()
        {
            File.Delete(Place);
            using (var run = new Run(helper: false, main: true))
            {
                run.Type("{\"cmd\":\"min\"}");
                run.Expect("ShowWindow");
                Assert.True(run.On(() => Native.IsIconic(run.Window.Handle)));
                // A second launch from the test thread must hand off to the running window, not
                // open another.
                typeof(MainWindow).Assembly.EntryPoint.Invoke(null, null);
                // Win32 show command 9 restores the minimised window.
                Assert.EndsWith(", 9)", run.Expect("ShowWindow"));
                Assert.False(run.On(() => Native.IsIconic(run.Window.Handle)));
                // Only the first launch's form is open, so the second made no window.
                Assert.Single(Application.OpenForms);
            }
        }

        [Fact]
        public void PlaceIsRestoredAndSavedWithMax()
        {
            Directory.CreateDirectory(Run.Data);
            File.WriteAllText(Place, "150,120,700,600,max");
            using (var run = new Run(helper: false))
            {
                // Show command 3 maximises, yet Bounds still report the saved normal place.
                Assert.EndsWith(", 3)", run.Expect("ShowWindow"));
                Assert.Equal(new Rectangle(150, 120, 700, 600), run.On(() => run.Window.Bounds));
            }
            // Closing writes the place back unchanged, max flag kept.
            Assert.Equal("150,120,700,600,max", File.ReadAllText(Place));
        }

        [Theory]
        [InlineData(null)]
        [InlineData("150,120,seven,600")]
        [InlineData("5000,5000,700,600")]
        public void MissingBadOrOffScreenPlaceFallsBack(string saved)
        {
            Directory.CreateDirectory(Run.Data);
            if (saved == null) File.Delete(Place); else File.WriteAllText(Place, saved);
            var area = Screen.PrimaryScreen.WorkingArea;
            // Missing or unparsable places fall back to a default size 40 pixels inside the
            // working area; off-screen ones keep the saved 700×600.
            Size size = saved == null || saved.Contains("seven") ? new Size(System.Math.Min(1180, area.Width - 40), System.Math.Min(820, area.Height - 40)) : new Size(700, 600);
            // Defaults are centred, e.g. a 1920×1040 working area gives 1180×820 at (370,110);
            // off-screen places move to the working area's corner.
            var expected = saved == null || saved.Contains("seven") ? new Rectangle(area.X + (area.Width - size.Width) / 2, area.Y + (area.Height - size.Height) / 2, size.Width, size.Height) : new Rectangle(area.Location, size);
            using (var run = new Run(helper: false))
                Assert.Equal(expected, run.On(() => run.Window.Bounds));
            // A window that is not maximised is saved without the max flag.
            Assert.Equal(expected.X + "," + expected.Y + "," + expected.Width + "," + expected.Height, File.ReadAllText(Place));
        }
    }
}
