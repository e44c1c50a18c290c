/*
 * Lets the operator pick a screen rectangle, then on each timer tick captures it and either runs
 * OCR to pull out a number or encodes an enlarged PNG, handing the result to the server object to
 * publish. Picking and broadcasting are separate steps: region is what the picker returned,
 * broadcastRegion is what Tick captures, and only OnSet copies one into the other and starts the
 * server, the USB bridge and the timer. In text mode a number is published only after two equal
 * reads in a row, together with a certainty flag, and an unchanged value is re-published on an
 * interval. UpdateStatus rebuilds all status text from the fields; server, USB and network events
 * reach it through BeginInvoke on the UI thread. Region, port, mode and colours are saved to a
 * small text file under the user's application data folder and read back at startup.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MatchSnap
{
    /// <summary>
    /// PC app: the operator selects a screen area with the match number and clicks Set.
    /// Then, every half second, the app captures that area, finds the number with Windows
    /// OCR and broadcasts it — either as text or as a picture ("Make it Snap").
    /// </summary>
    public sealed class MainForm : Form
    {
        /// <summary>
        /// Only the starting value of the port box; a saved port within 1024..65535 replaces it in
        /// LoadSettings.
        /// </summary>
        private const int DefaultPort = 8765;
        private const int TickMs = 500;            // how often the region is captured
        /// <summary>
        /// Checked on every tick, so with 500 ms ticks an unchanged number goes out again on about
        /// every fourth tick.
        /// </summary>
        private const int SendEveryMs = 2000;      // resend an unchanged number this often
        /// <summary>
        /// Measured from lastGoodReadMs; inside this window a failed or differing read keeps the
        /// certainty that was last sent.
        /// </summary>
        private const int UnsureAfterMs = 3000;    // tablets may still display the old number this long
        /// <summary>
        /// Example: a 40 px high selection is scaled by min(8, 240/40) = 6 to 240 px; a 12 px one
        /// would need 20 but is capped at 8, giving 96 px.
        /// </summary>
        private const int RefineHeight = 240;      // upscale very small regions (picture mode)
        /// <summary>
        /// Since ticks come every 500 ms, a picture goes out on the first tick at or after 1750 ms,
        /// in practice about every 2000 ms.
        /// </summary>
        private const int PictureResendMs = 1750;  // re-send the picture this often

        /// <summary>
        /// Written by OnInstallDriver and read by UsbText, which compares "installing" and
        /// "installed" literally and shows any other non-null text as detail.
        /// </summary>
        private string driverState;                                          // null|installing|installed|error text
        /// <summary>
        /// Recomputed on each access; SaveSettings creates the folder before writing.
        /// </summary>
        private static string SettingsPath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MatchSnap", "settings.txt");

        private readonly Button selectBtn = new Button();
        private readonly Button setBtn = new Button();
        private readonly Button colorBtn = new Button();
        private readonly Button driverBtn = new Button();
        private readonly NumericUpDown portBox = new NumericUpDown();
        private readonly Label regionLabel = new Label();
        private readonly PictureBox preview = new PictureBox();
        private readonly Label statusLabel = new Label();
        /// <summary>
        /// This is the Windows Forms timer, so Tick and every field it touches run on the UI thread
        /// and need no locking.
        /// </summary>
        private readonly Timer timer = new Timer();
        private readonly SnapServer server = new SnapServer();
        private readonly AdbBridge usb = new AdbBridge();
        private readonly ComboBox modeBox = new ComboBox();
        private readonly Label readLabel = new Label();
        /// <summary>
        /// Monotonic time base for lastGoodReadMs and lastSentMs, where -1 means "never".
        /// </summary>
        private readonly Stopwatch clock = Stopwatch.StartNew();

        private Color backColor = ColorForm.DefaultBack;
        private Color textColor = ColorForm.DefaultText;
        private bool textMode = true;
        /// <summary>
        /// Created lazily by EnsureReader when text mode is chosen; TextTick uses it without a null
        /// check, relying on that.
        /// </summary>
        private NumberReader reader;
        /// <summary>
        /// The async tick can be entered again while an OCR pass is awaited; this flag makes
        /// TextTick skip such ticks.
        /// </summary>
        private bool reading;
        private string candidate;            // number seen this tick
        private string confirmed;            // number seen twice in a row (what is broadcast)
        private bool sure;                   // confirmed and matches the last completed OCR
        /// <summary>
        /// Last values passed to PublishText; compared to decide whether to resend, and reused as
        /// the fallback certainty in TextTick.
        /// </summary>
        private string sentText;
        private bool sentSure;
        private long lastGoodReadMs = -1;
        private long lastSentMs = -1;
        /// <summary>
        /// Set by Select; it only becomes the captured area when Set copies it to broadcastRegion.
        /// </summary>
        private Rectangle? region;
        private Rectangle? broadcastRegion;
        /// <summary>
        /// Set by Grab on failure and by Tick's catch, cleared by the next successful Grab; while
        /// non-null the status turns orange.
        /// </summary>
        private string captureError;
        /// <summary>
        /// Raw OCR text of the last pass, shortened for display by Seen().
        /// </summary>
        private string lastSeen = "";

        public MainForm()
        {
            Text = "MatchSnap";
            Font = new Font("Segoe UI", 9f);
            AutoScaleMode = AutoScaleMode.Dpi;
            StartPosition = FormStartPosition.CenterScreen;

            // CurrentAutoScaleDimensions is the current DPI under AutoScaleMode.Dpi; at 144 DPI
            // scale is 1.5 and the client area becomes 960×690.
            var scale = CurrentAutoScaleDimensions.Width / 96f;
            ClientSize = new Size((int)(640 * scale), (int)(460 * scale));
            MinimumSize = new Size((int)(380 * scale), (int)(300 * scale));

            selectBtn.Text = "Select";
            setBtn.Text = "Set";
            colorBtn.Text = "Set Color";
            driverBtn.Text = "Install USB driver";
            driverBtn.Visible = false;
            driverBtn.ForeColor = Color.FromArgb(200, 80, 0);
            // Hidden at first; UsbText decides its visibility on every status update.
            driverBtn.Click += async (o, e) => await OnInstallDriver();
            foreach (var b in new Button[] { selectBtn, setBtn, colorBtn, driverBtn })
            {
                b.AutoSize = true;
                b.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                b.Padding = new Padding(14, 4, 14, 4);
                b.Margin = new Padding(0, 0, 8, 0);
            }

            selectBtn.Click += async (o, e) => await OnSelect();
            setBtn.Click += (o, e) => OnSet();
            colorBtn.Click += (o, e) => OnSetColor();

            var portLabel = new Label { Text = "Port", AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(12, 0, 4, 0) };
            // Minimum and Maximum must be set before Value, because the control's default maximum
            // of 100 would reject 8765.
            portBox.Minimum = 1024; portBox.Maximum = 65535; portBox.Value = DefaultPort;
            portBox.Width = (int)(80 * scale); portBox.Anchor = AnchorStyles.Left;

            var modeLabel = new Label { Text = "Send", AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(12, 0, 4, 0) };
            modeBox.DropDownStyle = ComboBoxStyle.DropDownList;
            // Index 0 means text and 1 means picture; OnModeChanged and the constructor rely on
            // this order.
            modeBox.Items.AddRange(new object[] { "Text (read the number)", "Picture" });
            modeBox.Width = (int)(160 * scale);
            modeBox.SelectedIndexChanged += (o, e) => OnModeChanged();

            regionLabel.AutoSize = true;
            regionLabel.Anchor = AnchorStyles.Left;
            regionLabel.Margin = new Padding(12, 0, 0, 0);
            regionLabel.ForeColor = Color.DimGray;

            var flow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                WrapContents = true,
                Padding = new Padding(8)
            };
            flow.Controls.AddRange(new Control[] { selectBtn, setBtn, colorBtn, driverBtn, portLabel, portBox, modeLabel, modeBox, regionLabel });
            // The top margin of 6 lines labels and inputs up with the taller buttons in the same
            // wrapping row.
            foreach (Control c in flow.Controls)
                if (c is Label || c is NumericUpDown || c is ComboBox || c is TextBox)
                    c.Margin = new Padding(c.Margin.Left, 6, c.Margin.Right, 0);

            preview.Dock = DockStyle.Fill;
            preview.SizeMode = PictureBoxSizeMode.Zoom;
            preview.BackColor = Color.FromArgb(24, 24, 24);
            preview.Margin = new Padding(8, 0, 8, 0);
            preview.Paint += PaintPreviewHint;

            readLabel.Dock = DockStyle.Fill;
            readLabel.AutoSize = true;
            readLabel.Padding = new Padding(8, 6, 8, 0);
            readLabel.Font = new Font("Segoe UI", 16f, FontStyle.Bold);

            statusLabel.Dock = DockStyle.Fill;
            statusLabel.AutoSize = true;
            statusLabel.Padding = new Padding(8, 6, 8, 8);
            statusLabel.Font = new Font("Segoe UI", 10.5f, FontStyle.Bold);

            var panel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4
            };
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // The preview row takes whatever height the three auto-sized rows leave.
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            panel.Controls.Add(flow, 0, 0);
            panel.Controls.Add(preview, 0, 1);
            panel.Controls.Add(readLabel, 0, 2);
            panel.Controls.Add(statusLabel, 0, 3);
            Controls.Add(panel);

            timer.Interval = TickMs;
            // Tick catches its own exceptions, so the async lambda does not crash the message loop
            // on a failed tick.
            timer.Tick += async (o, e) => await Tick();

            // These events may fire on other threads, so UpdateStatus is marshalled with
            // BeginInvoke; the empty catch covers the form closing between the check and the call.
            server.ClientsChanged += () =>
            {
                if (IsHandleCreated && !IsDisposed)
                {
                    try { BeginInvoke((Action)UpdateStatus); } catch { }
                }
            };
            usb.Changed += () =>
            {
                if (IsHandleCreated && !IsDisposed)
                {
                    try { BeginInvoke((Action)UpdateStatus); } catch { }
                }
            };
            NetworkChange.NetworkAddressChanged += (o, e) =>
            {
                if (IsHandleCreated && !IsDisposed)
                {
                    try { BeginInvoke((Action)UpdateStatus); } catch { }
                }
            };

            // LoadSettings runs first so ApplyColors publishes the saved colours, and
            // SelectedIndex is set after it, which fires OnModeChanged and may fall back to
            // picture when OCR is unavailable.
            LoadSettings();
            ApplyColors();
            modeBox.SelectedIndex = textMode ? 0 : 1;
            UpdateStatus();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // A region restored from settings gets its preview here, once the window exists; a
            // failed Grab returns null, which ShowPreview ignores.
            if (region.HasValue) ShowPreview(Grab(region.Value));
        }

        // ---------------------------------------------------------------- Select

        private async Task OnSelect()
        {
            selectBtn.Enabled = false;
            var oldOpacity = Opacity;
            try
            {
                var host = Screen.FromControl(this);
                Opacity = 0;                           // the window itself must not count as screen content
                Hide();
                await Task.Delay(300);                 // let the window really disappear
                // A null result means the pick was cancelled and region stays as it was;
                // broadcastRegion is never touched here, so broadcasting continues until Set.
                var picked = await RegionPicker.PickAsync(host, region);
                if (picked.HasValue)
                {
                    region = picked;
                    // Let the overlay close before capturing the preview.
                    await Task.Delay(300);
                    ShowPreview(Grab(region.Value));
                    SaveSettings();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Screen capture failed: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                // Runs on success, cancel and failure alike, so the window always comes back and
                // Select is re-enabled.
                Show();
                Opacity = oldOpacity;
                Activate();
                selectBtn.Enabled = true;
                UpdateStatus();
            }
        }

        private void OnSet()
        {
            if (!region.HasValue)
            {
                MessageBox.Show(this, "Click Select first and drag a region.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            int port = (int)portBox.Value;
            try
            {
                // The server is restarted only when it is stopped or the port changed; otherwise
                // the running server is left as is.
                if (!server.IsRunning || server.Port != port) server.Start(port);
            }
            catch (SocketException ex)
            {
                MessageBox.Show(this,
                    "Port " + port + " cannot be used (another program may be using it). Please choose another port.\n\n" + ex.Message,
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Called on every Set, even when the port is unchanged.
            usb.Start(port);
            // From here each tick captures this rectangle; later selections show a hint in
            // UpdateStatus until Set is clicked again.
            broadcastRegion = region;
            SaveSettings();
            // Clears the confirmation, so the new area must yield the same number twice before
            // anything is sent.
            ResetSending();
            // Stop before Start restarts the interval, so the next timer tick is a full 500 ms
            // after the immediate one below.
            timer.Stop();
            timer.Start();
            Tick();   // immediate reading, no waiting for the first timer tick
        }

        private void OnSetColor()
        {
            // The dialog's sample text is the confirmed number, else this tick's candidate, else a
            // fixed sample.
            using (var dlg = new ColorForm(backColor, textColor, confirmed ?? candidate ?? "641"))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                backColor = dlg.Back;
                textColor = dlg.Fore;
            }
            ApplyColors();
            SaveSettings();
        }

        private void ApplyColors()
        {
            // The button previews the chosen background, with the chosen text colour, so the
            // operator can see the combination before picking it.
            colorBtn.UseVisualStyleBackColor = false;
            colorBtn.FlatStyle = FlatStyle.Flat;
            colorBtn.FlatAppearance.BorderColor = Color.Gray;
            colorBtn.BackColor = backColor;
            colorBtn.ForeColor = textColor;
            // Also runs from the constructor, so the saved colours are published before any
            // broadcast starts.
            server.PublishColors(backColor.ToArgb(), textColor.ToArgb());
        }

        /// <summary>
        /// Drops the alpha byte: Color.Red (0xFFFF0000) becomes "#FF0000".
        /// </summary>
        private static string Hex(Color c) => "#" + (c.ToArgb() & 0xFFFFFF).ToString("X6");

        private static bool TryParseHex(string s, out Color c)
        {
            c = Color.Empty;
            s = s.TrimStart('#');
            int argb;
            // Requires exactly six hex digits after any leading '#'; "0F0" or "#FF00FF00" return
            // false and leave c empty.
            if (s.Length != 6 || !int.TryParse(s, NumberStyles.HexNumber, null, out argb)) return false;
            // The parsed int has alpha 0, so alpha is forced to 255: "00FF00" gives 0x0000FF00 and
            // then opaque green.
            c = Color.FromArgb(255, Color.FromArgb(argb));
            return true;
        }

        // ---------------------------------------------------------------- Mode

        private void OnModeChanged()
        {
            bool wantText = modeBox.SelectedIndex == 0;
            // When OCR is unavailable the index is put back to 1, which re-enters this method with
            // wantText false; that nested call saves and resets, and this return stops the outer
            // one.
            if (wantText && !EnsureReader())
            {
                modeBox.SelectedIndex = 1;
                return;
            }
            textMode = wantText;
            SaveSettings();
            ResetSending();
            // Sends at once in the new mode instead of waiting for the timer; Tick itself returns
            // while nothing is being broadcast.
            if (server.IsRunning) Tick();
        }

        private bool EnsureReader()
        {
            string err;
            try
            {
                // The reader is kept once created even if unusable; Available is checked again on
                // each attempt.
                if (reader == null) reader = CreateReader();
                if (reader.Available) return true;
                err = reader.Error;
            }
            catch (Exception ex)
            {
                err = "Windows OCR is not available on this PC (needs Windows 10 or 11): " + ex.Message;
            }
            MessageBox.Show(this, err + "\n\nSwitching to Picture.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        /// <summary>
        /// Kept out of line so that a failure to load the types NumberReader needs surfaces at this
        /// call, inside EnsureReader's try, and not when EnsureReader itself is compiled.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static NumberReader CreateReader() => new NumberReader();

        private void ResetSending()
        {
            candidate = confirmed = null;
            sure = sentSure = false;
            // Resetting lastSentMs also makes PictureTick send on the very next tick.
            lastGoodReadMs = lastSentMs = -1;
            sentText = null;
        }

        // ---------------------------------------------------------------- Tick

        private async Task Tick()
        {
            if (!broadcastRegion.HasValue) return;

            try
            {
                // Text mode runs on every tick (TextTick skips if OCR is still busy); picture mode
                // is throttled by PictureResendMs.
                if (textMode)
                    await TextTick();
                else if (lastSentMs < 0 || clock.ElapsedMilliseconds - lastSentMs >= PictureResendMs)
                    PictureTick();
            }
            catch (Exception ex)
            {
                // Shown in the status line until a later Grab succeeds and clears it.
                captureError = ex.Message;
            }
            UpdateStatus();
        }

        /// <summary>Broadcast the area as a picture (the "Make it Snap" format). The image is
        /// enlarged so that very small selections are still readable by eye.</summary>
        private void PictureTick()
        {
            // The captured bitmap becomes the preview, which owns it from then on; Refine makes a
            // separate bitmap that is disposed after encoding.
            var bmp = Grab(broadcastRegion.Value);
            if (bmp == null) return;
            byte[] png;
            using (var big = Refine(bmp))
            using (var ms = new MemoryStream())
            {
                big.Save(ms, ImageFormat.Png);
                png = ms.ToArray();
            }
            server.PublishPicture(png);
            lastSentMs = clock.ElapsedMilliseconds;
            ShowPreview(bmp);
        }

        /// <summary>Enlarge a selection that is lower than <see cref="RefineHeight"/> pixels
        /// (at most eightfold), so a small selection still arrives legible on the tablets.</summary>
        private static Bitmap Refine(Bitmap src)
        {
            // Returns a copy even when no scaling is needed, so the caller can dispose the result
            // without touching src.
            if (src.Height >= RefineHeight) return new Bitmap(src);
            float scale = Math.Min(8f, (float)RefineHeight / src.Height);
            // The output is 24-bit RGB, so the PNG carries no alpha channel.
            var dst = new Bitmap((int)Math.Round(src.Width * scale), (int)Math.Round(src.Height * scale), PixelFormat.Format24bppRgb);
            using (var g = Graphics.FromImage(dst))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                g.CompositingQuality = CompositingQuality.HighQuality;
                using (var attrs = new ImageAttributes())
                {
                    attrs.SetWrapMode(WrapMode.TileFlipXY);   // no halo at the edges
                    g.DrawImage(src, new Rectangle(0, 0, dst.Width, dst.Height),
                                0, 0, src.Width, src.Height, GraphicsUnit.Pixel, attrs);
                }
            }
            return dst;
        }

        private async Task TextTick()
        {
            if (reading) return;   // never queue OCR passes

            string found = null;
            // If capture fails found stays null and the tick counts as a failed read.
            var bmp = Grab(broadcastRegion.Value);
            if (bmp != null)
            {
                reading = true;
                try
                {
                    // While this awaits, the UI thread keeps running, so the mode can change
                    // before it resumes.
                    var result = await reader.ReadAsync(bmp);
                    found = result.Number;
                    lastSeen = result.Seen;
                }
                catch (Exception ex)
                {
                    found = null;
                    lastSeen = "error: " + ex.Message;
                }
                finally { reading = false; }

                if (!textMode)
                {
                    bmp.Dispose();   // switched away while OCR ran
                    return;
                }
                // The preview takes ownership of bmp and disposes it when the next image replaces
                // it.
                ShowPreview(bmp);
            }

            long now = clock.ElapsedMilliseconds;
            if (found != null) lastGoodReadMs = now;

            // Example: reads "12" then "12" confirm 12 on the second tick; a single "13" only
            // becomes the candidate, and a failed read clears the candidate so the next number
            // needs two matching reads again.
            if (found != null)
            {
                if (found == candidate)
                    confirmed = found;          // seen in two ticks (one second)
                candidate = found;
            }
            else
            {
                candidate = null;
            }

            // True only when this very read equals the confirmed number; any failed or different
            // read makes it false before the fallback below.
            sure = confirmed != null && found == confirmed;

            // A tablet paginates the full list only every ~3 seconds, so it can show the number
            // from up to 3 seconds back. While the last good read is that recent, keep the
            // certainty that was last sent instead of flipping every half second.
            if (!sure && confirmed != null && lastGoodReadMs >= 0 && now - lastGoodReadMs < UnsureAfterMs)
                sure = sentSure;

            PublishTextIfNeeded();
        }

        private void PublishTextIfNeeded()
        {
            // Nothing is sent until a first number is confirmed, so tablets keep whatever they
            // had.
            if (confirmed == null) return;

            // Resend rather than staying silent: a tablet might have scanned the GET just before
            // this value was published, so every tablet has to receive it more than once.
            long now = clock.ElapsedMilliseconds;
            bool same = confirmed == sentText && sure == sentSure;
            // A change in either the number or its certainty is sent at once; an unchanged pair
            // goes out at most every 2000 ms.
            if (same && lastSentMs >= 0 && now - lastSentMs < SendEveryMs) return;

            server.PublishText(confirmed, sure);
            sentText = confirmed;
            sentSure = sure;
            lastSentMs = now;
        }

        // ---------------------------------------------------------------- Capture / preview

        private Bitmap Grab(Rectangle r)
        {
            Bitmap bmp = null;
            try
            {
                // Coordinates are virtual-screen pixels, so regions on any monitor work; the
                // caller owns the returned bitmap.
                bmp = new Bitmap(r.Width, r.Height, PixelFormat.Format32bppRgb);
                using (var g = Graphics.FromImage(bmp))
                    g.CopyFromScreen(r.X, r.Y, 0, 0, r.Size, CopyPixelOperation.SourceCopy);
                captureError = null;
                return bmp;
            }
            catch (Exception ex)
            {
                captureError = ex.Message;
                // On failure the partly built bitmap is released and null returned; every caller
                // checks for null.
                bmp?.Dispose();
                return null;
            }
        }

        private void ShowPreview(Bitmap bmp)
        {
            if (bmp == null) return;
            // The old image is disposed only after the new one is assigned, so the PictureBox
            // never paints a disposed bitmap.
            var old = preview.Image;
            preview.Image = bmp;
            old?.Dispose();
        }

        private void PaintPreviewHint(object sender, PaintEventArgs e)
        {
            // The hint is painted only while there is no image, that is, before the first
            // successful capture.
            if (preview.Image != null) return;
            TextRenderer.DrawText(e.Graphics, "Click Select to choose the area with the match number", Font,
                preview.ClientRectangle, Color.Gray,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        // ---------------------------------------------------------------- Status

        private void UpdateStatus()
        {
            if (region.HasValue)
            {
                var r = region.Value;
                // A value of zero or less means no screen number is shown.
                int screen = RegionPicker.ScreenNumberOf(r);
                regionLabel.Text = "Region " + r.Width + "×" + r.Height + (screen > 0 ? " on Screen " + screen : "")
                    + (broadcastRegion.HasValue && broadcastRegion != region ? "  · click Set to broadcast the new region" : "");
            }
            else
            {
                regionLabel.Text = "No region selected";
            }

            // The read line is empty until broadcasting runs, then reflects picture mode, no
            // number yet, a sure number, or an uncertain one.
            if (!server.IsRunning || !broadcastRegion.HasValue)
            {
                readLabel.Text = "";
            }
            else if (!textMode)
            {
                readLabel.ForeColor = Color.DimGray;
                readLabel.Text = "Sending the picture (enlarged)";
            }
            else if (confirmed == null)
            {
                readLabel.ForeColor = Color.FromArgb(200, 80, 0);
                readLabel.Text = "Reading… no number yet. OCR saw: " + Seen()
                    + "\nFailing images: " + NumberReader.DebugDir;
            }
            else if (sure)
            {
                readLabel.ForeColor = Color.FromArgb(0, 120, 60);
                readLabel.Text = "Sending: " + confirmed;
            }
            else
            {
                readLabel.ForeColor = Color.FromArgb(200, 80, 0);
                readLabel.Text = "Cannot read now — tablets show last: " + confirmed + " (marked as uncertain). OCR saw: " + Seen();
            }

            string ips = string.Join("  /  ", LocalIPv4());
            if (ips.Length == 0) ips = "(no network)";

            if (server.IsRunning)
            {
                // Orange when capture fails, when no USB tablet is connected but the bridge has a
                // hint, or when a tablet awaits authorisation.
                bool warn = captureError != null || (usb.Connected == 0 && usb.Hint != null) || usb.Unauthorized > 0;
                statusLabel.ForeColor = warn ? Color.FromArgb(200, 80, 0) : Color.FromArgb(0, 120, 60);
                statusLabel.Text = "Broadcasting    IP: " + ips + "    Port: " + server.Port +
                                   "    Tablets connected: " + server.ClientCount + "\n" + UsbText() +
                                   (captureError != null ? "\nScreen capture failed (PC locked or admin prompt?). Tablets keep the last value." : "");
            }
            else
            {
                statusLabel.ForeColor = Color.DimGray;
                statusLabel.Text = "Not broadcasting — click Set to start    IP: " + ips + "    Port: " + (int)portBox.Value;
            }
        }

        private string UsbText()
        {
            // The driver button appears only when AdbBridge reports the missing-driver hint.
            bool needsDriver = usb.Connected == 0 && usb.Hint == UsbDiagnosis.DriverMissing;
            // The button stays visible during installation even if the hint changes, and is
            // disabled so a second install cannot start.
            driverBtn.Visible = needsDriver || driverState == "installing";
            driverBtn.Enabled = driverState != "installing";
            string s;
            // Branches are checked in priority order: connected tablets win over any driver or
            // hint message.
            if (usb.Connected > 0)
                s = "USB: " + usb.Connected + (usb.Connected == 1 ? " tablet" : " tablets") + " ready by cable";
            else if (driverState == "installing")
                s = "USB: installing the Samsung USB driver… (allow it in the Windows prompt)";
            else if (needsDriver && driverState == "installed")
                s = "USB: driver installed — unplug the tablet and plug it in again";
            else if (needsDriver)
                s = "USB: tablet found, but its USB driver is missing — click \"Install USB driver\" above"
                    + (driverState != null && driverState != "installed" ? "  (" + driverState + ")" : "");
            else if (usb.Hint != null)
                s = "USB: " + usb.Hint;
            else
                s = "USB: no tablet on a cable (needs USB debugging on the tablet and a data cable)";
            if (usb.Unauthorized > 0)
                s += "    " + usb.Unauthorized + " waiting: tap Allow on the tablet screen";
            if (usb.Problem != null)
                s += "    (" + usb.Problem + ")";
            return s;
        }

        /// <summary>The "Samsung Android USB Driver" installer next to the program (best effort).</summary>
        private static string FindDriverInstaller()
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            foreach (string dir in new[] { baseDir, Path.Combine(baseDir, "drivers") })
            {
                try
                {
                    // Matches are sorted by name in descending order and the first is taken; the
                    // "drivers" subfolder is tried only if the program folder has none.
                    var exe = Directory.GetFiles(dir, "SAMSUNG_USB_Driver*.exe").OrderByDescending(x => x).FirstOrDefault();
                    if (exe != null) return exe;
                }
                catch { }
            }
            return null;
        }

        /// <summary>Starts the Samsung USB driver installer (silent, runs elevated) — the only
        /// step that cannot be done from inside the app, because driver installation needs
        /// an administrator. Without the driver no data cable can be used for tablets.</summary>
        private async Task OnInstallDriver()
        {
            string installer = FindDriverInstaller();
            if (installer == null)
            {
                // With no installer found, the driver download page is opened in the default
                // browser and the state text explains that.
                try { Process.Start("https://developer.samsung.com/android-usb-driver"); } catch { }
                driverState = "installer not found next to MatchSnap.exe — download page opened";
                UpdateStatus();
                return;
            }

            // Set before starting, so UsbText disables the button while the installer runs.
            driverState = "installing";
            UpdateStatus();
            try
            {
                // The blocking wait runs on a worker thread; the await resumes on the UI thread,
                // so the state and status updates below are made there.
                int code = await Task.Run(() =>
                {
                    // The "runas" verb asks Windows to elevate, which needs UseShellExecute; "/S"
                    // is passed to the installer as its argument.
                    var psi = new ProcessStartInfo(installer, "/S") { UseShellExecute = true, Verb = "runas" };
                    using (var p = Process.Start(psi))
                    {
                        p.WaitForExit();
                        return p.ExitCode;
                    }
                });
                driverState = code == 0 ? "installed" : "driver installer ended with code " + code;
            }
            catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
            {
                driverState = "cancelled in the Windows prompt";
            }
            catch (Exception ex)
            {
                driverState = "could not run the driver installer: " + ex.Message;
            }
            UpdateStatus();
        }

        private string Seen()
        {
            if (string.IsNullOrEmpty(lastSeen)) return "(nothing)";
            // Text longer than 60 characters is cut: a 75-character read shows its first 60
            // followed by "…", all in quotes.
            return "“" + (lastSeen.Length <= 60 ? lastSeen : lastSeen.Substring(0, 60) + "…") + "”";
        }

        private static List<string> LocalIPv4()
        {
            // Physical adapters that have a real gateway first, so the address tablets are
            // set up with is the router one — not a virtual phone/VPN address.
            var addrs = new List<KeyValuePair<int, string>>();
            try
            {
                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up) continue;
                    if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    if (ni.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;

                    var ipProps = ni.GetIPProperties();
                    bool hasGateway = ipProps.GatewayAddresses.Any(
                        g => g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any));

                    foreach (var ua in ipProps.UnicastAddresses)
                    {
                        if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        string ip = ua.Address.ToString();
                        // Skips link-local self-assigned addresses, which tablets on the network
                        // cannot use.
                        if (ip.StartsWith("169.254.")) continue;
                        addrs.Add(new KeyValuePair<int, string>(hasGateway ? 0 : 1, ip));
                    }
                }
            }
            catch { }
            // Key 0 (with gateway) sorts before 1; OrderBy is stable and Distinct keeps first
            // occurrences, so adapter order is kept within each group.
            return addrs.OrderBy(p => p.Key).Select(p => p.Value).Distinct().ToList();
        }

        private void LoadSettings()
        {
            try
            {
                if (!File.Exists(SettingsPath)) return;
                var lines = File.ReadAllLines(SettingsPath);
                var parts = lines.Length > 0 ? lines[0].Trim().Split(',') : new string[0];
                if (parts.Length >= 5)
                {
                    var r = new Rectangle(int.Parse(parts[0]), int.Parse(parts[1]), int.Parse(parts[2]), int.Parse(parts[3]));
                    // A rectangle that no longer touches any monitor is dropped, and one partly
                    // off-screen is clipped; the all-zero line saved when there was no region
                    // fails the size check.
                    if (r.Width > 0 && r.Height > 0 && SystemInformation.VirtualScreen.IntersectsWith(r))
                        region = Rectangle.Intersect(r, SystemInformation.VirtualScreen);

                    // A port outside the box's range is ignored and the default stays.
                    int port = int.Parse(parts[4]);
                    if (port >= (int)portBox.Minimum && port <= (int)portBox.Maximum) portBox.Value = port;
                }
                foreach (var line in lines.Skip(1))
                {
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    string key = line.Substring(0, eq).Trim(), value = line.Substring(eq + 1).Trim();
                    // Any mode value other than "picture" means text.
                    if (key == "mode") textMode = value != "picture";
                    Color c;
                    if (key == "bg" && TryParseHex(value, out c)) backColor = c;
                    if (key == "fg" && TryParseHex(value, out c)) textColor = c;
                }
            }
            catch { }
        }

        private void SaveSettings()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));
                // With no region the line holds zeros, which LoadSettings rejects, so no region is
                // restored.
                var r = region ?? Rectangle.Empty;
                // The whole file is rewritten each time, in the layout LoadSettings expects.
                File.WriteAllText(SettingsPath,
                    r.X + "," + r.Y + "," + r.Width + "," + r.Height + "," + (int)portBox.Value + "\n" +
                    "mode=" + (textMode ? "text" : "picture") + "\n" +
                    "bg=" + Hex(backColor) + "\n" +
                    "fg=" + Hex(textColor) + "\n");
            }
            catch { }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // The timer stops first so no tick runs against the stopped server.
            timer.Stop();
            server.Stop();
            usb.Dispose();
            base.OnFormClosed(e);
        }
    }
}
