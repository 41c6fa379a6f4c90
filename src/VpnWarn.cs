/*
 * Decides whether to warn about a foreign VPN or system proxy, when the collapsed banner is
 * forgotten and when a toast may be shown. ReadSysProxy reads per-user Internet Settings values,
 * and ForeignProxy reports a PAC address or any proxy entry not aimed at loopback on one of the
 * given ports. TrafficVpn asks Windows which interface carries traffic to one address and tests
 * that card with IsVpnCard. Detect folds a VPN name and a proxy string into a WarnCond. Collapse
 * state and per-key toast times live in Settings, all as Unix seconds from Now.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

//  Предупреждение о чужом VPN или системном прокси: поиск условия, сворачивание плашки
//  и частота уведомлений.
internal static class VpnWarn
{
    public const long HideSec = 604800;          //  «Понятно» прячет плашку на 7 дней
    public const long ToastSec = 21600;          //  уведомление на одно имя — не чаще раза в 6 ч
    public const long SoftToastSec = 86400;      //  мягкое условие — не чаще раза в сутки
    /// <summary>
    /// Used by ToastHeld: a toast is held back for this many seconds after its start time.
    /// </summary>
    public const int ToastDelaySec = 20;
    public const int MaxToastKeys = 16;
    /// <summary>
    /// Clean cuts longer names to MaxName-1 characters plus an ellipsis, so the result is never
    /// longer than MaxName.
    /// </summary>
    public const int MaxName = 80;
    public const int MaxKeyName = 75;
    /// <summary>
    /// 1800 s is 30 minutes; Forget counts it from the first check that no longer sees the
    /// collapsed condition.
    /// </summary>
    public const long GoneSec = 1800;            //  сколько условия не должно быть, чтобы свёрнутая плашка забылась

    /// <summary>
    /// Returns 0 on success; the IPv4 address goes in as a uint whose bytes in memory are in
    /// network order, which is how Ip and GetAddressBytes build it.
    /// </summary>
    [DllImport("iphlpapi.dll", EntryPoint = "GetBestInterface")]
    static extern int GetBestInterface(uint destAddr, out uint ifIndex);

    /// <summary>
    /// A null condition counts as not soft and gets the 6-hour gap.
    /// </summary>
    public static long ToastGap(WarnCond c) { return c != null && c.Soft ? SoftToastSec : ToastSec; }
    /// <summary>
    /// Example: startedAt 100 holds at now 119 but not at 120; a clock that went back (now &lt;
    /// startedAt) gives false.
    /// </summary>
    public static bool ToastHeld(long startedAt, long now) { return now >= startedAt && now - startedAt < ToastDelaySec; }
    /// <summary>
    /// Whole seconds since 1970 UTC; the cast drops the fraction.
    /// </summary>
    public static long Now() { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds; }

    //  Короткий хеш: первые 8 байт SHA-256 в hex.
    public static string Hash(string s)
    {
        using (SHA256 h = SHA256.Create())
        {
            byte[] b = h.ComputeHash(Encoding.UTF8.GetBytes(s));
            // BitConverter writes bytes as "AB-CD-…", so the dashes are removed, leaving 16
            // lowercase hex characters.
            return BitConverter.ToString(b, 0, 8).Replace("-", "").ToLowerInvariant();
        }
    }

    //  Имя для показа: без управляющих символов, не длиннее MaxName.
    public static string Clean(string s)
    {
        string r = CleanAll(s);
        // Example: a 100-character name becomes its first 79 characters, trailing spaces trimmed,
        // plus "…".
        if (r != null && r.Length > MaxName) r = r.Substring(0, MaxName - 1).TrimEnd() + "…";
        return r;
    }

    /// <summary>
    /// Drops control, format, line-separator and paragraph-separator characters, then trims; an
    /// empty result is null. No length limit, so this is the full form stored in WarnCond.Full.
    /// </summary>
    public static string CleanAll(string s)
    {
        if (s == null) return null;
        var sb = new StringBuilder();
        foreach (char ch in s)
        {
            UnicodeCategory cat = CharUnicodeInfo.GetUnicodeCategory(ch);
            if (!char.IsControl(ch) && cat != UnicodeCategory.Format && cat != UnicodeCategory.LineSeparator && cat != UnicodeCategory.ParagraphSeparator) sb.Append(ch);
        }
        string r = sb.ToString().Trim();
        return r.Length != 0 ? r : null;
    }

    //  Ключ вида vpn:имя, vpnbad:имя или proxy:имя с чистым именем не длиннее MaxKeyName.
    public static bool KeyOk(string k)
    {
        if (k == null) return false;
        // An unknown prefix leaves n null, so the key is rejected.
        string n = k.StartsWith("vpn:", StringComparison.Ordinal) ? k.Substring(4)
                 : k.StartsWith("vpnbad:", StringComparison.Ordinal) ? k.Substring(7)
                 : k.StartsWith("proxy:", StringComparison.Ordinal) ? k.Substring(6) : null;
        // CleanAll(n) == n demands a name that is already clean: no removable characters and no
        // surrounding whitespace.
        return n != null && n.Length > 0 && n.Length <= MaxKeyName && CleanAll(n) == n;
    }

    //  Адрес без query и фрагмента; пусто до них — null.
    public static string NoQuery(string s)
    {
        if (s == null) return null;
        int i = s.IndexOfAny(new[] { '?', '#' });
        if (i > 0) return s.Substring(0, i);
        return i == 0 ? null : s;
    }

    //  Строка для сервера: адрес прокси скрыт.
    public static string ForServer(string line)
    {
        return line != null ? Regex.Replace(line, @"proxy:[^\s,)]+", "proxy:…") : null;
    }

    /// <summary>
    /// A VPN wins only if it is marked bad or no proxy is present; with a proxy and a VPN that is
    /// not bad, the proxy is reported.
    /// </summary>
    public static WarnCond Detect(string vpn, bool vpnBad, string proxy)
    {
        string v = Clean(vpn);
        string p = Clean(proxy);
        if (v != null && (vpnBad || p == null))
            return new WarnCond { Kind = "vpn", Name = v, Full = CleanAll(vpn), Bad = vpnBad };
        if (p != null)
            return new WarnCond { Kind = "proxy", Name = p, Full = CleanAll(proxy) };
        return null;
    }

    /// <summary>
    /// With routing off no condition is reported, whatever was detected.
    /// </summary>
    public static WarnCond Pick(WarnCond detected, bool routeOn) { return routeOn ? detected : null; }

    //  Все терминалы со slug в состоянии Full, и хотя бы один такой есть.
    public static bool AllFull(IEnumerable<TermInfo> terms)
    {
        // Terms without a slug are skipped; a null list or one with no slugged terms gives false.
        int n = 0;
        if (terms != null)
            foreach (TermInfo t in terms)
                if (t != null && t.Slug != null)
                {
                    if (t.State != TermState.Full) return false;
                    n++;
                }
        return n > 0;
    }

    public static string PrevKey(WarnCond cur)
    {
        if (cur == null) return null;
        // The "|ok" suffix makes the same key differ once ProxyOk changes, so ToastDue can toast
        // when a green condition turns into a warning.
        return cur.ProxyOk ? cur.Key + "|ok" : cur.Key;
    }

    public static bool TermsLag(WarnCond cur, bool scanned, RouteMode seen, RouteMode now)
    {
        return cur != null && cur.Kind == "proxy" && !cur.ProxyOk && scanned && seen != now;
    }

    public static string ForeignProxy(object enable, object server, object pac, int port) { return ForeignProxy(enable, server, pac, true, port); }
    public static string ForeignProxy(object enable, object server, object pac, bool pacOn, int port) { return ForeignProxy(enable, server, pac, pacOn, new[] { port }); }

    //  Чужой системный прокси: PAC-адрес или сервер, который не указывает на наши порты. null — чужого нет.
    public static string ForeignProxy(object enable, object server, object pac, bool pacOn, int[] ports)
    {
        // PAC is checked first and wins over ProxyEnable; a PAC URL starting with ? or # is
        // reported as "PAC".
        string pacUrl = CleanAll(pac as string);
        if (pacUrl != null && pacOn) return NoQuery(pacUrl) ?? "PAC";
        // A registry DWORD arrives as int and a QWORD as long; any other type counts as off, and
        // only exactly 1 means enabled.
        long on = enable is int ? (int)enable : enable is long ? (long)enable : 0;
        if (on != 1) return null;
        string srv = server as string;
        if (Clean(srv) == null) return null;
        foreach (string part in srv.Split(';'))
        {
            string hp = part.Trim();
            if (hp == "") continue;
            int eq = hp.IndexOf('=');
            if (eq >= 0) hp = hp.Substring(eq + 1).Trim();
            if (hp == "") continue;
            bool ours = false;
            foreach (int p in ports) if (Ours(hp, p)) ours = true;
            // Returns the whole cleaned server string, not just the offending entry; "?" if it
            // starts with ? or #.
            if (!ours) return NoQuery(CleanAll(srv)) ?? "?";
        }
        return null;
    }

    static bool Ours(string hp, int port)
    {
        string a = hp.Trim().TrimEnd('/');
        foreach (string pre in new[] { "http://", "https://", "socks://", "socks5://" })
            if (a.StartsWith(pre, StringComparison.OrdinalIgnoreCase)) { a = a.Substring(pre.Length); break; }
        string p = ":" + port.ToString(CultureInfo.InvariantCulture);
        return string.Equals(a, "127.0.0.1" + p, StringComparison.OrdinalIgnoreCase)
            || string.Equals(a, "localhost" + p, StringComparison.OrdinalIgnoreCase)
            || string.Equals(a, "[::1]" + p, StringComparison.OrdinalIgnoreCase)
            || string.Equals(a, "::1" + p, StringComparison.OrdinalIgnoreCase);
    }

    //  Флаг «использовать сценарий автонастройки» в DefaultConnectionSettings.
    public static bool PacFlag(object dcs)
    {
        byte[] b = dcs as byte[];
        // A missing, non-binary or too short value gives false, so ReadSysProxy then ignores
        // AutoConfigURL.
        return b != null && b.Length > 8 && (b[8] & 4) != 0;
    }

    public static string ReadSysProxy(int port) { return ReadSysProxy(new[] { port }); }

    /// <summary>
    /// A missing Connections key only turns the PAC flag off; a missing Internet Settings key or
    /// any exception gives null, the same as no foreign proxy.
    /// </summary>
    public static string ReadSysProxy(int[] ports)
    {
        try
        {
            object dcs = null;
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings\Connections", false))
                if (k != null) dcs = k.GetValue("DefaultConnectionSettings");
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings", false))
            {
                if (k == null) return null;
                return ForeignProxy(k.GetValue("ProxyEnable"), k.GetValue("ProxyServer"), k.GetValue("AutoConfigURL"), PacFlag(dcs), ports);
            }
        }
        catch (Exception) { return null; }
    }

    static bool AnyW(string d, string[] words)
    {
        // Plain substring test; the caller lower-cases the text and the word lists are lower case.
        foreach (string w in words) if (d.Contains(w)) return true;
        return false;
    }

    //  Похожа ли сетевая карта на VPN: по словам в имени и описании; PPP — только поверх физического шлюза и не PPPoE.
    public static bool IsVpnCard(string name, string desc, bool ppp, bool physGw)
    {
        string d = ((desc ?? "") + " " + (name ?? "")).ToLowerInvariant();
        // Exclusion words override VPN words, so a description with both is not a VPN.
        if (AnyW(d, NotVpnW)) return false;
        // For PPP cards the VPN word list is not consulted at all.
        if (ppp) return physGw && !AnyW(d, PppoeW);
        return AnyW(d, VpnW);
    }

    public static uint Ip(byte a, byte b, byte c, byte d) { return BitConverter.ToUInt32(new[] { a, b, c, d }, 0); }

    //  Через какую карту идёт трафик к серверу (или к 1.1.1.1); имя карты, если это VPN, иначе null. why — пояснение.
    public static string TrafficVpn(string fapiIp, bool physGw, out string why)
    {
        why = null;
        try
        {
            var dst = new List<KeyValuePair<string, uint>>();
            IPAddress ip;
            if (fapiIp != null && IPAddress.TryParse(fapiIp, out ip) && ip.AddressFamily == AddressFamily.InterNetwork)
                dst.Add(new KeyValuePair<string, uint>("fapi " + fapiIp, BitConverter.ToUInt32(ip.GetAddressBytes(), 0)));
            else
                dst.Add(new KeyValuePair<string, uint>("1.1.1.1", Ip(1, 1, 1, 1)));
            NetworkInterface[] cards = NetworkInterface.GetAllNetworkInterfaces();
            var log = new List<string>();
            foreach (var d in dst)
            {
                uint idx;
                if (GetBestInterface(d.Value, out idx) != 0) { log.Add(d.Key + " — карта не определена"); continue; }
                NetworkInterface card = null;
                foreach (NetworkInterface n in cards)
                {
                    // Cards are matched by IPv4 index; a card that throws is skipped, and if
                    // several match the last one wins.
                    try { if (n.Supports(NetworkInterfaceComponent.IPv4) && n.GetIPProperties().GetIPv4Properties().Index == idx) card = n; }
                    catch (Exception) { }
                }
                if (card == null) { log.Add(d.Key + " — карта " + idx + " не найдена"); continue; }
                // A card that is down or loopback never counts as VPN.
                bool vpn = card.OperationalStatus == OperationalStatus.Up && card.NetworkInterfaceType != NetworkInterfaceType.Loopback
                    && IsVpnCard(card.Name, card.Description, card.NetworkInterfaceType == NetworkInterfaceType.Ppp, physGw);
                log.Add(d.Key + " — через «" + card.Name + "» (" + idx + (vpn ? ", VPN" : "") + ")");
                // why holds the log so far, explaining the choice.
                if (vpn) { why = string.Join("; ", log.ToArray()); return card.Name; }
            }
            why = string.Join("; ", log.ToArray());
            return null;
        }
        catch (Exception e) { why = e.GetType().Name; return null; }
    }

    public static bool Collapsed(Settings st, WarnCond c, long now)
    {
        // Example: collapsed at 1000, it stays collapsed through 605799 and expires at 605800; a
        // collapse time in the future does not count.
        return c != null && st.VpnwHidKey == c.Key && st.VpnwHidAt <= now && now - st.VpnwHidAt < HideSec;
    }

    public static void Collapse(Settings st, WarnCond c, long now) { st.VpnwHidKey = c.Key; st.VpnwHidAt = now; }
    public static void Expand(Settings st) { st.VpnwHidKey = null; st.VpnwHidAt = 0; }

    //  Забыть свёрнутую плашку, если её условие пропало на GoneSec или срок сворачивания вышел. true — забыли.
    public static bool Forget(Settings st, WarnCond detected, long now, ref long goneSince)
    {
        // goneSince belongs to the caller, must persist between calls, and 0 means the countdown
        // has not started.
        if (st.VpnwHidKey == null) { goneSince = 0; return false; }
        bool same = detected != null && detected.Key == st.VpnwHidKey;
        // The collapsed condition is back and still in term, so a running countdown is cancelled.
        if (same && Collapsed(st, detected, now)) { goneSince = 0; return false; }
        if (!same && st.VpnwHidAt <= now && now - st.VpnwHidAt < HideSec)
        {
            // Starts the countdown on first absence, or restarts it if the clock went back.
            // Example: absent from 100, kept until 1899, forgotten at 1900.
            if (goneSince == 0 || goneSince > now) goneSince = now;
            if (now - goneSince < GoneSec) return false;
        }
        // Reached when the collapse term is over or its time is in the future, or the condition
        // has been gone for GoneSec.
        Expand(st);
        goneSince = 0;
        return true;
    }

    //  Пора ли показать уведомление; why — почему нет.
    public static bool ToastDue(Settings st, string prevKey, WarnCond cur, long now, bool notifyOn, out string why)
    {
        why = null;
        if (cur == null) { why = "условия нет"; return false; }
        if (cur.ProxyOk) { why = "зелёная плашка — терминалы идут через DalroTec, это не предупреждение"; return false; }
        // The order of checks decides which reason is reported; a key already seen at the previous
        // check is never toasted again.
        if (cur.Key == prevKey) { why = "уже было при прошлой проверке"; return false; }
        if (!notifyOn) { why = "уведомления выключены галочкой"; return false; }
        if (Collapsed(st, cur, now)) { why = "плашка свёрнута «Понятно»"; return false; }
        long last;
        long gap = ToastGap(cur);
        // A stored time in the future is ignored. Example: a soft condition toasted 3600 s ago is
        // refused with "60 мин назад".
        if (st.VpnwToast.TryGetValue(cur.Key, out last) && last <= now && now - last < gap)
        {
            why = "на это имя уведомление было " + (now - last) / 60 + " мин назад (не чаще раза в " + (gap == SoftToastSec ? "сутки" : "6 ч") + ")";
            return false;
        }
        return true;
    }

    //  Запомнить время уведомления; хранится не больше MaxToastKeys имён, старейшие вытесняются.
    public static void MarkToast(Settings st, WarnCond cur, long now)
    {
        // Adds or updates this key, then evicts the smallest timestamp until at most MaxToastKeys
        // remain; ties go to the first found.
        st.VpnwToast[cur.Key] = now;
        while (st.VpnwToast.Count > MaxToastKeys)
        {
            string oldKey = null;
            long oldAt = long.MaxValue;
            foreach (KeyValuePair<string, long> kv in st.VpnwToast)
                if (kv.Value < oldAt) { oldAt = kv.Value; oldKey = kv.Key; }
            st.VpnwToast.Remove(oldKey);
        }
    }

    public static string Addr(int port) { return "127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture); }

    static readonly string[] VpnW = { "tap", "tun", "wintun", "wireguard", "vpn", "tailscale", "zerotier", "sing", "nekobox", "hiddify", "warp", "cloudflare", "openvpn", "outline", "amnezia", "clash", "mihomo", "v2ray", "xray", "fortinet", "fortissl", "forticlient", "globalprotect", "pangp", "anyconnect", "cisco", "check point", "checkpoint" };
    static readonly string[] NotVpnW = { "hyper-v", "vethernet", "vmware", "virtualbox", "wsl", "loopback", "pseudo", "npcap", "bluetooth", "teredo", "isatap", "6to4" };
    static readonly string[] PppoeW = { "pppoe", "высокоскоростное подключение", "broadband connection" };
}
