/*
 * Captures every monitor once, shows one snapshot scaled down in a borderless topmost form over
 * the host screen, and turns a left-button drag into a rectangle in virtual-desktop pixels.
 * PickAsync chooses the starting screen, shows the PickerForm without blocking and returns a task
 * that completes with the form's Result when it closes, or null if it closed without a large
 * enough drag. Inside the form, Rescale builds the fitted copy and the FitMap. The paint and mouse
 * handlers use that same map, so Switch and RefreshSnapshots both drop any drag and call Rescale
 * to keep map, scaled and current in step.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Region = System.Drawing.Region;
using Timer = System.Windows.Forms.Timer;

namespace MatchSnap
{
    // Lets you pick the region by dragging over a snapshot of one monitor, with the selection's
    // size shown beside it. A bar along the top switches between monitors.
    public static class RegionPicker
    {
        // Sorted by position – Screen.AllScreens order is not guaranteed, which would let the
        // shortcut numbers disagree with the row of buttons.
        public static Screen[] OrderedScreens() =>
            Screen.AllScreens.OrderBy(s => s.Bounds.X).ThenBy(s => s.Bounds.Y).ToArray();

        // 1-based number of the screen that holds most of r, 0 if none does.
        public static int ScreenNumberOf(Rectangle r)
        {
            // The same ordering as the button row and the digit keys, so the returned number lines
            // up with both.
            Screen[] screens = OrderedScreens();
            int best = 0;
            long bestArea = 0;
            for (int i = 0; i < screens.Length; i++)
            {
                Rectangle overlap = Rectangle.Intersect(screens[i].Bounds, r);
                // Rectangle.Intersect gives an empty rectangle when there is no overlap, so area
                // is 0. The long cast keeps a very large overlap from overflowing int.
                long area = (long)overlap.Width * overlap.Height;
                // Strictly greater, so a tie keeps the earlier screen and no overlap at all leaves
                // best at 0. Example: a 100×100 region with 70 columns on screen 1 and 30 on
                // screen 2 scores 7000 against 3000 and gives 1.
                if (area > bestArea)
                {
                    bestArea = area;
                    best = i + 1;
                }
            }
            return best;
        }

        // previous is the last picked region; the picker opens on the screen that held it,
        // otherwise on the first screen other than the host.
        public static Task<Rectangle?> PickAsync(Screen host, Rectangle? previous)
        {
            Screen[] screens = OrderedScreens();
            int start = -1;
            if (previous != null)
                start = ScreenNumberOf(previous.Value) - 1;
            if (start < 0)
            {
                // Screens are compared by bounds, not by object. With a single monitor no screen
                // differs from the host, so start ends up 0.
                start = Array.FindIndex(screens, s => s.Bounds != host.Bounds);
                if (start < 0) start = 0;
            }

            // The form is shown modeless, so this method returns at once and the caller awaits the
            // task instead.
            var tcs = new TaskCompletionSource<Rectangle?>();
            var form = new PickerForm(screens, host.Bounds, start);
            // Result is read when the form closes. It stays null unless CanvasMouseUp set it, so
            // Escape, Cancel and right-click all complete the task with null.
            form.FormClosed += (o, e) => tcs.TrySetResult(form.Result);
            form.Show();
            form.Activate();
            return tcs.Task;
        }

        /// <summary>
        /// Returns null on any failure. PaintCanvas then shows the capture message for that screen,
        /// and Rescale leaves scaled null, which also blocks dragging.
        /// </summary>
        static Bitmap Capture(Rectangle b)
        {
            Bitmap bmp = null;
            try
            {
                // If creating the bitmap itself throws, bmp is still null and the catch has
                // nothing to dispose.
                bmp = new Bitmap(b.Width, b.Height, PixelFormat.Format32bppRgb);
                using (var gfx = Graphics.FromImage(bmp))
                    gfx.CopyFromScreen(b.X, b.Y, 0, 0, b.Size, CopyPixelOperation.SourceCopy);
                return bmp;
            }
            catch
            {
                // A copy that fails after the bitmap was made, e.g. while the session is locked.
                if (bmp != null) bmp.Dispose();
                return null;
            }
        }

        // Panel with double buffering (the flicker-free part of Control.DoubleBuffered, which is
        // protected in .NET Framework).
        sealed class Canvas : Panel
        {
            public Canvas()
            {
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                         ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            }
        }

        sealed class PickerForm : Form
        {
            const int WM_DPICHANGED = 0x02E0;
            static readonly Color Accent = Color.FromArgb(0, 170, 255);

            readonly Screen[] screens;
            readonly Rectangle hostBounds;      // physical pixel bounds of the starting screen
            readonly Bitmap[] snaps;            // full-res snapshot per screen
            readonly Canvas canvas = new Canvas();
            readonly Label hint = new Label();
            readonly Button[] screenButtons;
            readonly FlowLayoutPanel bar;
            readonly Font labelFont = new Font("Segoe UI", 11f, FontStyle.Bold);

            /// <summary>
            /// Toggled only by MoveBarAwayFrom. PlaceBar reads it to choose the top or bottom edge.
            /// </summary>
            bool barAtBottom;
            int current;
            Bitmap scaled;                      // snapshot scaled to fit the canvas
            FitMap map;

            bool dragging;
            PointF a, b;                        // selection corners, image pixels
            /// <summary>
            /// Set for the whole of RefreshSnapshots, so a second F5 or button press during the
            /// delay does nothing.
            /// </summary>
            bool refreshing;

            public Rectangle? Result { get; private set; }

            public PickerForm(Screen[] screens, Rectangle hostBounds, int initial)
            {
                this.screens = screens;
                this.hostBounds = hostBounds;
                // All snapshots are taken here, before the form is shown, so the picker cannot
                // appear in them.
                snaps = new Bitmap[screens.Length];
                for (int i = 0; i < screens.Length; i++)
                    snaps[i] = Capture(screens[i].Bounds);
                current = initial;

                Text = "MatchSnap – select region";
                FormBorderStyle = FormBorderStyle.None;
                StartPosition = FormStartPosition.Manual;
                // Scaling is switched off; the size is taken from the host screen's bounds.
                AutoScaleMode = AutoScaleMode.None;
                ShowInTaskbar = false;
                TopMost = true;
                KeyPreview = true;
                BackColor = Color.Black;
                Font = new Font("Segoe UI", 10f);

                // The picker covers its host screen exactly, in physical pixels.
                Bounds = hostBounds;

                bar = new FlowLayoutPanel
                {
                    AutoSize = true,
                    AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    WrapContents = false,
                    BackColor = Color.FromArgb(32, 32, 32),
                    Padding = new Padding(8, 6, 8, 6)
                };

                screenButtons = new Button[screens.Length];
                for (int i = 0; i < screens.Length; i++)
                {
                    // The for-loop variable is shared by every lambda, so each click handler gets
                    // its own copy of the index.
                    int idx = i;
                    Screen s = screens[i];
                    string t = "Screen " + (i + 1) + "  " + s.Bounds.Width + "×" + s.Bounds.Height;
                    if (s.Primary) t += "  main";
                    // The host is recognised by bounds, the same test PickAsync uses to skip it.
                    if (s.Bounds == hostBounds) t += "  (this one)";
                    Button btn = MakeButton(t);
                    btn.Click += (o, e) => Switch(idx);
                    screenButtons[i] = btn;
                    bar.Controls.Add(btn);
                }

                Button refresh = MakeButton("Refresh (F5)");
                refresh.Click += async (o, e) => await RefreshSnapshots();
                bar.Controls.Add(refresh);
                Button cancel = MakeButton("Cancel (Esc)");
                cancel.Click += (o, e) => Close();
                bar.Controls.Add(cancel);

                hint.AutoSize = true;
                hint.ForeColor = Color.Gainsboro;
                hint.Margin = new Padding(12, 9, 0, 0);
                hint.Text = "Drag around the match number. Keys 1–9 switch screens. This bar moves away from the mouse.";
                bar.Controls.Add(hint);

                canvas.Dock = DockStyle.Fill;
                canvas.BackColor = Color.Black;
                canvas.Cursor = Cursors.Cross;
                canvas.Paint += PaintCanvas;
                canvas.Resize += (o, e) => Rescale();
                canvas.MouseDown += CanvasMouseDown;
                canvas.MouseMove += CanvasMouseMove;
                canvas.MouseUp += CanvasMouseUp;

                // The canvas is docked to fill the form. The bar is not docked, so it floats over
                // the image once it is brought to the front.
                Controls.Add(canvas);
                Controls.Add(bar);
                bar.BringToFront();
                // The bar sizes itself to its buttons, so it is placed again whenever that size
                // settles or changes.
                bar.SizeChanged += (o, e) => PlaceBar();

                UpdateButtons();
            }

            // ----- toolbar -----

            void PlaceBar()
            {
                // When the bar is wider than the client area, the centred x would be negative and
                // is held at 0.
                int x = Math.Max(0, (ClientSize.Width - bar.Width) / 2);
                int y = barAtBottom ? ClientSize.Height - bar.Height : 0;
                bar.Location = new Point(x, y);
            }

            // The bar covers part of the screen, so it swaps ends rather than blocking the work
            // being done.
            void MoveBarAwayFrom(int mouseY)
            {
                int h = ClientSize.Height;
                bool wantBottom = barAtBottom;
                // Hysteresis: the bar drops to the bottom when the mouse enters the top third and
                // returns only when it enters the bottom third. Example: at a height of 1080 it
                // moves down below y 360 and back up above y 720. Between the two it stays where
                // it is.
                if (!barAtBottom && mouseY < h / 3) wantBottom = true;
                else if (barAtBottom && mouseY > h * 2 / 3) wantBottom = false;
                if (wantBottom == barAtBottom) return;
                barAtBottom = wantBottom;
                PlaceBar();
            }

            Button MakeButton(string text)
            {
                return new Button
                {
                    Text = text,
                    AutoSize = true,
                    AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    FlatStyle = FlatStyle.Flat,
                    ForeColor = Color.White,
                    BackColor = Color.FromArgb(60, 60, 60),
                    Padding = new Padding(10, 3, 10, 3),
                    Margin = new Padding(0, 0, 6, 0),
                    TabStop = false,
                    FlatAppearance = { BorderColor = Color.FromArgb(90, 90, 90) }
                };
            }

            void UpdateButtons()
            {
                for (int i = 0; i < screenButtons.Length; i++)
                    screenButtons[i].BackColor = i == current ? Accent
                                                              : Color.FromArgb(60, 60, 60);
            }

            // ----- screens -----

            void Switch(int idx)
            {
                // Out-of-range indexes, such as key 7 with three screens, are ignored. So is
                // reselecting the current screen, which would otherwise rebuild the scaled copy
                // and drop the drag.
                if (idx < 0 || idx >= screens.Length || idx == current) return;
                current = idx;
                // The drag corners are image pixels of the old screen, so they cannot carry over
                // to a different snapshot.
                dragging = false;
                bar.Visible = true;
                UpdateButtons();
                Rescale();
            }

            async Task RefreshSnapshots()
            {
                // Guards against a refresh starting while another is waiting out its delay.
                if (refreshing) return;
                refreshing = true;
                try
                {
                    // Hide the picker while the screens are re-read so the snapshots are clean.
                    Opacity = 0;
                    await Task.Delay(250);
                    // Escape during the delay closed and disposed the picker.
                    if (IsDisposed) return;
                    for (int i = 0; i < screens.Length; i++)
                    {
                        // Each old snapshot is disposed before it is replaced. A screen whose
                        // capture now fails is left with null.
                        if (snaps[i] != null) snaps[i].Dispose();
                        snaps[i] = Capture(screens[i].Bounds);
                    }
                }
                finally
                {
                    if (!IsDisposed) Opacity = 1;
                    refreshing = false;
                }
                // An early return after disposal skips these lines, so they only run on a live
                // form.
                dragging = false;
                bar.Visible = true;
                Rescale();
            }

            void Rescale()
            {
                if (scaled != null)
                {
                    scaled.Dispose();
                    scaled = null;
                }
                Bitmap src = snaps[current];
                Size area = canvas.ClientSize;
                // With no snapshot, or a canvas under 2 pixels in either direction, scaled stays
                // null. Painting then shows the message and MouseDown refuses to start a drag.
                if (src == null || area.Width < 2 || area.Height < 2)
                {
                    canvas.Invalidate();
                    return;
                }

                // Only scaled down: upscaling a screenshot adds nothing.
                map = FitMap.Compute(src.Size, area, 1f);
                // Example: a 2560×1440 snapshot in a 1920×1080 canvas gives scale min(1, 0.75,
                // 0.5625) = 0.5625, a 1440×810 image and Dst at (240, 135).
                Rectangle dst = Rectangle.Round(map.Dst);
                if (dst.Width < 1 || dst.Height < 1)
                {
                    canvas.Invalidate();
                    return;
                }

                scaled = new Bitmap(dst.Width, dst.Height, PixelFormat.Format32bppRgb);
                using (Graphics g = Graphics.FromImage(scaled))
                {
                    // Scale is capped at 1, so the else branch is an exact 1:1 copy, where
                    // nearest-neighbour keeps the pixels unchanged.
                    g.InterpolationMode = map.Scale < 1f ? InterpolationMode.HighQualityBicubic
                                                         : InterpolationMode.NearestNeighbor;
                    g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    // The whole source is drawn into the fitted size, so scaled matches Dst pixel
                    // for pixel and can be painted without further scaling.
                    g.DrawImage(src, new Rectangle(0, 0, dst.Width, dst.Height),
                                0, 0, src.Width, src.Height, GraphicsUnit.Pixel);
                }
                canvas.Invalidate();
            }

            // ----- drawing -----

            RectangleF Selection =>
                RectangleF.FromLTRB(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y),
                                    Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));

            void PaintCanvas(object sender, PaintEventArgs e)
            {
                Graphics g = e.Graphics;

                // Reached for a failed capture or a canvas too small to fit anything.
                if (snaps[current] == null || scaled == null)
                {
                    TextRenderer.DrawText(g, "Cannot capture this screen. Try Refresh (F5).", labelFont,
                        canvas.ClientRectangle, Color.Gray, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                    return;
                }

                // The scaled snapshot is drawn 1:1 at its fitted position.
                Rectangle dst = Rectangle.Round(map.Dst);
                g.DrawImageUnscaled(scaled, dst.Location);

                if (!dragging) return;

                RectangleF sel = Selection;
                // The selection is kept in image pixels and converted to canvas coordinates only
                // for drawing.
                Rectangle vr = Rectangle.Round(map.ToView(sel));

                // Everything in the snapshot except the selection is darkened, so the chosen area
                // stays at full brightness.
                using (var outside = new Region(dst))
                using (var dim = new SolidBrush(Color.FromArgb(140, 0, 0, 0)))
                {
                    outside.Exclude(vr);
                    g.FillRegion(dim, outside);
                }
                using (var pen = new Pen(Accent, 2f))
                    g.DrawRectangle(pen, vr);

                // The size is in image pixels, which are screen pixels of the captured monitor,
                // not canvas pixels.
                string dims = (int)Math.Round(sel.Width) + " × " + (int)Math.Round(sel.Height);
                SizeF size = g.MeasureString(dims, labelFont);
                // The label goes below and right of the selection. It moves to the left of the
                // right edge, or above the top, when it would run off the canvas.
                var lp = new PointF(vr.Right + 8, vr.Bottom + 6);
                if (lp.X + size.Width > canvas.Width) lp.X = vr.Right - size.Width;
                if (lp.Y + size.Height > canvas.Height) lp.Y = vr.Top - size.Height - 6;
                using (var bg = new SolidBrush(Color.FromArgb(200, 0, 0, 0)))
                    g.FillRectangle(bg, lp.X - 4, lp.Y - 2, size.Width + 8, size.Height + 4);
                g.DrawString(dims, labelFont, Brushes.White, lp);
            }

            // ----- mouse -----

            void CanvasMouseDown(object sender, MouseEventArgs e)
            {
                // A right click anywhere on the canvas cancels, leaving Result null.
                if (e.Button == MouseButtons.Right)
                {
                    Close();
                    return;
                }
                // No scaled copy means map may be stale or unset, so no drag starts.
                if (e.Button != MouseButtons.Left || scaled == null) return;
                dragging = true;
                // Hidden while dragging. A successful drag closes the form; a too-small one, or a
                // switch or refresh that drops the drag, shows it again.
                bar.Visible = false;
                // Both corners start at the press point, clamped into the image, so a press on the
                // black margin snaps to the nearest edge.
                a = b = map.ToImage(e.Location, snaps[current].Size);
                canvas.Invalidate();
            }

            void CanvasMouseMove(object sender, MouseEventArgs e)
            {
                // Outside a drag, mouse movement only decides where the bar sits.
                if (!dragging)
                {
                    MoveBarAwayFrom(e.Y);
                    return;
                }
                b = map.ToImage(e.Location, snaps[current].Size);
                canvas.Invalidate();
            }

            void CanvasMouseUp(object sender, MouseEventArgs e)
            {
                if (!dragging || e.Button != MouseButtons.Left) return;
                b = map.ToImage(e.Location, snaps[current].Size);
                // Fractional corners are widened to whole pixels. Example: corners (10.4, 20.6)
                // and (50.2, 30.1) give left 10, top 20, right 51, bottom 31, a 41×11 rectangle.
                Rectangle r = FitMap.ToPixels(Selection);
                // Anything under 4 pixels wide or high is treated as a click, not a selection.
                if (r.Width < 4 || r.Height < 4)
                {
                    // Too small to be intentional – keep the picker open.
                    dragging = false;
                    bar.Visible = true;
                    canvas.Invalidate();
                    return;
                }
                // The snapshot is a 1:1 capture of this screen's bounds, so adding its origin
                // gives desktop coordinates. Example: on a screen at (1920, 0), image rectangle
                // (100, 50, 200, 80) becomes (2020, 50, 200, 80).
                Point origin = screens[current].Bounds.Location;
                r.Offset(origin);
                Result = r;
                // The form is made invisible before closing.
                Opacity = 0;
                Close();
            }

            protected override void OnKeyDown(KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Escape)
                {
                    Close();
                    return;
                }
                if (e.KeyCode == Keys.F5)
                {
                    RefreshSnapshots();
                    return;
                }
                // D1 to D9 map to indexes 0 to 8. Keys beyond the screen count are dropped by
                // Switch.
                if (e.KeyCode >= Keys.D1 && e.KeyCode <= Keys.D9)
                    Switch((int)(e.KeyCode - Keys.D1));
                else if (e.KeyCode >= Keys.NumPad1 && e.KeyCode <= Keys.NumPad9)
                    Switch((int)(e.KeyCode - Keys.NumPad1));
                base.OnKeyDown(e);
            }

            // The picker stays on its host screen, so a DPI change is ignored and sizing is left
            // entirely to Bounds.
            protected override void WndProc(ref Message m)
            {
                // The message is answered as handled without reaching the base form, so Windows'
                // suggested resize is not applied.
                if (m.Msg == WM_DPICHANGED)
                {
                    m.Result = IntPtr.Zero;
                    return;
                }
                base.WndProc(ref m);
            }

            protected override void OnShown(EventArgs e)
            {
                base.OnShown(e);
                Bounds = hostBounds;        // final word, after creation and layout
                PlaceBar();
                Rescale();
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    // Every snapshot and the scaled copy are owned by this form and released with
                    // it.
                    foreach (var b in snaps)
                        if (b != null) b.Dispose();
                    if (scaled != null) scaled.Dispose();
                    labelFont.Dispose();
                }
                base.Dispose(disposing);
            }
        }
    }
}
