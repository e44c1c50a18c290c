// Stand-in for Windows OCR: the few Windows Runtime types that NumberReader calls, under their
// real names and signatures, for builds where the Windows Runtime is not there (Mono on Linux).
// The recognition is real: the image goes to Debian's tesseract (package tesseract-ocr), and its
// tsv output gives the lines, the words and their boxes. Without tesseract no engine is created.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    /// <summary>
    /// The real interface extends IAsyncInfo and has Completed and GetResults. This one has no
    /// members, so only awaiting it through GetAwaiter works.
    /// </summary>
    public interface IAsyncOperation<TResult>
    {
    }

    // The operation is a running task; awaiting it awaits the task.
    internal sealed class TaskOperation<TResult> : IAsyncOperation<TResult>
    {
        internal readonly Task<TResult> Task;
        internal TaskOperation(Task<TResult> task) { Task = task; }
    }

    public struct Rect
    {
        // The real signature; only the height is read.
        public Rect(double x, double y, double width, double height)
        {
            Height = height;
        }

        public double Height { get; }
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        /// <summary>
        /// Only a TaskOperation made by this stub can be awaited. Any other IAsyncOperation throws
        /// InvalidCastException at this cast, unlike the real extension, which awaits any
        /// operation.
        /// </summary>
        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> source)
        {
            return ((TaskOperation<TResult>)source).Task.GetAwaiter();
        }
    }
}

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
    }

    internal sealed class ByteBuffer : IBuffer
    {
        internal readonly byte[] Bytes;
        internal ByteBuffer(byte[] bytes) { Bytes = bytes; }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        public static IBuffer AsBuffer(this byte[] source) { return new ByteBuffer(source); }
    }
}

namespace Windows.Graphics.Imaging
{
    public enum BitmapPixelFormat
    {
        Bgra8 = 87
    }

    public sealed class SoftwareBitmap : IDisposable
    {
        internal readonly byte[] Pixels;     // Bgra8, rows without padding
        internal readonly int Width, Height;

        SoftwareBitmap(byte[] pixels, int width, int height)
        {
            Pixels = pixels; Width = width; Height = height;
        }

        public static SoftwareBitmap CreateCopyFromBuffer(IBuffer source, BitmapPixelFormat format, int width, int height)
        {
            if (format != BitmapPixelFormat.Bgra8) throw new ArgumentException("only Bgra8 is supported", "format");
            // Only a ByteBuffer from this stub's AsBuffer is accepted; any other IBuffer throws
            // InvalidCastException. The real method reads any IBuffer.
            byte[] bytes = ((ByteBuffer)source).Bytes;
            if (bytes.Length < width * height * 4) throw new ArgumentException("the buffer is smaller than the bitmap", "source");
            return new SoftwareBitmap((byte[])bytes.Clone(), width, height);
        }

        /// <summary>
        /// Empty, unlike the real SoftwareBitmap, whose Dispose frees the bitmap's memory. Here the
        /// pixel array is left to the garbage collector.
        /// </summary>
        public void Dispose() { }
    }
}

namespace Windows.Media.Ocr
{
    public sealed class OcrEngine
    {
        readonly string tesseract;

        OcrEngine(string tesseract) { this.tesseract = tesseract; }

        // Null when no recognizer can be had: here, when tesseract is not on the PATH.
        public static OcrEngine TryCreateFromUserProfileLanguages()
        {
            foreach (string dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
            {
                string exe = dir.Length == 0 ? null : Path.Combine(dir, "tesseract");
                if (exe != null && File.Exists(exe)) return new OcrEngine(exe);
            }
            return null;
        }

        public IAsyncOperation<OcrResult> RecognizeAsync(SoftwareBitmap bitmap)
        {
            return new TaskOperation<OcrResult>(Task.Run(() => Recognize(bitmap)));
        }

        OcrResult Recognize(SoftwareBitmap bitmap)
        {
            string image = Path.Combine(Path.GetTempPath(), "ocr-" + Guid.NewGuid().ToString("N") + ".ppm");
            try
            {
                WritePpm(bitmap, image);
                var psi = new ProcessStartInfo(tesseract, "\"" + image + "\" stdout --psm 6 tsv")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    StandardOutputEncoding = Encoding.UTF8
                };
                using (var p = Process.Start(psi))
                {
                    var errors = p.StandardError.ReadToEndAsync();
                    string tsv = p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                    if (p.ExitCode != 0) throw new Exception("tesseract failed: " + errors.Result.Trim());
                    return Parse(tsv);
                }
            }
            finally
            {
                try { File.Delete(image); } catch { }
            }
        }

        // Binary PPM (P6), which tesseract reads; Bgra8 becomes RGB and alpha is dropped.
        static void WritePpm(SoftwareBitmap bitmap, string path)
        {
            byte[] header = Encoding.ASCII.GetBytes("P6\n" + bitmap.Width + " " + bitmap.Height + "\n255\n");
            var rgb = new byte[bitmap.Width * bitmap.Height * 3];
            for (int i = 0, j = 0; j < rgb.Length; i += 4, j += 3)
            {
                rgb[j] = bitmap.Pixels[i + 2];
                rgb[j + 1] = bitmap.Pixels[i + 1];
                rgb[j + 2] = bitmap.Pixels[i];
            }
            using (var f = File.Create(path))
            {
                f.Write(header, 0, header.Length);
                f.Write(rgb, 0, rgb.Length);
            }
        }

        // Columns: level page block par line word left top width height conf text. Level 5 is a
        // word; block, paragraph and line numbers together name its line.
        static OcrResult Parse(string tsv)
        {
            var lines = new List<OcrLine>();
            var index = new Dictionary<string, OcrLine>();
            foreach (string row in tsv.Split('\n'))
            {
                string[] c = row.TrimEnd('\r').Split('\t');
                if (c.Length < 12 || c[0] != "5" || c[11].Trim().Length == 0) continue;
                string key = c[2] + "." + c[3] + "." + c[4];
                OcrLine line;
                if (!index.TryGetValue(key, out line))
                {
                    line = new OcrLine();
                    index.Add(key, line);
                    lines.Add(line);
                }
                line.words.Add(new OcrWord(c[11].Trim(), new Rect(Number(c[6]), Number(c[7]), Number(c[8]), Number(c[9]))));
            }
            var text = new List<string>();
            foreach (var line in lines)
                text.Add(string.Join(" ", line.words.ConvertAll(w => w.Text)));
            return new OcrResult(lines, string.Join(" ", text));
        }

        static double Number(string s) { return double.Parse(s, CultureInfo.InvariantCulture); }
    }

    public sealed class OcrResult
    {
        internal OcrResult(IReadOnlyList<OcrLine> lines, string text) { Lines = lines; Text = text; }

        public IReadOnlyList<OcrLine> Lines { get; }
        public string Text { get; }
    }

    public sealed class OcrLine
    {
        internal readonly List<OcrWord> words = new List<OcrWord>();

        public IReadOnlyList<OcrWord> Words { get { return words; } }
    }

    public sealed class OcrWord
    {
        internal OcrWord(string text, Rect boundingRect) { Text = text; BoundingRect = boundingRect; }

        public string Text { get; }
        public Rect BoundingRect { get; }
    }
}
