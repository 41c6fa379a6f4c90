/*
 * Integration tests for Route, which starts a proxy engine process on a config in Opt.DataDir and
 * reports its state. A test writes the config through WriteCfg or Store.WriteAtomic, calls Start,
 * waits with Ready until the port accepts connections, then checks Running, LastErr, ActiveNode,
 * OutputTail and Measure. The constructor points Opt.DataDir at a fresh temporary folder and
 * clears Opt.Test; Dispose stops every Route made through New, kills every process started through
 * Relay, Py or Hold, then restores the old DataDir. Helper processes signal readiness by printing
 * one line, which the helpers read before returning.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// Route with the engine stand-ins (sslocal.exe / sing-box.exe beside the exe) and stubs/relay.py:
// the entries on free ports, fapi.binance.com on 443 of this machine (the hosts entry of .ci/run).
public class RouteTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder and its own
    /// lists.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "dt-route-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Opt.DataDir is static, so its value at construction is kept for Dispose to put back.
    /// </summary>
    readonly string oldData = Opt.DataDir;
    readonly List<Process> procs = new List<Process>();
    readonly List<Route> routes = new List<Route>();

    public RouteTests()
    {
        Directory.CreateDirectory(dir);
        Opt.DataDir = dir + "/";
        Opt.Test = false;
        // The relay on 443 is started only when nothing answers there yet; it goes into procs like
        // the others and is killed in Dispose.
        if (!Listening(443)) Relay("--fapi 127.0.0.1:443");
    }

    public void Dispose()
    {
        // Routes are stopped before their relays and helper processes are killed.
        foreach (Route r in routes) r.Stop();
        // Kill throws for a process that has already exited; that is ignored so the rest still get
        // cleaned up.
        foreach (Process p in procs) try { p.Kill(); p.WaitForExit(); } catch (Exception) { }
        Opt.DataDir = oldData;
        Directory.Delete(dir, true);
    }

    [Fact]
    public void EngineStartsOnTheProgramsConfigAndCarriesARequest()
    {
        int relay = Free();
        Relay("--tcp 127.0.0.1:" + relay + " --password pw");
        int port = Free();
        // The first server points at a free port nobody listens on and the second at the relay, so
        // a working request proves the engine moved on from the first.
        WriteCfg(port, 0, ServerCfg(Free(), relay), null);
        Route route = New(false);
        route.Start(port);
        Ready(port);
        Assert.True(route.Running, route.LastError);
        Assert.NotEqual(0, route.Pid);

        // a plain request through the proxy: engine → relay → a web server of the test
        var web = new TcpListener(IPAddress.Loopback, 0);
        web.Start();
        int wport = ((IPEndPoint)web.LocalEndpoint).Port;
        // A one-shot web server that answers 200 with "hello" only if the request line arrives as
        // GET /hello HTTP/1.0, showing the absolute URL was turned into a path on the way through.
        ThreadPool.QueueUserWorkItem(delegate {
            using (TcpClient c = web.AcceptTcpClient())
            {
                NetworkStream s = c.GetStream();
                string head = ReadHead(s);
                byte[] b = Encoding.ASCII.GetBytes(head.StartsWith("GET /hello HTTP/1.0") ? "HTTP/1.0 200 OK\r\n\r\nhello" : "HTTP/1.0 400 Bad\r\n\r\n");
                s.Write(b, 0, b.Length);
            }
        });
        using (var c = new TcpClient("127.0.0.1", port))
        {
            NetworkStream s = c.GetStream();
            // The request uses the absolute-URL form an HTTP proxy client sends.
            byte[] req = Encoding.ASCII.GetBytes("GET http://127.0.0.1:" + wport + "/hello HTTP/1.0\r\n\r\n");
            s.Write(req, 0, req.Length);
            // ReadToEnd returns once the web server closes the connection after its HTTP/1.0
            // answer.
            Assert.EndsWith("\r\n\r\nhello", new StreamReader(s).ReadToEnd());
        }
        web.Stop();
        // the first server (de) doesn't answer: the engine goes on to fi, and Route reads it
        Assert.Equal("fi", route.ActiveNode);
        Assert.Contains(route.OutputTail(30), l => l.Contains("switched best TCP server"));

        route.Stop();
        Assert.False(route.Running);
        Assert.Null(route.LastErr);
    }

    [Fact]
    public void ConfigChecksRefuseTheStart()
    {
        int port = Free();
        Route route = New(false);
        // Each refusal starts on port, then checks the route is not running and LastErr carries
        // exactly the expected key and arguments.
        Action<string, object[]> refused = delegate (string key, object[] args) {
            route.Start(port);
            Assert.False(route.Running);
            Assert.Equal(key, route.LastErr.Key);
            Assert.Equal(args, route.LastErr.Args);
        };
        // A plugin key makes the config unsafe; the argument names the offending key.
        Store.WriteAtomic(Route.CfgPath, "{\"servers\":[], \"locals\":[{\"local_address\":\"127.0.0.1\",\"local_port\":" + port + ",\"protocol\":\"socks\"}], \"plugin\":\"x\"}");
        refused("r_cfg_unsafe", new object[] { "plugin" });
        Store.WriteAtomic(Route.CfgPath, "{\"servers\":[], \"locals\":[{\"local_address\":\"0.0.0.0\",\"local_port\":" + port + "}]}");
        refused("r_cfg_unsafe", new object[] { "locals.local_address" });
        // The config listens on port+1 while Start asks for port, so the mismatch error carries
        // the requested port.
        WriteCfg(port + 1, 0, ServerCfg(1, 2), null);
        refused("r_port_mismatch", new object[] { port });
        Store.WriteAtomic(Route.CfgPath, "{\"servers\":[]}");
        refused("r_no_locals", new object[0]);
        // Text that is not JSON gives r_cfg_bad; only the key is checked here.
        Store.WriteAtomic(Route.CfgPath, "sslocal");
        route.Start(port);
        Assert.Equal("r_cfg_bad", route.LastErr.Key);
        Store.Del(Route.CfgPath);
        refused("r_no_cfg", new object[0]);

        // the port is held by another program: its name is in the text
        Process holder = Hold(port);
        WriteCfg(port, 0, ServerCfg(1, 2), null);
        route.Start(port);
        Assert.Equal("r_port_busy", route.LastErr.Key);
        Assert.Contains("python", (string)route.LastErr.Args[1]);
        Assert.Contains("PID " + holder.Id, (string)route.LastErr.Args[1]);

        // a test copy leaves 1081 and 1080 to the main copy
        Opt.Test = true;
        try
        {
            // Even a correct config on 1081 is refused in test mode, and an extra 1080 listener is
            // refused too.
            WriteCfg(1081, 0, ServerCfg(1, 2), null);
            route.Start(1081);
            Assert.Equal("r_test_1081", route.LastErr.Key);
            WriteCfg(port, 1080, ServerCfg(1, 2), null);
            refused("r_test_1080", new object[0]);
            Assert.False(Route.Want1080For(port));
        }
        finally { Opt.Test = false; }
    }

    [Fact]
    public void MeasuresThroughTheProxyAndDirectly()
    {
        int port;
        Process r;
        Route route = RunningRoute(out port, out r);
        string kind, err;
        // Measure gives a value of zero or more on success and -1 on failure, with kind left null
        // on success; the true/false argument chooses the proxy or a direct connection.
        Assert.True(Route.Measure(port, true, true, out err, out kind) >= 0, err);
        Assert.Null(kind);
        Assert.True(Route.Measure(port, false, out kind) >= 0, kind);

        // relay down: the route fails, direct still answers
        r.Kill(); r.WaitForExit();
        // With the relay gone the proxy answers but fails upstream: kind is "proxy" and the error
        // text holds 502.
        Assert.Equal(-1, Route.Measure(port, true, true, out err, out kind));
        Assert.Equal("proxy", kind);
        Assert.Contains("502", err);
        Assert.True(Route.Measure(port, false, out kind) >= 0, kind);
        Assert.Contains(route.OutputTail(10), l => l.Contains("ERROR"));
        // nothing listens on the proxy port
        route.Stop();
        // With the engine stopped the connection itself is refused, which Measure reports as kind
        // "refused".
        Assert.Equal(-1, Route.Measure(port, true, true, out err, out kind));
        Assert.Equal("refused", kind);

        // direct mode (the off acl, [bypass_all]): the same engine goes direct without the relay
        File.WriteAllText(Path.Combine(dir, "off.acl"), "[bypass_all]\n");
        // Both server ports are fresh free ports with nothing behind them, so a success here can
        // only come from the direct route.
        WriteCfg(port, 0, ServerCfg(Free(), Free()), "off.acl");
        route.Start(port);
        Ready(port);
        Assert.True(Route.Measure(port, true, true, out err, out kind) >= 0, err);
    }

    [Fact]
    public void Extra1080ListenerAndBusy1080()
    {
        int relay = Free();
        Relay("--tcp 127.0.0.1:" + relay);
        int port = Free();
        Route route = New(false);
        string kind;
        // An extra 1080 listener is wanted for an ordinary port but not when the main port is 1080
        // itself.
        Assert.True(Route.Want1080For(port));
        Assert.False(Route.Want1080For(1080));
        Assert.True(Route.Port1080Free());
        route.Want1080 = true;
        // Passing 1080 as extra makes Locals add a second listener beside the main port.
        WriteCfg(port, 1080, ServerCfg(relay, relay), null);
        route.Start(port);
        Ready(port);
        Ready(1080);
        Assert.True(route.Has1080);
        Assert.Null(route.Busy1080);
        Assert.Equal(new[] { port, 1080 }, Route.Ports(port, 1080));
        Assert.True(Route.Measure(1080, true, out kind) >= 0, kind);
        route.Stop();
        Assert.False(route.Has1080);

        // 1080 taken since the config was written: the engine starts without it and names the holder
        Process holder = Hold(1080);
        Assert.False(Route.Port1080Free());
        route.Start(port);
        Ready(port);
        Assert.True(route.Running, route.LastError);
        Assert.False(route.Has1080);
        Assert.Contains("python", route.Busy1080);
        Assert.Contains("PID " + holder.Id, route.Busy1080);
        Assert.DoesNotContain("1080", File.ReadAllText(Route.CfgPath));
        Assert.True(Route.Measure(port, true, out kind) >= 0, kind);
    }

    [Fact]
    public void ProbeRunsOnItsOwnPortBesideTheRoute()
    {
        int relay = Free();
        Relay("--tcp 127.0.0.1:" + relay);
        int port = Free();
        WriteCfg(port, 0, ServerCfg(relay, relay), null);
        Route route = New(false), probe = New(true);
        route.Start(port);
        // FreePort(port) gives a free port other than the route's; the probe may not use the
        // route's port or 1081.
        int pport = Route.FreePort(port);
        Assert.True(Route.ProbePortOk(pport, port));
        Assert.False(Route.ProbePortOk(port, port));
        Assert.False(Route.ProbePortOk(1081, port));
        // The probe config is built the same way as WriteCfg's but written to ProbeCfgPath.
        var cfg = Safe.Sslocal(Json.Parse(ServerCfg(relay, relay)), pport, "auto", out bool missing, new List<string>());
        cfg["locals"] = Route.Locals(pport, 0);
        Store.WriteAtomic(Route.ProbeCfgPath, Json.Write(cfg));
        probe.Start(pport);
        Ready(port);
        Ready(pport);
        Assert.True(probe.Running, probe.LastError);
        // The probe is a separate engine process, and stopping it leaves the route running.
        Assert.NotEqual(route.Pid, probe.Pid);
        string err, kind;
        Assert.True(Route.Measure(pport, true, true, out err, out kind) >= 0, err);
        probe.Stop();
        Assert.True(route.Running);
    }

    [Fact]
    public void DeadEngineIsSeenAndEnsureBringsItBack()
    {
        int port;
        Process relay;
        Route route = RunningRoute(out port, out relay);
        // The engine is killed from outside, so Route must notice on its own and report
        // r_start_failed.
        using (Process p = Process.GetProcessById(route.Pid)) { p.Kill(); p.WaitForExit(); }
        Assert.False(route.Running);
        Assert.Equal("r_start_failed", route.LastErr.Key);
        // Ensure restarts a dead engine and counts it; a second Ensure on a running engine leaves
        // Restarts at 1.
        route.Ensure(port);
        Ready(port);
        Assert.True(route.Running, route.LastError);
        Assert.Equal(1, route.Restarts);
        route.Ensure(port);
        Assert.Equal(1, route.Restarts);
    }

    [Fact]
    public void UdpModeRunsSingBoxThroughTheUdpEntry()
    {
        int hy2 = Free();
        Process r = Relay("--hy2 127.0.0.1:" + hy2 + " --password pw");
        int port = Free();
        WriteCfg(port, 0, ServerCfg(hy2, hy2), null);
        Route route = New(false);
        // UseSingBox returns true only when the mode changes, so a repeat call with the same value
        // returns false.
        Assert.True(route.UseSingBox(true));
        Assert.False(route.UseSingBox(true));
        // Repeated names get a numbered suffix: "de", "de", "direct" becomes "de", "de-2",
        // "direct-2".
        var tags = Route.SbTags(new List<string> { "de", "de", "direct" });
        Assert.Equal(new List<string> { "de", "de-2", "direct-2" }, tags);
        // SbTagNodes maps outbound tags to node names; "de" points at an unused port, so the
        // urltest outbound picks "de-2" and ActiveNode reads "de2".
        route.SbTagNodes = new Dictionary<string, string> { { "de", "de" }, { "de-2", "de2" } };
        Store.WriteAtomic(Route.SbCfgPath, Json.Write(new Dictionary<string, object> {
            { "dns", new Dictionary<string, object> { { "servers", new object[] { Route.SbDns(null) } } } },
            { "inbounds", Route.SbInbounds(port, 0) },
            { "outbounds", new object[] {
                new Dictionary<string, object> { { "type", "hysteria2" }, { "tag", "de" }, { "server", "127.0.0.1" }, { "server_port", Free() }, { "password", "pw" } },
                new Dictionary<string, object> { { "type", "hysteria2" }, { "tag", "de-2" }, { "server", "127.0.0.1" }, { "server_port", hy2 }, { "password", "pw" } },
                new Dictionary<string, object> { { "type", "urltest" }, { "tag", "route" }, { "outbounds", new object[] { "de", "de-2" } } },
                new Dictionary<string, object> { { "type", "direct" }, { "tag", "direct" } } } },
            { "route", new Dictionary<string, object> { { "rules", new object[0] }, { "final", "route" } } } }));
        route.Start(port);
        Ready(port);
        Assert.Equal("sing-box", route.Name);
        string err, kind;
        Assert.True(Route.Measure(port, true, true, out err, out kind) >= 0, err);
        Assert.Equal("de2", route.ActiveNode);
        // the UDP entry fails on its own
        r.Kill(); r.WaitForExit();
        Assert.Equal(-1, Route.Measure(port, true, true, out err, out kind));
        Assert.Equal("proxy", kind);
        // back to TCP: a switch, and sslocal on sslocal.json
        Assert.True(route.UseSingBox(false));
        route.Restart(port);
        Ready(port);
        Assert.Equal("sslocal", route.Name);
        Assert.True(route.Running, route.LastError);
    }

    [Fact]
    public void ProxyConnectionsCountOthersApartFromOwn()
    {
        int port;
        Process relay;
        Route route = RunningRoute(out port, out relay);
        Assert.Equal(route.Pid, Route.PortOwner(port));
        int own;
        // ProxyConnections counts connections to the listed ports from other programs and returns
        // this process's own through own; 1080 is listed although nothing listens there.
        Assert.Equal(0, Route.ProxyConnections(new[] { port }, out own));
        Process term = Py("import socket,time; s=socket.create_connection(('127.0.0.1'," + port + ")); print('ok', flush=True); time.sleep(60)");
        // Reading the "ok" line waits until the python client has connected.
        term.StandardOutput.ReadLine();
        using (new TcpClient("127.0.0.1", port))
        {
            // The python client counts as one other connection and the test's TcpClient as one of
            // its own.
            Assert.Equal(1, Route.ProxyConnections(new[] { port, 1080 }, out own));
            Assert.Equal(1, own);
        }
    }

    // ---------- helpers ----------

    Route New(bool probe) { var r = new Route(probe); routes.Add(r); return r; }

    // sslocal on a free port, through a relay stand-in of its own
    Route RunningRoute(out int port, out Process relay)
    {
        int rport = Free();
        relay = Relay("--tcp 127.0.0.1:" + rport);
        port = Free();
        WriteCfg(port, 0, ServerCfg(rport, rport), null);
        Route route = New(false);
        route.Start(port);
        Ready(port);
        return route;
    }

    // a server config like the DalroTec server's: de (down) and fi (the relay), keys the client drops
    static string ServerCfg(int de, int fi)
    {
        // Both servers use the same method and password; the remarks give their names de and fi,
        // and the locals entry is replaced by WriteCfg.
        return "{\"servers\":[" +
            "{\"server\":\"127.0.0.1\",\"server_port\":" + de + ",\"method\":\"2022-blake3-aes-256-gcm\",\"password\":\"pw\",\"remarks\":\"de\"}," +
            "{\"server\":\"127.0.0.1\",\"server_port\":" + fi + ",\"method\":\"2022-blake3-aes-256-gcm\",\"password\":\"pw\",\"remarks\":\"fi\"}]," +
            "\"mode\":\"tcp_only\",\"timeout\":300,\"locals\":[{\"local_address\":\"0.0.0.0\",\"local_port\":1}],\"log\":{}}";
    }

    // the way MainForm.BuildCfg writes sslocal.json
    static void WriteCfg(int port, int extra, string server, string acl)
    {
        bool missing;
        var cfg = Safe.Sslocal(Json.Parse(server), port, "auto", out missing, new List<string>());
        // An extra of 0 means no second listener; 1080 adds one.
        cfg["locals"] = Route.Locals(port, extra);
        if (acl != null) cfg["acl"] = acl;
        Store.WriteAtomic(Route.CfgPath, Json.Write(cfg));
    }

    // the checkout: the folder above the tests' build that holds stubs/
    internal static string Root()
    {
        string d = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(d, "stubs", "relay.py"))) d = Path.GetDirectoryName(d.TrimEnd('/'));
        return d;
    }

    Process Py(string code)
    {
        // The -u flag keeps python unbuffered so the "ok" line reaches the pipe at once; the code
        // sits in double quotes and must not contain any itself.
        var p = Process.Start(new ProcessStartInfo("python3", "-u -c \"" + code + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
        procs.Add(p);
        return p;
    }

    Process Relay(string args) { Process p = StartRelay(args); procs.Add(p); return p; }

    internal static Process StartRelay(string args)
    {
        var p = Process.Start(new ProcessStartInfo("python3", "-u \"" + Path.Combine(Root(), "stubs", "relay.py") + "\" " + args) { UseShellExecute = false, RedirectStandardOutput = true });
        // Reading the first line waits until the relay is listening.
        p.StandardOutput.ReadLine();   // "... on HOST:PORT"
        return p;
    }

    Process Hold(int port)
    {
        // create_server binds and listens before "ok" is printed, so the port is held once the
        // line is read.
        Process p = Py("import socket,time; s=socket.create_server(('127.0.0.1'," + port + ")); print('ok', flush=True); time.sleep(60)");
        p.StandardOutput.ReadLine();
        return p;
    }

    /// <summary>
    /// FreePort(0) asks for any free port.
    /// </summary>
    internal static int Free() { return Route.FreePort(0); }

    internal static bool Listening(int port)
    {
        try { using (new TcpClient("127.0.0.1", port)) return true; }
        catch (SocketException) { return false; }
    }

    static void Ready(int port)
    {
        // Tries up to 100 times 100 ms, about ten seconds, and returns quietly on timeout, leaving
        // the next assertion to fail.
        for (int i = 0; i < 100 && !Listening(port); i++) Thread.Sleep(100);
    }

    static string ReadHead(Stream s)
    {
        var sb = new StringBuilder();
        // Reads one byte at a time up to the blank line or end of stream, so nothing after the
        // header is consumed.
        while (!sb.ToString().EndsWith("\r\n\r\n")) { int c = s.ReadByte(); if (c < 0) break; sb.Append((char)c); }
        return sb.ToString();
    }
}
