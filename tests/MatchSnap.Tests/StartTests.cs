/*
 * Checks that a new MainForm shows Not broadcasting with the saved port and has its Select, Set
 * and Set Color buttons visible.
 */
using Xunit;

namespace MatchSnap.Tests
{
    public class StartTests
    {
        [Fact]
        public void MainWindowOpensNotBroadcastingOnTheSavedPort()
        {
            using (var app = new App("0,0,0,0,9100\nmode=picture\n"))
            {
                Assert.StartsWith("Not broadcasting", app.Status);
                Assert.Contains("Port: 9100", app.Status);
                foreach (var name in new[] { "Select", "Set", "Set Color" }) Assert.True(app.Get(() => app.Button(name).Visible), name);
            }
        }
    }
}
