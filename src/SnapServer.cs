/*
 * Runs a TCP listener whose accept thread starts one thread per connection. Each connection thread
 * waits briefly: if the peer sends something, it answers one HTTP request, and if it stays silent,
 * it becomes a push client. Publishing stores the latest content or colour payload under gate,
 * bumps a version counter and pulses the monitor. Each push thread waits on that monitor, compares
 * versions with what it last sent and writes a colour frame, then a content frame. Frames are a
 * 4-byte ASCII magic, a 4-byte big-endian length and the payload.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace MatchSnap
{
    // Serves the latest picture or text over TCP. A client that connects and sends nothing keeps
    // the connection and gets every frame pushed as it is published; a plain HTTP request gets one
    // response (a page, /snap.png or /text). Any new push client is sent the current frame at once.
    public sealed class SnapServer : IDisposable
    {
        const int DefaultBackRgb = 0x000000;   // white on black
        const int DefaultTextRgb = 0x00FFFFFF;
        /// <summary>
        /// ServeHttp compares latestMagic by reference, so publishing must pass these exact arrays,
        /// which Publish's callers here do.
        /// </summary>
        public static readonly byte[] PictureMagic = Encoding.ASCII.GetBytes("SNP1");
        public static readonly byte[] TextMagic = Encoding.ASCII.GetBytes("SNT1");
        public static readonly byte[] ColorMagic = Encoding.ASCII.GetBytes("SNC1");

        TcpListener listener;
        Thread acceptThread;
        volatile bool running;
        readonly object gate = new object();          // guards latest/version and the client list
        readonly List<TcpClient> clients = new List<TcpClient>();
        byte[] latest;                                // payload of the latest frame
        byte[] latestMagic;
        /// <summary>
        /// Counts publishes. Push threads remember the last version they sent and resend only when
        /// it moves, so only the newest frame goes out when several arrive between wake-ups.
        /// </summary>
        long version;

        /// <summary>
        /// Starts at the defaults with colorsCustom false, so a new client gets no colour frame
        /// until the colours change.
        /// </summary>
        byte[] colors = ColorPayload(DefaultBackRgb, DefaultTextRgb);
        bool colorsCustom;
        long colorVersion;

        public int Port { get; private set; }

        // Raised when a push client connects or goes away.
        public event Action ClientsChanged;
        public int ClientCount { get { lock (gate) return clients.Count; } }
        public bool IsRunning { get { return running; } }

        public void Start(int port)
        {
            // Stopping first lets Start be called again to move to another port.
            Stop();
            var l = new TcpListener(IPAddress.Any, port);
            l.Start();
            listener = l;
            Port = port;
            running = true;
            acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "snap-accept" };
            acceptThread.Start();
        }

        public void Stop()
        {
            if (!running && listener == null) return;
            running = false;
            try { if (listener != null) listener.Stop(); } catch { }
            listener = null;
            List<TcpClient> all;
            // The clients are copied and the list is cleared under the lock, then closed outside
            // it. PulseAll wakes every waiting push thread so it sees running is false.
            lock (gate)
            {
                all = new List<TcpClient>(clients);
                clients.Clear();
                Monitor.PulseAll(gate);
            }
            foreach (var c in all) { try { c.Close(); } catch { } }
            RaiseClientsChanged();
        }

        // The latest frame is either a picture or text; publishing one replaces the other.
        public void PublishPicture(byte[] png) { Publish(PictureMagic, png); }

        // The first payload byte marks an unsure reading.
        public void PublishText(string text, bool sure)
        {
            // Null text is sent as empty. Example: "12" read with confidence becomes 3 bytes: 0,
            // '1', '2'.
            byte[] body = Encoding.UTF8.GetBytes(text ?? "");
            var payload = new byte[body.Length + 1];
            payload[0] = (byte)(sure ? 0 : 1);
            Buffer.BlockCopy(body, 0, payload, 1, body.Length);
            Publish(TextMagic, payload);
        }

        void Publish(byte[] magic, byte[] payload)
        {
            lock (gate) { latest = payload; latestMagic = magic; version++; Monitor.PulseAll(gate); }
        }

        // Colours go out as a frame of their own, so an idle client still picks up a change.
        // Unchanged colours are not sent again.
        public void PublishColors(int backRgb, int textRgb)
        {
            // Only the low 24 bits are kept, so the top byte of each 4-byte colour is 0.
            backRgb &= 0xFFFFFF; textRgb &= 0xFFFFFF;
            var payload = ColorPayload(backRgb, textRgb);
            lock (gate)
            {
                // Compares all 8 payload bytes. An identical pair returns without bumping the
                // version, so nothing is sent.
                if (colors[0] == payload[0] && colors[1] == payload[1] && colors[2] == payload[2] &&
                    colors[3] == payload[3] && colors[4] == payload[4] && colors[5] == payload[5] &&
                    colors[6] == payload[6] && colors[7] == payload[7]) return;
                colors = payload;
                // Remembered so Serve knows whether a newly connected client needs a colour frame
                // at once.
                colorsCustom = backRgb != DefaultBackRgb || textRgb != DefaultTextRgb;
                colorVersion++;
                Monitor.PulseAll(gate);
            }
        }

        static byte[] ColorPayload(int back, int text)
        {
            // Big-endian. Example: 0x00FFFFFF becomes 00 FF FF FF.
            return new byte[] { (byte)(back >> 24), (byte)(back >> 16), (byte)(back >> 8), (byte)back,
                                (byte)(text >> 24), (byte)(text >> 16), (byte)(text >> 8), (byte)text };
        }

        public void Dispose() { Stop(); }

        void AcceptLoop()
        {
            // Kept locally so the loop can tell that Stop, or a Start on another port, replaced
            // the listener.
            var l = listener;
            while (running)
            {
                TcpClient c;
                try { c = l.AcceptTcpClient(); }
                catch { if (!running || listener != l) break; Thread.Sleep(200); continue; }
                new Thread(() => Serve(c)) { IsBackground = true, Name = "snap-client" }.Start();
            }
        }

        // A peer that sends data soon after connecting gets one HTTP response and is closed; one
        // that stays silent becomes a push client and is sent a frame on every publish.
        void Serve(TcpClient c)
        {
            bool inList = false;
            try
            {
                c.NoDelay = true;
                // A write blocked longer than 5 s throws, which ends this client through the catch
                // below.
                c.SendTimeout = 5000;
                var sock = c.Client;
                var stream = c.GetStream();
                // Socket.Poll takes microseconds: 5 × 60 × 1000 = 300,000, a wait of 0.3 s.
                if (sock.Poll(5 * 60 * 1000, SelectMode.SelectRead))
                {
                    // The socket is readable but has no bytes, which means the peer closed the
                    // connection.
                    if (sock.Available == 0) return;            // closed, not data
                    ServeHttp(stream);
                    return;
                }
                lock (gate)
                {
                    if (!running) return;
                    clients.Add(c);
                    inList = true;
                }
                RaiseClientsChanged();
                long sent = 0;
                long sentColors;
                // With custom colours, -1 never matches colorVersion, so the colours are sent
                // first. The version only moves past 0 once a frame is stored, so sent = 0 makes
                // an existing frame go out at once.
                lock (gate) { sentColors = colorsCustom ? -1 : colorVersion; }
                var header = new byte[8];
                while (running)
                {
                    byte[] frame = null, frameMagic = null, colorFrame = null;
                    lock (gate)
                    {
                        while (running && (latest == null || version == sent) && colorVersion == sentColors)
                        {
                            // The 1 s timeout lets the disconnect check run even when nothing is
                            // published.
                            Monitor.Wait(gate, 1000);
                            // Push clients never send, so a readable socket with nothing to read
                            // means the peer went away. Checked during idle too.
                            if (sock.Poll(0, SelectMode.SelectRead) && sock.Available == 0) return;
                        }
                        if (!running) return;
                        // Only references are taken under the lock, and writing happens after it
                        // is released, so a slow client does not hold up publishers or other
                        // clients.
                        if (colorVersion != sentColors) { colorFrame = colors; sentColors = colorVersion; }
                        if (latest != null && version != sent)
                        {
                            frame = latest; frameMagic = latestMagic; sent = version;
                        }
                    }
                    // Colours go first: whatever frame follows is rendered with them.
                    if (colorFrame != null) WriteFrame(stream, header, ColorMagic, colorFrame);
                    if (frame != null) WriteFrame(stream, header, frameMagic, frame);
                    stream.Flush();
                }
            }
            catch { }
            finally
            {
                if (inList)
                {
                    lock (gate) { clients.Remove(c); }
                    RaiseClientsChanged();
                }
                try { c.Close(); } catch { }
            }
        }

        static void WriteFrame(NetworkStream stream, byte[] header, byte[] magic, byte[] payload)
        {
            int n = payload.Length;
            Buffer.BlockCopy(magic, 0, header, 0, 4);
            // Example: a 300-byte payload gives length bytes 00 00 01 2C.
            header[4] = (byte)(n >> 24); header[5] = (byte)(n >> 16);
            header[6] = (byte)(n >> 8);  header[7] = (byte)n;
            stream.Write(header, 0, 8);
            stream.Write(payload, 0, n);
        }

        void ServeHttp(NetworkStream stream)
        {
            stream.ReadTimeout = 3000;
            var req = new byte[8192];
            int got = 0;
            // Reads until the blank line ending the headers, 8192 bytes, a closed peer or the 3 s
            // read timeout. Anything after the request line is ignored.
            while (got < req.Length)
            {
                int n = stream.Read(req, got, req.Length - got);
                if (n <= 0) break;
                got += n;
                if (Encoding.ASCII.GetString(req, 0, got).Contains("\r\n\r\n")) break;
            }
            string reqText = Encoding.ASCII.GetString(req, 0, got);
            string path = "/";
            // Example: "GET /text HTTP/1.1" splits into three parts and gives path "/text".
            string[] reqLine = reqText.Split(new string[] { "\r\n" }, StringSplitOptions.None)[0].Split(' ');
            if (reqLine.Length >= 2) path = reqLine[1];

            string contentType;
            byte[] body;
            string status = "200 OK";
            byte[] frame, magic;
            lock (gate) { frame = latest; magic = latestMagic; }
            // StartsWith lets query strings such as /snap.png?t=123 match.
            if (path.StartsWith("/snap.png") || path.StartsWith("/text"))
            {
                bool wantText = path.StartsWith("/text");
                if (frame == null || magic != (wantText ? TextMagic : PictureMagic))
                {
                    // Not what is being sent: say so plainly instead of serving the previous one.
                    status = "404 Not Found";
                    contentType = "text/plain; charset=utf-8";
                    body = Encoding.UTF8.GetBytes(wantText ? "not sending text" : "not sending a picture");
                }
                else if (wantText)
                {
                    // The text, with a marker behind it when the reading was unsure.
                    contentType = "text/plain; charset=utf-8";
                    // Byte 0 is the marker from PublishText and is skipped. Nonzero means unsure
                    // and appends " (?)".
                    body = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(frame, 1, frame.Length - 1) +
                                                  (frame[0] == 0 ? "" : " (?)"));
                }
                else
                {
                    contentType = "image/png";
                    body = frame;
                }
            }
            else
            {
                // The page polls /text every 2 s and shows the text when it succeeds. On a 404 it
                // clears the text and reloads the picture with a timestamp query so it is not
                // cached.
                contentType = "text/html; charset=utf-8";
                body = Encoding.UTF8.GetBytes(
                    "<!doctype html><html><head><meta charset=\"utf-8\">" +
                    "<meta name=\"viewport\" content=\"width=device-width\"><title>MatchSnap</title></head>" +
                    "<body style=\"margin:0;background:#000\">" +
                    "<div id=\"t\" style=\"color:#fff;font:bold 30vw sans-serif;text-align:center\"></div>" +
                    "<img id=\"i\" style=\"max-width:100%;display:block;margin:auto\">" +
                    "<script>" +
                    "function u(){fetch('/text').then(function(r){if(r.ok){r.text().then(function(s){" +
                    "document.getElementById('t').textContent=s;document.getElementById('i').removeAttribute('src')})}" +
                    "else{document.getElementById('t').textContent='';document.getElementById('i').src='/snap.png?t='+Date.now()}})}" +
                    "u();setInterval(u,2000)" +
                    "</script></body></html>");
            }
            // Connection: close with an exact Content-Length, and Serve closes the socket after
            // this one response.
            var head = "HTTP/1.1 " + status + "\r\nContent-Type: " + contentType + "\r\nContent-Length: " +
                       body.Length + "\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n";
            var h = Encoding.ASCII.GetBytes(head);
            stream.Write(h, 0, h.Length);
            stream.Write(body, 0, body.Length);
            stream.Flush();
        }

        void RaiseClientsChanged()
        {
            // The handler is copied before the null check and its exceptions are swallowed. It
            // runs on whichever thread calls this, including the per-client threads.
            var h = ClientsChanged;
            if (h != null) { try { h(); } catch { } }
        }
    }
}
