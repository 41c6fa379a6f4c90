/*
 * Runs one proxy engine process, sslocal or sing-box, from a JSON config in the data folder. Start
 * validates the config and its listener ports, may drop a busy extra 1080 listener, picks an
 * outbound bind address and launches the process with redirected output. Under lk, Line turns that
 * output into a 300-line tail, the last error and the current entry node. Stop, Restart and Ensure
 * manage the process lifetime. The static part reads the TCP table for port owners and proxy
 * clients, finds the physical and VPN cards, and times a TLS ping to Binance Futures.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

// Движок маршрута: sslocal.exe с sslocal.json или sing-box.exe с sing-box-client.json (режим UDP),
// оба рядом с exe. Два экземпляра: сам маршрут и проба автоперехода на своём порту (sslocal-probe.json).
// Статические помощники — порты, сеть, VPN, таблица TCP и замер Binance Futures.
internal class Route
{
    public const string Fapi = "fapi.binance.com";

    public static string CfgPath { get { return Path.Combine(Opt.DataDir, "sslocal.json"); } }
    public static string ProbeCfgPath { get { return Path.Combine(Opt.DataDir, "sslocal-probe.json"); } }
    public static string SbCfgPath { get { return Path.Combine(Opt.DataDir, "sing-box-client.json"); } }
    public static string SsPath { get { return Path.Combine(Opt.ExeDir, "sslocal.exe"); } }
    public static string SbPath { get { return Path.Combine(Opt.ExeDir, "sing-box.exe"); } }

    /// <summary>
    /// Set once in the constructor; a probe reads ProbeCfgPath, and UseSingBox keeps it off
    /// sing-box.
    /// </summary>
    readonly bool isProbe;
    /// <summary>
    /// Guards proc, err, errLine, node and tail: Line writes them from the output threads while
    /// other callers read them.
    /// </summary>
    readonly object lk = new object();
    /// <summary>
    /// Holds the engine's latest output lines, oldest first, at most 300.
    /// </summary>
    readonly LinkedList<string> tail = new LinkedList<string>();
    Process proc;
    Msg err;                 // отказ до запуска (r_*)
    string errLine;          // последняя строка ERROR из его вывода
    string node;             // вход из вывода
    /// <summary>
    /// Maps server:port to remarks and is rebuilt on each sslocal Start, so Line can name an entry
    /// when the log gives only an address.
    /// </summary>
    Dictionary<string, string> nodeByAddr = new Dictionary<string, string>();
    /// <summary>
    /// True only when this start kept the extra 1080 listener; Has1080 also requires the process to
    /// be running.
    /// </summary>
    bool has1080;
    /// <summary>
    /// The last failure text written to the log, so a repeated reason is logged once; a successful
    /// start clears it.
    /// </summary>
    string logged;

    public bool Want1080;                         // 1080 нужен (решает MainForm.ExtraPort)
    public Dictionary<string, string> SbTagNodes; // тег outbound sing-box → вход
    public bool SingBox { get; private set; }
    public int Restarts { get; private set; }
    public string Busy1080 { get; private set; }  // 1080 нужен, но занят: кем
    public string BoundIp { get; private set; }   // адрес физической карты, к которому привязан выход движка

    public Route(bool probe) { isProbe = probe; }

    public string Name { get { return SingBox ? "sing-box" : "sslocal"; } }

    public bool Running
    {
        // proc is read once into a local, so a Stop that nulls the field cannot fall between the
        // test and the call; if HasExited throws, the engine counts as not running.
        get { Process p = proc; try { return p != null && !p.HasExited; } catch (Exception) { return false; } }
    }

    public int Pid
    {
        get { Process p = proc; try { return p != null && !p.HasExited ? p.Id : 0; } catch (Exception) { return 0; } }
    }

    public bool Has1080 { get { return has1080 && Running; } }

    // процесс завершился сам (Stop обнуляет proc)
    bool Died
    {
        get { Process p = proc; try { return p != null && p.HasExited; } catch (Exception) { return false; } }
    }

    public Msg LastErr
    {
        // A refusal before launch takes priority. Otherwise a process that died on its own yields
        // r_start_failed with the last ERROR text or a generic line. A running or stopped engine
        // gives null.
        get { lock (lk) return err ?? (Died ? new Msg("r_start_failed", errLine ?? "процесс завершился", Name) : null); }
    }

    public string LastError { get { Msg m = LastErr; return m == null ? null : m.ToString(); } }

    /// <summary>
    /// Null whenever the engine is not running, so a node from a dead process is never reported.
    /// </summary>
    public string ActiveNode { get { lock (lk) return Running ? node : null; } }

    public List<string> OutputTail(int n)
    {
        lock (lk)
        {
            var all = new List<string>(tail);
            return all.Count > n ? all.GetRange(all.Count - n, n) : all;
        }
    }

    // true — движок надо сменить (sslocal ↔ sing-box); проба всегда на sslocal
    public bool UseSingBox(bool udp)
    {
        // Example: SingBox false and udp true gives true and sets SingBox; a second call with true
        // then gives false.
        udp = udp && !isProbe;
        bool change = udp != SingBox;
        SingBox = udp;
        return change;
    }

    public void Start(int port)
    {
        // A running engine is never replaced here; to apply a new config, Restart stops it first.
        if (Running) return;
        string cfgPath = isProbe ? ProbeCfgPath : SingBox ? SbCfgPath : CfgPath;
        string exe = SingBox ? SbPath : SsPath;
        // The previous run's state is cleared before any check, so a failure below leaves only its
        // own err.
        lock (lk) { proc = null; err = null; errLine = null; node = null; }
        has1080 = false; BoundIp = null;
        if (!File.Exists(cfgPath)) { Fail(new Msg("r_no_cfg")); return; }
        if (!File.Exists(exe)) { Fail(new Msg(SingBox ? "r_no_sb" : "r_no_ss")); return; }
        Dictionary<string, object> cfg;
        try { cfg = Json.Obj(Json.Parse(File.ReadAllText(cfgPath, Encoding.UTF8))); }
        catch (Exception e) { Fail(new Msg("r_cfg_bad", e.Message)); return; }
        if (cfg == null) { Fail(new Msg("r_cfg_bad", "не объект")); return; }
        // Safe.Forbidden applies to sslocal configs only; a non-null result is included in
        // r_cfg_unsafe and blocks the start.
        string bad = SingBox ? null : Safe.Forbidden(cfg);
        if (bad != null) { Fail(new Msg("r_cfg_unsafe", bad)); return; }
        string listKey = SingBox ? "inbounds" : "locals", portKey = SingBox ? "listen_port" : "local_port";
        // sing-box listeners are under inbounds/listen_port and sslocal ones under
        // locals/local_port; a missing port reads as 0.
        var listens = new List<object>(Json.Arr(cfg, listKey) ?? new object[0]);
        var ports = new List<long>();
        foreach (object l in listens) ports.Add(Json.Long(l, portKey, 0));
        if (ports.Count == 0) { Fail(new Msg("r_no_locals")); return; }
        // Example: port 1081 with locals 1081 and 1080 passes; port 2000 fails with
        // r_port_mismatch.
        if (!ports.Contains(port)) { Fail(new Msg("r_port_mismatch", port)); return; }
        // тестовая копия не занимает порты боевой
        if (Opt.Test && ports.Contains(Opt.DefaultPort1081)) { Fail(new Msg("r_test_1081")); return; }
        if (Opt.Test && ports.Contains(Opt.Port1080)) { Fail(new Msg("r_test_1080")); return; }
        // Every listener must be free, except an extra 1080 beside another main port, which is
        // handled below.
        foreach (long p in ports)
            if (p != Opt.Port1080 || port == Opt.Port1080)
                if (!Free((int)p)) { Fail(new Msg("r_port_busy", p, Holder((int)p, " (", ")"))); return; }
        // Дополнительный 1080: занят другой программой — запускаемся без него и называем её.
        bool extra = port != Opt.Port1080 && ports.Contains(Opt.Port1080);
        Busy1080 = null;
        // extra means 1080 is a second listener beside a different main port. Example: main 1081,
        // locals 1081 and 1080, and 1080 held by another program. Busy1080 then names the holder,
        // the 1080 entry is removed and the config is rewritten, so the engine listens on 1081
        // only. With Want1080 set but no 1080 in the config, only Busy1080 is recorded.
        if ((extra || Want1080) && port != Opt.Port1080 && !Port1080Free())
        {
            Busy1080 = Holder(Opt.Port1080, "", "");
            if (extra)
            {
                // ports and listens share indices, so the index found in ports removes the
                // matching listener.
                listens.RemoveAt(ports.IndexOf(Opt.Port1080));
                cfg[listKey] = listens.ToArray();
                extra = false;
                try { Store.WriteAtomic(cfgPath, Json.Write(cfg)); }
                catch (Exception e) { Fail(new Msg("r_cfg_bad", e.Message)); return; }
                Log.W(Name + ": порт 1080 занят (" + Busy1080 + ") — слушаем только " + port);
            }
        }
        // Выход движка — через физическую карту (мимо VPN), если все серверы это допускают.
        string args = SingBox ? "run -c \"" + cfgPath + "\"" : "-c \"" + cfgPath + "\"";
        var byAddr = new Dictionary<string, string>();
        if (SingBox)
        {
            // For sing-box, BoundIp comes from whichever outbound sets inet4_bind_address, the
            // last one winning; the command line is not changed.
            foreach (object o in Json.Arr(cfg, "outbounds") ?? new object[0])
                if (Json.Str(o, "inet4_bind_address") != null) BoundIp = Json.Str(o, "inet4_bind_address");
        }
        else
        {
            string ip = PhysicalIp();
            object[] servers = Json.Arr(cfg, "servers") ?? new object[0];
            foreach (object s in servers)
            {
                if (!BindableServer(Json.Str(s, "server"))) ip = null;
                string a = Json.Str(s, "server") + ":" + Json.Str(s, "server_port");
                // For a duplicated address the first remarks are kept.
                if (!byAddr.ContainsKey(a)) byAddr[a] = Json.Str(s, "remarks");
            }
            if (ip != null) { BoundIp = ip; args += " --outbound-bind-addr " + ip; }
            // With one server the node is known before any output; with several it is learned from
            // the log lines.
            if (servers.Length == 1) node = Json.Str(servers[0], "remarks");
        }
        nodeByAddr = byAddr;
        var p0 = new Process();
        p0.StartInfo = new ProcessStartInfo(exe, args)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
            WorkingDirectory = Opt.DataDir.TrimEnd('\\', '/')   // acl — по имени из папки данных
        };
        p0.EnableRaisingEvents = true;
        // The handlers capture p0, so Line and Exited can tell this process's events from those of
        // a process that a later Start or Stop replaced.
        p0.OutputDataReceived += delegate (object s, DataReceivedEventArgs e) { Line(p0, e.Data); };
        p0.ErrorDataReceived += delegate (object s, DataReceivedEventArgs e) { Line(p0, e.Data); };
        p0.Exited += delegate { Exited(p0); };
        // proc is set before Start so Line accepts the first lines at once; a launch failure
        // clears it again.
        lock (lk) proc = p0;
        try { p0.Start(); }
        catch (Exception e) { lock (lk) proc = null; Fail(new Msg("r_start_failed", e.Message, Name)); return; }
        // extra is false here if the 1080 listener was dropped above.
        has1080 = extra;
        p0.BeginOutputReadLine();
        p0.BeginErrorReadLine();
        // Clearing logged lets the next failure be logged even if its text matches the one from
        // before this start.
        logged = null;
        Log.W((isProbe ? "проба: " : "") + Name + " запущен, PID " + p0.Id + ", порт " + port + (extra ? " и 1080" : "")
            + (BoundIp != null ? ", выход через " + BoundIp : ""));
    }

    void Fail(Msg m)
    {
        lock (lk) err = m;
        // одна и та же причина — одна строка в журнале, а не на каждом Ensure
        string t = m.Ru();
        if (t != logged) { logged = t; Log.W((isProbe ? "проба: " : "") + Name + " не запущен: " + t); }
    }

    void Line(Process p, string s)
    {
        // A null line marks the end of a stream.
        if (s == null) return;
        lock (lk)
        {
            // Each line past 300 pushes out the oldest one.
            tail.AddLast(s);
            while (tail.Count > 300) tail.RemoveFirst();
            // Lines still enter the tail after a restart, but errors and nodes are parsed only for
            // the current process, or when none is set.
            if (p != proc && proc != null) return;
            Match m = Regex.Match(s, @"\b(?:ERROR|FATAL)\b\s*(.*)$");
            // Example: "ERROR failed to connect" sets errLine to "failed to connect"; a later
            // ERROR or FATAL line replaces it.
            if (m.Success) errLine = m.Groups[1].Value.Trim();
            // sslocal: «switched best TCP server from A to B (вход)»; sing-box: «outbound/hysteria2[тег]»
            m = Regex.Match(s, @"switched best TCP server from \S+ to (\S+)(?: \(([^)]*)\))?");
            string n;
            // Order: the name in parentheses, then the remarks found by address, then the raw
            // address. Example: "switched best TCP server from a:1 to b:2" with nodeByAddr["b:2"]
            // = "DE" sets node to DE.
            if (m.Success) node = m.Groups[2].Success ? m.Groups[2].Value : nodeByAddr.TryGetValue(m.Groups[1].Value, out n) ? n : m.Groups[1].Value;
            m = Regex.Match(s, @"outbound/hysteria2\[([^\]]+)\]");
            Dictionary<string, string> tags = SbTagNodes;
            // A tag missing from SbTagNodes leaves node unchanged.
            if (m.Success && tags != null && tags.TryGetValue(m.Groups[1].Value, out n)) node = n;
        }
    }

    void Exited(Process p)
    {
        // Stop nulls proc before killing, so an exit it caused fails this test and is not logged
        // as a crash.
        if (p != proc) return;   // остановлен нами
        int code = -1;
        // The wait makes the exit code readable; if it cannot be read, −1 is logged.
        try { p.WaitForExit(); code = p.ExitCode; } catch (Exception) { }
        Log.W((isProbe ? "проба: " : "") + Name + " завершился сам (код " + code + ")" + (errLine != null ? ": " + errLine : ""));
    }

    public void Stop()
    {
        Process p;
        // proc is taken and nulled under lk, so Running turns false at once and Exited ignores the
        // kill. err is cleared so LastErr shows nothing after a deliberate stop.
        lock (lk) { p = proc; proc = null; err = null; }
        has1080 = false; BoundIp = null;
        if (p == null) return;
        // Kill is followed by a wait of at most 3 seconds; a failure is logged, and the state
        // above is already reset.
        try { if (!p.HasExited) { p.Kill(); p.WaitForExit(3000); } }
        catch (Exception e) { Log.W(Name + ": остановка — " + e.Message); }
        Log.W((isProbe ? "проба: " : "") + Path.GetFileNameWithoutExtension(p.StartInfo.FileName) + " остановлен");   // UseSingBox уже сменил Name
    }

    public void Restart(int port)
    {
        Stop();
        Start(port);
    }

    // Упавший движок поднимается снова; отказ до запуска — новая попытка (порт мог освободиться).
    public void Ensure(int port)
    {
        // Nothing happens while the engine runs. A dead process increments Restarts before
        // starting again; a refusal before launch is just retried without being counted.
        if (Running) return;
        if (Died) { Restarts++; Log.W((isProbe ? "проба: " : "") + Name + " не работает — перезапуск, " + Restarts + "-й"); }
        Start(port);
    }

    // ---------- порты ----------

    public static int[] Ports(int port, int extra)
    {
        // Example: Ports(1081, 1080) gives {1081, 1080}; extra 0, or equal to port, gives {port}
        // only.
        return extra > 0 && extra != port ? new[] { port, extra } : new[] { port };
    }

    // locals sslocal: socks-вход sslocal отвечает и по HTTP (терминалу — «HTTP 127.0.0.1:порт»)
    public static object[] Locals(int port, int extra)
    {
        var r = new List<object>();
        foreach (int p in Ports(port, extra))
            r.Add(new Dictionary<string, object> { { "local_address", "127.0.0.1" }, { "local_port", p }, { "protocol", "socks" } });
        return r.ToArray();
    }

    public static object[] SbInbounds(int port, int extra)
    {
        var r = new List<object>();
        // The main listener is tagged "in" and an extra one "in-" plus its port, for example
        // "in-1080".
        foreach (int p in Ports(port, extra))
            r.Add(new Dictionary<string, object> { { "type", "mixed" }, { "tag", p == port ? "in" : "in-" + p }, { "listen", "127.0.0.1" }, { "listen_port", p } });
        return r.ToArray();
    }

    // DNS sing-box — системный, с привязкой к физической карте, когда она есть
    public static object SbDns(string ip)
    {
        var d = new Dictionary<string, object> { { "type", "local" }, { "tag", "resolver" } };
        if (ip != null) d["inet4_bind_address"] = ip;
        return d;
    }

    // Теги outbound по именам входов: без повторов и без служебных тегов.
    public static List<string> SbTags(List<string> labels)
    {
        // direct and route are reserved from the start; comparison ignores case.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "direct", "route" };
        var r = new List<string>();
        foreach (string l in labels)
        {
            string t = string.IsNullOrEmpty(l) ? "x" : l, c = t;
            // Example: labels DE, de, "", Route become DE, de-2, x, Route-2.
            for (int i = 2; used.Contains(c); i++) c = t + "-" + i;
            used.Add(c);
            r.Add(c);
        }
        return r;
    }

    // Второй порт 1080 — для терминалов, настроенных на него; в тестовом режиме он боевой копии.
    public static bool Want1080For(int port) { return !Opt.Test && port != Opt.Port1080; }

    public static bool Port1080Free() { return Free(Opt.Port1080); }

    public static bool ProbePortOk(int probe, int port)
    {
        // A probe port must lie in 1025–65535 and differ from the main port, 1080 and the default
        // 1081.
        return probe >= 1025 && probe <= 65535 && probe != port && probe != Opt.Port1080 && probe != Opt.DefaultPort1081;
    }

    public static int FreePort(int port)
    {
        // Binding port 0 lets the OS pick a free loopback port, which is released and kept if
        // ProbePortOk accepts it. Up to 20 tries, then 0. The port is only known free at the
        // moment of the test.
        for (int i = 0; i < 20; i++)
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            if (ProbePortOk(p, port)) return p;
        }
        return 0;
    }

    static bool Free(int port)
    {
        // The TCP table is consulted first; a listening owner makes the port busy without a trial
        // bind.
        if (PortOwner(port) > 0) return false;
        try { var l = new TcpListener(IPAddress.Loopback, port); l.Start(); l.Stop(); return true; }
        catch (SocketException) { return false; }
    }

    // «python3 (PID 123)» — кто слушает порт
    static string Holder(int port, string pre, string post)
    {
        int pid = PortOwner(port);
        // With no owner, the bare form (empty pre) gives "?" and the wrapped form gives "", so the
        // message then carries no holder.
        if (pid <= 0) return pre == "" ? "?" : "";
        string name = Path.GetFileName(ProcPath(pid) ?? "");
        // The module path may be unreadable for another process; the process name is the fallback,
        // then "?".
        if (name == "") try { using (Process p = Process.GetProcessById(pid)) name = p.ProcessName; } catch (Exception) { name = "?"; }
        return pre + name + ", PID " + pid + post;
    }

    // ---------- таблица TCP ----------

    public static int PortOwner(int port)
    {
        List<TcpConn> t = null;
        try { t = Terminals.ReadAll(); } catch (Exception) { }
        // Returns the first State-2 entry on this local port with a known PID; a table that cannot
        // be read gives 0, the same as no owner.
        if (t != null) foreach (TcpConn c in t) if (c.State == 2 && c.LPort == port && c.Pid > 0) return c.Pid;
        return 0;
    }

    public static string ProcPath(int pid)
    {
        try { using (Process p = Process.GetProcessById(pid)) return p.MainModule.FileName; }
        catch (Exception) { return null; }
    }

    // Подключения к прокси: чужие — ответ, свои (замеры) — own; −1 — таблица не прочитана.
    public static int ProxyConnections(int[] ports, out int own)
    {
        own = 0;
        List<TcpConn> t = null;
        try { t = Terminals.ReadAll(); } catch (Exception) { }
        if (t == null) return -1;
        // Counts State-5 entries whose remote end is loopback on a proxy port, meaning proxy
        // clients; those owned by this process go to own.
        int me = Process.GetCurrentProcess().Id, n = 0;
        foreach (TcpConn c in t)
            if (c.State == 5 && c.RLoop && Array.IndexOf(ports, c.RPort) >= 0)
            {
                if (c.Pid == me) own++; else n++;
            }
        return n;
    }

    // ---------- сеть ----------

    // Физическая карта: работает, со шлюзом IPv4, не VPN; PPP (PPPoE) — только если другой нет.
    static NetworkInterface Physical(out string ip)
    {
        ip = null;
        NetworkInterface best = null;
        try
        {
            foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
            {
                try
                {
                    NetworkInterfaceType k = n.NetworkInterfaceType;
                    // Down, loopback and tunnel cards are skipped.
                    if (n.OperationalStatus != OperationalStatus.Up || k == NetworkInterfaceType.Loopback || k == NetworkInterfaceType.Tunnel) continue;
                    bool ppp = k == NetworkInterfaceType.Ppp;
                    // VPN cards are skipped. Once a card is chosen, later ones are skipped, except
                    // that a non-PPP card replaces a chosen PPP card; nothing replaces a non-PPP
                    // card.
                    if (VpnWarn.IsVpnCard(n.Name, n.Description, ppp, false) || (best != null && (ppp || best.NetworkInterfaceType != NetworkInterfaceType.Ppp))) continue;
                    IPInterfaceProperties pr = n.GetIPProperties();
                    bool gw = false;
                    foreach (GatewayIPAddressInformation g in pr.GatewayAddresses)
                        if (g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any)) gw = true;
                    if (!gw) continue;
                    // The card's first IPv4 unicast address becomes ip.
                    foreach (UnicastIPAddressInformation a in pr.UnicastAddresses)
                        if (a.Address.AddressFamily == AddressFamily.InterNetwork) { best = n; ip = a.Address.ToString(); break; }
                }
                catch (Exception) { }
            }
        }
        catch (Exception) { }
        return best;
    }

    public static string PhysicalIp() { string ip; Physical(out ip); return ip; }

    // Сервер, к которому можно выйти с адреса физической карты (не этот компьютер).
    public static bool BindableServer(string host)
    {
        IPAddress a;
        if (string.IsNullOrEmpty(host)) return false;
        if (IPAddress.TryParse(host, out a)) return !IPAddress.IsLoopback(a) && !a.Equals(IPAddress.Any);
        return !host.Equals("localhost", StringComparison.OrdinalIgnoreCase);
    }

    // Вид сети для сводки: wifi, ethernet, mobile, other; none — сети нет
    public static string NetKind()
    {
        string ip;
        NetworkInterface n = Physical(out ip);
        // With no physical card: "other" if Windows still reports a network, "none" if not.
        if (n == null)
        {
            try { return NetworkInterface.GetIsNetworkAvailable() ? "other" : "none"; }
            catch (Exception) { return "other"; }
        }
        switch (n.NetworkInterfaceType)
        {
            case NetworkInterfaceType.Wireless80211: return "wifi";
            case NetworkInterfaceType.Ethernet: case NetworkInterfaceType.GigabitEthernet:
            case NetworkInterfaceType.FastEthernetT: case NetworkInterfaceType.FastEthernetFx: return "ethernet";
            case NetworkInterfaceType.Wwanpp: case NetworkInterfaceType.Wwanpp2: return "mobile";
            default: return "other";
        }
    }

    // Имя работающей карты VPN или null
    public static string VpnName()
    {
        // Whether a physical card exists is passed to IsVpnCard for every candidate.
        bool phys = PhysicalIp() != null;
        try
        {
            foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
            {
                try
                {
                    // The first matching card wins; its cleaned name is used, or the cleaned
                    // description when Clean returns null.
                    if (n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                        && VpnWarn.IsVpnCard(n.Name, n.Description, n.NetworkInterfaceType == NetworkInterfaceType.Ppp, phys))
                        return VpnWarn.Clean(n.Name) ?? VpnWarn.Clean(n.Description);
                }
                catch (Exception) { }
            }
        }
        catch (Exception) { }
        return null;
    }

    // ---------- замер ----------

    public static long Measure(int port, bool viaProxy, out string kind)
    {
        string err;
        return Measure(port, viaProxy, false, out err, out kind);
    }

    // Время ответа Binance Futures (GET /fapi/v1/ping по TLS) через прокси 127.0.0.1:port или напрямую;
    // −1 — нет ответа, err — почему, kind — вид сбоя для сводки (proxy, timeout, refused, dns, tls, http, reset).
    public static long Measure(int port, bool viaProxy, bool quick, out string err, out string kind)
    {
        err = null; kind = null;
        // quick halves the limit from 8 to 4 seconds. The limit applies to the connect, to send
        // and receive, and to the timeout test below.
        int timeout = quick ? 4000 : 8000;
        // step names the phase for error text: proxy or connection, then TLS, then HTTP.
        string step = viaProxy ? "прокси" : "соединение";
        var sw = Stopwatch.StartNew();
        try
        {
            using (var tcp = new TcpClient())
            {
                IAsyncResult ar = tcp.BeginConnect(viaProxy ? "127.0.0.1" : Fapi, viaProxy ? port : 443, null, null);
                // BeginConnect with WaitOne bounds the connect time at the limit.
                if (!ar.AsyncWaitHandle.WaitOne(timeout)) throw new TimeoutException();
                tcp.EndConnect(ar);
                tcp.ReceiveTimeout = tcp.SendTimeout = timeout;
                Stream s = tcp.GetStream();
                if (viaProxy)
                {
                    // Through the proxy a CONNECT tunnel to port 443 opens first; any status other
                    // than 200 ends with kind proxy.
                    Send(s, "CONNECT " + Fapi + ":443 HTTP/1.1\r\nHost: " + Fapi + ":443\r\n\r\n");
                    string head = Head(s);
                    if (!Regex.IsMatch(head, @"\AHTTP/1\.[01] 200\b"))
                    {
                        err = "прокси ответил: " + FirstLine(head);
                        kind = "proxy";
                        return -1;
                    }
                }
                step = "TLS";
                // Сертификат не проверяется: это замер времени, секретов не передаём.
                using (var ssl = new SslStream(s, false, delegate { return true; }))
                {
                    ssl.AuthenticateAsClient(Fapi);
                    step = "HTTP";
                    // The stopwatch restarts after the handshake, so the result covers only the
                    // ping request and its response header.
                    sw.Restart();
                    Send(ssl, "GET /fapi/v1/ping HTTP/1.1\r\nHost: " + Fapi + "\r\nConnection: close\r\n\r\n");
                    string head = Head(ssl);
                    long ms = sw.ElapsedMilliseconds;
                    if (!Regex.IsMatch(head, @"\AHTTP/1\.[01] 200\b"))
                    {
                        err = "Binance ответил: " + FirstLine(head);
                        kind = "http";
                        return -1;
                    }
                    return ms;
                }
            }
        }
        catch (Exception e)
        {
            SocketException se = e as SocketException ?? e.InnerException as SocketException;
            // Timeout: an explicit TimeoutException, a socket TimedOut, or an IOException within
            // 50 ms of the limit. Example with quick: a read failing at 3970 ms meets 3970 ≥ 3950,
            // so kind is timeout. ConnectionRefused gives refused; HostNotFound, NoData and
            // TryAgain give dns. Any other failure during the handshake is tls, and the rest are
            // reset, tagged with the step.
            if (e is TimeoutException || (se != null && se.SocketErrorCode == SocketError.TimedOut)
                || (e is IOException && sw.ElapsedMilliseconds >= timeout - 50))
            { kind = "timeout"; err = step + ": нет ответа за " + timeout / 1000 + " с"; }
            else if (se != null && se.SocketErrorCode == SocketError.ConnectionRefused) { kind = "refused"; err = step + ": соединение отклонено"; }
            else if (se != null && (se.SocketErrorCode == SocketError.HostNotFound || se.SocketErrorCode == SocketError.NoData || se.SocketErrorCode == SocketError.TryAgain)) { kind = "dns"; err = Fapi + " не найден (DNS)"; }
            else if (step == "TLS") { kind = "tls"; err = "TLS: " + e.Message; }
            else { kind = "reset"; err = step + ": " + e.Message; }
            return -1;
        }
    }

    static void Send(Stream s, string text)
    {
        byte[] b = Encoding.ASCII.GetBytes(text);
        s.Write(b, 0, b.Length);
    }

    // заголовок ответа HTTP — до пустой строки
    static string Head(Stream s)
    {
        var sb = new StringBuilder();
        // Reads byte by byte so nothing after the blank line is consumed; it stops at 16384
        // characters or at the end of the stream, which can leave a partial or empty string.
        while (sb.Length < 16384)
        {
            int c = s.ReadByte();
            if (c < 0) break;
            // Each byte becomes one char, so non-ASCII bytes are not decoded; only the status line
            // is matched.
            sb.Append((char)c);
            if (sb.Length >= 4 && sb.ToString(sb.Length - 4, 4) == "\r\n\r\n") break;
        }
        return sb.ToString();
    }

    static string FirstLine(string head)
    {
        int i = head.IndexOf('\r');
        string f = i < 0 ? head : head.Substring(0, i);
        // An empty head means the peer closed before answering, so it is reported as a closed
        // connection.
        return f == "" ? "соединение закрыто" : f;
    }
}
