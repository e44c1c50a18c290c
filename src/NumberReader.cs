using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;

namespace MatchSnap
{
    // Reads the match number from a capture with Windows OCR. Every recognised word goes to
    // TokenPicker with its line and height, and TokenPicker chooses the number.
    public sealed class NumberReader
    {
        private const int KeepFailures = 20;   // failing captures kept in DebugDir, newest first

        public struct Reading
        {
            public string Number;   // null when no number was found
            public string Seen;     // the whole text the engine saw
        }

        /// <summary>Captures that gave no number, beside the settings.</summary>
        public static string DebugDir =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MatchSnap", "failed");

        private readonly OcrEngine engine;

        public bool Available => engine != null;
        public string Error { get; }

        public NumberReader()
        {
            engine = OcrEngine.TryCreateFromUserProfileLanguages();
            if (engine == null)
                Error = "Windows OCR cannot read any of this PC's languages: add a language with OCR (such as English) in the Windows settings.";
        }

        /// <summary>The bitmap stays the caller's: it is neither changed nor disposed.</summary>
        public async Task<Reading> ReadAsync(Bitmap bmp)
        {
            OcrResult result;
            using (var frame = ToSoftwareBitmap(bmp))
                result = await engine.RecognizeAsync(frame);

            var words = new List<WordBox>();
            for (int line = 0; line < result.Lines.Count; line++)
                foreach (var w in result.Lines[line].Words)
                    words.Add(new WordBox(w.Text, line, w.BoundingRect.Height));

            var reading = new Reading { Number = TokenPicker.Pick(words), Seen = result.Text };
            if (reading.Number == null) KeepFailure(bmp);
            return reading;
        }

        private static SoftwareBitmap ToSoftwareBitmap(Bitmap bmp)
        {
            var data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                // 32 bpp rows have no padding, and ARGB lies in memory in Bgra8's byte order.
                var pixels = new byte[data.Stride * bmp.Height];
                Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
                return SoftwareBitmap.CreateCopyFromBuffer(pixels.AsBuffer(), BitmapPixelFormat.Bgra8, bmp.Width, bmp.Height);
            }
            finally
            {
                bmp.UnlockBits(data);
            }
        }

        private static void KeepFailure(Bitmap bmp)
        {
            try
            {
                Directory.CreateDirectory(DebugDir);
                bmp.Save(Path.Combine(DebugDir, DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".png"), ImageFormat.Png);
                // Only the newest captures stay, so the folder does not grow without bound.
                foreach (var old in Directory.GetFiles(DebugDir, "*.png").OrderByDescending(f => f).Skip(KeepFailures))
                    File.Delete(old);
            }
            catch { }
        }
    }
}
