/*
 * Collects a hashed device fingerprint on a background thread, turns a snapshot of connection
 * probes into a five-step verdict with a suggested fix, builds a scrubbed support report, and
 * draws the step icon and icon button controls. Fp.Start launches one collection that fills dev,
 * usr, kinds and ms and then sets done; Dev, Usr and Describe read those fields only after done is
 * set, and Wait blocks for up to a timeout. CheckLogic.Evaluate reads only a CheckData and returns
 * a CheckResult whose steps feed Report, Mark and StepIcon. The state numbers shared by CheckStep,
 * CheckResult, Mark and StepIcon are 0 waiting, 1 ok, 2 warning, 3 error, 4 running and 5 skipped.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Management;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

// Отпечаток устройства: хэши идентификаторов железа и системы собираются один раз
// в фоновом потоке; сами значения наружу не уходят.
internal static class Fp {
    /// <summary>
    /// Start sets this to 1 with Interlocked.Exchange, so only the first caller starts the
    /// collector thread and later calls return at once.
    /// </summary>
    private static int started;
    /// <summary>
    /// dev, usr, kinds and ms are written only by Collect before done.Set, and the public readers
    /// check done first, so callers see null until collection has finished.
    /// </summary>
    private static string dev;
    private static string usr;
    private static readonly ManualResetEvent done = new ManualResetEvent(false);
    private static string kinds = "";
    /// <summary>
    /// Stays -1 until Collect records the elapsed time.
    /// </summary>
    private static long ms = -1L;
    /// <summary>
    /// Compared after trimming and lower-casing, so entries must stay lower-case to match.
    /// </summary>
    private static readonly string[] StubHw = new string[] {
        "00000000-0000-0000-0000-000000000000", "ffffffff-ffff-ffff-ffff-ffffffffffff",
        "03000200-0400-0500-0006-000700080009", "fefefefe-fefe-fefe-fefe-fefefefefefe",
        "00020003-0004-0005-0006-000700080009", "to be filled by o.e.m."
    };
    private static readonly string[] StubDisk = new string[] {
        "qm00001", "qm00002", "qm00003", "qm00004", "qm00005", "0", "00000000", "123456789",
        "default string", "to be filled by o.e.m."
    };
    private static readonly string[] VmWords = new string[] {
        "vmware", "virtualbox", "qemu", "kvm", "xen", "parallels", "virtual machine"
    };
    /// <summary>
    /// The kind is part of the hashed text, so the same value under "hw" and "os" gives different
    /// hashes. The value is trimmed and lower-cased first, so " ABC " and "abc" hash alike. The
    /// result is 64 lower-case hex characters.
    /// </summary>
    public static string Hash(string kind, string value) {
        string text = "DalroTec-fp-v1|" + kind + "|" + (value ?? "").Trim().ToLowerInvariant();
        using (SHA256 sha = SHA256.Create()) {
            return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
        }
    }
    /// <summary>
    /// Null, empty or whitespace-only values also count as stubs, so a missing UUID is handled the
    /// same way as a known placeholder.
    /// </summary>
    public static bool IsStubHw(string v) {
        string s = (v ?? "").Trim().ToLowerInvariant();
        return s == "" || Array.IndexOf(StubHw, s) >= 0;
    }
    public static bool IsStubDisk(string v) {
        string s = (v ?? "").Trim().ToLowerInvariant();
        return s == "" || Array.IndexOf(StubDisk, s) >= 0;
    }
    /// <summary>
    /// Uses substring matching on "manufacturer model". For example, ("QEMU", null) becomes "qemu "
    /// and matches "qemu". With both arguments null, the text is a single space and nothing
    /// matches.
    /// </summary>
    public static bool IsVm(string manufacturer, string model) {
        string s = ((manufacturer ?? "") + " " + (model ?? "")).ToLowerInvariant();
        foreach (string word in VmWords) {
            if (s.Contains(word)) return true;
        }
        return false;
    }
    // Диск берётся только когда UUID платы заглушка; одна пометка vm без хэшей — не отпечаток.
    public static string BuildDev(string hw, string os, string disk, bool? vm, out string kindsUsed) {
        // Parts are added in the order hw, os, disk, vm and joined with ";", and kindsUsed is set
        // even when null is returned. Example: stub hw, os "G", disk "S1" and vm false give
        // "os=<hash>;disk=<hash>;vm=0" with kinds "os,disk,vm".
        List<string> parts = new List<string>();
        List<string> used = new List<string>();
        bool haveHw = !IsStubHw(hw);
        if (haveHw) {
            parts.Add("hw=" + Hash("hw", hw));
            used.Add("hw");
        }
        // Null, empty and whitespace-only machine ids are skipped.
        if (!string.IsNullOrEmpty(os) && os.Trim() != "") {
            parts.Add("os=" + Hash("os", os));
            used.Add("os");
        }
        if (!haveHw && !IsStubDisk(disk)) {
            parts.Add("disk=" + Hash("disk", disk));
            used.Add("disk");
        }
        if (vm.HasValue) {
            parts.Add("vm=" + (vm.Value ? "1" : "0"));
            used.Add("vm");
        }
        kindsUsed = string.Join(",", used.ToArray());
        // && binds tighter than ||, so this rejects either no parts at all or a vm flag standing
        // alone.
        if (parts.Count == 0 || parts.Count == 1 && vm.HasValue) return null;
        string result = string.Join(";", parts.ToArray());
        if (result.Length > 600) return null;
        return result;
    }
    public static string Tz() {
        try {
            TimeZoneInfo zone = TimeZoneInfo.Local;
            // The offset is taken for the current moment, so daylight saving is included; it is
            // rounded to whole minutes.
            int off = (int)Math.Round(zone.GetUtcOffset(DateTime.Now).TotalMinutes);
            return TzOf(zone.Id, off);
        } catch (Exception) {
            return null;
        }
    }
    /// <summary>
    /// Keeps only ASCII letters, digits, space and "()+-._" from the zone id. Example: ("Russian
    /// Standard Time", 180) gives "win=Russian Standard Time;off=180". If the id filters to
    /// nothing, only "off=180" is returned, and the same happens when the combined text would
    /// exceed 120 characters.
    /// </summary>
    public static string TzOf(string id, int offMinutes) {
        StringBuilder sb = new StringBuilder();
        string src = id ?? "";
        for (int i = 0; i < src.Length; i++) {
            char ch = src[i];
            if (ch >= 'A' && ch <= 'Z' || ch >= 'a' && ch <= 'z' || ch >= '0' && ch <= '9' || " ()+-._".IndexOf(ch) >= 0)
                sb.Append(ch);
        }
        string name = sb.ToString().Trim();
        string off = offMinutes.ToString(CultureInfo.InvariantCulture);
        string result = (name != "" ? "win=" + name + ";" : "") + "off=" + off;
        if (result.Length > 120) return "off=" + off;
        return result;
    }
    public static string Dev {
        // WaitOne(0) only tests the event and does not block.
        get { return done.WaitOne(0) ? dev : null; }
    }
    public static string Usr {
        get { return done.WaitOne(0) ? usr : null; }
    }
    public static string Describe() {
        // After collection the text lists the kinds used (or "none"), adds a note when the user
        // hash exists, and ends with the collection time in milliseconds.
        if (!done.WaitOne(0)) return "отпечаток: ещё собирается";
        return "отпечаток: " + (kinds == "" ? "нет" : kinds) + (usr != null ? ", профиль системы" : "") + " (" + ms + " мс)";
    }
    public static void Start() {
        if (Interlocked.Exchange(ref started, 1) == 1) return;
        // The thread is a background thread, so it never keeps the process alive. Below-normal
        // priority keeps the WMI work from competing with the UI.
        new Thread(Collect) { IsBackground = true, Priority = ThreadPriority.BelowNormal }.Start();
    }
    /// <summary>
    /// Starts collection if nothing has started it yet. Returns false when the timeout passes, and
    /// collection then carries on in the background.
    /// </summary>
    public static bool Wait(int timeoutMs) {
        Start();
        return done.WaitOne(timeoutMs);
    }
    /// <summary>
    /// The board UUID and machine id are read first. The disk serial is queried only when the UUID
    /// is a stub, which is the only case in which BuildDev would use it. Manufacturer and model
    /// come from two separate queries, and vm stays null when both are null, so BuildDev leaves it
    /// out. Any exception leaves dev null, but the time is still recorded and done is still set, so
    /// waiters are released.
    /// </summary>
    private static void Collect() {
        Stopwatch sw = Stopwatch.StartNew();
        try {
            string hw = Wmi("SELECT UUID FROM Win32_ComputerSystemProduct", "UUID");
            string os = MachineGuid();
            string disk = IsStubHw(hw) ? SystemDiskSerial() : null;
            bool? vm = null;
            string manufacturer = Wmi("SELECT Manufacturer, Model FROM Win32_ComputerSystem", "Manufacturer");
            string model = Wmi("SELECT Manufacturer, Model FROM Win32_ComputerSystem", "Model");
            if (manufacturer != null || model != null) vm = IsVm(manufacturer, model);
            string used;
            dev = BuildDev(hw, os, disk, vm, out used);
            // kinds is cleared whenever dev is null, so Describe reports no fingerprint even when
            // kindsUsed held something such as a lone vm.
            kinds = dev == null ? "" : used;
            try {
                WindowsIdentity id = WindowsIdentity.GetCurrent();
                string sid = id != null && id.User != null ? id.User.Value : null;
                // The user value is the hash of the current account SID under kind "usr"; it does
                // not depend on whether dev succeeded.
                usr = string.IsNullOrEmpty(sid) ? null : Hash("usr", sid);
            } catch (Exception) {
                usr = null;
            }
        } catch (Exception) {
            dev = null;
        }
        ms = sw.ElapsedMilliseconds;
        done.Set();
        Log.W(Describe());
    }
    /// <summary>
    /// Returns the requested property from the first row where it is non-null, as an
    /// invariant-culture string. Returns null when there are no rows, on a timeout (5 seconds), or
    /// on any error.
    /// </summary>
    private static string Wmi(string query, string prop) {
        try {
            EnumerationOptions opts = new EnumerationOptions();
            opts.Timeout = TimeSpan.FromSeconds(5);
            opts.ReturnImmediately = true;
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(new ManagementScope("root\\cimv2"), new ObjectQuery(query), opts)) {
                using (ManagementObjectCollection rows = searcher.Get()) {
                    foreach (ManagementBaseObject row in rows) {
                        using (row) {
                            object value = row[prop];
                            if (value != null) return Convert.ToString(value, CultureInfo.InvariantCulture);
                        }
                    }
                }
            }
        } catch (Exception) {
        }
        return null;
    }
    public static string MachineGuid() {
        try {
            // Opens the 64-bit registry view explicitly, so a 32-bit process reads the same key
            // instead of the redirected one.
            using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)) {
                using (RegistryKey key = root.OpenSubKey("SOFTWARE\\Microsoft\\Cryptography")) {
                    return key == null ? null : key.GetValue("MachineGuid") as string;
                }
            }
        } catch (Exception) {
            return null;
        }
    }
    /// <summary>
    /// Walks from the system logical drive to its partitions and then to their physical drives, and
    /// returns the first non-blank serial, trimmed. It returns null on any failure or when no
    /// serial is found.
    /// </summary>
    private static string SystemDiskSerial() {
        try {
            // SystemDrive such as "D:\" becomes "D:". Anything that is not a letter followed by a
            // colon falls back to "C:".
            string drive = (Environment.GetEnvironmentVariable("SystemDrive") ?? "C:").TrimEnd('\\');
            if (drive.Length != 2 || drive[1] != ':') drive = "C:";
            EnumerationOptions opts = new EnumerationOptions();
            opts.Timeout = TimeSpan.FromSeconds(5);
            using (ManagementObjectSearcher parts = new ManagementObjectSearcher(new ManagementScope("root\\cimv2"),
                    new ObjectQuery("ASSOCIATORS OF {Win32_LogicalDisk.DeviceID='" + drive + "'} WHERE AssocClass=Win32_LogicalDiskToPartition"), opts)) {
                using (ManagementObjectCollection partRows = parts.Get()) {
                    foreach (ManagementBaseObject part in partRows) {
                        using (part) {
                            string partId = Convert.ToString(part["DeviceID"]);
                            // The partition id is placed inside a single-quoted query literal, so
                            // ids that contain a quote are skipped.
                            if (string.IsNullOrEmpty(partId) || partId.IndexOf('\'') >= 0) continue;
                            using (ManagementObjectSearcher drives = new ManagementObjectSearcher(new ManagementScope("root\\cimv2"),
                                    new ObjectQuery("ASSOCIATORS OF {Win32_DiskPartition.DeviceID='" + partId + "'} WHERE AssocClass=Win32_DiskDriveToDiskPartition"), opts)) {
                                using (ManagementObjectCollection driveRows = drives.Get()) {
                                    foreach (ManagementBaseObject disk in driveRows) {
                                        using (disk) {
                                            string serial = Convert.ToString(disk["SerialNumber"]);
                                            if (!string.IsNullOrEmpty(serial) && serial.Trim() != "") return serial.Trim();
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        } catch (Exception) {
        }
        return null;
    }
}
// Снимок состояния проверки, снятый на UI-потоке. Evaluate получает готовые факты
// и ничего сама не опрашивает, поэтому её можно тестировать без окружения.
internal class CheckData {
    public int Stage;                 // завершённых этапов (0..5)
    public bool HaveCfg;              // прокси-процесс отдал свою конфигурацию
    public bool RouteRunning;         // маршрут запущен
    public bool AutoDirect;
    public bool UdpActive;
    public bool UdpAvailable;
    public bool UdpOn;
    public bool AccessEnded;          // доступ закончился
    public bool SignedIn;             // вход выполнен
    public string RouteErr;           // ошибка прокси-процесса
    public string EntryLabel;
    public string Vpn;
    public bool VpnBad;
    public string SysProxy;
    public int TermDirect;
    public bool VpnTraffic;
    public string VpnTrafficName;
    public long SiteMs = -2;          // проба сайта через прокси: -2 ещё нет, -1 сбой, иначе мс
    public long DirectMs = -2;        // проба мимо прокси
    public bool RouteOn = true;       // тумблер маршрута «Вкл/Выкл»
    public long EntryMs = -2;
    public long RouteMs = -2;         // ответ сайта через маршрут (-1 не ответил)
    public List<string> Apps = new List<string>();
    /// <summary>
    /// Evaluate treats values above 0 as active connections, 0 as none, and any negative value such
    /// as this default as unknown.
    /// </summary>
    public int Conns = -2;
    public int Port = Opt.DefaultPort1081;
    public CheckData() {
    }
}
internal class CheckStep {
    public string Id;
    /// <summary>
    /// Uses the 0 to 5 numbering listed on StepIcon.st.
    /// </summary>
    public int State;
    public Msg Title;
    public Msg Detail;
    public CheckStep() {
    }
}
internal class CheckResult {
    public bool Done;
    public int State;
    public Msg Head;
    public Msg Text;
    public string Fix;                // идентификатор кнопки исправления или null
    public string Problem;            // id этапа, на котором найдена проблема
    public List<CheckStep> Steps = new List<CheckStep>();
    public CheckResult() {
    }
}
internal static class CheckLogic {
    // Прокси медленнее мимо-прокси на столько мс — считаем маршрут плохо построенным.
    public const int SlowMs = 30;
    /// <summary>
    /// Report treats this as a character cap, checked alongside the byte limit passed in by the
    /// caller.
    /// </summary>
    public const int MaxChars = 11500;
    /// <summary>
    /// AppsShown never returns more than this many names.
    /// </summary>
    public const int AppsMax = 5;
    /// <summary>
    /// Clean masks e-mail addresses with this pattern.
    /// </summary>
    private static readonly Regex MailRe = new Regex("[A-Za-z0-9._%+-]+@[A-Za-z0-9-]+(\\.[A-Za-z0-9-]+)*\\.[A-Za-z]{2,}");
    /// <summary>
    /// Matches 64 lower-case hex characters, the same form Hash produces, so Clean masks such
    /// hashes in reports.
    /// </summary>
    private static readonly Regex HexRe = new Regex("\\b[0-9a-f]{64}\\b");
    /// <summary>
    /// WithoutVpnClients drops these names, compared exactly after lower-casing, when a working VPN
    /// has already been detected.
    /// </summary>
    public static readonly string[] VpnClientNames = new string[] {
        "wireguard", "openvpn", "openvpn-gui", "amneziavpn", "amneziawg", "nordvpn", "protonvpn", "expressvpn",
        "surfshark", "windscribe", "adguardvpn", "warp-svc", "cloudflare warp", "radmin vpn", "hamachi", "kaspersky vpn"
    };
    /// <summary>
    /// OwnHelper trims these from the ends of directories, so "C:\x\" and "C:\x" compare as equal.
    /// </summary>
    private static readonly char[] Sep = new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
    public static readonly string[] AppNames = new string[] {
        "nekobox", "nekoray", "throne", "v2rayn", "v2ray", "xray", "clash", "clash-verge", "clash-verge-service",
        "verge-mihomo", "mihomo", "hiddify", "hiddifycli", "outline", "outline-client", "amneziavpn", "amneziawg",
        "wireguard", "openvpn", "openvpn-gui", "tun2socks", "proxifier", "warp-svc", "cloudflare warp", "happ",
        "v2raytun", "karing", "shadowsocks", "sing-box", "sslocal", "naiveproxy", "trojan", "hysteria", "tor",
        "psiphon3", "windscribe", "nordvpn", "expressvpn", "protonvpn", "surfshark", "adguardvpn", "kaspersky vpn",
        "radmin vpn", "hamachi"
    };
    /// <summary>
    /// Vertical offsets for the summary area, computed by SumPlaces.
    /// </summary>
    public class SumBox {
        public int TextTop;
        public int FixTop;
        public int SendTop;
        public int StatusTop;
        public int SumH;
        public SumBox() {
        }
    }
    /// <summary>
    /// Both -1 (failed) and -2 (not measured yet) are shown as no answer.
    /// </summary>
    private static Msg Ms(long v) {
        if (v < 0) return new Msg("c_no_answer");
        return new Msg("c_ms", v);
    }
    /// <summary>
    /// Computes the verdict for all five steps first, then overwrites the steps from Stage onward
    /// with running or waiting. Only when Stage is at least 5 does it choose a summary: the first
    /// error in step order or, if there is none, the first warning by priority. The fix comes from
    /// that step's fix variable, and the net step never has one.
    /// </summary>
    public static CheckResult Evaluate(CheckData d) {
        CheckResult r = new CheckResult();
        CheckStep net = new CheckStep { Id = "net", Title = new Msg("c_net") };
        CheckStep route = new CheckStep { Id = "route", Title = new Msg("c_route") };
        CheckStep ex = new CheckStep { Id = "ex", Title = new Msg("c_ex") };
        CheckStep vpn = new CheckStep { Id = "vpn", Title = new Msg("c_vpn") };
        CheckStep term = new CheckStep { Id = "term", Title = new Msg("c_term") };
        r.Steps.AddRange(new CheckStep[] { net, route, ex, vpn, term });
        string routeFix = null;
        string exFix = null;
        string vpnFix = null;
        string termFix = null;

        // The net step passes if either probe answered. The proxied time is shown when both
        // answered.
        if (d.SiteMs >= 0) {
            net.State = 1;
            net.Detail = new Msg("c_net_ok", d.SiteMs);
        } else if (d.DirectMs >= 0) {
            net.State = 1;
            net.Detail = new Msg("c_net_ok_binance", d.DirectMs);
        } else {
            net.State = 3;
            net.Detail = new Msg("c_net_bad");
        }

        bool routeOk = false;
        // The order of checks matters. A missing config wins over ended access, which wins over
        // the switch being off, which wins over a stopped process. For example, HaveCfg false
        // together with AccessEnded true still gives the "login" fix.
        if (!d.HaveCfg) {
            route.State = 3;
            route.Detail = new Msg("c_route_no_cfg");
            routeFix = "login";
        } else if (d.AccessEnded) {
            route.State = 3;
            route.Detail = new Msg("c_route_access");
            routeFix = "renew";
        } else if (!d.RouteOn) {
            route.State = 2;
            route.Detail = new Msg("c_route_off");
            routeFix = "route_on";
        } else if (!d.RouteRunning) {
            route.State = 3;
            route.Detail = string.IsNullOrEmpty(d.RouteErr) ? new Msg("c_route_stopped_any") : new Msg("c_route_stopped", d.RouteErr);
            routeFix = "restart";
        } else if (d.UdpActive) {
            // On the UDP route, -2 (not measured yet) counts as working; only -1 marks the route
            // dead.
            route.State = d.RouteMs >= 0 || d.RouteMs == -2 ? 1 : 3;
            route.Detail = route.State == 1 ? new Msg("c_route_ok_udp") : new Msg("c_route_dead");
            routeFix = route.State == 3 ? "restart" : null;
            routeOk = route.State == 1;
        } else if (d.EntryMs >= 0) {
            // Auto-direct with an answering entry is only a warning and sets no fix, so r.Fix is
            // null if this step becomes the summary.
            route.State = d.AutoDirect ? 2 : 1;
            route.Detail = d.AutoDirect ? new Msg("c_route_ad") : new Msg("c_route_ok", d.EntryLabel ?? "—", d.EntryMs);
            routeOk = true;
        } else {
            route.State = 3;
            route.Detail = d.AutoDirect ? new Msg("c_route_ad") : new Msg("c_route_dead");
            // When the entry does not answer and UDP is available but switched off, enabling UDP
            // is suggested instead of a restart.
            routeFix = d.UdpAvailable && !d.UdpOn ? "udp_on" : "restart";
        }

        // This uses the same four conditions as the route checks above, but does not require the
        // entry to answer.
        bool routeUp = d.HaveCfg && !d.AccessEnded && d.RouteOn && d.RouteRunning;
        if (!routeUp) {
            ex.State = 5;
            ex.Detail = new Msg("c_ex_direct_only", Ms(d.DirectMs));
        } else if (d.RouteMs >= 0) {
            // Example: RouteMs 120 and DirectMs 80 gives 120 > 110, so the step is a slow warning
            // with a restart fix, while RouteMs 110 passes. When the direct probe failed, any
            // route answer passes.
            if (d.DirectMs >= 0 && d.RouteMs > d.DirectMs + SlowMs) {
                ex.State = 2;
                ex.Detail = new Msg("c_ex_slow", d.RouteMs, d.DirectMs);
                exFix = "restart";
            } else {
                ex.State = 1;
                ex.Detail = new Msg("c_ex_ok", d.RouteMs, Ms(d.DirectMs));
            }
        } else {
            ex.State = 3;
            ex.Detail = new Msg("c_ex_bad", Ms(d.DirectMs));
            // A restart is suggested when the route step passed. Otherwise "udp_on" is suggested
            // only if UDP is available, off and not active.
            exFix = routeOk ? "restart" : d.UdpAvailable && !d.UdpOn && !d.UdpActive ? "udp_on" : "restart";
        }

        List<string> apps = AppsShown(d);
        // The order of checks decides the reason shown: a bad VPN, then a traffic leak, then other
        // proxy apps, then a system proxy, then a working bypass VPN, then no VPN.
        if (d.Vpn != null && d.VpnBad) {
            vpn.State = 3;
            vpn.Detail = new Msg("c_vpn_bad", d.Vpn);
            vpnFix = "vpn_help";
        } else if (VpnLeak(d)) {
            vpn.State = 2;
            vpn.Detail = new Msg("c_vpn_leak", d.VpnTrafficName ?? d.Vpn);
            vpnFix = "setup";
        } else if (apps.Count > 0) {
            vpn.State = 2;
            vpn.Detail = new Msg("c_vpn_apps", string.Join(", ", apps.ToArray()));
            vpnFix = "vpn_help";
        } else if (d.SysProxy != null) {
            vpn.State = 2;
            vpn.Detail = new Msg("c_vpn_proxy", d.SysProxy);
            vpnFix = "vpn_help";
        } else if (d.Vpn != null) {
            vpn.State = 1;
            vpn.Detail = new Msg("c_vpn_bypass_ok", d.Vpn);
        } else {
            vpn.State = 1;
            vpn.Detail = new Msg("c_vpn_none");
        }

        // The step is skipped only when the route is down while its switch is on. With the switch
        // off, the terminal check still runs on Conns.
        if (!routeUp && d.RouteOn) {
            term.State = 5;
            term.Detail = new Msg("c_skip");
        } else if (d.Conns > 0) {
            term.State = 1;
            term.Detail = new Msg("c_term_ok", d.Port, d.Conns);
        } else if (d.Conns == 0) {
            term.State = 2;
            term.Detail = new Msg("c_term_none", d.Port);
            termFix = "setup";
        } else {
            term.State = 2;
            term.Detail = new Msg("c_term_unknown");
        }

        // For example, Stage 0 overwrites all five steps: step 0 becomes running and the rest
        // waiting. With Stage 5 or more, the loop does nothing.
        for (int i = d.Stage; i < r.Steps.Count; i++) {
            r.Steps[i].State = i == d.Stage ? 4 : 0;
            r.Steps[i].Detail = new Msg(i == d.Stage ? "c_running" : "c_wait");
        }
        r.Done = d.Stage >= r.Steps.Count;
        if (!r.Done) {
            r.State = 0;
            r.Head = new Msg("c_wait_sum");
            return r;
        }

        Dictionary<string, string> fixes = new Dictionary<string, string>();
        fixes["net"] = null;
        fixes["route"] = routeFix;
        fixes["ex"] = exFix;
        fixes["vpn"] = vpnFix;
        fixes["term"] = termFix;

        CheckStep bad = null;
        foreach (CheckStep s in r.Steps) {
            if (s.State == 3) {
                bad = s;
                break;
            }
        }
        // Без ошибок — первое предупреждение в порядке важности.
        CheckStep warn = null;
        if (bad == null) {
            // The outer loop sets the priority, not the step list. For example, with warnings on
            // both vpn and term, term is chosen.
            foreach (string id in new string[] { "route", "ex", "term", "vpn" }) {
                foreach (CheckStep s in r.Steps) {
                    if (s.Id == id && s.State == 2 && warn == null) warn = s;
                }
            }
        }
        CheckStep main = bad ?? warn;
        if (main == null) {
            r.State = 1;
            r.Head = new Msg("c_ok");
            r.Text = d.Conns > 0 ? new Msg("c_ok_text") : new Msg("c_ok_idle", d.Port);
            return r;
        }
        // The summary head wraps the chosen step's Detail, and the text is chosen by DoText.
        r.State = bad != null ? 3 : 2;
        r.Problem = main.Id;
        r.Fix = fixes[main.Id];
        r.Head = new Msg(bad != null ? "c_problem" : "c_note", main.Detail);
        r.Text = DoText(main.Id, r.Fix, d);
        return r;
    }
    /// <summary>
    /// Fix ids are checked before step ids, except for net. For example, a route error with fix
    /// "restart" falls through to the restart text, and an ex step with an answered route means a
    /// slow route.
    /// </summary>
    private static Msg DoText(string id, string fix, CheckData d) {
        if (id == "net") return new Msg("c_do_net");
        if (fix == "login") return new Msg("c_do_login");
        if (fix == "renew") return new Msg("c_do_renew");
        if (fix == "route_on") return new Msg("c_do_route_on");
        if (fix == "udp_on") return new Msg("c_do_udp");
        if (id == "vpn" && d.Vpn != null && d.VpnBad) return new Msg("c_do_vpn");
        if (id == "vpn" && VpnLeak(d)) return new Msg("c_do_vpn_leak", d.Port);
        if (id == "vpn") return new Msg("c_do_apps");
        if (id == "term") return new Msg("c_do_term", d.Port);
        if (id == "ex" && d.RouteMs >= 0) return new Msg("c_do_slow");
        return new Msg("c_do_restart");
    }
    /// <summary>
    /// Returns null for a null or unknown fix, so no button key exists when no fix is set.
    /// </summary>
    public static string FixButton(string fix) {
        switch (fix) {
            case "restart": return "c_fix_restart";
            case "udp_on": return "c_fix_udp";
            case "setup": return "c_fix_setup";
            case "vpn_help": return "c_fix_vpn";
            case "login": return "c_fix_login";
            case "renew": return "c_fix_renew";
            case "route_on": return "c_fix_route_on";
            default: return null;
        }
    }
    /// <summary>
    /// Waiting (0) and running (4) both fall to the default mark.
    /// </summary>
    public static string Mark(int state) {
        switch (state) {
            case 1: return "✓";
            case 2: return "⚠";
            case 3: return "✗";
            case 5: return "—";
            default: return "…";
        }
    }
    // Отчёт для поддержки по-русски; диагностика обрезается первой, чтобы уложиться в лимит.
    public static string Report(CheckResult r, string version, string diag, int maxBytes) {
        StringBuilder sb = new StringBuilder();
        sb.Append("DalroTec ").Append(version).Append(" — проверка связи ")
            .Append(DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss")).Append("\n");
        foreach (CheckStep s in r.Steps) {
            sb.Append(Mark(s.State)).Append(" ").Append(s.Title.Ru()).Append(": ")
                .Append(s.Detail == null ? "" : s.Detail.Ru()).Append("\n");
        }
        if (r.Head != null) {
            sb.Append("Итог: ").Append(r.Head.Ru()).Append(r.Text == null ? "" : " — " + r.Text.Ru()).Append("\n");
        }
        if (r.Fix != null) sb.Append("Кнопка исправления: ").Append(r.Fix).Append("\n");
        // Header and diagnostics are cleaned separately, so trimming the tail never undoes the
        // masking in the header.
        string head = Clean(sb.ToString());
        string tail = Clean("\n--- диагностика ---\n" + (diag ?? ""));
        string text = head + tail;
        UTF8Encoding utf8 = new UTF8Encoding(false);
        while ((utf8.GetByteCount(text) > maxBytes || text.Length > MaxChars) && tail.Length > 0) {
            // Example: a 4000-character tail loses 500 characters per pass; a 1000-character tail
            // loses 200. A marker is appended while any tail remains.
            int cut = Math.Max(200, tail.Length / 8);
            tail = tail.Length > cut ? tail.Substring(0, tail.Length - cut) : "";
            text = head + tail + (tail.Length > 0 ? "\n…(обрезано)" : "");
        }
        // Runs only if the header alone is still too long. It keeps 90% of the text on each pass
        // and may cut into the step lines.
        while (utf8.GetByteCount(text) > maxBytes || text.Length > MaxChars) {
            text = text.Substring(0, text.Length * 9 / 10);
        }
        return text;
    }
    /// <summary>
    /// Masks e-mail addresses first, then 64-character lower-case hex strings, then the token after
    /// "Bearer". Null input becomes an empty string.
    /// </summary>
    public static string Clean(string s) {
        s = MailRe.Replace(s ?? "", "***@***");
        s = HexRe.Replace(s, "***");
        s = Regex.Replace(s, "Bearer\\s+\\S+", "Bearer ***");
        return s;
    }
    /// <summary>
    /// True when a working (not bad) VPN carries traffic while some terminal connections still go
    /// direct (TermDirect above 0).
    /// </summary>
    public static bool VpnLeak(CheckData d) {
        return d.Vpn != null && !d.VpnBad && d.VpnTraffic && d.TermDirect > 0;
    }
    public static List<string> AppsShown(CheckData d) {
        // When a working VPN was detected, its client names are left out because the VPN is
        // reported on its own. Otherwise a copy is made, so sorting never reorders d.Apps. The
        // result is sorted case-insensitively and cut to AppsMax.
        List<string> apps = d.Vpn != null && !d.VpnBad ? WithoutVpnClients(d.Apps) : new List<string>(d.Apps);
        apps.Sort(StringComparer.OrdinalIgnoreCase);
        if (apps.Count > AppsMax) apps.RemoveRange(AppsMax, apps.Count - AppsMax);
        return apps;
    }
    /// <summary>
    /// Returns true only for the two helper executable names located directly in dataDir or exeDir.
    /// Both sides are compared as full paths, ignoring case and trailing separators. An empty path
    /// or any path error gives false.
    /// </summary>
    public static bool OwnHelper(string path, string dataDir, string exeDir) {
        if (string.IsNullOrEmpty(path)) return false;
        try {
            string name = Path.GetFileName(path).ToLowerInvariant();
            if (name != "sslocal.exe" && name != "sing-box.exe") return false;
            string dir = Path.GetFullPath(Path.GetDirectoryName(path)).TrimEnd(Sep);
            foreach (string own in new string[] { dataDir, exeDir }) {
                if (!string.IsNullOrEmpty(own) && string.Equals(dir, Path.GetFullPath(own).TrimEnd(Sep), StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        } catch (Exception) {
        }
        return false;
    }
    public static int SumTextH(string text, Font f, int w, int min) {
        if (string.IsNullOrEmpty(text) || w <= 0) return min;
        // The measured height is divided by Ui.K, rounded up and increased by 4, but never falls
        // below min. Empty text or a non-positive width returns min.
        return Math.Max(min, (int)Math.Ceiling(Ui.Measure(text, f, w).Height / Ui.K) + 4);
    }
    public static SumBox SumPlaces(int hh, int th) {
        // extra is how much the head and text heights exceed their bases of 42 and 36. Example: hh
        // 50 and th 40 give extra 12, TextTop 64, FixTop 108, SendTop 152, StatusTop 174 and SumH
        // 198.
        int extra = hh - 42 + th - 36;
        return new SumBox {
            TextTop = 12 + hh + 2,
            FixTop = 96 + extra,
            SendTop = 140 + extra,
            StatusTop = 162 + extra,
            SumH = 186 + extra
        };
    }
    public static List<string> WithoutVpnClients(List<string> apps) {
        List<string> result = new List<string>();
        foreach (string app in apps) {
            // Null entries are dropped. Matching is exact equality after lower-casing, not
            // substring matching.
            if (app != null && Array.IndexOf(VpnClientNames, app.ToLowerInvariant()) < 0) result.Add(app);
        }
        return result;
    }
}
internal class StepIcon : Flat {
    private int st;            // 0 ожидание, 1 ✓, 2 ⚠, 3 ✗, 4 выполняется, 5 пропуск
    /// <summary>
    /// Setting the state repaints the icon.
    /// </summary>
    public int State { get { return st; } set { st = value; Invalidate(); } }
    public StepIcon() {
    }
    /// <summary>
    /// States 1 to 3 draw a filled circle in the good, warn or bad colour with a white tick,
    /// exclamation or cross. Otherwise an outline is drawn: state 4 is a three-quarter arc in the
    /// accent colour, while 0 and 5 are a full circle in the line colour, with 5 adding a dash. The
    /// pen width scales with Ui.K but is never below 1.6. The rectangle is inset so the stroke
    /// stays inside the control.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        Begin(g);
        Theme t = Ui.T;
        float w = Math.Max(1.6f, Ui.K * 1.8f);
        RectangleF r = new RectangleF(1, 1, Width - 3, Height - 3);
        if (st == 1 || st == 2 || st == 3) {
            Color c = st == 1 ? t.Good : st == 2 ? t.Warn : t.Bad;
            using (SolidBrush b = new SolidBrush(c)) g.FillEllipse(b, r);
            using (Pen p = new Pen(Color.White, w)) {
                p.StartCap = p.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                float cx = r.X + r.Width / 2, cy = r.Y + r.Height / 2, s = r.Width / 2;
                if (st == 1) {
                    g.DrawLine(p, cx - s * 0.45f, cy + s * 0.02f, cx - s * 0.1f, cy + s * 0.35f);
                    g.DrawLine(p, cx - s * 0.1f, cy + s * 0.35f, cx + s * 0.48f, cy - s * 0.32f);
                } else if (st == 2) {
                    g.DrawLine(p, cx, cy - s * 0.45f, cx, cy + s * 0.1f);
                    using (SolidBrush dot = new SolidBrush(Color.White))
                        g.FillEllipse(dot, cx - w * 0.7f, cy + s * 0.32f, w * 1.4f, w * 1.4f);
                } else {
                    g.DrawLine(p, cx - s * 0.35f, cy - s * 0.35f, cx + s * 0.35f, cy + s * 0.35f);
                    g.DrawLine(p, cx + s * 0.35f, cy - s * 0.35f, cx - s * 0.35f, cy + s * 0.35f);
                }
            }
        } else {
            using (Pen p = new Pen(st == 4 ? t.Accent : t.Line, w)) {
                // The arc starts at the top (-90 degrees) and sweeps 270 degrees, which leaves a
                // gap that marks the running state.
                if (st == 4) g.DrawArc(p, r, -90, 270);
                else g.DrawEllipse(p, r);
                if (st == 5) g.DrawLine(p, r.X + r.Width * 0.3f, r.Y + r.Height / 2, r.X + r.Width * 0.7f, r.Y + r.Height / 2);
            }
        }
    }
}
// Плоская квадратная кнопка со значком.
internal class IconBtn : Flat {
    /// <summary>
    /// Passed to Ui.Glyph to select the icon drawn.
    /// </summary>
    public string GlyphKind;
    public IconBtn() {
        Cursor = Cursors.Hand;
    }
    /// <summary>
    /// Hovering fills the box with the hover colour and draws the glyph in the accent colour, and
    /// pressing switches the border to the muted colour. The glyph is a 16-unit square, scaled and
    /// centred.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        Begin(g);
        Theme t = Ui.T;
        Rectangle r = new Rectangle(0, 0, Width, Height);
        Ui.Box(g, r, Ui.D(8), hover ? t.Hover : BackColor, down ? t.Muted : t.Line);
        float s = Ui.D(16);
        Ui.Glyph(g, GlyphKind, new RectangleF((Width - s) / 2, (Height - s) / 2, s, s), hover ? t.Accent : t.Text, Math.Max(1.4f, Ui.K * 1.5f));
    }
}
