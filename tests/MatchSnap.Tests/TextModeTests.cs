/*
 * Tests text mode, where MainForm reads a number from the screen region and sends it to tablets as
 * SNT1 frames carrying a sure flag. It also tests the two classes behind that mode: NumberReader,
 * which reads a captured bitmap, and TokenPicker, which cleans and chooses the recognised words.
 * The settings region is NumberWindow.Place, so the reader sees whatever number that window shows.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace MatchSnap.Tests
{
    public class TextModeTests
    {
        static readonly string Region = NumberWindow.Place.X + "," + NumberWindow.Place.Y + "," + NumberWindow.Place.Width + "," + NumberWindow.Place.Height;

        [Fact]
        public void SetReadsTheNumberOnScreenAndSendsItAsSureText()
        {
            using (new NumberWindow("641"))
            using (var app = new App(Region + ",9110\nmode=text\n"))
            {
                app.Click("Set");
                using (var tablet = new PushClient(9110))
                {
                    var frame = tablet.Next("SNT1");
                    Assert.Equal("641", frame.Text);
                    Assert.True(frame.Sure);
                }
                app.WaitFor(a => a.Reading == "Sending: 641", "the status");
            }
        }

        [Fact]
        public void ANewNumberNeedsTwoReadsAndALostOneTurnsUnsureAfterThreeSeconds()
        {
            using (var screen = new NumberWindow("641"))
            using (var app = new App(Region + ",9111\nmode=text\n"))
            {
                app.Click("Set");
                using (var tablet = new PushClient(9111))
                {
                    Assert.Equal("641", tablet.Next("SNT1").Text);
                    // The ticks are taken by hand from here on, one read each.
                    var form = typeof(MainForm);
                    // The form's timer is stopped through reflection, so every later read happens
                    // only when tick runs one.
                    var timer = (System.Windows.Forms.Timer)form.GetField("timer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(app.Form);
                    Ui.Run(() => timer.Stop());
                    var reading = form.GetField("reading", BindingFlags.NonPublic | BindingFlags.Instance);
                    Action tick = () =>
                    {
                        // Waiting until the reading field is false keeps a manual Tick from
                        // starting while an earlier read is still running; each Tick's task must
                        // then finish within 15 s.
                        Ui.WaitFor(() => !(bool)reading.GetValue(app.Form), "the last read to end");
                        Assert.True(Ui.Run(() => (Task)form.GetMethod("Tick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(app.Form, null)).Wait(15000));
                    };

                    screen.Text = "642";
                    // One read of 642 is not enough; the second read that agrees sends it as sure.
                    tick();
                    Assert.DoesNotContain(tablet.Drain(300), f => f.Magic == "SNT1" && f.Text == "642");
                    tick();
                    var changed = tablet.Next("SNT1");
                    Assert.Equal("642", changed.Text);
                    Assert.True(changed.Sure);

                    screen.Text = "";
                    // A failed read keeps the last number and sends nothing unsure yet, but saves
                    // its capture as a PNG under NumberReader.DebugDir.
                    tick();
                    Assert.DoesNotContain(tablet.Drain(300), f => f.Magic == "SNT1" && !f.Sure);
                    Assert.NotEmpty(Directory.GetFiles(NumberReader.DebugDir, "*.png"));
                    // After more than three seconds without a number, the next read resends 642
                    // marked unsure.
                    Thread.Sleep(3100);
                    tick();
                    var unsure = tablet.Next("SNT1");
                    Assert.Equal("642", unsure.Text);
                    Assert.False(unsure.Sure);
                    Assert.StartsWith("Cannot read now — tablets show last: 642", app.Reading);
                }
            }
        }

        [Fact]
        public void ACaptureWithNoNumberIsKeptAndTheFolderStaysBounded()
        {
            var reader = Ui.Run(() => new NumberReader());   // made on the UI thread, as MainForm does
            Assert.True(reader.Available, reader.Error);
            using (var blank = new Bitmap(60, 30))
            {
                using (var g = Graphics.FromImage(blank)) g.Clear(Color.White);
                // Each of the 22 blank captures returns no number and keeps a PNG, yet the folder
                // must end up holding 20.
                for (int i = 0; i < 22; i++)
                {
                    Assert.Null(reader.ReadAsync(blank).Result.Number);
                    Thread.Sleep(2);   // one file a millisecond
                }
            }
            Assert.Equal(20, Directory.GetFiles(NumberReader.DebugDir, "*.png").Length);
        }
    }

    public class TokenPickerTests
    {
        [Theory]
        [InlineData("641", "641")]
        [InlineData("\uFF16\uFF14\uFF11", "641")]    // full-width digits
        [InlineData(" A-12. ", "A12")]                   // white space and punctuation dropped
        [InlineData("l0|o", "1010")]                     // l, | and o read as digits
        [InlineData("ab1", "AB1")]
        [InlineData("lo", null)]                         // no digit before the repair
        [InlineData("64#1", null)]                       // another symbol
        [InlineData("1234567", null)]                    // longer than MaxLength
        [InlineData("", null)]
        public void CleanKeepsCodesAndRejectsTheRest(string raw, string clean)
        {
            Assert.Equal(clean, TokenPicker.Clean(raw));
        }

        [Fact]
        public void PickTakesTheTallestThenTheLongerAndJoinsASplitLine()
        {
            // Pick prefers the taller box (40 over 10); heights within a small margin (40 and
            // 40.3) count as equal, and then the longer text wins.
            Assert.Equal("641", TokenPicker.Pick(new[] { new WordBox("12", 0, 10), new WordBox("641", 1, 40) }));
            Assert.Equal("6411", TokenPicker.Pick(new[] { new WordBox("64", 0, 40), new WordBox("6411", 1, 40.3) }));
            // Boxes with equal second and third values are joined in order (AB1 + 2C), unless the
            // join would pass MaxLength, as 1234 + 567 would; then the longer part is taken.
            Assert.Equal("AB12C", TokenPicker.Pick(new[] { new WordBox("AB1", 0, 30), new WordBox("2C", 0, 30) }));
            Assert.Equal("1234", TokenPicker.Pick(new[] { new WordBox("1234", 0, 30), new WordBox("567", 0, 30) }));
            // A word with no digit, such as Match, gives null.
            Assert.Null(TokenPicker.Pick(new[] { new WordBox("Match", 0, 30) }));
        }
    }
}
