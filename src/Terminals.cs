using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Diagnostics;

// Терминалы поверх готового прокси: обычный запуск их НЕ трогает.
static class Terminals {
    public const int ScanSeconds = 5;
    public const int HoldBadSeconds = 20;
    public const int NotifyAfterSeconds = 60;
    public const int NotifyEveryMinutes = 10;

    private static DateTime nextResolve;
    private static DateTime nextCache;

    public static readonly TermDef[] Known = new TermDef[] {
        new TermDef("vataga",   "Vataga",    "vataga", new[] { "vataga.terminal", "vataga" }),
        new TermDef("cscalp",   "CScalp",    "cscalp", new[] { "cscalp", "cryptoscalp" }),
        new TermDef("tiger",    "Tiger.com", "tiger",  new[] { "tigertrade", "tiger.trade", "tiger.com", "tigercom" }),
        new TermDef("metascalp","MetaScalp", "metascalp", new[] { "metascalp" }),
    };

    // Хосты бирж парами: хост, биржа.
    public static readonly string[] ExchangeHosts = {
        "fstream.binance.com", "binance",
        "fapi.binance.com", "binance",
        "ws-fapi.binance.com", "binance",
        "dstream.binance.com", "binance",
        "dapi.binance.com", "binance",
        "ws-dapi.binance.com", "binance",
        "stream.binance.com", "binance",
        "ws-api.binance.com", "binance",
        "stream-sbe.binance.com", "binance",
        "api1.binance.com", "binance",
        "api2.binance.com", "binance",
        "api3.binance.com", "binance",
        "api4.binance.com", "binance",
        "api.gateio.ws", "gate",
        "fx-api.gateio.ws", "gate",
        "fx-ws.gateio.ws", "gate",
    };

    // Суффиксы имён CDN.
    public static readonly string[] CdnSuffixes = {
        ".cloudfront.net", ".cloudflare.net", ".akamai.net", ".akamaiedge.net",
        ".edgesuite.net", ".edgekey.net", ".fastly.net", ".fastlylb.net",
        ".azureedge.net", ".azurefd.net", ".cdn77.org",
    };
    public static readonly string[] CloudflareV4 = {
        "173.245.48.0/20", "103.21.244.0/22", "103.22.200.0/22", "103.31.4.0/22",
        "141.101.64.0/18", "108.162.192.0/18", "190.93.240.0/20", "188.114.96.0/20",
        "197.234.240.0/22", "198.41.128.0/17", "162.158.0.0/15", "104.16.0.0/13",
        "104.24.0.0/14", "172.64.0.0/13", "131.0.72.0/22",
    };
    private static readonly List<uint[]> cfNets = MakeNets(CloudflareV4);
    /// <summary>
    /// Entries that fail to parse or have a prefix outside 1..32 are skipped silently. The
    /// self-test checks that all 15 parse. /20 gives mask 0xFFFFF000, and the network is stored
    /// pre-masked as {address &amp; mask, mask}.
    /// </summary>
    private static List<uint[]> MakeNets(string[] cidrs) {
        var r = new List<uint[]>();
        foreach (string cidr in cidrs) {
            string[] p = cidr.Split('/');
            uint a;
            int bits;
            if (p.Length != 2 || !V4(p[0], out a) || !int.TryParse(p[1], out bits)
                    || bits < 1 || bits > 32) continue;
            uint mask = ~(uint)0 << (32 - bits);
            r.Add(new uint[] { a & mask, mask });
        }
        return r;
    }

    private static readonly object ipLock = new object();
    private static readonly ExAddrs exAddrs = new ExAddrs();
    private static readonly ClefReader vatagaLog = new ClefReader();

    /// <summary>
    /// A null slug gives the base setup page.
    /// </summary>
    public static string SetupUrl(string slug) {
        string b = L.En ? "https://dalrotec.com/en/setup/" : "https://dalrotec.com/setup/";
        if (slug != null) return b + slug + "/";
        return b;
    }

    private static readonly Regex VatagaRe = new Regex(
        "\"ProxyType\":\"([^\"]*)\".*?\"ProcessId\":(\\d+)");

    public static string VatagaLine(string line, out int pid) {
        pid = 0;
        if (line == null || line.IndexOf("connected via proxy in", StringComparison.Ordinal) < 0) return null;
        Match m = VatagaRe.Match(line);
        if (!m.Success) return null;
        int.TryParse(m.Groups[2].Value, out pid);
        return ProxyMode(Regex.Unescape(m.Groups[1].Value));
    }
    /// <summary>
    /// The orders test runs first, so a value such as "Orders only" never lands in full through
    /// "all" or another word. null and unrecognised text give null.
    /// </summary>
    public static string ProxyMode(string v) {
        string s = (v ?? "").ToLowerInvariant();
        if (s.Contains("заявк") || s.Contains("order")) return "orders";
        if (s.Contains("поток") || s.Contains("stream") || s.Contains("full") || s.Contains("all")) return "full";
        return null;
    }

    // ---------- разбор IP Helper ----------

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetExtendedTcpTable(IntPtr table, ref int size, bool sort,
        int af, int tblClass, uint reserved);

    [DllImport("dnsapi.dll", EntryPoint = "DnsQuery_W", CharSet = CharSet.Unicode)]
    private static extern int DnsQuery(string name, ushort type, uint options, IntPtr extra,
        out IntPtr results, IntPtr reserved);

    [DllImport("dnsapi.dll", EntryPoint = "DnsRecordListFree")]
    private static extern void DnsRecordListFree(IntPtr list, int freeType);

    /// <summary>
    /// Ports sit in network byte order in the low 16 bits of a little-endian DWORD, so the two
    /// bytes are swapped. Bytes 04 39 read as 0x3904 and give 0x0439 = 1081.
    /// </summary>
    private static int Port(int raw) {
        return ((raw & 0xFF) << 8) | ((raw >> 8) & 0xFF);
    }
    /// <summary>
    /// The DWORD holds the address in network order but is read little-endian, so the low byte is
    /// the first octet.
    /// </summary>
    private static string Ip4(int raw) {
        return (raw & 0xFF) + "." + ((raw >> 8) & 0xFF) + "." + ((raw >> 16) & 0xFF) + "." + ((raw >> 24) & 0xFF);
    }
    /// <summary>
    /// An IPv4-mapped address (ten zero bytes, then FF FF) is printed as plain dotted IPv4. That
    /// lets it match IPv4 keys in the exchange map and the "127." loopback test.
    /// </summary>
    private static string Ip6(byte[] b, int off) {
        bool mapped = b[off + 10] == 0xFF && b[off + 11] == 0xFF;
        for (int i = 0; mapped && i < 10; i++) if (b[off + i] != 0) mapped = false;
        if (mapped) return b[off + 12] + "." + b[off + 13] + "." + b[off + 14] + "." + b[off + 15];
        byte[] a = new byte[16];
        Array.Copy(b, off, a, 0, 16);
        return new IPAddress(a).ToString();
    }
    public static bool IsLoop(string ip) {
        return ip != null && (ip.StartsWith("127.") || ip == "::1");
    }

    // IPv4-адрес → uint, только вида a.b.c.d.
    private static bool V4(string s, out uint a) {
        a = 0;
        if (s == null) return false;
        string[] p = s.Split('.');
        if (p.Length != 4) return false;
        foreach (string x in p) {
            int v;
            if (x.Length == 0 || x.Length > 3 || !int.TryParse(x, out v) || v < 0 || v > 255) return false;
            a = (a << 8) | (uint)v;
        }
        return true;
    }

    // Адрес в сетях Cloudflare (только IPv4).
    public static bool IsCdnIp(string ip) {
        uint a;
        if (!V4(ip, out a)) return false;
        foreach (uint[] n in cfNets)
            if ((a & n[1]) == n[0]) return true;
        return false;
    }

    // Имя кончается на один из суффиксов CDN.
    public static bool CdnName(string name) {
        if (string.IsNullOrEmpty(name)) return false;
        // Trailing dot and case are normalised first. Each suffix starts with a dot, so
        // "xcloudfront.net" does not match.
        string s = name.Trim().TrimEnd('.').ToLowerInvariant();
        foreach (string suf in CdnSuffixes)
            if (s.EndsWith(suf, StringComparison.Ordinal)) return true;
        return false;
    }

    private static int I32(byte[] b, int o) {
        return BitConverter.ToInt32(b, o);
    }
    private const int Row4Size = 24, Row6Size = 56;

    /// <summary>
    /// The row count comes from the first DWORD. The loop also stops at the last row that fits
    /// whole in len, so a truncated or inflated count never reads past the buffer. Row layout:
    /// state, local address, local port, remote address, remote port, PID, 4 bytes each.
    /// </summary>
    public static List<TcpConn> ParseTable4(byte[] b, int len) {
        var r = new List<TcpConn>();
        if (len < 4) return r;
        int n = I32(b, 0);
        for (int i = 0; i < n && 4 + (i + 1) * Row4Size <= len; i++) {
            int o = 4 + i * Row4Size;
            var c = new TcpConn();
            c.State = I32(b, o);
            c.LIp = Ip4(I32(b, o + 4));
            c.LPort = Port(I32(b, o + 8));
            c.RIp = Ip4(I32(b, o + 12));
            c.RPort = Port(I32(b, o + 16));
            c.Pid = I32(b, o + 20);
            c.RLoop = IsLoop(c.RIp);
            r.Add(c);
        }
        return r;
    }
    /// <summary>
    /// The IPv6 row is 56 bytes: local address 16, scope 4, local port, remote address 16, scope 4,
    /// remote port, state, PID. The same bounds rule as IPv4 applies.
    /// </summary>
    public static List<TcpConn> ParseTable6(byte[] b, int len) {
        var r = new List<TcpConn>();
        if (len < 4) return r;
        int n = I32(b, 0);
        for (int i = 0; i < n && 4 + (i + 1) * Row6Size <= len; i++) {
            int o = 4 + i * Row6Size;
            var c = new TcpConn();
            c.LIp = Ip6(b, o);
            c.LPort = Port(I32(b, o + 20));
            c.RIp = Ip6(b, o + 24);
            c.RPort = Port(I32(b, o + 44));
            c.State = I32(b, o + 48);
            c.Pid = I32(b, o + 52);
            c.RLoop = IsLoop(c.RIp);
            r.Add(c);
        }
        return r;
    }

    // ---------- классификация ----------

    private static int KnownIndex(string id) {
        for (int i = 0; i < Known.Length; i++)
            if (Known[i].Id == id) return i;
        return Known.Length;
    }

    public static TermDef Match(string procName) {
        if (string.IsNullOrEmpty(procName)) return null;
        string s = procName.ToLowerInvariant();
        if (s.EndsWith(".exe")) s = s.Substring(0, s.Length - 4);
        foreach (TermDef d in Known)
            foreach (string p in d.Procs)
                if (s == p) return d;
        return null;
    }

    /// <summary>
    /// Single-port form of the classifier.
    /// </summary>
    public static List<TermInfo> Classify(List<TcpConn> conns, Dictionary<int, string> names, int port,
            ICollection<int> exclude, Dictionary<string, string> exIps, ICollection<string> skipEx,
            Dictionary<int, TermDef> extra, bool extraOnly) {
        return Classify(conns, names, new int[] { port }, exclude, exIps, skipEx, extra, extraOnly);
    }
    /// <summary>
    /// Counts a terminal's established TCP connections into Proxy, Direct and Other. One TermInfo
    /// per terminal id adds up all its PIDs. exclude drops PIDs entirely. extra overrides name
    /// matching for given PIDs. extraOnly ignores name matches and unknown programs.
    /// </summary>
    public static List<TermInfo> Classify(List<TcpConn> conns, Dictionary<int, string> names, int[] ports,
            ICollection<int> exclude, Dictionary<string, string> exIps, ICollection<string> skipEx,
            Dictionary<int, TermDef> extra, bool extraOnly) {
        var byId = new Dictionary<string, TermInfo>();
        var known = new List<TermInfo>();
        var defs = new Dictionary<int, TermDef>();
        foreach (KeyValuePair<int, string> kv in names) {
            if (exclude != null && exclude.Contains(kv.Key)) continue;
            TermDef d = null;
            // An extra entry wins over the process-name match for that PID.
            if (extra != null && extra.ContainsKey(kv.Key)) d = extra[kv.Key];
            else if (!extraOnly) d = Match(kv.Value);
            if (d == null) continue;
            defs[kv.Key] = d;
            TermInfo t;
            if (!byId.TryGetValue(d.Id, out t)) {
                t = new TermInfo();
                t.Id = d.Id;
                t.Name = d.Name;
                t.Slug = d.Slug;
                byId[d.Id] = t;
                known.Add(t);
            }
            t.Pids++;
        }

        // Кто слушает локальный порт.
        var listeners = new Dictionary<int, int>();
        foreach (TcpConn c in conns)
            if (c.State == 2 && !listeners.ContainsKey(c.LPort)) listeners[c.LPort] = c.Pid;

        var others = new Dictionary<int, TermInfo>();
        foreach (TcpConn c in conns) {
            // Only state 5 (established) counts. Listening, closing and other states are ignored.
            if (c.State != 5) continue;
            if (exclude != null && exclude.Contains(c.Pid)) continue;
            TermDef d;
            defs.TryGetValue(c.Pid, out d);
            // A loopback connection to any of the proxy ports counts as proxied, whichever local
            // program listens there.
            if (c.RLoop && Array.IndexOf(ports, c.RPort) >= 0) {
                if (d != null) {
                    byId[d.Id].Proxy++;
                } else if (!extraOnly) {
                    TermInfo o;
                    if (!others.TryGetValue(c.Pid, out o)) {
                        string name;
                        names.TryGetValue(c.Pid, out name);
                        if (name == null || name.StartsWith("DalroTec", StringComparison.OrdinalIgnoreCase)) continue;
                        o = new TermInfo();
                        o.Id = "pid" + c.Pid;
                        o.Name = name;
                        o.Pids = 1;
                        others[c.Pid] = o;
                    }
                    o.Proxy++;
                }
            } else if (d != null) {
                // A loopback connection to another port counts as Other, unless its listener is
                // one of the matched terminal PIDs. Those are internal links and count nowhere.
                if (c.RLoop) {
                    int owner;
                    if (!listeners.TryGetValue(c.RPort, out owner) || !defs.ContainsKey(owner))
                        byId[d.Id].Other++;
                } else {
                    // A direct connection needs an address known as an exchange and an exchange
                    // not in skipEx. Cloudflare addresses never count, even when listed, because
                    // shared CDN addresses are not proof of bypass.
                    string ex;
                    if (exIps != null && exIps.TryGetValue(c.RIp, out ex)
                            && (skipEx == null || !skipEx.Contains(ex)) && !IsCdnIp(c.RIp))
                        byId[d.Id].Direct++;
                }
            }
        }

        // Terminals keep the order of Known. KnownIndex puts ids not in Known (such as extra)
        // after them, ordered by name. Unknown proxy users come last, by name.
        known.Sort((a, b) => {
            int y = KnownIndex(a.Id).CompareTo(KnownIndex(b.Id));
            if (y == 0) return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
            return y;
        });
        var r = new List<TermInfo>(known);
        var rest = new List<TermInfo>(others.Values);
        rest.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        r.AddRange(rest);
        return r;
    }

    /// <summary>
    /// The order of the checks sets priority. No process beats everything. An unknown program is
    /// only Connected or NotRunning. A down route is reported before blaming the terminal. No proxy
    /// connections at all beats the Off and AutoDirect route modes.
    /// </summary>
    public static TermState Decide(TermInfo t, RouteMode m) {
        if (t.Pids == 0) return TermState.NotRunning;
        if (t.Slug == null) return t.Proxy > 0 ? TermState.Connected : TermState.NotRunning;
        if (m == RouteMode.Down) return TermState.RouteDown;
        if (t.Proxy == 0) return t.Direct > 0 ? TermState.Direct : TermState.NotConnected;
        if (m == RouteMode.Off) return TermState.RouteOff;
        if (m == RouteMode.AutoDirect) return TermState.RouteDirect;
        // The log's own mode, when known, overrides the guess from connections.
        if (t.LogMode == "full") return TermState.Full;
        if (t.LogMode == "orders") return TermState.OrdersOnly;
        // Without a log mode, any direct exchange connection next to proxied ones means only
        // orders go through the proxy.
        return t.Direct > 0 ? TermState.OrdersOnly : TermState.Full;
    }

    /// <summary>
    /// States that count as a problem for the terminal. Route-side states are not included.
    /// </summary>
    public static bool Bad(TermState s) {
        return s == TermState.Direct || s == TermState.NotConnected || s == TermState.OrdersOnly;
    }

    // ---------- чтение системы ----------

    public static List<TcpConn> ReadTable(int af) {
        int size = 0;
        // Asks for the required size with a null buffer. 8192 bytes of slack cover rows added
        // before the second call. On failure len holds the new required size and the loop retries,
        // up to 3 times. After that the method returns null. Class 5 is the owner-PID table of all
        // states; af 2 is IPv4 and af 23 is IPv6.
        GetExtendedTcpTable(IntPtr.Zero, ref size, false, af, 5, 0);
        for (int attempt = 0; attempt < 3; attempt++) {
            int len = size + 8192;
            IntPtr buf = Marshal.AllocHGlobal(len);
            try {
                // A nonzero result (usually "buffer too small") leaves the copy and parse for the
                // next attempt. The finally block frees this attempt's buffer first.
                if (GetExtendedTcpTable(buf, ref len, false, af, 5, 0) != 0) {
                    size = len;
                    continue;
                }
                byte[] b = new byte[len];
                Marshal.Copy(buf, b, 0, len);
                // Only the len bytes the API reports are copied and parsed, so the parsers never
                // read past the filled part.
                return af == 2 ? ParseTable4(b, len) : ParseTable6(b, len);
            } finally {
                Marshal.FreeHGlobal(buf);
            }
        }
        return null;
    }

    /// <summary>
    /// IPv4 is required and a failure there returns null. A failed IPv6 read only drops those rows.
    /// </summary>
    public static List<TcpConn> ReadAll() {
        List<TcpConn> r = ReadTable(2);
        if (r == null) return null;
        List<TcpConn> r6 = ReadTable(23);
        if (r6 != null) r.AddRange(r6);
        return r;
    }

    /// <summary>
    /// A process can exit between listing and reading its name, so each read is guarded and the
    /// entry skipped. Every Process is disposed either way.
    /// </summary>
    public static Dictionary<int, string> ProcNames() {
        var r = new Dictionary<int, string>();
        Process[] all;
        try {
            all = Process.GetProcesses();
        } catch (Exception) {
            return r;
        }
        foreach (Process p in all) {
            try {
                r[p.Id] = p.ProcessName;
            } catch (Exception) {
            }
            p.Dispose();
        }
        return r;
    }

    // Записи из кэша DNS Windows (без запроса в сеть): A, AAAA и CNAME.
    private static void FromCache(string host, string ex, DateTime now) {
        var names = new List<string>();
        var addrs = new List<string>();
        foreach (ushort type in new ushort[] { 1, 28 }) {
            IntPtr list;
            if (DnsQuery(host, type, 16, IntPtr.Zero, out list, IntPtr.Zero) != 0 || list == IntPtr.Zero) continue;
            try {
                int dataOff = 2 * IntPtr.Size + 16;
                for (IntPtr rec = list; rec != IntPtr.Zero; rec = Marshal.ReadIntPtr(rec)) {
                    int rtype = Marshal.ReadInt16(rec, 2 * IntPtr.Size) & 0xFFFF;
                    IntPtr name = Marshal.ReadIntPtr(rec, IntPtr.Size);
                    // Every record's owner name is collected, so CNAME chain members are passed to
                    // Learn as well as the addresses.
                    if (name != IntPtr.Zero) names.Add(Marshal.PtrToStringUni(name));
                    if (rtype == 1) {
                        addrs.Add(Ip4(Marshal.ReadInt32(rec, dataOff)));
                    } else if (rtype == 28) {
                        byte[] a6 = new byte[16];
                        Marshal.Copy(IntPtr.Add(rec, dataOff), a6, 0, 16);
                        addrs.Add(Ip6(a6, 0));
                    } else if (rtype == 5) {
                        IntPtr cname = Marshal.ReadIntPtr(rec, dataOff);
                        if (cname != IntPtr.Zero) names.Add(Marshal.PtrToStringUni(cname));
                    }
                }
            } finally {
                // Free type 1 frees the whole record list returned by the query.
                DnsRecordListFree(list, 1);
            }
        }
        // Nothing is learned when the cache has no entry for the host. Existing knowledge of the
        // host stays as it was.
        if (addrs.Count > 0 || names.Count > 0) exAddrs.Learn(host, ex, names, addrs, now);
    }

    /// <summary>
    /// Two schedules: the local DNS cache is read every 30 s, a real lookup runs every 10 min. Both
    /// next-times start at DateTime.MinValue, so the first call does both.
    /// </summary>
    public static Dictionary<string, string> ExchangeIps(DateTime now) {
        bool fromCache = now >= nextCache;
        bool resolve = now >= nextResolve;
        if (fromCache) nextCache = now.AddSeconds(30);
        if (resolve) nextResolve = now.AddMinutes(10);
        if (fromCache || resolve) {
            var resolved = new List<Tuple<string, string, IPHostEntry>>();
            for (int i = 0; i + 1 < ExchangeHosts.Length; i += 2) {
                string host = ExchangeHosts[i];
                string ex = ExchangeHosts[i + 1];
                if (resolve) {
                    try {
                        // The blocking lookup runs outside ipLock and is only stored here. A
                        // failed lookup just skips the host.
                        resolved.Add(Tuple.Create(host, ex, Dns.GetHostEntry(host)));
                    } catch (Exception) {
                    }
                }
                if (fromCache) {
                    lock (ipLock) {
                        try {
                            FromCache(host, ex, now);
                        } catch (Exception) {
                        }
                    }
                }
            }
            // Resolved results are merged and expired under the same lock as FromCache and
            // Snapshot, so readers never see a half-updated set.
            lock (ipLock) {
                foreach (Tuple<string, string, IPHostEntry> r in resolved) {
                    // Aliases can hold CNAME names. Learn gets them with the canonical name so it
                    // can see a CDN target.
                    var names = new List<string>(r.Item3.Aliases ?? new string[0]);
                    names.Add(r.Item3.HostName);
                    var addrs = new List<string>();
                    foreach (IPAddress a in r.Item3.AddressList ?? new IPAddress[0]) addrs.Add(a.ToString());
                    exAddrs.Learn(r.Item1, r.Item2, names, addrs, now);
                }
                exAddrs.Expire(now);
            }
        }
        lock (ipLock) {
            return exAddrs.Snapshot();
        }
    }

    public static string VatagaLogDir {
        get {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Vataga", "Vataga.terminal", "Logs");
        }
    }

    public static string VatagaMode(ICollection<int> pids) {
        return vatagaLog.Read(VatagaLogDir, pids);
    }

    /// <summary>
    /// Single-port form of the scan.
    /// </summary>
    public static List<TermInfo> Scan(int port, RouteMode m, ICollection<string> skipEx,
            Dictionary<int, TermDef> extra, bool extraOnly) {
        return Scan(new int[] { port }, m, skipEx, extra, extraOnly);
    }
    /// <summary>
    /// Returns null when the IPv4 table cannot be read. The caller's own PID is always excluded.
    /// </summary>
    public static List<TermInfo> Scan(int[] ports, RouteMode m, ICollection<string> skipEx,
            Dictionary<int, TermDef> extra, bool extraOnly) {
        List<TcpConn> conns = ReadAll();
        if (conns == null) return null;
        Dictionary<int, string> names = ProcNames();
        Dictionary<string, string> exIps = ExchangeIps(DateTime.Now);
        var exclude = new List<int>();
        exclude.Add(Process.GetCurrentProcess().Id);
        List<TermInfo> list = Classify(conns, names, ports, exclude, exIps, skipEx, extra, extraOnly);
        var vatagaPids = new List<int>();
        // The PIDs whose log is read come from name matching only, not from extra.
        foreach (KeyValuePair<int, string> kv in names) {
            TermDef d = Match(kv.Value);
            if (d != null && d.Id == "vataga") vatagaPids.Add(kv.Key);
        }
        string mode = VatagaMode(vatagaPids);
        foreach (TermInfo t in list) {
            if (t.Id == "vataga") t.LogMode = mode;
            t.State = Decide(t, m);
        }
        return list;
    }

    public static string ScanReport(int port) {
        return ScanReport(new int[] { port });
    }
    /// <summary>
    /// Read-only diagnostic text. It uses route mode On and no skipped exchanges or extra PIDs.
    /// </summary>
    public static string ScanReport(int[] ports) {
        var sb = new StringBuilder();
        sb.AppendLine("DalroTec " + Opt.Version + " --term-scan " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + ": "
            + (ports.Length > 1 ? "порты прокси " : "порт прокси ")
            + string.Join(", ", Array.ConvertAll(ports, x => x.ToString()))
            + ", режим маршрута — on");
        List<TcpConn> conns = ReadAll();
        if (conns == null) {
            sb.AppendLine("таблица TCP не прочитана");
            return sb.ToString();
        }
        Dictionary<int, string> names = ProcNames();
        Dictionary<string, string> exIps = ExchangeIps(DateTime.Now);
        Dictionary<string, string> hosts;
        string stats;
        // Hosts and Stats are read under the lock that guards updates to exAddrs.
        lock (ipLock) {
            hosts = exAddrs.Hosts();
            stats = exAddrs.Stats();
        }
        int self = Process.GetCurrentProcess().Id;
        List<TermInfo> list = Classify(conns, names, ports, new List<int> { self }, exIps, null, null, false);
        var pids = new Dictionary<string, List<int>>();
        foreach (KeyValuePair<int, string> kv in names) {
            if (kv.Key == self) continue;
            TermDef d = Match(kv.Value);
            if (d == null) continue;
            if (!pids.ContainsKey(d.Id)) pids[d.Id] = new List<int>();
            pids[d.Id].Add(kv.Key);
        }
        string dir = VatagaLogDir;
        string mode = pids.ContainsKey("vataga") ? VatagaMode(pids["vataga"]) : null;
        int count = 0;
        foreach (TermInfo t in list) {
            if (t.Id == "vataga") t.LogMode = mode;
            t.State = Decide(t, RouteMode.On);
            if (t.Slug == null) {
                sb.AppendLine("прочая программа через прокси: " + t.Name + " — соединений " + t.Proxy);
                continue;
            }
            count++;
            List<int> tp;
            pids.TryGetValue(t.Id, out tp);
            var ps = new List<string>();
            if (tp != null)
                foreach (int p in tp) ps.Add(p.ToString());
            sb.AppendLine(t.Name + ": " + t.State + " — PID " + string.Join(",", ps.ToArray())
                + "; к прокси " + t.Proxy + ", к биржам напрямую " + t.Direct
                + ", через другой локальный прокси " + t.Other);
            if (t.Id == "vataga") {
                string how;
                if (!Directory.Exists(dir)) how = "нет журнала (искали: " + dir + ")";
                else if (mode == null) how = "в журнале нет строки «connected via proxy» этих PID (папка: " + dir + ")";
                else how = mode + " (папка: " + dir + ")";
                sb.AppendLine("  режим из журнала: " + how);
            } else {
                sb.AppendLine("  режим из журнала: не читаем (журнал есть только у Vataga)");
            }
            var seen = new Dictionary<string, int>();
            var order = new List<string>();
            foreach (TcpConn c in conns) {
                // Lists this terminal's established non-loopback peers, each address:port and
                // label once with a repeat count, in first-seen order.
                if (c.State != 5 || c.RLoop || tp == null || !tp.Contains(c.Pid)) continue;
                string ex, what;
                if (hosts.TryGetValue(c.RIp, out ex)) what = "биржа: " + ex;
                else if (IsCdnIp(c.RIp)) what = "не биржа (сеть Cloudflare)";
                else what = "не биржа";
                string key = c.RIp + ":" + c.RPort + " → " + what;
                if (!seen.ContainsKey(key)) {
                    seen[key] = 0;
                    order.Add(key);
                }
                seen[key]++;
            }
            sb.AppendLine("  внешние соединения: " + (order.Count == 0 ? "нет" : order.Count + " адресов"));
            foreach (string k in order)
                sb.AppendLine("    " + k + (seen[k] > 1 ? " ×" + seen[k] : ""));
        }
        if (count == 0) sb.AppendLine("известных терминалов не запущено");
        sb.AppendLine(stats);
        return sb.ToString();
    }

    // ---------- самопроверка ----------

    private static byte[] Row4(byte[] buf, int i, int state, string lip, int lport,
            string rip, int rport, int pid) {
        int o = 4 + i * Row4Size;
        BitConverter.GetBytes(state).CopyTo(buf, o);
        IPAddress.Parse(lip).GetAddressBytes().CopyTo(buf, o + 4);
        buf[o + 8] = (byte)(lport >> 8); buf[o + 9] = (byte)(lport & 0xFF);
        IPAddress.Parse(rip).GetAddressBytes().CopyTo(buf, o + 12);
        buf[o + 16] = (byte)(rport >> 8); buf[o + 17] = (byte)(rport & 0xFF);
        BitConverter.GetBytes(pid).CopyTo(buf, o + 20);
        return buf;
    }

    /// <summary>
    /// State defaults to 5, established. The local port is derived from the PID so rows differ.
    /// </summary>
    private static TcpConn C(int pid, string rip, int rport) {
        return C(pid, rip, rport, 5);
    }
    private static TcpConn C(int pid, string rip, int rport, int state) {
        return new TcpConn {
            Pid = pid, State = state, LIp = "127.0.0.1", LPort = 50000 + pid % 1000,
            RIp = rip, RPort = rport, RLoop = IsLoop(rip)
        };
    }
    private static TcpConn Listen(int pid, int port) {
        return new TcpConn { Pid = pid, State = 2, LIp = "127.0.0.1", LPort = port, RIp = "0.0.0.0", RPort = 0 };
    }
    private static TermInfo Find(List<TermInfo> l, string id) {
        foreach (TermInfo t in l)
            if (t.Id == id) return t;
        return null;
    }
    private static string DirState(string dir) {
        if (!Directory.Exists(dir)) return "нет папки";
        var files = new List<string>();
        foreach (string f in Directory.GetFiles(dir)) {
            var fi = new FileInfo(f);
            files.Add(fi.Name + ":" + fi.Length + ":" + fi.LastWriteTimeUtc.Ticks);
        }
        files.Sort(StringComparer.Ordinal);
        return files.Count + " файлов " + string.Join(",", files.ToArray());
    }

    public static string SelfTest(out bool ok) {
        var sb = new StringBuilder();
        int fails = 0;
        Action<string, bool, string> check = (what, cond, detail) => {
            sb.AppendLine((cond ? "OK   " : "FAIL ") + what + (detail != null ? " — " + detail : ""));
            if (!cond) fails++;
        };

        // Таблица IPv4.
        byte[] t4 = new byte[52];
        BitConverter.GetBytes(2).CopyTo(t4, 0);
        Row4(t4, 0, 5, "127.0.0.1", 53300, "127.0.0.1", 1081, 5740);
        Row4(t4, 1, 5, "192.168.1.5", 61000, "13.115.115.58", 443, 5740);
        List<TcpConn> r4 = ParseTable4(t4, t4.Length);
        check("IPv4: две строки", r4.Count == 2, "строк " + r4.Count);
        check("IPv4: петля 1081, PID 5740", r4.Count == 2 && r4[0].RIp == "127.0.0.1" && r4[0].RPort == 1081
            && r4[0].LPort == 53300 && r4[0].Pid == 5740 && r4[0].RLoop && r4[0].State == 5,
            r4.Count > 0 ? r4[0].RIp + ":" + r4[0].RPort : null);
        check("IPv4: внешний 13.115.115.58:443", r4.Count == 2 && r4[1].RIp == "13.115.115.58" && r4[1].RPort == 443
            && !r4[1].RLoop && r4[1].LIp == "192.168.1.5", r4.Count > 1 ? r4[1].RIp : null);
        // With 38 bytes only the first row (4..28) fits whole, so only 1 row is parsed.
        check("IPv4: обрезанный буфер — без выхода за край", ParseTable4(t4, 38).Count == 1, null);

        // Таблица IPv6.
        byte[] t6 = new byte[116];
        BitConverter.GetBytes(2).CopyTo(t6, 0);
        IPAddress.IPv6Loopback.GetAddressBytes().CopyTo(t6, 4);
        // Local port bytes 195, 80 in network order = 50000.
        t6[24] = 195; t6[25] = 80;
        IPAddress.IPv6Loopback.GetAddressBytes().CopyTo(t6, 28);
        // Remote port 4, 57 = 1081.
        t6[48] = 4; t6[49] = 57;
        BitConverter.GetBytes(5).CopyTo(t6, 52);
        BitConverter.GetBytes(777).CopyTo(t6, 56);
        IPAddress.Parse("::ffff:52.194.39.144").GetAddressBytes().CopyTo(t6, 84);
        // Remote port 1, 187 = 443.
        t6[104] = 1; t6[105] = 187;
        BitConverter.GetBytes(5).CopyTo(t6, 108);
        BitConverter.GetBytes(777).CopyTo(t6, 112);
        List<TcpConn> r6 = ParseTable6(t6, t6.Length);
        check("IPv6: ::1 → 1081, PID 777", r6.Count == 2 && r6[0].RIp == "::1" && r6[0].RPort == 1081
            && r6[0].LPort == 50000 && r6[0].RLoop && r6[0].Pid == 777,
            r6.Count > 0 ? r6[0].RIp + ":" + r6[0].RPort : null);
        check("IPv6: ::ffff:a.b.c.d → IPv4", r6.Count == 2 && r6[1].RIp == "52.194.39.144" && r6[1].RPort == 443,
            r6.Count > 1 ? r6[1].RIp : null);

        // Имена процессов.
        check("имена: Vataga.terminal → vataga", Match("Vataga.terminal") != null && Match("Vataga.terminal").Id == "vataga", null);
        check("имена: TigerTrade.exe → tiger", Match("TigerTrade.exe") != null && Match("TigerTrade.exe").Id == "tiger", null);
        check("имена: CScalp → cscalp, MetaScalp → metascalp", Match("CScalp") != null && Match("CScalp").Id == "cscalp"
            && Match("metascalp") != null && Match("metascalp").Id == "metascalp", null);
        check("имена: chrome, VatagaUpdater — не терминалы", Match("chrome") == null && Match("VatagaUpdater") == null, null);

        // Классификация.
        var exIps = new Dictionary<string, string>();
        exIps["13.115.115.58"] = "binance";
        exIps["52.194.39.144"] = "binance";
        exIps["3.1.2.3"] = "bybit";
        var names = new Dictionary<int, string>();
        names[5740] = "Vataga.terminal";
        names[100] = "DalroTec";
        names[200] = "CScalp";
        names[300] = "python";
        names[400] = "MetaScalp";
        names[500] = "TigerTrade";
        names[18684] = "sslocal";
        names[16388] = "nekobox_core";
        names[600] = "chrome";
        names[700] = "DalroTec-debug";
        var self = new List<int> { 100 };
        var conns = new List<TcpConn>();
        conns.Add(Listen(18684, 1081));
        conns.Add(Listen(16388, 2080));
        conns.Add(Listen(5740, 49999));
        for (int n = 0; n < 21; n++) conns.Add(C(5740, "127.0.0.1", 1081));
        for (int n = 0; n < 27; n++) conns.Add(C(5740, "127.0.0.1", 2080));
        conns.Add(C(5740, "127.0.0.1", 49999));
        conns.Add(C(5740, "104.18.1.1", 443));
        conns.Add(C(100, "127.0.0.1", 1081));
        conns.Add(C(200, "127.0.0.1", 1081));
        conns.Add(C(200, "13.115.115.58", 443));
        conns.Add(C(400, "52.194.39.144", 9443));
        conns.Add(C(500, "8.8.8.8", 443));
        conns.Add(C(300, "127.0.0.1", 1081));
        conns.Add(C(300, "127.0.0.1", 1081));
        conns.Add(C(600, "13.115.115.58", 443));
        conns.Add(C(700, "127.0.0.1", 1081));
        // State 11 is not established and must not add to Proxy.
        conns.Add(C(5740, "127.0.0.1", 1081, 11));
        List<TermInfo> found = Classify(conns, names, 1081, self, exIps, null, null, false);
        TermInfo vat = Find(found, "vataga");
        TermInfo csc = Find(found, "cscalp");
        TermInfo meta = Find(found, "metascalp");
        TermInfo tig = Find(found, "tiger");
        TermInfo py = Find(found, "pid300");
        check("Vataga: к прокси 21, напрямую к биржам 0, через другой прокси 27",
            vat != null && vat.Proxy == 21 && vat.Direct == 0 && vat.Other == 27, vat != null ? vat.Brief() : "нет");
        check("Vataga → весь поток", vat != null && Decide(vat, RouteMode.On) == TermState.Full, null);
        if (vat != null) vat.LogMode = "orders";
        check("Vataga, журнал «Только заявки» → только заявки", vat != null && Decide(vat, RouteMode.On) == TermState.OrdersOnly, null);
        if (vat != null) vat.LogMode = "full";
        check("Vataga, журнал «Весь поток» → весь поток", vat != null && Decide(vat, RouteMode.On) == TermState.Full, null);
        check("CScalp: к прокси 1, напрямую 1 → только заявки", csc != null && csc.Proxy == 1 && csc.Direct == 1
            && Decide(csc, RouteMode.On) == TermState.OrdersOnly, csc != null ? csc.Brief() : "нет");
        check("MetaScalp: только напрямую → напрямую", meta != null && meta.Proxy == 0 && meta.Direct == 1
            && Decide(meta, RouteMode.On) == TermState.Direct, meta != null ? meta.Brief() : "нет");
        check("Tiger: ни прокси, ни бирж → не подключён", tig != null && Decide(tig, RouteMode.On) == TermState.NotConnected,
            tig != null ? tig.Brief() : "нет");
        check("неизвестная программа (python) через прокси → в списке, «подключена»", py != null && py.Proxy == 2
            && Decide(py, RouteMode.On) == TermState.Connected, py != null ? py.Brief() : "нет");
        check("свой замер (PID DalroTec), другая копия DalroTec и браузер — не в списке",
            Find(found, "pid100") == null && Find(found, "pid600") == null && Find(found, "pid700") == null, null);
        check("порядок: терминалы, потом прочие", found.Count == 5 && found[found.Count - 1].Id == "pid300", "всего " + found.Count);
        check("порядок постоянный: Vataga, CScalp, Tiger.com, MetaScalp", found.Count == 5 && found[0].Id == "vataga"
            && found[1].Id == "cscalp" && found[2].Id == "tiger" && found[3].Id == "metascalp", null);
        check("маршрут выключен → «подключён, маршрут выключен»", vat != null && Decide(vat, RouteMode.Off) == TermState.RouteOff, null);
        check("автопереход → «подключён, сейчас напрямую»", vat != null && Decide(vat, RouteMode.AutoDirect) == TermState.RouteDirect, null);
        check("маршрут не запущен → «маршрут не запущен» (не винить терминал)", meta != null && Decide(meta, RouteMode.Down) == TermState.RouteDown, null);
        check("маршрут выключен, терминал не подключён → «не подключён» важнее", tig != null && Decide(tig, RouteMode.Off) == TermState.NotConnected, null);

        // CScalp talks to the proxy and to a bybit address. Whether that counts as direct depends
        // on skipEx.
        var bybit = new List<TcpConn> { C(200, "127.0.0.1", 1081), C(200, "3.1.2.3", 443) };
        List<TermInfo> skipped = Classify(bybit, names, 1081, self, exIps, new List<string> { "bybit" }, null, false);
        check("Bybit мимо маршрута (галочка) → весь поток", Find(skipped, "cscalp") != null
            && Decide(Find(skipped, "cscalp"), RouteMode.On) == TermState.Full, null);
        List<TermInfo> notSkipped = Classify(bybit, names, 1081, self, exIps, null, null, false);
        check("Bybit без галочки → только заявки", Find(notSkipped, "cscalp") != null
            && Decide(Find(notSkipped, "cscalp"), RouteMode.On) == TermState.OrdersOnly, null);
        check("другой порт прокси (1097): соединения к 1081 не в счёт",
            Find(Classify(conns, names, 1097, self, exIps, null, null, false), "vataga").Proxy == 0, null);

        var extra = new Dictionary<int, TermDef>();
        extra[300] = new TermDef("test", "Test", "vataga", new[] { "python" });
        List<TermInfo> onlyExtra = Classify(conns, names, 1081, self, exIps, null, extra, true);
        check("тестовый PID как терминал: только он, Vataga не трогаем", onlyExtra.Count == 1 && onlyExtra[0].Id == "test"
            && onlyExtra[0].Proxy == 2, onlyExtra.Count > 0 ? onlyExtra[0].Brief() : "пусто");

        // Журнал Vataga.
        string line = "{\"@t\":\"2026-10-14T16:44:57.3851847Z\",\"@mt\":\"Connection {ConnectionName} ({ExchangeType}) connected via proxy in {ProxyType} mode\",\"ConnectionName\":\"Vataga | Binance Link\",\"ExchangeType\":\"BinanceVataga\",\"ProxyType\":\"Весь поток\",\"ProcessId\":5740,\"Type\":\"Network\"}";
        int pid;
        check("журнал Vataga: «Весь поток», PID 5740", VatagaLine(line, out pid) == "full" && pid == 5740, null);
        check("журнал Vataga: «Только заявки»", VatagaLine(line.Replace("Весь поток", "Только заявки"), out pid) == "orders", null);
        check("журнал Vataga: \\u-экранирование", VatagaLine(line.Replace("Весь поток",
            "\\u0422\\u043e\\u043b\\u044c\\u043a\\u043e \\u0437\\u0430\\u044f\\u0432\\u043a\\u0438"), out pid) == "orders", null);
        check("журнал Vataga: чужая строка → нет",
            VatagaLine("{\"@mt\":\"Socket {socketId} connected to {URI}\",\"ProcessId\":5740}", out pid) == null, null);
        string mac = "{\"@t\":\"2026-10-07T13:47:22.8294930Z\",\"@mt\":\"Connection {ConnectionName} ({ExchangeType}) connected via proxy in {ProxyType} mode\",\"ConnectionName\":\"Vataga | Binance Link\",\"ExchangeType\":\"BinanceVataga\",\"ProxyType\":\"Весь поток\",\"ProcessId\":15985,\"Type\":\"Network\"}";
        check("журнал Vataga: строка Mac владельца («Весь поток», PID 15985)", VatagaLine(mac, out pid) == "full" && pid == 15985, null);
        check("журнал Vataga: режимы по-английски (Orders only / All traffic)", ProxyMode("Orders only") == "orders"
            && ProxyMode("All traffic") == "full" && ProxyMode("Без прокси") == null, null);

        // A unique temp folder, removed in finally even when a check throws.
        string dir = Path.Combine(Path.GetTempPath(), "pn-clef-" + Guid.NewGuid().ToString("N"));
        try {
            var utf8 = new UTF8Encoding(false);
            Directory.CreateDirectory(dir);
            string ordersLine = mac.Replace("Весь поток", "Только заявки") + "\n";
            File.WriteAllText(Path.Combine(dir, "log-20261013.clef"),
                mac.Replace("15985", "5740").Replace("Весь поток", "Только заявки") + "\n", utf8);
            File.WriteAllText(Path.Combine(dir, "log-20261014.clef"),
                "{\"@mt\":\"Socket {socketId} connected\",\"ProcessId\":15985}\n" + mac + "\n", utf8);
            string last = Path.Combine(dir, "log-20261015.clef");
            File.WriteAllText(last, mac.Replace("15985", "999").Replace("Весь поток", "Только заявки") + "\n", utf8);
            var reader = new ClefReader();
            // Only the newest files are read, so the oldest file's 5740 line gives nothing.
            check("журнал из папки: «Весь поток» своего PID (позавчерашний файл не читаем)",
                reader.Read(dir, new List<int> { 15985 }) == "full" && reader.Read(dir, new List<int> { 5740 }) == null, null);
            check("журнал из папки: чужой PID не мешает, «Только заявки» PID 999",
                reader.Read(dir, new List<int> { 999 }) == "orders" && reader.Read(dir, new List<int> { 777 }) == null, null);
            File.AppendAllText(last, ordersLine, utf8);
            check("журнал из папки: дописанная строка «Только заявки» → только заявки",
                reader.Read(dir, new List<int> { 15985 }) == "orders", null);
            File.AppendAllText(last, mac + "\n", utf8);
            check("журнал из папки: снова «Весь поток» → весь поток; два PID, один «заявки» → заявки",
                reader.Read(dir, new List<int> { 15985 }) == "full" && reader.Read(dir, new List<int> { 15985, 999 }) == "orders", null);
            check("журнал: папки нет → нет режима",
                new ClefReader().Read(Path.Combine(dir, "нет"), new List<int> { 15985 }) == null, null);
        } catch (Exception ex) {
            check("журнал из папки", false, ex.Message);
        } finally {
            try {
                Directory.Delete(dir, true);
            } catch (Exception) {
            }
        }

        // Список хостов бирж и их адреса.
        Func<string, bool> listed = h => {
            for (int j = 0; j + 1 < ExchangeHosts.Length; j += 2)
                if (ExchangeHosts[j] == h) return true;
            return false;
        };
        check("список хостов: нет хостов за CDN (api/www.binance.com, Bybit, OKX, MEXC, BingX, Hyperliquid)",
            !listed("api.binance.com") && !listed("www.binance.com") && !listed("api.bybit.com") && !listed("www.okx.com")
            && !listed("api.mexc.com") && !listed("open-api.bingx.com") && !listed("api.hyperliquid.xyz"), null);
        check("список хостов: собственные Binance и Gate на месте",
            listed("fstream.binance.com") && listed("fapi.binance.com") && listed("ws-fapi.binance.com")
            && listed("api4.binance.com") && listed("fx-ws.gateio.ws") && listed("api.gateio.ws"), null);

        var dns = new Dictionary<string, string[]>();
        dns["www.binance.com"] = new[] { "dobbmei4jnjlh.cloudfront.net", "18.165.72.22", "13.33.235.6" };
        dns["api.binance.com"] = new[] { "d3h36i1mno13q3.cloudfront.net", "13.32.91.204", "18.244.87.10" };
        dns["fstream.binance.com"] = new[] { "fstream.binance.com", "18.182.121.11", "35.79.200.168" };
        dns["fapi.binance.com"] = new[] { "fapi.binance.com", "54.65.10.1" };
        dns["fx-ws.gateio.ws"] = new[] { "fx-ws.gateio.ws", "35.79.133.196" };
        DateTime t0 = new DateTime(2026, 10, 15, 9, 0, 0);
        var addrs = new ExAddrs();
        for (int j = 0; j + 1 < ExchangeHosts.Length; j += 2) {
            string[] rec;
            if (!dns.TryGetValue(ExchangeHosts[j], out rec)) continue;
            var ips = new List<string>(rec);
            ips.RemoveAt(0);
            addrs.Learn(ExchangeHosts[j], ExchangeHosts[j + 1], new[] { rec[0] }, ips, t0);
        }
        Dictionary<string, string> snap = addrs.Snapshot();
        check("адреса бирж: fstream, fapi, Gate — да; www/api.binance.com (CloudFront) — нет", snap.Count == 4
            && snap.ContainsKey("18.182.121.11") && snap.ContainsKey("54.65.10.1") && snap.ContainsKey("35.79.133.196")
            && !snap.ContainsKey("18.165.72.22") && !snap.ContainsKey("13.32.91.204"), "адресов " + snap.Count);

        // All these addresses belong to hosts that are CNAMEs to the CDN, so snap does not hold
        // them.
        string[] cdnIps = { "18.165.72.22", "13.33.235.6", "13.32.91.204", "18.244.87.10", "13.224.1.20", "3.164.206.51" };
        var viaCdn = new List<TcpConn>();
        for (int j = 0; j < 40; j++) viaCdn.Add(C(5740, "127.0.0.1", 1081));
        for (int j = 0; j < 26; j++) viaCdn.Add(C(5740, cdnIps[j % cdnIps.Length], 443));
        TermInfo cdnVat = Find(Classify(viaCdn, names, 1081, self, snap, null, null, false), "vataga");
        check("(а) Vataga: 40 к прокси, 26 к адресам CDN бывших www/api.binance.com → весь поток", cdnVat != null
            && cdnVat.Proxy == 40 && cdnVat.Direct == 0 && Decide(cdnVat, RouteMode.On) == TermState.Full,
            cdnVat != null ? cdnVat.Brief() : "нет");
        var oldList = new Dictionary<string, string>(snap);
        foreach (string ip in cdnIps) oldList[ip] = "binance";
        TermInfo oldVat = Find(Classify(viaCdn, names, 1081, self, oldList, null, null, false), "vataga");
        check("для сравнения: со старым списком (адреса CDN в «биржах») — 26 «прямых» → ложное «только заявки»",
            oldVat != null && oldVat.Direct == 26 && Decide(oldVat, RouteMode.On) == TermState.OrdersOnly,
            oldVat != null ? oldVat.Brief() : "нет");

        var cscDirect = new List<TcpConn> { C(200, "127.0.0.1", 1081), C(200, "18.182.121.11", 443) };
        TermInfo cscB = Find(Classify(cscDirect, names, 1081, self, snap, null, null, false), "cscalp");
        check("(б) CScalp: к прокси 1 + прямое к fstream.binance.com → только заявки", cscB != null && cscB.Direct == 1
            && Decide(cscB, RouteMode.On) == TermState.OrdersOnly, cscB != null ? cscB.Brief() : "нет");

        var vatDirect = new List<TcpConn> { C(5740, "127.0.0.1", 1081), C(5740, "127.0.0.1", 1081),
            C(5740, "18.182.121.11", 443), C(5740, "54.65.10.1", 443) };
        TermInfo vatV = Find(Classify(vatDirect, names, 1081, self, snap, null, null, false), "vataga");
        check("(в) Vataga без журнала: 2 прямых к fstream/fapi → только заявки", vatV != null && vatV.Direct == 2
            && Decide(vatV, RouteMode.On) == TermState.OrdersOnly, vatV != null ? vatV.Brief() : "нет");
        if (vatV != null) vatV.LogMode = "full";
        check("(в) Vataga, журнал «Весь поток» + прямые к собственным адресам Binance → весь поток",
            vatV != null && Decide(vatV, RouteMode.On) == TermState.Full, vatV != null ? vatV.Brief() : "нет");
        check("(в) журнал «Весь поток», но маршрут выключен / автопереход — как раньше", vatV != null
            && Decide(vatV, RouteMode.Off) == TermState.RouteOff && Decide(vatV, RouteMode.AutoDirect) == TermState.RouteDirect, null);

        var vatProxy = new List<TcpConn> { C(5740, "127.0.0.1", 1081) };
        TermInfo vatG = Find(Classify(vatProxy, names, 1081, self, snap, null, null, false), "vataga");
        if (vatG != null) vatG.LogMode = "orders";
        check("(г) Vataga, журнал «Только заявки», прямых нет → только заявки", vatG != null && vatG.Direct == 0
            && Decide(vatG, RouteMode.On) == TermState.OrdersOnly, vatG != null ? vatG.Brief() : "нет");
        if (vatG != null) {
            vatG.Proxy = 0;
            vatG.Direct = 3;
        }
        check("журнал «Весь поток»/«Только заявки» при 0 к прокси — по-прежнему «напрямую»",
            vatG != null && Decide(vatG, RouteMode.On) == TermState.Direct, null);

        check("(д) имена CDN: *.cloudfront.net (регистр, точка в конце), *.cdn.cloudflare.net, *.akamaiedge.net, *.edgesuite.net",
            CdnName("D2UKL3C6TYMV7Q.CloudFront.NET.") && CdnName("www.okx.com.cdn.cloudflare.net")
            && CdnName("e1234.a.akamaiedge.net") && CdnName("api.mexc.com.edgesuite.net")
            && CdnName("x.azurefd.net") && CdnName("y.cdn77.org"), null);
        check("(д) не CDN: свой хост, ELB AWS, «xcloudfront.net», пусто", !CdnName("fstream.binance.com")
            && !CdnName("dualstack.balancer-gateio-ws-66098844.ap-northeast-1.elb.amazonaws.com")
            && !CdnName("xcloudfront.net") && !CdnName("") && !CdnName(null), null);
        addrs.Learn("fapi.binance.com", "binance", new[] { "fapi.binance.com", "d2ukl3c6tymv7q.cloudfront.net" },
            new[] { "3.164.206.51" }, t0.AddMinutes(10));
        snap = addrs.Snapshot();
        check("(д) fapi.binance.com стал CNAME на xxx.cloudfront.net → его адреса не берутся, прежний 54.65.10.1 забыт",
            !snap.ContainsKey("3.164.206.51") && !snap.ContainsKey("54.65.10.1") && snap.ContainsKey("18.182.121.11")
            && addrs.CdnHosts().Contains("fapi.binance.com"), addrs.CdnHosts());
        addrs.Learn("fapi.binance.com", "binance", new[] { "fapi.binance.com" }, new[] { "54.65.10.1" }, t0.AddMinutes(20));
        check("(д) снова свой адрес — берётся, в списке CDN хоста нет",
            addrs.Snapshot().ContainsKey("54.65.10.1") && addrs.CdnHosts() == "нет", addrs.CdnHosts());

        check("(е) сети Cloudflare: 15 сетей разобраны", cfNets.Count == 15, "сетей " + cfNets.Count);
        check("(е) Cloudflare: 104.18.43.174, 172.64.144.82, 172.66.0.1, 162.159.1.1, 104.27.255.1, 131.0.72.5, 173.245.63.255 — да",
            IsCdnIp("104.18.43.174") && IsCdnIp("172.64.144.82") && IsCdnIp("172.66.0.1") && IsCdnIp("162.159.1.1")
            && IsCdnIp("104.27.255.1") && IsCdnIp("131.0.72.5") && IsCdnIp("173.245.63.255"), null);
        check("(е) не Cloudflare: адреса Binance/Gate, 104.15.255.255, 104.28.0.1, 172.72.0.1, ::1, мусор — нет",
            !IsCdnIp("18.182.121.11") && !IsCdnIp("35.79.133.196") && !IsCdnIp("104.15.255.255") && !IsCdnIp("104.28.0.1")
            && !IsCdnIp("172.72.0.1") && !IsCdnIp("::1") && !IsCdnIp("1.2.3") && !IsCdnIp("1.2.3.256") && !IsCdnIp(null), null);
        var bingx = new ExAddrs();
        bingx.Learn("open-api-cswap-ws.bingx.com", "bingx", new[] { "open-api-cswap-ws.bingx.com" },
            new[] { "172.66.0.1", "104.18.2.3" }, t0);
        check("(е) хост без CNAME на адресах Cloudflare — адреса не берутся", bingx.Count == 0, "адресов " + bingx.Count);
        var okx = new Dictionary<string, string>();
        okx["104.18.43.174"] = "okx";
        TermInfo cscE = Find(Classify(new List<TcpConn> { C(200, "127.0.0.1", 1081), C(200, "104.18.43.174", 443) },
            names, 1081, self, okx, null, null, false), "cscalp");
        check("(е) даже если адрес Cloudflare попал в «биржи» — прямым не считаем → весь поток", cscE != null
            && cscE.Direct == 0 && Decide(cscE, RouteMode.On) == TermState.Full, cscE != null ? cscE.Brief() : "нет");
        // Expire with 25 hours elapsed drops everything learned at t0.
        addrs.Expire(t0.AddHours(25));
        check("адреса старше суток забываются", addrs.Count == 0, "адресов " + addrs.Count);

        // Задержки показа и уведомлений.
        var tracker = new TermTracker();
        DateTime t1 = new DateTime(2026, 10, 14, 12, 0, 0);
        Func<TermState, TermInfo> cscalp = st => new TermInfo { Id = "cscalp", Name = "CScalp", Slug = "cscalp", Pids = 1, State = st };
        List<TermInfo> notify;
        List<TermInfo> shown = tracker.Update(t1, new List<TermInfo> { cscalp(TermState.NotConnected) }, out notify);
        check("только запустился и не подключён — пока не показываем «⚠\uFE0F» (20 с)", shown.Count == 0,
            shown.Count > 0 ? shown[0].State.ToString() : null);
        shown = tracker.Update(t1.AddSeconds(25), new List<TermInfo> { cscalp(TermState.NotConnected) }, out notify);
        check("через 25 с — «не подключён», уведомления ещё нет", shown.Count == 1
            && shown[0].State == TermState.NotConnected && notify.Count == 0, null);
        shown = tracker.Update(t1.AddSeconds(65), new List<TermInfo> { cscalp(TermState.NotConnected) }, out notify);
        check("через 65 с — одно уведомление", notify.Count == 1, "уведомлений " + notify.Count);
        shown = tracker.Update(t1.AddSeconds(70), new List<TermInfo> { cscalp(TermState.Full) }, out notify);
        check("подключился — «весь поток» сразу", shown.Count == 1 && shown[0].State == TermState.Full, null);
        tracker.Update(t1.AddSeconds(75), new List<TermInfo> { cscalp(TermState.Direct) }, out notify);
        shown = tracker.Update(t1.AddSeconds(100), new List<TermInfo> { cscalp(TermState.Direct) }, out notify);
        check("снова напрямую — показываем через 20 с", shown.Count == 1 && shown[0].State == TermState.Direct, null);
        tracker.Update(t1.AddSeconds(160), new List<TermInfo> { cscalp(TermState.Direct) }, out notify);
        check("второе уведомление раньше 10 мин — нет", notify.Count == 0, "уведомлений " + notify.Count);
        tracker.Update(t1.AddSeconds(665), new List<TermInfo> { cscalp(TermState.Direct) }, out notify);
        check("через 10 мин после первого — снова можно", notify.Count == 1, "уведомлений " + notify.Count);
        shown = tracker.Update(t1.AddSeconds(700), new List<TermInfo>(), out notify);
        check("терминал закрыт — пропал из списка", shown.Count == 0, null);
        shown = tracker.Update(t1.AddSeconds(701), new List<TermInfo> { cscalp(TermState.Full) }, out notify);
        tracker.Update(t1.AddSeconds(706), new List<TermInfo> { cscalp(TermState.NotConnected) }, out notify);
        shown = tracker.Update(t1.AddSeconds(711), new List<TermInfo> { cscalp(TermState.Full) }, out notify);
        check("переподключение 10 с (перезапуск sslocal) — без мигания", shown.Count == 1 && shown[0].State == TermState.Full, null);

        // Живая таблица TCP.
        TcpListener listener = null;
        TcpClient client = null;
        try {
            // A real loopback connection inside this process, so the live table must show our own
            // established row and our listener.
            listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int lport = ((IPEndPoint)listener.LocalEndpoint).Port;
            client = new TcpClient();
            client.Connect(IPAddress.Loopback, lport);
            TcpClient accepted = listener.AcceptTcpClient();
            List<TcpConn> live = ReadAll();
            int me = Process.GetCurrentProcess().Id;
            int outgoing = 0, listening = 0;
            if (live != null) {
                foreach (TcpConn row in live) {
                    if (row.Pid == me && row.State == 5 && row.RPort == lport && row.RLoop) outgoing++;
                    if (row.Pid == me && row.State == 2 && row.LPort == lport) listening++;
                }
            }
            check("живая таблица: прочитана (" + (live == null ? 0 : live.Count) + " строк)", live != null && live.Count > 0, null);
            check("живая таблица: своё соединение к 127.0.0.1:" + lport + " с нашим PID и наш слушатель",
                outgoing == 1 && listening == 1, "соединений " + outgoing + ", слушателей " + listening);
            check("имена процессов: свой PID найден", ProcNames().ContainsKey(me), null);
            accepted.Close();
        } catch (Exception ex) {
            check("живая таблица", false, ex.Message);
        } finally {
            if (client != null) client.Close();
            if (listener != null) listener.Stop();
        }

        // Ключ --term-scan.
        Func<int[], string> join = a => a != null ? string.Join(",", Array.ConvertAll(a, x => x.ToString())) : "null";
        int[] pp;
        check("--term-scan: ключ без порта → 1081 и 1080 (2.4.11)",
            Program.TermScanArgs(new[] { "--term-scan" }, out pp) && join(pp) == "1081,1080", "порты " + join(pp));
        bool p1 = Program.TermScanArgs(new[] { "--term-scan", "1097" }, out pp) && join(pp) == "1097";
        bool p2 = Program.TermScanArgs(new[] { "--data-dir", "x", "--term-scan", "2080" }, out pp) && join(pp) == "2080";
        bool p3 = Program.TermScanArgs(new[] { "--term-scan", "99999" }, out pp) && join(pp) == "1081,1080";
        bool p4 = Program.TermScanArgs(new[] { "--term-scan", "--data-dir", "x" }, out pp) && join(pp) == "1081,1080";
        check("--term-scan: порт из аргумента — только он; неверный порт и «--data-dir» после ключа → 1081 и 1080",
            p1 && p2 && p3 && p4, null);
        check("без --term-scan — обычный запуск",
            !Program.TermScanArgs(new[] { "--selftest-indicator", "--data-dir", "x" }, out pp)
            && !Program.TermScanArgs(new string[0], out pp), null);

        // The same two connections, counted against one port and against two.
        var names2 = new Dictionary<int, string>();
        names2[901] = "Vataga.terminal";
        var conns2 = new List<TcpConn> { C(901, "127.0.0.1", 1080), C(901, "127.0.0.1", 1081) };
        List<TermInfo> both = Classify(conns2, names2, new int[] { 1081, 1080 }, null, null, null, null, false);
        List<TermInfo> one = Classify(conns2, names2, 1081, null, null, null, null, false);
        check("2.4.11: порты 1081 и 1080 — у Vataga 2 соединения к прокси; один порт 1081 — 1 к прокси, 1 «другой локальный»",
            both.Count == 1 && both[0].Proxy == 2 && both[0].Other == 0 && one.Count == 1 && one[0].Proxy == 1 && one[0].Other == 1,
            both.Count > 0 && one.Count > 0 ? both[0].Proxy + "/" + one[0].Proxy + "/" + one[0].Other : "нет строк");

        // Живой отчёт не трогает каталог данных.
        string dataDir = Opt.DataDir;
        string before = DirState(dataDir);
        string report;
        try {
            report = ScanReport(1);
        } catch (Exception ex) {
            report = "ошибка: " + ex.Message;
        }
        string firstLine = report.Split('\n')[0].Trim();
        check("живой --term-scan: отчёт (проход, адреса бирж)",
            report.Contains("--term-scan") && report.Contains("адресов бирж собрано"), firstLine);
        string after = DirState(dataDir);
        check("живой --term-scan: каталог данных не тронут (" + dataDir + ")", after == before && Opt.DataDir == dataDir,
            before == after ? null : before + " → " + after);

        ok = fails == 0;
        sb.Insert(0, "индикатор терминалов: " + (ok ? "всё прошло" : "ошибок " + fails) + "\r\n");
        return sb.ToString();
    }
}
