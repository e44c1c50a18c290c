// Stand-in for the adb server and the tablets on its USB cables, for machines with neither. It
// listens on 127.0.0.1:5037 and speaks the framing AdbBridge speaks: four hex digits of length,
// then the request; OKAY, or FAIL with a length-prefixed message. Its devices come from the
// variable ADB_STUB_DEVICES, "serial:state" pairs split by commas (R52N001:device,R52N002:unauthorized).
//   adb.exe               serves in the foreground and prints each forward it sets
//   adb.exe start-server  starts a copy of itself in the background and returns once it listens
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;

namespace AdbStub
{
    public sealed class AdbServer
    {
        public const int Port = 5037;

        readonly List<KeyValuePair<string, string>> devices = new List<KeyValuePair<string, string>>();
        // serial -> (tcp:A on the tablet -> tcp:B on the PC)
        readonly Dictionary<string, Dictionary<string, string>> forwards = new Dictionary<string, Dictionary<string, string>>();
        readonly ManualResetEvent killed = new ManualResetEvent(false);
        TcpListener listener;

        public AdbServer(string deviceList)
        {
            foreach (string pair in (deviceList ?? "").Split(','))
            {
                int colon = pair.LastIndexOf(':');
                if (colon > 0) devices.Add(new KeyValuePair<string, string>(pair.Substring(0, colon).Trim(), pair.Substring(colon + 1).Trim()));
            }
        }

        public static int Main(string[] args)
        {
            if (args.Length > 0 && args[0] == "start-server") return StartServer();
            var server = new AdbServer(Environment.GetEnvironmentVariable("ADB_STUB_DEVICES"));
            server.Start();
            Print("adb stand-in listening on 127.0.0.1:" + Port);
            server.WaitForKill();
            return 0;
        }

        static int StartServer()
        {
            if (Listening()) return 0;
            var psi = new ProcessStartInfo(Assembly.GetEntryAssembly().Location) { UseShellExecute = false };
            Process.Start(psi).Dispose();
            for (int i = 0; i < 50; i++)
            {
                if (Listening())
                {
                    Print("* daemon started successfully");
                    return 0;
                }
                Thread.Sleep(100);
            }
            Print("* failed to start daemon");
            return 1;
        }

        static bool Listening()
        {
            try { using (new TcpClient("127.0.0.1", Port)) return true; }
            catch (SocketException) { return false; }
        }

        // Output may be a pipe whose reader has gone; losing a line must not end the server.
        static void Print(string line)
        {
            try { Console.WriteLine(line); } catch (IOException) { }
        }

        public void Start()
        {
            listener = new TcpListener(IPAddress.Loopback, Port);
            listener.Start();
            new Thread(AcceptLoop) { IsBackground = true, Name = "adb-stub" }.Start();
        }

        public void WaitForKill() { killed.WaitOne(); }

        public List<string> ForwardsOf(string serial)
        {
            var list = new List<string>();
            lock (forwards)
            {
                Dictionary<string, string> map;
                if (forwards.TryGetValue(serial, out map))
                    foreach (var f in map) list.Add(f.Key + " " + f.Value);
            }
            return list;
        }

        void AcceptLoop()
        {
            while (true)
            {
                TcpClient c;
                try { c = listener.AcceptTcpClient(); }
                catch { return; }   // stopped by host:kill
                new Thread(() => Serve(c)) { IsBackground = true }.Start();
            }
        }

        void Serve(TcpClient c)
        {
            using (c)
            {
                try
                {
                    var s = c.GetStream();
                    string request = Read(s);
                    if (request == "host:devices")
                    {
                        var body = new StringBuilder();
                        foreach (var d in devices) body.Append(d.Key).Append('\t').Append(d.Value).Append('\n');
                        Okay(s, body.ToString());
                    }
                    else if (request == "host:kill")
                    {
                        listener.Stop();   // no longer listening once it answers
                        Write(s, "OKAY");
                        killed.Set();
                    }
                    else if (request.StartsWith("host:transport:"))
                    {
                        string serial = request.Substring("host:transport:".Length);
                        // Any listed serial is accepted here whatever its state, so
                        // R52N002:unauthorized gets a transport too; adb itself answers FAIL to a
                        // transport request for an unauthorized device.
                        if (!devices.Exists(d => d.Key == serial)) { Fail(s, "device '" + serial + "' not found"); return; }
                        Write(s, "OKAY");
                        Transport(s, serial, Read(s));
                    }
                    else Fail(s, "unknown host service");
                }
                catch (IOException) { }
            }
        }

        void Transport(NetworkStream s, string serial, string request)
        {
            if (request == "reverse:list-forward")
            {
                var body = new StringBuilder();
                foreach (string f in ForwardsOf(serial)) body.Append(serial).Append(' ').Append(f).Append('\n');
                Okay(s, body.ToString());
            }
            else if (request.StartsWith("reverse:forward:"))
            {
                // Only the plain form A;B is understood here; adb also takes a norebind: prefix
                // before the two ends, which this stub would keep as part of the tablet end.
                string[] ends = request.Substring("reverse:forward:".Length).Split(';');
                if (ends.Length != 2) { Fail(s, "bad forward: " + request); return; }
                lock (forwards)
                {
                    if (!forwards.ContainsKey(serial)) forwards[serial] = new Dictionary<string, string>();
                    // The forward is only recorded, for ForwardsOf and list-forward; no connection
                    // made on the tablet is ever carried to the PC port, whereas adb relays each
                    // one.
                    forwards[serial][ends[0]] = ends[1];
                }
                Print("reverse " + serial + " " + ends[0] + " -> " + ends[1]);
                // The first OKAY accepts the request, the second reports that the forward is set.
                Write(s, "OKAY");
                Write(s, "OKAY");
            }
            else Fail(s, "unknown service: " + request);
        }

        static string Read(NetworkStream s)
        {
            int n = Convert.ToInt32(Encoding.ASCII.GetString(ReadExact(s, 4)), 16);
            return Encoding.UTF8.GetString(ReadExact(s, n));
        }

        static byte[] ReadExact(NetworkStream s, int n)
        {
            var b = new byte[n];
            for (int got = 0, r; got < n; got += r)
                if ((r = s.Read(b, got, n - got)) <= 0) throw new IOException("client closed the connection");
            return b;
        }

        static void Okay(NetworkStream s, string body) { Write(s, "OKAY" + Length(body) + body); }

        static void Fail(NetworkStream s, string message) { Write(s, "FAIL" + Length(message) + message); }

        static string Length(string text) { return Encoding.UTF8.GetByteCount(text).ToString("X4"); }

        static void Write(NetworkStream s, string text)
        {
            byte[] b = Encoding.UTF8.GetBytes(text);
            s.Write(b, 0, b.Length);
        }
    }
}
