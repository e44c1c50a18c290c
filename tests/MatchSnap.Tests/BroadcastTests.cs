/*
 * Drives MainForm through its buttons and checks what reaches a tablet and what the HTTP server
 * answers. Each UI test starts App with a settings text: a region line of x,y,width,height,port,
 * then mode, bg and fg lines. It clicks Set to start broadcasting, connects a PushClient to that
 * port and reads frames by their four-letter magic, SNP1 for a PNG picture and SNC1 for colours.
 * The last test runs SnapServer on its own, with no form.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace MatchSnap.Tests
{
    public class BroadcastTests
    {
        [Fact]
        public void PictureModeSendsTheRegionEnlargedTo240PixelsHigh()
        {
            // An 80×60 region enlarged to 240 pixels high is scaled by 4, so the PNG must be
            // 320×240.
            using (var app = new App("0,0,80,60,9130\nmode=picture\n"))
            {
                app.Click("Set");
                using (var tablet = new PushClient(9130))
                using (var png = new Bitmap(new MemoryStream(tablet.Next("SNP1").Payload)))
                    Assert.Equal(new Size(320, 240), png.Size);
                Assert.Equal("Sending the picture (enlarged)", app.Reading);
            }
        }

        /// <summary>
        /// Opens the colour dialog, clicks the named button when one is given, then always OK, and
        /// waits for the dialog to close; with null only OK is pressed, which leaves the colours as
        /// they were.
        /// </summary>
        static void ChooseColors(App app, string button)
        {
            var open = app.Button("Set Color");
            // The click is posted rather than run, so the test does not wait on it and can go on
            // to look for the dialog it opens.
            Ui.Post(() => open.PerformClick());
            Form dialog = null;
            Ui.WaitFor(() => (dialog = Ui.OpenForm("Tablet colors")) != null && dialog.Visible, "the colour dialog");
            foreach (var text in new[] { button, "OK — send to tablets" })
                if (text != null) Ui.Run(() => Ui.All(dialog).OfType<Button>().First(b => b.Text == text).PerformClick());
            Ui.WaitFor(() => Ui.OpenForm("Tablet colors") == null, "the dialog to close");
        }

        [Fact]
        public void ColorsReachATabletFirstAndOkSendsOnlyAChange()
        {
            using (var app = new App("0,0,80,60,9131\nmode=picture\nbg=#112233\nfg=#FFEE00\n"))
            {
                app.Click("Set");
                using (var tablet = new PushClient(9131))
                {
                    // On connect the colours come before the picture: a zero byte then R, G and B
                    // for the background (#112233), then the same for the foreground (#FFEE00).
                    var first = tablet.Next();
                    Assert.Equal("SNC1", first.Magic);
                    Assert.Equal(new byte[] { 0, 0x11, 0x22, 0x33, 0, 0xFF, 0xEE, 0 }, first.Payload);
                    Assert.Equal("SNP1", tablet.Next().Magic);

                    ChooseColors(app, "Reset (black / white)");
                    Assert.Equal(new byte[] { 0, 0, 0, 0, 0, 0xFF, 0xFF, 0xFF }, tablet.Next("SNC1").Payload);
                    // Reset also paints the Set Color button with the new background and writes
                    // both colours to the settings file.
                    Assert.Equal(Color.Black.ToArgb(), app.Get(() => app.Button("Set Color").BackColor.ToArgb()));
                    Assert.Contains("bg=#000000\nfg=#FFFFFF", File.ReadAllText(Ui.SettingsFile));

                    ChooseColors(app, null);
                    // OK with unchanged colours must send no SNC1 frame within a second.
                    Assert.DoesNotContain(tablet.Drain(1000), f => f.Magic == "SNC1");
                }
            }
        }

        // One HTTP request as a browser sends it: the status line and the body.
        static string[] Get(int port, string path, out byte[] body)
        {
            // CopyTo reads to the end of the stream, so this returns only once the server closes
            // the connection; the head ends in a blank line, so the split leaves two empty strings
            // at its end.
            using (var c = new TcpClient("127.0.0.1", port))
            {
                var s = c.GetStream();
                var req = Encoding.ASCII.GetBytes("GET " + path + " HTTP/1.1\r\nHost: tablet\r\n\r\n");
                s.Write(req, 0, req.Length);
                var all = new MemoryStream();
                s.CopyTo(all);
                var bytes = all.ToArray();
                int end = Encoding.ASCII.GetString(bytes).IndexOf("\r\n\r\n") + 4;
                body = bytes.Skip(end).ToArray();
                return Encoding.ASCII.GetString(bytes, 0, end).Split(new[] { "\r\n" }, System.StringSplitOptions.None);
            }
        }

        static string Get(int port, string path)
        {
            byte[] body;
            var head = Get(port, path, out body);
            // Gives the status code and the body, for example "404 not sending text".
            return head[0].Split(' ')[1] + " " + Encoding.UTF8.GetString(body);
        }

        [Fact]
        public void TabletsAreCountedInTheStatusAndHttpServesTheKindBeingSent()
        {
            using (var app = new App("0,0,80,60,9132\nmode=picture\n"))
            {
                app.Click("Set");
                using (var tablet = new PushClient(9132))
                {
                    var pushed = tablet.Next("SNP1").Payload;
                    app.WaitFor(a => a.Status.Contains("Tablets connected: 1"), "the count");
                    byte[] png;
                    var head = Get(9132, "/snap.png", out png);
                    Assert.Equal("HTTP/1.1 200 OK", head[0]);
                    Assert.Contains("Content-Type: image/png", head);
                    // Only the first 8 bytes, the PNG signature, are compared.
                    Assert.Equal(pushed.Take(8), png.Take(8));
                    Assert.Equal("404 not sending text", Get(9132, "/text"));
                }
                // Disposing the PushClient must bring the count back to 0.
                app.WaitFor(a => a.Status.Contains("Tablets connected: 0"), "the count to drop");
            }
        }

        [Fact]
        public void HttpGivesThePageAndTheTextMarkedWhenUnsure()
        {
            var server = new SnapServer();
            server.Start(9133);
            try
            {
                Assert.Contains("<title>MatchSnap</title>", Get(9133, "/"));
                Assert.Equal("404 not sending text", Get(9133, "/text"));
                // False marks the text as not sure, which /text shows by appending " (?)"; the
                // later true publish drops the mark.
                server.PublishText("641", false);
                Assert.Equal("200 641 (?)", Get(9133, "/text"));
                // With text published, the picture route still answers 404.
                Assert.Equal("404 not sending a picture", Get(9133, "/snap.png?t=1"));
                server.PublishText("642", true);
                Assert.Equal("200 642", Get(9133, "/text"));
            }
            finally { server.Stop(); }
        }
    }
}
