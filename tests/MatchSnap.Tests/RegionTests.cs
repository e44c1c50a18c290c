/*
 * Tests the region picker and the FitMap arithmetic behind it. The UI tests open the picker from
 * MainForm, feed it Escape or a synthetic left drag, and check the region text and the first
 * settings line. The rest call RegionPicker.ScreenNumberOf and FitMap directly.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace MatchSnap.Tests
{
    public class RegionTests
    {
        static Form OpenPicker(App app)
        {
            app.WaitFor(a => a.Form.Visible && a.Button("Select").Enabled, "the main window back");
            app.Click("Select");
            Form picker = null;
            Ui.WaitFor(() => (picker = Ui.OpenForm("MatchSnap – select region")) != null && picker.Visible, "the picker");
            System.Threading.Thread.Sleep(300);   // its snapshot laid out
            return picker;
        }

        // A left-button drag over the snapshot; on one screen it is shown 1:1 from the top left.
        static void Drag(Form picker, Point from, Point to)
        {
            var canvas = Ui.Run(() => Ui.All(picker).OfType<Panel>().First(p => p.Dock == DockStyle.Fill));
            Ui.Raise(canvas, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, from.X, from.Y, 0));
            Ui.Raise(canvas, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, to.X, to.Y, 0));
            Ui.Raise(canvas, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, to.X, to.Y, 0));
        }

        [Fact]
        public void ADragGivesTheRegionShownAndSavedWhileEscapeAndATinyDragGiveNone()
        {
            using (var app = new App("0,0,0,0,9120\nmode=picture\n"))
            {
                var picker = OpenPicker(app);
                Ui.Raise(picker, "OnKeyDown", new KeyEventArgs(Keys.Escape));
                app.WaitFor(a => a.Form.Visible, "the main window back");
                Assert.Equal("No region selected", app.RegionText);

                picker = OpenPicker(app);
                // A 2×2 drag is too small to make a region, so the picker must stay open for the
                // next drag.
                Drag(picker, new Point(10, 10), new Point(12, 12));
                Assert.True(Ui.Run(() => picker.Visible && !picker.IsDisposed));
                // From (100,200) to (160,240) on a 1:1 snapshot gives x 100, y 200, width 60 and
                // height 40, saved with the port.
                Drag(picker, new Point(100, 200), new Point(160, 240));
                app.WaitFor(a => a.RegionText == "Region 60×40 on Screen 1", "the region");
                Assert.Equal("100,200,60,40,9120", File.ReadAllLines(Ui.SettingsFile)[0]);
            }
        }

        [Fact]
        public void ScreenNumberOfTakesTheScreenHoldingTheRegion()
        {
            // A region lying partly left of the primary screen still gives Screen 1 (numbering
            // starts at 1); a region on no screen gives 0.
            Assert.Equal(1, RegionPicker.ScreenNumberOf(new Rectangle(-10, 100, 50, 50)));
            Assert.Equal(0, RegionPicker.ScreenNumberOf(new Rectangle(-500, -500, 50, 50)));
        }

        [Fact]
        public void FitMapFitsClampsAndRoundsOutward()
        {
            // 3840×2160 fits 1920×1000 at 1000/2160, about 0.463, so it is about 1777.8 wide,
            // rounded out to 1778, and centred at x 71.
            var big = FitMap.Compute(new Size(3840, 2160), new Size(1920, 1000));
            Assert.Equal(new RectangleF(71, 0, 1778, 1000), big.Dst);
            // The third argument caps the scale at 1, so 800×600 is drawn unscaled and centred at
            // (560,200).
            var small = FitMap.Compute(new Size(800, 600), new Size(1920, 1000), 1f);
            Assert.Equal(1f, small.Scale);
            Assert.Equal(new RectangleF(560, 200, 800, 600), small.Dst);
            // 100-560 is below 0 and 900-200 = 700 is above 600, so both clamp to the image edges.
            Assert.Equal(new PointF(0, 600), small.ToImage(new Point(100, 900), new Size(800, 600)));
            Assert.Equal(new PointF(40, 50), small.ToImage(new Point(600, 250), new Size(800, 600)));
            // Left and top round down and right and bottom round up: 10.4→10, 20.6→20, 50.2→51,
            // 40.1→41, giving 41×21.
            Assert.Equal(new Rectangle(10, 20, 41, 21), FitMap.ToPixels(RectangleF.FromLTRB(10.4f, 20.6f, 50.2f, 40.1f)));
        }
    }
}
