/*
 * Modal dialog that picks the tablets' background and text colours and previews a sample string
 * drawn in them. Back and Fore start from the caller's values and are updated immediately by each
 * swatch's ColorDialog or by the reset button, whichever button later closes the dialog. Every
 * change calls ShowColors, which recolours the two swatch buttons and repaints the preview; the OK
 * and Cancel buttons only set DialogResult for the caller to check before reading Back and Fore.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MatchSnap
{
    // Sets the background and text colour used on the tablets, with a preview
    // of the sample text in the chosen colours.
    public sealed class ColorForm : Form
    {
        public static readonly Color DefaultBack = Color.Black;
        public static readonly Color DefaultText = Color.White;

        public Color Back { get; private set; }
        public Color Fore { get; private set; }

        /// <summary>
        /// Static, so custom swatches are shared by every ColorForm for the life of the process.
        /// </summary>
        static int[] customColors;
        readonly Button backBtn = new Button(), textBtn = new Button();
        readonly Panel preview = new Panel();
        readonly string sample;

        public ColorForm(Color back, Color fore, string sampleText)
        {
            Back = back;
            Fore = fore;
            // A null or empty sample falls back to "641" so the preview always has text.
            sample = string.IsNullOrEmpty(sampleText) ? "641" : sampleText;

            Text = "Tablet colors";
            Font = new Font("Segoe UI", 9F);
            AutoScaleMode = AutoScaleMode.Dpi;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            // Scale the fixed sizes by hand for the current DPI.
            float scale = CurrentAutoScaleDimensions.Width / 96f;
            // At 144 DPI, scale is 1.5, giving a 630 × 450 client area.
            ClientSize = new Size((int)(420 * scale), (int)(300 * scale));

            TableLayoutPanel root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill;
            root.ColumnCount = 1;
            root.RowCount = 3;
            root.Padding = new Padding(10);
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // The colour and OK rows size to their contents and the preview takes all remaining
            // height.
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            // --- colour buttons ---
            FlowLayoutPanel pick = new FlowLayoutPanel();
            pick.AutoSize = true;
            pick.Dock = DockStyle.Fill;
            pick.WrapContents = true;
            // The getter and setter lambdas let one MakeSwatch serve both colours.
            pick.Controls.Add(MakeSwatch(backBtn, "Background", () => Back, c => Back = c));
            pick.Controls.Add(MakeSwatch(textBtn, "Text", () => Fore, c => Fore = c));
            Button reset = new Button();
            reset.Text = "Reset (black / white)";
            reset.AutoSize = true;
            reset.Margin = new Padding(12, 3, 0, 3);
            reset.Click += (o, e) => { Back = DefaultBack; Fore = DefaultText; ShowColors(); };
            pick.Controls.Add(reset);

            // --- preview strip ---
            preview.Dock = DockStyle.Fill;
            preview.Margin = new Padding(0, 8, 0, 8);
            preview.BorderStyle = BorderStyle.FixedSingle;
            preview.Paint += PaintPreview;
            // Repainting on resize recomputes the font size for the new strip size.
            preview.Resize += (o, e) => preview.Invalidate();

            // --- ok / cancel ---
            FlowLayoutPanel buttons = new FlowLayoutPanel();
            buttons.AutoSize = true;
            buttons.Dock = DockStyle.Fill;
            // Right-to-left flow puts Cancel, added first, at the far right with OK to its left.
            buttons.FlowDirection = FlowDirection.RightToLeft;
            Button cancel = new Button();
            cancel.Text = "Cancel";
            cancel.DialogResult = DialogResult.Cancel;
            cancel.AutoSize = true;
            Button ok = new Button();
            ok.Text = "OK — send to tablets";
            ok.DialogResult = DialogResult.OK;
            ok.AutoSize = true;
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(ok);
            // Enter triggers OK and Escape triggers Cancel.
            AcceptButton = ok;
            CancelButton = cancel;

            root.Controls.Add(pick, 0, 0);
            root.Controls.Add(preview, 0, 1);
            root.Controls.Add(buttons, 0, 2);
            Controls.Add(root);

            ShowColors();
        }

        Control MakeSwatch(Button btn, string label, Func<Color> get, Action<Color> set)
        {
            FlowLayoutPanel row = new FlowLayoutPanel();
            row.AutoSize = true;
            row.WrapContents = false;
            row.Margin = new Padding(0, 0, 12, 0);
            Label l = new Label();
            l.Text = label;
            l.AutoSize = true;
            l.Margin = new Padding(0, 8, 6, 0);
            row.Controls.Add(l);
            float scale = CurrentAutoScaleDimensions.Width / 96f;
            // At 144 DPI the 56 × 28 swatch becomes 84 × 42.
            btn.Size = new Size((int)(56 * scale), (int)(28 * scale));
            btn.FlatStyle = FlatStyle.Flat;
            btn.FlatAppearance.BorderColor = Color.Gray;
            btn.Click += (o, e) =>
            {
                using (ColorDialog cd = new ColorDialog())
                {
                    cd.Color = get();
                    cd.FullOpen = true;
                    cd.AnyColor = true;
                    // Only assigned once an earlier dialog has stored swatches.
                    if (customColors != null) cd.CustomColors = customColors;
                    if (cd.ShowDialog(this) == DialogResult.OK) set(cd.Color);
                    // Stored whether the dialog was confirmed or cancelled.
                    customColors = cd.CustomColors;   // keep custom swatches across uses
                }
                ShowColors();
            };
            row.Controls.Add(btn);
            return row;
        }

        void ShowColors()
        {
            backBtn.BackColor = Back;
            textBtn.BackColor = Fore;
            preview.Invalidate();
        }

        void PaintPreview(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Back);
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            Rectangle r = preview.ClientRectangle;
            // Height is 55% of the strip, at least 8 px: a 200 px strip gives 110 px.
            float size = Math.Max(8f, r.Height * 0.55f);
            // shrink the sample so it fits, so a longer match string still shows
            using (Font probe = new Font("Segoe UI", size, FontStyle.Bold, GraphicsUnit.Pixel))
            {
                SizeF m = g.MeasureString(sample, probe);
                // Too-wide text is scaled to 90% of the width: 500 px measured in a 400 px strip
                // gives a factor of 360 / 500 = 0.72.
                if (m.Width > r.Width * 0.9f) size *= r.Width * 0.9f / m.Width;
            }
            using (Font f = new Font("Segoe UI", size, FontStyle.Bold, GraphicsUnit.Pixel))
            using (SolidBrush fore = new SolidBrush(Fore))
            using (StringFormat sf = new StringFormat())
            {
                sf.Alignment = StringAlignment.Center;
                sf.LineAlignment = StringAlignment.Center;
                // Centred both ways within the preview's client rectangle.
                g.DrawString(sample, f, fore, r, sf);
            }
        }
    }
}
