/*
 * Polls the local adb server on a background thread every two seconds, counting ready and
 * unauthorized devices and making sure each ready one has a reverse tunnel from TabletPort to the
 * PC port passed to Start. Each poll first checks that a server answers on port 5037, launching
 * adb.exe start-server if none does, then lists devices and asks each one for its reverse list,
 * adding the tunnel when it is missing. Results land in Connected, Unauthorized, Problem and Hint,
 * and Changed is raised on the polling thread only when one of them differs from the previous
 * poll. Every request opens a fresh TCP connection and uses the framing in Send, Status and
 * ReadString.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace MatchSnap
{
    // Keeps an "adb reverse" tunnel open from each USB-connected tablet's
    // TabletPort to the given port on this PC, so the tablet can reach the PC
    // through 127.0.0.1.
    //
    // adb.exe is looked for next to MatchSnap.exe (and a few usual places) and
    // only used to start the adb server; everything else talks to that server
    // directly over TCP on port 5037 rather than spawning an `adb` process for
    // every poll.
    public sealed class AdbBridge : IDisposable
    {
        /// <summary>
        /// Device-side end of each reverse tunnel; pcPort is the host side.
        /// </summary>
        public const int TabletPort = 8765;
        private const int AdbPort = 5037;
        private const int PollMs = 2000;

        public event Action Changed;
        public int Connected { get; private set; }
        public int Unauthorized { get; private set; }
        public string Problem { get; private set; }
        public string Hint { get; private set; }
        public bool IsRunning { get { return running; } }

        readonly object gate = new object();
        Thread thread;
        volatile bool running;
        /// <summary>
        /// Volatile because Start can change it from another thread while the loop runs; the next
        /// poll compares against and adds the new value.
        /// </summary>
        volatile int pcPort;
        /// <summary>
        /// Set only when EnsureServer launched adb itself, so Dispose kills only a server this
        /// instance started.
        /// </summary>
        bool startedServer;
        string adbPath;

        public void Start(int port)
        {
            // Updated before the running check, so calling Start again while running just
            // retargets the tunnel on the next poll.
            pcPort = port;
            if (running) return;
            running = true;
            thread = new Thread(Loop);
            thread.IsBackground = true;
            thread.Name = "adb-bridge";
            thread.Start();
        }

        public void Stop()
        {
            // Cleared before the pulse so the woken loop fails its while check; the thread is not
            // joined, so a poll in progress can finish after Stop returns.
            running = false;
            lock (gate) { Monitor.PulseAll(gate); }
        }

        public void Dispose()
        {
            Stop();
            if (startedServer)
            {
                // The kill reply is not read, and any failure is ignored because the server may
                // already be gone.
                try { Query("host:kill", false); } catch { }
            }
        }

        void Loop()
        {
            while (running)
            {
                int viaAdb = 0, unauthorized = 0;
                string problem = null;
                try
                {
                    EnsureServer();
                    // A failure on one device records Problem and moves on to the next; a failure
                    // starting the server or listing devices ends the poll with zero counts.
                    foreach (KeyValuePair<string, string> d in Devices())
                    {
                        if (d.Value == "unauthorized")
                        {
                            unauthorized++;
                            continue;
                        }
                        if (d.Value != "device") continue;
                        try
                        {
                            if (!HasReverse(d.Key)) AddReverse(d.Key);
                            // Counted only once the tunnel is confirmed or added without throwing;
                            // with several failures Problem keeps the last message.
                            viaAdb++;
                        }
                        catch (Exception e) { problem = Short(e.Message); }
                    }
                }
                catch (Exception e)
                {
                    problem = Short(e.Message);
                }
                // Nothing connected and nothing failed: ask the USB diagnosis
                // for a hint about why no device shows up.
                string hint = (viaAdb == 0 && unauthorized == 0 && problem == null)
                    ? UsbDiagnosis.Check() : null;

                // Compared before the properties are overwritten; strings compare by value, so an
                // identical message repeated each poll does not raise Changed.
                bool changed = viaAdb != Connected || unauthorized != Unauthorized || problem != Problem || hint != Hint;
                Connected = viaAdb;
                Unauthorized = unauthorized;
                Problem = problem;
                Hint = hint;
                if (changed && Changed != null)
                {
                    // Handler exceptions are swallowed so a subscriber cannot end the polling
                    // thread.
                    try { Changed(); } catch { }
                }

                // The timed wait sets the poll period and Stop's pulse cuts it short; checking
                // running under the lock means a Stop that has already pulsed is not missed.
                lock (gate) { if (running) Monitor.Wait(gate, PollMs); }
            }
        }

        static string Short(string s)
        {
            s = (s ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            // A 120-character message, for example, becomes its first 90 characters plus an
            // ellipsis.
            return s.Length > 90 ? s.Substring(0, 90) + "…" : s;
        }

        // ---------------- adb client ----------------

        void EnsureServer()
        {
            // A server that already answers is left alone and startedServer stays false.
            if (CanConnect()) return;
            // The path is cached once found; a null result is searched for again on the next poll.
            if (adbPath == null) adbPath = FindAdb();
            if (adbPath == null) throw new Exception("adb.exe not found (keep it next to MatchSnap.exe)");

            ProcessStartInfo psi = new ProcessStartInfo(adbPath, "start-server");
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.WorkingDirectory = Path.GetDirectoryName(adbPath);
            using (Process p = Process.Start(psi))
            {
                // Drain both pipes: adb can print enough to fill one and stall.
                p.StandardOutput.ReadToEndAsync();
                p.StandardError.ReadToEndAsync();
                // A timeout here does not throw; the method simply goes on to wait for the port.
                p.WaitForExit(15000);
            }

            // Up to 20 attempts 250 ms apart, each probe itself waiting up to 500 ms, followed by
            // one final check.
            for (int i = 0; i < 20 && !CanConnect(); i++) Thread.Sleep(250);
            if (!CanConnect()) throw new Exception("adb server did not start");
            startedServer = true;
        }

        static bool CanConnect()
        {
            try
            {
                using (TcpClient c = new TcpClient())
                {
                    IAsyncResult ar = c.BeginConnect("127.0.0.1", AdbPort, null, null);
                    // A connection not made within 500 ms counts as no server; any exception also
                    // returns false.
                    if (!ar.AsyncWaitHandle.WaitOne(500)) return false;
                    c.EndConnect(ar);
                    return true;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Candidates in order: the executable's folder, its adb and platform-tools subfolders, the
        /// SDK under LocalApplicationData, two fixed root folders, then each PATH entry with quotes
        /// stripped; the first existing adb.exe wins.
        /// </summary>
        static string FindAdb()
        {
            List<string> dirs = new List<string>();
            string here = AppDomain.CurrentDomain.BaseDirectory;
            dirs.Add(here);
            dirs.Add(Path.Combine(here, "adb"));
            dirs.Add(Path.Combine(here, "platform-tools"));
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (!string.IsNullOrEmpty(local)) dirs.Add(Path.Combine(local, @"Android\Sdk\platform-tools"));
            dirs.Add(@"C:\platform-tools");
            dirs.Add(@"C:\adb");
            string path = Environment.GetEnvironmentVariable("PATH") ?? "";
            foreach (string d in path.Split(';')) if (d.Trim().Length > 0) dirs.Add(d.Trim().Trim('"'));
            foreach (string d in dirs)
            {
                try
                {
                    string exe = Path.Combine(d, "adb.exe");
                    if (File.Exists(exe)) return exe;
                }
                catch { }
            }
            return null;
        }

        // adb server uses the "4-byte hex length + payload" framing throughout.
        static List<KeyValuePair<string, string>> Devices()
        {
            List<KeyValuePair<string, string>> list = new List<KeyValuePair<string, string>>();
            string body = Query("host:devices", true);
            foreach (string line in body.Split('\n'))
            {
                string[] cols = line.Trim().Split('\t');
                // Each reply line is "serial<TAB>state"; lines with no tab or an empty serial are
                // dropped, so "emulator-5554\tdevice" becomes ("emulator-5554", "device").
                if (cols.Length >= 2 && cols[0].Length > 0) list.Add(new KeyValuePair<string, string>(cols[0], cols[1].Trim()));
            }
            return list;
        }

        bool HasReverse(string serial)
        {
            string body = DeviceQuery(serial, "reverse:list-forward", true);
            // With pcPort 5000 this is "tcp:8765 tcp:5000", matched ordinally against the end of
            // each listed line.
            string want = "tcp:" + TabletPort + " tcp:" + pcPort;
            foreach (string line in body.Split('\n'))
            {
                // "<serial> tcp:<device> tcp:<host>"
                if (line.Trim().EndsWith(want, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        void AddReverse(string serial)
        {
            // No reply body is read; DeviceQuery then expects a second status for this request.
            DeviceQuery(serial, "reverse:forward:tcp:" + TabletPort + ";tcp:" + pcPort, false);
        }

        /// <summary>
        /// The caller owns both the client and the stream; the 5-second timeouts make a hung server
        /// throw instead of stalling the poll.
        /// </summary>
        static NetworkStream Open(out TcpClient client)
        {
            client = new TcpClient();
            client.ReceiveTimeout = 5000;
            client.SendTimeout = 5000;
            IAsyncResult ar = client.BeginConnect("127.0.0.1", AdbPort, null, null);
            if (!ar.AsyncWaitHandle.WaitOne(2000)) { client.Close(); throw new Exception("adb server not reachable"); }
            client.EndConnect(ar);
            return client.GetStream();
        }

        static string Query(string request, bool readString)
        {
            // Disposing both the stream and the client closes the connection after each request.
            using (NetworkStream s = Open(out TcpClient c))
            using (c)
            {
                Send(s, request);
                Status(s);
                return readString ? ReadString(s) : "";
            }
        }

        // Select the device's transport first, then send the request to it.
        static string DeviceQuery(string serial, string request, bool readString)
        {
            using (NetworkStream s = Open(out TcpClient c))
            using (c)
            {
                // The transport must be selected on the same connection before a device-level
                // service request.
                Send(s, "host:transport:" + serial);
                Status(s);
                Send(s, request);
                Status(s);
                if (readString) return ReadString(s);
                // Requests that return no body, such as reverse:forward, answer with a second
                // status after the first OKAY.
                Status(s);
                return "";
            }
        }

        static void Send(NetworkStream s, string text)
        {
            byte[] b = Encoding.UTF8.GetBytes(text);
            // Length is the UTF-8 byte count as four uppercase hex digits: "host:devices" is 12
            // bytes, giving "000C".
            byte[] prefix = Encoding.ASCII.GetBytes(b.Length.ToString("X4"));
            s.Write(prefix, 0, 4);
            s.Write(b, 0, b.Length);
            s.Flush();
        }

        static void Status(NetworkStream s)
        {
            string tag = Encoding.ASCII.GetString(ReadExact(s, 4));
            if (tag == "OKAY") return;
            // A FAIL tag is followed by a length-prefixed message, which becomes the exception
            // text.
            if (tag == "FAIL") throw new Exception("adb: " + ReadString(s));
            throw new Exception("adb: unexpected reply " + tag);
        }

        static string ReadString(NetworkStream s)
        {
            // The length prefix is hex, so "001A" means 26 bytes follow.
            int n = Convert.ToInt32(Encoding.ASCII.GetString(ReadExact(s, 4)), 16);
            return n == 0 ? "" : Encoding.UTF8.GetString(ReadExact(s, n));
        }

        static byte[] ReadExact(NetworkStream s, int n)
        {
            byte[] b = new byte[n];
            int got = 0;
            while (got < n)
            {
                // A read can return fewer bytes than asked, so it loops; zero means the server
                // closed the socket.
                int r = s.Read(b, got, n - got);
                if (r <= 0) throw new EndOfStreamException("adb closed the connection");
                got += r;
            }
            return b;
        }
    }
}
