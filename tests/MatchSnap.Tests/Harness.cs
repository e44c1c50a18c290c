using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

// The forms share one UI thread and the fixed ports (5037, the settings file), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MatchSnap.Tests
{
    // One UI thread with a message loop, as Program.Main gives the program; tests act through it.
    static class Ui
    {
        static Control host;

        static Ui()
        {
            var ready = new ManualResetEventSlim();
            Control made = null;   // a static field can't be touched from the thread while this constructor runs
            Exception failed = null;
            var t = new Thread(() =>
            {
                try
                {
                    // GDI+ first: Mono's Windows Forms, started before it, now and then can't open the display.
                    var font = SystemFonts.DefaultFont;
                    made = new Control();
                    made.CreateControl();
                }
                catch (Exception e) { failed = e; }
                ready.Set();
                if (failed == null) Application.Run();
            }) { IsBackground = true };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            ready.Wait();
            if (failed != null) throw new InvalidOperationException("the UI thread did not start", failed);
            host = made;
            // Settings and failing captures go to the tests' own folder, never the user's. Set once the
            // display is open, so that no thread reads the environment while it changes.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "matchsnap-tests-" + Guid.NewGuid().ToString("N")));
        }

        public static string SettingsFile =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MatchSnap", "settings.txt");

        public static T Run<T>(Func<T> f) => (T)host.Invoke(f);
        public static void Run(Action a) => host.Invoke(a);
        public static void Post(Action a) => host.BeginInvoke(a);

        public static void WaitFor(Func<bool> condition, string what, int ms = 15000)
        {
            var until = DateTime.UtcNow.AddMilliseconds(ms);
            while (!Run(condition))
            {
                if (DateTime.UtcNow > until) throw new TimeoutException("waited for " + what);
                Thread.Sleep(50);
            }
        }

        public static IEnumerable<Control> All(Control root) =>
            root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

        public static Form OpenForm(string title) =>
            Run(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text.StartsWith(title)));

        // Raises a protected event handler (OnMouseDown, OnKeyDown, …) as the control's window would.
        public static void Raise(Control c, string handler, EventArgs e) =>
            Run(() => typeof(Control).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { e }));
    }

    // The main window as Program.Main makes it, started from the given settings.
    sealed class App : IDisposable
    {
        public readonly MainForm Form;

        public App(string settings)
        {
            Ui.Run(() =>
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Ui.SettingsFile));
                File.WriteAllText(Ui.SettingsFile, settings);
            });
            Form = Ui.Run(() => { var f = new MainForm(); f.Show(); return f; });
        }

        public Button Button(string text) => Ui.Run(() => Ui.All(Form).OfType<Button>().First(b => b.Text == text));
        public void Click(string text) { var b = Button(text); Ui.Run(() => b.PerformClick()); }
        public T Get<T>(Func<T> f) => Ui.Run(f);
        public string Status => Label(t => t.Contains("Port: "));
        public string Reading => Label(t => t.StartsWith("Sending") || t.StartsWith("Reading") || t.StartsWith("Cannot"));
        public string RegionText => Label(t => t.StartsWith("Region") || t.StartsWith("No region"));

        string Label(Func<string, bool> match) =>
            Ui.Run(() => Ui.All(Form).OfType<Label>().Select(l => l.Text).FirstOrDefault(match)) ?? "";

        public void WaitFor(Func<App, bool> condition, string what, int ms = 15000) => Ui.WaitFor(() => condition(this), what, ms);

        public void Dispose() => Ui.Run(() => Form.Close());
    }

    // A window showing a number in large type at a known place on the screen.
    sealed class NumberWindow : IDisposable
    {
        public static readonly Rectangle Place = new Rectangle(20, 20, 300, 120);
        readonly Form form;
        readonly Label label;

        public NumberWindow(string text)
        {
            form = Ui.Run(() =>
            {
                var f = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Bounds = Place, BackColor = Color.White, ShowInTaskbar = false };
                f.Controls.Add(new Label { Dock = DockStyle.Fill, Text = text, TextAlign = ContentAlignment.MiddleCenter, Font = new Font(FontFamily.GenericSansSerif, 60f, FontStyle.Bold) });
                f.Show();
                return f;
            });
            label = Ui.Run(() => (Label)form.Controls[0]);
            Thread.Sleep(300);   // let the X server paint it
        }

        public string Text { set { Ui.Run(() => { label.Text = value; label.Refresh(); }); Thread.Sleep(200); } }

        public void Dispose() => Ui.Run(() => form.Close());
    }

    sealed class Frame
    {
        public string Magic;
        public byte[] Payload;
        public string Text => Encoding.UTF8.GetString(Payload, 1, Payload.Length - 1);
        public bool Sure => Payload[0] == 0;
    }

    // A tablet on the push connection: it connects, sends nothing, and collects every frame.
    sealed class PushClient : IDisposable
    {
        readonly TcpClient tcp;
        readonly BlockingCollection<Frame> frames = new BlockingCollection<Frame>();

        public PushClient(int port)
        {
            tcp = new TcpClient("127.0.0.1", port);
            new Thread(() =>
            {
                try
                {
                    var s = tcp.GetStream();
                    while (true)
                    {
                        byte[] head = ReadExact(s, 8);
                        int n = head[4] << 24 | head[5] << 16 | head[6] << 8 | head[7];
                        frames.Add(new Frame { Magic = Encoding.ASCII.GetString(head, 0, 4), Payload = ReadExact(s, n) });
                    }
                }
                catch { }
            }) { IsBackground = true }.Start();
        }

        public static byte[] ReadExact(Stream s, int n)
        {
            var b = new byte[n];
            for (int got = 0, r; got < n; got += r)
                if ((r = s.Read(b, got, n - got)) <= 0) throw new EndOfStreamException();
            return b;
        }

        // The next frame, or null when none came in time.
        public Frame Next(int ms = 15000) { Frame f; return frames.TryTake(out f, ms) ? f : null; }

        public Frame Next(string magic, int ms = 15000)
        {
            var until = DateTime.UtcNow.AddMilliseconds(ms);
            for (Frame f; (f = Next(Math.Max(0, (int)(until - DateTime.UtcNow).TotalMilliseconds))) != null;)
                if (f.Magic == magic) return f;
            return null;
        }

        // Every frame that came within the time.
        public List<Frame> Drain(int ms)
        {
            Thread.Sleep(ms);
            var list = new List<Frame>();
            for (Frame f; (f = Next(0)) != null;) list.Add(f);
            return list;
        }

        public void Dispose() => tcp.Close();
    }
}
