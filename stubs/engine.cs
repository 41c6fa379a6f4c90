// Stand-in for sslocal.exe (shadowsocks-rust) and sing-box.exe, which Route starts from the exe's
// folder. One program serves both names by its own file name: "sslocal.exe -c sslocal.json
// [--outbound-bind-addr IP]" or "sing-box.exe run -c sing-box-client.json". It listens on each local
// (inbound) as an HTTP proxy (CONNECT and plain requests), keeps the acl / route rules (what is
// bypassed goes direct) and relays the rest through the configured servers to stubs/relay.py (--tcp
// for the shadowsocks servers, --hy2 for the hysteria2 outbounds; the protocol is in relay.py). It
// prints what Route reads: the server in use and the errors.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

/// <summary>
/// Acts as sslocal or sing-box according to its own file name: Main reads the JSON config into the
/// server list and the bypass rules, then listens on each local or inbound and serves every client
/// on its own thread as an HTTP proxy (Serve). Open then dials the target directly or tries the
/// servers in turn. Unlike sing-box's mixed inbound, which also accepts SOCKS, these ports speak
/// only the HTTP proxy protocol.
/// </summary>
class Up { public string Tag, Host, Pass, Method; public int Port; public bool Udp; }

static class Engine
{
    static bool sb;
    static readonly List<Up> ups = new List<Up>();
    static int cur = -1;
    static IPAddress bindIp;
    static bool bypassAll;
    static readonly List<string> bypassRules = new List<string>(), proxyRules = new List<string>();
    static readonly object lk = new object();

    static void Say(string level, string msg)
    {
        Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + level + " " + msg);
    }

    static int Main(string[] args)
    {
        sb = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location).ToLowerInvariant() == "sing-box";
        string path = null;
        for (int i = 0; i + 1 < args.Length; i++)
        {
            if (args[i] == "-c" || args[i] == "--config") path = args[i + 1];
            if (args[i] == "--outbound-bind-addr") bindIp = IPAddress.Parse(args[i + 1]);
        }
        var listen = new List<IPEndPoint>();
        try
        {
            var cfg = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(path));
            if (sb) SingBoxCfg(cfg, listen); else SsCfg(cfg, listen);
        }
        catch (Exception e) { Say("ERROR", "config " + path + ": " + e.Message); return 1; }
        var ls = new List<TcpListener>();
        foreach (IPEndPoint ep in listen)
        {
            try { var l = new TcpListener(ep); l.Start(); ls.Add(l); }
            catch (Exception e) { Say("ERROR", "failed to listen on " + ep + ": " + e.Message); return 1; }
            Say("INFO", (sb ? "inbound/mixed" : "shadowsocks socks (http) local") + " listening on " + ep);
        }
        foreach (TcpListener l in ls)
        {
            new Thread(delegate () {
                for (;;) { TcpClient c = l.AcceptTcpClient(); new Thread(delegate () { Serve(c); }) { IsBackground = true }.Start(); }
            }).Start();
        }
        return 0;
    }

    static object[] Arr(object o) { var a = o as object[]; if (a != null) return a; var al = o as ArrayList; return al == null ? new object[0] : al.ToArray(); }
    static string S(object d, string k) { object v; return d is Dictionary<string, object> && ((Dictionary<string, object>)d).TryGetValue(k, out v) && v != null ? Convert.ToString(v) : null; }

    static void SsCfg(Dictionary<string, object> cfg, List<IPEndPoint> listen)
    {
        foreach (object s in Arr(cfg["servers"]))
            ups.Add(new Up { Tag = S(s, "remarks"), Host = S(s, "server"), Port = int.Parse(S(s, "server_port")), Pass = S(s, "password"), Method = S(s, "method") });
        foreach (object l in Arr(cfg["locals"]))
            listen.Add(new IPEndPoint(IPAddress.Parse(S(l, "local_address")), int.Parse(S(l, "local_port"))));
        string acl = S(cfg, "acl");
        if (acl == null) return;
        // sslocal acl: [bypass_all] / [proxy_all], then [bypass_list] / [proxy_list] lines (regex or CIDR)
        List<string> into = null;
        foreach (string raw in File.ReadAllLines(acl))
        {
            string t = raw.Trim();
            if (t == "" || t.StartsWith("#")) continue;
            if (t == "[bypass_all]") bypassAll = true;
            else if (t == "[proxy_all]" || t == "[accept_all]") bypassAll = false;
            else if (t.StartsWith("[")) into = t == "[bypass_list]" ? bypassRules : t == "[proxy_list]" ? proxyRules : null;
            else if (into != null) into.Add(t);
        }
    }

    static void SingBoxCfg(Dictionary<string, object> cfg, List<IPEndPoint> listen)
    {
        foreach (object l in Arr(cfg["inbounds"]))
            listen.Add(new IPEndPoint(IPAddress.Parse(S(l, "listen")), int.Parse(S(l, "listen_port"))));
        var outs = new Dictionary<string, object>();
        foreach (object o in Arr(cfg["outbounds"])) outs[S(o, "tag")] = o;
        object route = cfg["route"];
        string final = S(route, "final");
        object fin = outs[final];
        var tags = S(fin, "type") == "urltest" ? Arr(((Dictionary<string, object>)fin)["outbounds"]) : new object[] { final };
        foreach (object t in tags)
        {
            object o = outs[(string)t];
            if (S(o, "type") == "direct") { bypassAll = true; continue; }
            ups.Add(new Up { Tag = (string)t, Host = S(o, "server"), Port = int.Parse(S(o, "server_port")), Pass = S(o, "password"), Udp = true });
        }
        string bind = S(outs.ContainsKey("direct") ? outs["direct"] : null, "inet4_bind_address");
        if (bind != null) bindIp = IPAddress.Parse(bind);
        foreach (object r in Arr(((Dictionary<string, object>)route)["rules"]))
        {
            // Only rules that route to the outbound tagged direct are kept, and from them only the
            // domain_regex and ip_cidr lists. Real sing-box also matches other rule fields, such
            // as domain, domain_suffix and rule sets, which this stub ignores.
            if (S(r, "outbound") != "direct") continue;
            foreach (string k in new[] { "domain_regex", "ip_cidr" })
                if (((Dictionary<string, object>)r).ContainsKey(k)) foreach (object v in Arr(((Dictionary<string, object>)r)[k])) bypassRules.Add((string)v);
        }
    }

    static bool Hit(List<string> rules, string host)
    {
        IPAddress ip;
        bool isIp = IPAddress.TryParse(host, out ip);
        foreach (string r in rules)
        {
            int slash = r.IndexOf('/');
            IPAddress net;
            if (IPAddress.TryParse(slash < 0 ? r : r.Substring(0, slash), out net))
            {
                if (!isIp || net.AddressFamily != ip.AddressFamily) continue;
                byte[] a = ip.GetAddressBytes(), b = net.GetAddressBytes();
                int bits = slash < 0 ? a.Length * 8 : int.Parse(r.Substring(slash + 1)), i = 0;
                for (; i < bits && ((a[i / 8] ^ b[i / 8]) & (0x80 >> (i % 8))) == 0; i++) { }
                if (i == bits) return true;
            }
            else if (Regex.IsMatch(host, r)) return true;
        }
        return false;
    }

    static bool Direct(string host)
    {
        if (Hit(bypassRules, host)) return true;
        return !Hit(proxyRules, host) && bypassAll;
    }

    static string ReadHead(Stream s)
    {
        var b = new List<byte>();
        while (b.Count < 65536)
        {
            int c = s.ReadByte();
            if (c < 0) break;
            b.Add((byte)c);
            int n = b.Count;
            if (n >= 4 && b[n - 1] == '\n' && b[n - 2] == '\r' && b[n - 3] == '\n' && b[n - 4] == '\r') break;
        }
        return Encoding.GetEncoding(28591).GetString(b.ToArray());
    }

    static void Serve(TcpClient c)
    {
        Stream up = null;
        try
        {
            NetworkStream s = c.GetStream();
            string head = ReadHead(s);
            int eol = head.IndexOf("\r\n");
            string[] first = (eol < 0 ? head : head.Substring(0, eol)).Split(' ');
            if (first.Length != 3) { c.Close(); return; }
            bool connect = first[0] == "CONNECT";
            string host; int port;
            if (connect)
            {
                int k = first[1].LastIndexOf(':');
                host = first[1].Substring(0, k).Trim('[', ']'); port = int.Parse(first[1].Substring(k + 1));
            }
            else
            {
                var u = new Uri(first[1]);
                host = u.Host; port = u.Port;
                head = first[0] + " " + u.PathAndQuery + " " + first[2] + head.Substring(eol);
                head = Regex.Replace(head, "\r\nProxy-Connection:[^\r]*", "", RegexOptions.IgnoreCase);
            }
            string why;
            up = Open(host, port, out why);
            if (up == null)
            {
                byte[] msg = Encoding.UTF8.GetBytes(why);
                byte[] h = Encoding.ASCII.GetBytes("HTTP/1.1 502 Bad Gateway\r\nContent-Length: " + msg.Length + "\r\nConnection: close\r\n\r\n");
                s.Write(h, 0, h.Length); s.Write(msg, 0, msg.Length);
                c.Close();
                return;
            }
            byte[] reply = Encoding.GetEncoding(28591).GetBytes(connect ? "HTTP/1.1 200 Connection established\r\n\r\n" : head);
            (connect ? s : up).Write(reply, 0, reply.Length);
            Stream a = up;
            new Thread(delegate () { Copy(a, s, c, a); }) { IsBackground = true }.Start();
            Copy(s, up, c, up);
        }
        catch (Exception) { c.Close(); if (up != null) up.Close(); }
    }

    static void Copy(Stream from, Stream to, TcpClient c, Stream up)
    {
        var buf = new byte[65536];
        try { int n; while ((n = from.Read(buf, 0, buf.Length)) > 0) to.Write(buf, 0, n); }
        catch (Exception) { }
        c.Close(); up.Close();
    }

    static TcpClient Dial(string host, int port)
    {
        IPAddress ip = null;
        foreach (IPAddress a in Dns.GetHostAddresses(host)) if (ip == null || a.AddressFamily == AddressFamily.InterNetwork && ip.AddressFamily != AddressFamily.InterNetwork) ip = a;
        var t = bindIp != null && ip.AddressFamily == AddressFamily.InterNetwork ? new TcpClient(new IPEndPoint(bindIp, 0)) : new TcpClient(ip.AddressFamily);
        IAsyncResult ar = t.BeginConnect(ip, port, null, null);
        if (!ar.AsyncWaitHandle.WaitOne(5000)) { t.Close(); throw new IOException("connect timed out"); }
        t.EndConnect(ar);
        return t;
    }

    static Stream Open(string host, int port, out string why)
    {
        why = null;
        try { if (Direct(host)) return Dial(host, port).GetStream(); }
        catch (Exception e) { why = "direct " + host + ":" + port + ": " + e.Message; Say("ERROR", why); return null; }
        int start;
        // A real sing-box urltest picks the member with the lowest latency measured by periodic
        // URL tests. This stub instead starts from the last server that worked and moves to the
        // next one only when opening through it fails.
        lock (lk) start = Math.Max(cur, 0);
        for (int k = 0; k < ups.Count; k++)
        {
            int i = (start + k) % ups.Count;
            Up u = ups[i];
            try
            {
                Stream st = u.Udp ? new Hy2(u, host, port) : Ss(u, host, port);
                lock (lk)
                    if (cur != i)
                    {
                        if (!sb) Say("INFO", "switched best TCP server from " + (cur < 0 ? "-" : ups[cur].Host + ":" + ups[cur].Port) + " to " + u.Host + ":" + u.Port + (u.Tag != null && u.Tag != "" ? " (" + u.Tag + ")" : ""));
                        cur = i;
                    }
                if (sb) Say("INFO", "outbound/hysteria2[" + u.Tag + "]: outbound connection to " + host + ":" + port);
                return st;
            }
            catch (Exception e)
            {
                why = (sb ? "outbound/hysteria2[" + u.Tag + "]" : "server " + u.Host + ":" + u.Port) + ": " + host + ":" + port + ": " + e.Message;
                Say("ERROR", why);
            }
        }
        return null;
    }

    static Stream Ss(Up u, string host, int port)
    {
        TcpClient t = Dial(u.Host, u.Port);
        NetworkStream ns = t.GetStream();
        // Real shadowsocks encrypts the stream with the configured method and never sends the
        // password. Here the method, the password and the target go out as one clear text line,
        // and the stub waits for an "OK" line back.
        byte[] hello = Encoding.UTF8.GetBytes(u.Method + " " + u.Pass + " " + host + ":" + port + "\n");
        ns.Write(hello, 0, hello.Length);
        var line = new StringBuilder();
        for (int b; (b = ns.ReadByte()) > 0 && b != '\n';) line.Append((char)b);
        if (line.ToString() != "OK") { t.Close(); throw new IOException(line.Length == 0 ? "closed by server" : line.ToString()); }
        return ns;
    }

    // The UDP leg (hysteria2 in sing-box): one UDP socket a connection, datagrams as in relay.py.
    class Hy2 : Stream
    {
        readonly UdpClient u;
        uint sendSeq, recvSeq, acked;
        byte[] pend = new byte[0];
        int pos;
        bool done;

        /// <summary>
        /// Real hysteria2 runs over QUIC. Here each connection is a bare UDP socket: 'O' opens, 'D'
        /// carries sequenced data, 'A' acknowledges every eighth datagram and 'C' closes. A gap in
        /// the sequence fails the stream instead of being retransmitted.
        /// </summary>
        public Hy2(Up up, string host, int port)
        {
            u = bindIp != null ? new UdpClient(new IPEndPoint(bindIp, 0)) : new UdpClient();
            u.Connect(Ipv4Of(up.Host), up.Port);
            Send((byte)'O', Encoding.UTF8.GetBytes(up.Pass + "\n" + host + ":" + port));
            u.Client.ReceiveTimeout = 5000;
            IPEndPoint ep = null;
            byte[] r;
            try { r = u.Receive(ref ep); }
            catch (SocketException e) { u.Close(); throw new IOException(e.SocketErrorCode == SocketError.TimedOut ? "no answer over UDP" : e.Message); }
            if (r.Length == 0 || r[0] != 'K') { u.Close(); throw new IOException(Encoding.UTF8.GetString(r, 1, Math.Max(r.Length - 1, 0))); }
            u.Client.ReceiveTimeout = 0;
        }

        static IPAddress Ipv4Of(string host)
        {
            foreach (IPAddress a in Dns.GetHostAddresses(host)) if (a.AddressFamily == AddressFamily.InterNetwork) return a;
            throw new IOException("no IPv4 address for " + host);
        }

        void Send(byte kind, byte[] data)
        {
            var p = new byte[1 + data.Length];
            p[0] = kind; Array.Copy(data, 0, p, 1, data.Length);
            u.Send(p, p.Length);
        }

        public override int Read(byte[] buf, int off, int cnt)
        {
            while (pos >= pend.Length)
            {
                if (done) return 0;
                IPEndPoint ep = null;
                byte[] r = u.Receive(ref ep);
                if (r.Length == 0 || r[0] == 'C') { done = true; return 0; }
                if (r.Length < 5) continue;
                uint seq = (uint)(r[1] << 24 | r[2] << 16 | r[3] << 8 | r[4]);
                if (r[0] == 'A') { lock (this) { acked = seq + 1; Monitor.PulseAll(this); } continue; }
                if (r[0] != 'D') continue;
                if (seq != recvSeq++) throw new IOException("UDP datagram lost");
                if (seq % 8 == 7) Send((byte)'A', new byte[] { r[1], r[2], r[3], r[4] });
                pend = r; pos = 5;
            }
            int n = Math.Min(cnt, pend.Length - pos);
            Array.Copy(pend, pos, buf, off, n);
            pos += n;
            return n;
        }

        public override void Write(byte[] buf, int off, int cnt)
        {
            for (int i = 0; i < cnt; i += 4096)
            {
                lock (this)
                    while (sendSeq - acked >= 16)
                        if (done || !Monitor.Wait(this, 5000)) throw new IOException("UDP: no acknowledgement");
                int n = Math.Min(4096, cnt - i);
                var d = new byte[4 + n];
                d[0] = (byte)(sendSeq >> 24); d[1] = (byte)(sendSeq >> 16); d[2] = (byte)(sendSeq >> 8); d[3] = (byte)sendSeq;
                sendSeq++;
                Array.Copy(buf, off + i, d, 4, n);
                Send((byte)'D', d);
            }
        }

        public override void Close()
        {
            try { if (!done) Send((byte)'C', new byte[0]); } catch (Exception) { }
            done = true;
            u.Close();
        }

        public override bool CanRead { get { return true; } }
        public override bool CanWrite { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        public override void Flush() { }
        public override long Seek(long o, SeekOrigin s) { throw new NotSupportedException(); }
        public override void SetLength(long v) { throw new NotSupportedException(); }
    }
}
