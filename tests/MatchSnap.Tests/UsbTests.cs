/*
 * Tests AdbBridge against AdbServer served in this process, and UsbDiagnosis against a device list
 * read from a file named by WMI_PNP_DEVICES. The bridge finds tablets through adb and sets a
 * reverse forward from tcp:8765 on each ready tablet to the given PC port. It counts unauthorized
 * tablets and reports a Problem or a Hint when it cannot connect one. MainForm shows that hint
 * along with a driver button.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using AdbStub;
using Xunit;

namespace MatchSnap.Tests
{
    public class UsbTests
    {
        // The adb stand-in, serving in this process; killed as AdbBridge kills a server it started.
        static void Serve(string devices, Action<AdbServer> run)
        {
            var adb = new AdbServer(devices);
            adb.Start();
            try { run(adb); }
            finally
            {
                using (var c = new TcpClient("127.0.0.1", AdbServer.Port))
                {
                    var s = c.GetStream();
                    // 0009 is the length of host:kill in four hex digits; reading the 4-byte OKAY
                    // waits until the server has stopped its listener, so port 5037 is free for
                    // the next test.
                    var kill = Encoding.ASCII.GetBytes("0009host:kill");
                    s.Write(kill, 0, kill.Length);
                    PushClient.ReadExact(s, 4);
                }
            }
        }

        // The WMI stand-in's device list: a Samsung tablet whose driver did not bind (error 28).
        static void WithDriverMissing(Action run)
        {
            string file = Path.GetTempFileName();
            // One line per device: instance id, name and problem code, separated by tabs.
            File.WriteAllText(file, "USB\\VID_04E8&PID_6860\\R52N001\tSAMSUNG Mobile USB Composite Device\t28\n");
            Environment.SetEnvironmentVariable("WMI_PNP_DEVICES", file);
            try { run(); }
            finally { Environment.SetEnvironmentVariable("WMI_PNP_DEVICES", null); File.Delete(file); }
        }

        [Fact]
        public void StartTunnelsEachReadyTabletToThePortAndCountsTheWaitingOnes()
        {
            Serve("R52N001:device,R52N002:unauthorized", adb =>
            {
                using (var bridge = new AdbBridge())
                {
                    int changes = 0;
                    bridge.Changed += () => changes++;
                    bridge.Start(9150);
                    Ui.WaitFor(() => bridge.Connected == 1, "the tablet");
                    // R52N002 is unauthorized, so it is counted but given no forward.
                    Assert.Equal(1, bridge.Unauthorized);
                    Assert.Null(bridge.Problem);
                    Assert.True(changes > 0);
                    Assert.Equal(new[] { "tcp:8765 tcp:9150" }, adb.ForwardsOf("R52N001"));
                    Assert.Empty(adb.ForwardsOf("R52N002"));

                    // Starting again on a new port replaces the tablet's forward rather than
                    // adding a second one.
                    bridge.Start(9151);
                    Ui.WaitFor(() => adb.ForwardsOf("R52N001").SequenceEqual(new[] { "tcp:8765 tcp:9151" }), "the tunnel to move");
                }
            });
        }

        [Fact]
        public void WithNoServerAndNoAdbExeTheProblemSaysSo()
        {
            // With nothing listening on 5037 and no adb.exe next to the program, the bridge
            // reports the problem and counts no tablets.
            using (var bridge = new AdbBridge())
            {
                bridge.Start(9152);
                Ui.WaitFor(() => bridge.Problem != null, "the problem");
                Assert.Equal("adb.exe not found (keep it next to MatchSnap.exe)", bridge.Problem);
                Assert.Equal(0, bridge.Connected);
            }
        }

        [Fact]
        public void ATabletWhoseDriverIsMissingGivesThatHint()
        {
            // adb lists no devices here, so the hint can only come from the device list.
            WithDriverMissing(() => Serve("", adb =>
            {
                using (var bridge = new AdbBridge())
                {
                    bridge.Start(9153);
                    Ui.WaitFor(() => bridge.Hint != null, "the hint");
                    Assert.Equal(UsbDiagnosis.DriverMissing, bridge.Hint);
                }
            }));
        }

        [Fact]
        public void ClassifyNamesTheCause()
        {
            // Code 28 on the tablet or on any ADB interface gives DriverMissing, even alongside
            // working devices. A working tablet with no ADB interface gives DebuggingOff. A tablet
            // with its ADB interface, a lone mouse or no devices gives null, and the mouse's code
            // 10 is not counted.
            var samsung = new UsbDiagnosis.Device("USB\\VID_04E8&PID_6860\\R52N001", "SAMSUNG Mobile USB Composite Device", 0);
            var adb = new UsbDiagnosis.Device("USB\\VID_04E8&PID_6860&MI_01\\6", "SAMSUNG Android ADB Interface", 0);
            var brokenAdb = new UsbDiagnosis.Device("USB\\VID_18D1&PID_4EE7\\X", "Android ADB Interface", 28);
            var brokenSamsung = new UsbDiagnosis.Device(samsung.Id, samsung.Name, 28);
            var mouse = new UsbDiagnosis.Device("USB\\VID_046D&PID_C077\\5", "USB Input Device", 10);

            Assert.Equal(UsbDiagnosis.DriverMissing, UsbDiagnosis.Classify(new[] { brokenSamsung }));
            Assert.Equal(UsbDiagnosis.DriverMissing, UsbDiagnosis.Classify(new[] { samsung, adb, brokenAdb }));
            Assert.Equal(UsbDiagnosis.DebuggingOff, UsbDiagnosis.Classify(new[] { mouse, samsung }));
            Assert.Null(UsbDiagnosis.Classify(new[] { samsung, adb }));
            Assert.Null(UsbDiagnosis.Classify(new[] { mouse }));
            Assert.Null(UsbDiagnosis.Classify(new UsbDiagnosis.Device[0]));
        }

        [Fact]
        public void TheDriverButtonShowsWithTheHintAndWithoutAnInstallerOpensTheDownloadPage()
        {
            WithDriverMissing(() => Serve("", adb =>
            {
                using (var app = new App("0,0,80,60,9154\nmode=picture\n"))
                {
                    // The button stays hidden until the bridge's hint arrives after Set.
                    Assert.False(app.Get(() => app.Button("Install USB driver").Visible));
                    app.Click("Set");
                    app.WaitFor(a => a.Button("Install USB driver").Visible, "the driver button");
                    Assert.Contains("USB: tablet found, but its USB driver is missing — click \"Install USB driver\" above", app.Status);
                    // With no installer next to MatchSnap.exe, the click opens the download page
                    // and says so in the status.
                    app.Click("Install USB driver");
                    app.WaitFor(a => a.Status.Contains("(installer not found next to MatchSnap.exe — download page opened)"), "the driver state");
                }
            }));
        }
    }
}
