/*
 * Checks and rebuilds data that arrives from outside before the program uses it: proxy client
 * configs, hy2 node entries, certificates, links and server notices. Sslocal copies only approved
 * keys from a source object into a fresh config, with Server and Balancer vetting the nested
 * parts. Forbidden and Hy2Problem only inspect input and return the first offending key. Url and
 * NoticeUrl limit links to https on fixed hosts and paths. Notices parses a list of notices
 * through NoticeOne and NoticeText. The only shared state is static regexes and constants, and the
 * caller's dropped list collects what was discarded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

static class Safe
{
    /// <summary>
    /// Server compares the method exactly with Array.IndexOf, so case differences or spaces make
    /// the whole server invalid.
    /// </summary>
    public static readonly string[] Methods = { "2022-blake3-aes-256-gcm",
                                               "2022-blake3-aes-128-gcm",
                                               "2022-blake3-chacha20-poly1305" };
    /// <summary>
    /// Allows 1 to 253 letters, digits, dots and hyphens, so underscores, colons (ports, IPv6
    /// literals) and non-ASCII names fail; Host then rejects a leading '-' or '.'.
    /// </summary>
    static readonly Regex HostRe = new Regex(@"\A[A-Za-z0-9.-]{1,253}\z");
    /// <summary>
    /// Lower case only: "de_1" passes, "DE1" fails.
    /// </summary>
    static readonly Regex NodeRe = new Regex(@"\A[a-z0-9_-]{1,32}\z");
    /// <summary>
    /// Printable ASCII from '!' to '~', so spaces, tabs and non-ASCII characters make a password
    /// invalid.
    /// </summary>
    static readonly Regex SecretRe = new Regex(@"\A[\x21-\x7e]{1,512}\z");
    /// <summary>
    /// A single base64 body line of a PEM block, at most 128 characters; Pem trims the line first.
    /// </summary>
    static readonly Regex B64LineRe = new Regex(@"\A[A-Za-z0-9+/=]{1,128}\z");
    /// <summary>
    /// A first letter plus 4 to 31 more characters, so names are 5 to 32 characters long.
    /// </summary>
    static readonly Regex TgNameRe = new Regex(@"\A[A-Za-z][A-Za-z0-9_]{4,31}\z");
    /// <summary>
    /// Group 1 is the user name and group 3 the optional start value; any other path segment or
    /// query parameter makes the match fail.
    /// </summary>
    static readonly Regex TmeRe = new Regex(@"\Ahttps://t\.me/([A-Za-z][A-Za-z0-9_]{4,31})/?(\?start=([A-Za-z0-9_-]{1,64}))?\z");

    public static bool Host(string s)
    {
        // DNS-имя и никакого аргумента, начинающегося с '-' или '.'.
        return s != null && HostRe.IsMatch(s) && s[0] != '-' && s[0] != '.';
    }

    /// <summary>
    /// Only these boxed types count as numbers, so a quoted "443", a bool, or a short or byte is
    /// rejected.
    /// </summary>
    static bool IsNum(object v)
    {
        return v is int || v is long || v is decimal || v is double || v is float;
    }

    /// <summary>
    /// Both bounds are inclusive; the caller keeps the original boxed value, not the converted
    /// double.
    /// </summary>
    static bool Num(object v, double min, double max)
    {
        if (!IsNum(v)) return false;
        double d = Convert.ToDouble(v, CultureInfo.InvariantCulture);
        return !double.IsNaN(d) && d >= min && d <= max;
    }

    /// <summary>
    /// Range first, then wholeness: 443.0 passes for 1..65535, 443.5 and 70000 fail.
    /// </summary>
    static bool Int(object v, long min, long max)
    {
        if (!Num(v, min, max)) return false;
        double d = Convert.ToDouble(v, CultureInfo.InvariantCulture);
        return d == Math.Floor(d);
    }

    /// <summary>
    /// Besides the notice limits, NoticeEveryMin (86400) also serves as the upper bound for
    /// timeout, keep_alive and balancer intervals.
    /// </summary>
    public const int NoticesMax = 3;
    public const long NoticeEveryMin = 86400;        // 1 сутки
    public const long NoticeEveryMax = 2592000;      // 30 дней
    public const long NoticeEveryDefault = 604800;   // неделя
    public const int NoticesScan = 10;               // элементов, не оповещений
    public const int NoticesWhyMax = 5;              // отброшенных подробно
    public const int NoticeMarksRun = 3;             // меток подряд
    public const int NoticeMarksMax = 8;             // меток всего

    /// <summary>
    /// Returns null when src is not an object or no server survives; dropped must not be null
    /// because Add is called on it directly. The caller's port becomes the only local listener.
    /// </summary>
    public static Dictionary<string, object> Sslocal(object src, int port,
                                                     string entry, out bool entryMissing,
                                                     List<string> dropped)
    {
        // Set before the first return because it is an out parameter.
        entryMissing = false;
        Dictionary<string, object> d = Json.Obj(src);
        if (d == null) return null;

        // A rejected server is logged with its index and reason, e.g. "servers[2] (method)", and
        // the rest are still used.
        var servers = new List<Dictionary<string, object>>();
        object[] raw = Json.Arr(d, "servers");
        if (raw != null)
            for (int i = 0; i < raw.Length; i++)
            {
                string why;
                Dictionary<string, object> s = Server(raw[i], dropped, out why);
                if (s != null) servers.Add(s);
                else dropped.Add("servers[" + i + "] (" + why + ")");
            }
        // With no usable server the result is null, never a config with an empty server list.
        if (servers.Count == 0) return null;
        bool single = false;
        // "auto" keeps every server. Any other name keeps the servers whose remarks equal it
        // exactly; if none match, all are kept and entryMissing is set.
        if (entry != "auto")
        {
            List<Dictionary<string, object>> found =
                servers.FindAll(delegate(Dictionary<string, object> s)
                                { return Json.Str(s, "remarks") == entry; });
            // single becomes true only for exactly one match; it later stops the balancer from
            // being copied.
            if (found.Count > 0) { servers = found; single = found.Count == 1; }
            else entryMissing = true;
        }

        // The output starts empty and is built from scratch, so source locals are never copied;
        // the listener is always SOCKS on 127.0.0.1.
        var o = new Dictionary<string, object>();
        o["servers"] = servers.ToArray();
        var loc = new Dictionary<string, object>();
        loc["local_address"] = "127.0.0.1";
        loc["local_port"] = port;
        loc["protocol"] = "socks";
        o["locals"] = new object[] { loc };

        foreach (KeyValuePair<string, object> kv in d)
        {
            object v = kv.Value;
            switch (kv.Key)
            {
                case "mode":
                    // as string yields null for non-strings, so any non-string value is dropped.
                    if (v as string == "tcp_only" || v as string == "tcp_and_udp")
                        o[kv.Key] = v;
                    else dropped.Add(kv.Key);
                    break;
                case "no_delay":
                    if (v is bool) o[kv.Key] = v; else dropped.Add(kv.Key);
                    break;
                case "keep_alive":
                case "timeout":
                    if (Int(v, 0, Safe.NoticeEveryMin)) o[kv.Key] = v; else dropped.Add(kv.Key);
                    break;
                case "balancer":
                    // Balancer runs even when single is true, so its rejected keys are still
                    // reported; a null result means "balancer" was already added to dropped.
                    Dictionary<string, object> bv = Balancer(v, dropped);
                    if (bv != null && !single) o[kv.Key] = bv;
                    break;
                // servers and locals are rebuilt above; acl and the outbound bind keys are left
                // out silently, without a dropped entry.
                case "servers":
                case "locals":
                case "acl":
                case "outbound_bind_addr":
                case "outbound_bind_interface":
                    break;
                default:
                    dropped.Add(kv.Key);
                    break;
            }
        }

        return o;
    }

    /// <summary>
    /// The four required fields are checked in order and the first failure becomes why. A bad
    /// optional field also rejects the whole server, while unknown keys are only recorded as
    /// "servers.&lt;key&gt;" and the server is kept.
    /// </summary>
    static Dictionary<string, object> Server(object o, List<string> dropped, out string why)
    {
        why = null;
        Dictionary<string, object> d = Json.Obj(o);
        if (d == null) { why = "не объект"; return null; }

        var r = new Dictionary<string, object>();
        string host = Json.Get(d, "server") as string;
        if (!Host(host)) { why = "server"; return null; }
        r["server"] = host;

        object port = Json.Get(d, "server_port");
        if (!Int(port, 1, 65535)) { why = "server_port"; return null; }
        r["server_port"] = port;

        string method = Json.Get(d, "method") as string;
        if (method == null || Array.IndexOf(Methods, method) < 0)
        { why = "method"; return null; }
        r["method"] = method;

        string pass = Json.Get(d, "password") as string;
        if (pass == null || !SecretRe.IsMatch(pass)) { why = "password"; return null; }
        r["password"] = pass;

        foreach (KeyValuePair<string, object> kv in d)
        {
            object v = kv.Value;
            switch (kv.Key)
            {
                case "timeout":
                    if (!Int(v, 0, Safe.NoticeEveryMin)) { why = kv.Key; return null; }
                    r[kv.Key] = v;
                    break;
                case "tcp_weight":
                    // Any number from 0 to 1000, fractions included.
                    if (!Num(v, 0, 1000)) { why = kv.Key; return null; }
                    r[kv.Key] = v;
                    break;
                case "remarks":
                    string rm = v as string;
                    // An empty remarks string is accepted; a non-string or a name outside NodeRe
                    // rejects the server.
                    if (rm == null || (rm != "" && !NodeRe.IsMatch(rm))) { why = kv.Key; return null; }
                    r[kv.Key] = rm;
                    break;
                case "server":
                case "server_port":
                case "method":
                case "password":
                    break;
                default:
                    dropped.Add("servers." + kv.Key);
                    break;
            }
        }

        return r;
    }

    /// <summary>
    /// A non-object records "balancer" and returns null. Otherwise only the three interval keys
    /// with whole values 1..86400 are copied, converted to long. If every key is bad, the result is
    /// an empty but non-null dictionary.
    /// </summary>
    static Dictionary<string, object> Balancer(object o, List<string> dropped)
    {
        Dictionary<string, object> d = Json.Obj(o);
        if (d == null) { dropped.Add("balancer"); return null; }

        var r = new Dictionary<string, object>();
        foreach (KeyValuePair<string, object> kv in d)
        {
            if ((kv.Key == "check_interval" || kv.Key == "check_best_interval"
                 || kv.Key == "max_server_rtt") && Int(kv.Value, 1, Safe.NoticeEveryMin))
                r[kv.Key] = Convert.ToInt64(kv.Value, CultureInfo.InvariantCulture);
            else
                dropped.Add("balancer." + kv.Key);
        }
        return r;
    }

    // null — можно использовать; иначе причина
    public static string Forbidden(object cfg)
    {
        // Only reports the first offending key, in dictionary enumeration order, and never changes
        // cfg.
        Dictionary<string, object> d = Json.Obj(cfg);
        if (d == null) return "не объект";
        foreach (string k in d.Keys)
            if (k.StartsWith("local_") || k.StartsWith("plugin")
                || k == "online_config" || k == "log")
                return k;
        object[] locals = Json.Arr(d, "locals");
        if (locals != null) foreach (object lv in locals)
        {
            Dictionary<string, object> l = Json.Obj(lv);
            if (l == null) return "locals";
            foreach (string k in l.Keys)
                if (k != "local_address" && k != "local_port" && k != "protocol")
                    return "locals." + k;
            if (Json.Get(l, "local_address") as string != "127.0.0.1") return "locals.local_address";
            object pr = Json.Get(l, "protocol");
            if (pr != null && (pr as string) != "socks") return "locals.protocol";
        }
        object[] servers = Json.Arr(d, "servers");
        // Server entries are checked only for plugin keys here; their other fields are left to
        // Server.
        if (servers != null) foreach (object sv in servers)
        {
            Dictionary<string, object> s = Json.Obj(sv);
            if (s == null) return "servers";
            foreach (string k in s.Keys)
                if (k.StartsWith("plugin")) return "servers." + k;
        }
        return null;
    }

    /// <summary>
    /// Fields are checked in a fixed order and the first bad one is returned by name; null means
    /// the entry is usable.
    /// </summary>
    public static string Hy2Problem(object o)
    {
        Dictionary<string, object> d = Json.Obj(o);
        if (d == null) return "не объект";
        object node = Json.Get(d, "node");
        // node may be absent or empty; otherwise it must be a string matching NodeRe.
        if (node != null && (!(node is string) || (((string)node) != "" && !NodeRe.IsMatch((string)node))))
            return "node";
        if (!Host(Json.Get(d, "server") as string)) return "server";
        if (!Int(Json.Get(d, "port"), 1, 65535)) return "port";
        string pass = Json.Get(d, "password") as string;
        if (pass == null || !SecretRe.IsMatch(pass)) return "password";
        // sni has to look like a host name; an IP address with colons would fail.
        if (!Host(Json.Get(d, "sni") as string)) return "sni";
        if (!Pem(Json.Get(d, "cert") as string)) return "cert";
        object w = Json.Get(d, "weight");
        if (w != null && !Num(w, 0, 1000)) return "weight";
        return null;
    }

    public static bool Pem(string s)
    {
        // Only structure and characters are checked; the base64 body is never decoded.
        if (s == null || s.Length > 32768) return false;
        int certs = 0, lines = 0;
        bool open = false;
        // A small state machine: outside a block only a BEGIN line is allowed, inside only base64
        // lines or END. For example, BEGIN, two body lines and END give certs = 1 and true, while
        // BEGIN directly followed by END fails.
        foreach (string ln in s.Replace("\r\n", "\n").Split('\n'))
        {
            string t = ln.Trim();
            if (t == "") continue;
            if (!open)
            {
                if (t != "-----BEGIN CERTIFICATE-----") return false;
                open = true; lines = 0;
            }
            else if (t == "-----END CERTIFICATE-----")
            {
                if (lines == 0) return false;   // пустое тело
                open = false; certs++;
            }
            else if (B64LineRe.IsMatch(t)) lines++;
            else return false;
        }
        // An unclosed final block or input with only blank lines is rejected.
        if (open) return false;
        return certs > 0;
    }

    /// <summary>
    /// Returns the normalized AbsoluteUri, or null.
    /// </summary>
    public static string Url(string url)
    {
        if (string.IsNullOrEmpty(url) || url.Length > 2048) return null;
        // Space, control characters, non-ASCII and backslash are rejected before parsing, so the
        // parser never gets a chance to repair them.
        foreach (char c in url) if (c <= ' ' || c >= 0x7f || c == '\\') return null;
        if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return null;
        Uri u;
        if (!Uri.TryCreate(url, UriKind.Absolute, out u)) return null;
        // An explicit ":443" still counts as the default port here; NoticeUrl rejects any colon in
        // the authority.
        if (u.Scheme != Uri.UriSchemeHttps || !u.IsDefaultPort || u.UserInfo != "") return null;
        string host = u.Host.ToLowerInvariant();
        if (host != "t.me" && host != "dalrotec.com" && host != "www.dalrotec.com") return null;
        // The site path is checked both as written and after normalization, so "/x/../api" cannot
        // reach /api through dot segments.
        if (host != "t.me" && BadSitePath(RawPath(url))) return null;
        if (host != "t.me" && BadSitePath(u.AbsolutePath)) return null;
        return u.AbsoluteUri;
    }

    /// <summary>
    /// Путь строки как она написана, без хоста и строки запроса. .AbsolutePath
    /// схлопывает "/a/../account/" в "/account/".
    /// </summary>
    static string RawPath(string raw)
    {
        string s = raw.Substring("https://".Length);
        int i = s.IndexOfAny(new char[] { '/', '?', '#' });
        // A '?' or '#' before any '/' means there is no path, so the result is "".
        if (i < 0 || s[i] != '/') return "";
        string p = s.Substring(i);
        int q = p.IndexOfAny(new char[] { '?', '#' });
        return q < 0 ? p : p.Substring(0, q);
    }

    static bool BadSitePath(string path)
    {
        // Ни закодированного символа, ни пустого сегмента, ни сегмента с точкой в конце.
        string p = path.ToLowerInvariant();
        if (p.IndexOf('%') >= 0 || p.IndexOf("//", StringComparison.Ordinal) >= 0) return true;
        foreach (string seg in p.Split('/'))
            if (seg.EndsWith(".", StringComparison.Ordinal)) return true;
        // The path is lowercased above, so "/API/" is blocked as well.
        return p == "/api" || p.StartsWith("/api/", StringComparison.Ordinal);
    }

    // ---- Telegram-ссылка сервиса -----------------------------------
    public static string TgResolve(string bot)
    {
        // Returns null for a name outside TgNameRe, so the tg: link only ever holds a checked
        // name.
        if (bot == null || !TgNameRe.IsMatch(bot)) return null;
        return "tg://resolve?domain=" + bot;
    }

    public static string TgFromWeb(string url)
    {
        Match m = url == null ? null : TmeRe.Match(url);
        if (m == null || !m.Success) return null;
        return TgResolve(m.Groups[1].Value) + (m.Groups[3].Success ? "&start=" + m.Groups[3].Value : "");
    }

    // Зарегистрирован ли обработчик ссылок tg:.
    public static bool TgRegistered()
    {
        // The current user is checked first, then the machine; an error reading one key is ignored
        // and the next is tried.
        foreach (RegistryKey root in new RegistryKey[] { Registry.CurrentUser, Registry.LocalMachine })
            try
            {
                using (RegistryKey k = root.OpenSubKey(@"Software\Classes\tg"))
                    if (k != null && k.GetValue("URL Protocol") != null) return true;
            }
            catch (Exception) { }
        return false;
    }

    /// <summary>
    /// Control characters become spaces, runs of whitespace collapse, and the text is cut with an
    /// ellipsis. With max 5, "hello world" gives "hello…", so the result can be max + 1 characters;
    /// empty output becomes null.
    /// </summary>
    public static string ShowText(string s, int max)
    {
        if (string.IsNullOrEmpty(s)) return null;
        var sb = new StringBuilder();
        foreach (char c in s) sb.Append(char.IsControl(c) ? ' ' : c);
        string t = Regex.Replace(sb.ToString(), @"\s+", " ").Trim();
        if (t.Length > max) t = t.Substring(0, max).TrimEnd() + "…";
        return t == "" ? null : t;
    }

    // ---- Оповещения сервера ------------------------------------------------
    static readonly Regex NoticeKindRe = new Regex(@"\A[a-z_]{1,32}\z");
    static readonly Regex NoticeIdRe = new Regex(@"\A[A-Za-z0-9_.:-]{1,64}\z");

    public static bool NoticeKindOk(string s) { return s != null && NoticeKindRe.IsMatch(s); }

    public static bool NoticeIdOk(string s) { return s != null && NoticeIdRe.IsMatch(s); }

    // Единственное допустимое действие — udp_on.
    public static bool NoticeActionOk(string s) { return s == "udp_on"; }

    /// <summary>
    /// Returns an empty list, never null. Unlike Sslocal, dropped may be null here.
    /// </summary>
    public static List<Notice> Notices(object src, List<string> dropped)
    {
        var r = new List<Notice>();

        object[] items = src as object[];
        // Both a plain array and an ArrayList are accepted; anything else counts as "not a list",
        // but it is reported only when src is not null.
        if (items == null && src is ArrayList) items = ((ArrayList)src).ToArray();
        if (items == null)
        {
            if (src != null && dropped != null) dropped.Add("notices (не список)");
            return r;
        }

        // Просмотр ограничен числом элементов, а не найденных оповещений.
        int unparseable = 0;
        // Stops after 10 items or 3 valid notices. Example: 12 invalid items give 5 detailed
        // reasons, an "and 5 more" note, and a note that only 10 of 12 were scanned.
        for (int i = 0; i < items.Length && i < NoticesScan && r.Count < NoticesMax; i++)
        {
            string why;
            Notice n = NoticeOne(items[i], out why);
            if (n != null) r.Add(n);
            else if (++unparseable <= NoticesWhyMax && dropped != null)
                dropped.Add("notices[" + i + "] (" + why + ")");
        }
        if (dropped != null)
        {
            if (unparseable > NoticesWhyMax) dropped.Add("и ещё " + (unparseable - NoticesWhyMax));
            if (items.Length > NoticesScan && r.Count < NoticesMax)
                dropped.Add("смотрели первые " + NoticesScan + " из " + items.Length);
        }
        return r;
    }

    /// <summary>
    /// id, kind, text (up to 120) and button (up to 24) are required; title, body, toast, action
    /// and every are optional.
    /// </summary>
    static Notice NoticeOne(object o, out string why)
    {
        why = null;
        Dictionary<string, object> d = Json.Obj(o);
        if (d == null) { why = "не объект"; return null; }

        var n = new Notice();
        n.Id = Json.Get(d, "id") as string;
        if (n.Id == null || !NoticeIdRe.IsMatch(n.Id)) { why = "id"; return null; }
        n.Kind = Json.Get(d, "kind") as string;
        if (n.Kind == null || !NoticeKindRe.IsMatch(n.Kind)) { why = "kind"; return null; }
        n.Text = Json.Get(d, "text") as string;
        if (!NoticeText(n.Text, 120)) { why = "text"; return null; }

        n.Button = Json.Get(d, "button") as string;
        if (!NoticeText(n.Button, 24)) { why = "button"; return null; }

        object act = Json.Get(d, "action");
        object u = Json.Get(d, "url");
        if (act != null)
        {
            n.Action = act as string;
            if (!NoticeActionOk(n.Action)) { why = "action"; return null; }
        }
        // A url is required when there is no action, and a url given together with an action must
        // also pass NoticeUrl.
        if (n.Action == null || u != null)
        {
            n.Url = NoticeUrl(u as string);
            if (n.Url == null) { why = "url"; return null; }
        }

        object t = Json.Get(d, "title");
        object b = Json.Get(d, "body");
        object toast = Json.Get(d, "toast");
        if (t != null && !NoticeText(t as string, 60)) { why = "title"; return null; }
        if (b != null && !NoticeText(b as string, 200)) { why = "body"; return null; }
        if (toast != null && !(toast is bool)) { why = "toast"; return null; }

        n.Title = t as string;
        n.Body = b as string;
        // Toast is true only when toast is true and both title and body are present.
        n.Toast = toast is bool && (bool)toast && n.Title != null && n.Body != null;

        n.Every = NoticeEvery(Json.Get(d, "every"));

        return n;
    }

    /// <summary>
    /// every в пределы, иначе — неделя.
    /// </summary>
    public static long NoticeEvery(object v)
    {
        if (!IsNum(v)) return NoticeEveryDefault;
        double d = Convert.ToDouble(v, CultureInfo.InvariantCulture);
        if (double.IsNaN(d) || double.IsInfinity(d) || d != Math.Floor(d)) return NoticeEveryDefault;
        if (d < NoticeEveryMin) return NoticeEveryMin;
        if (d > NoticeEveryMax) return NoticeEveryMax;
        return (long)d;
    }

    /// <summary>
    /// After an optional "en/", one listed section must be followed by a slash: "/pay/" passes,
    /// "/pay" fails.
    /// </summary>
    static readonly Regex NoticePathRe = new Regex(@"\A/(en/)?(account|pay|faq|setup|pricing|friends|how|measure|partners|terms|privacy|mac)/[a-z0-9_/-]*\z");
    /// <summary>
    /// The query may be empty or up to 64 characters; '%', '.' and '+' are not allowed.
    /// </summary>
    static readonly Regex NoticeQueryRe = new Regex(@"\A[A-Za-z0-9_=&-]{0,64}\z");
    static readonly Regex NoticeFragRe = new Regex(@"\A([A-Za-z0-9_-]{1,32})?\z");

    /// <summary>
    /// max counts UTF-16 units. The text walks code points, rejects broken surrogates and forbidden
    /// characters, limits combining marks, and must contain a letter or digit.
    /// </summary>
    public static bool NoticeText(string s, int max)
    {
        if (s == null || s.Length == 0 || s.Length > max || s.Trim().Length == 0) return false;
        bool hasLetter = false;
        int marks = 0, markRun = 0;
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            bool pair = char.IsHighSurrogate(c);
            if (pair && (i + 1 >= s.Length || !char.IsLowSurrogate(s[i + 1]))) return false;
            // Непарный младший суррогат.
            if (char.IsLowSurrogate(c)) return false;

            // At the high half of a pair this reads the whole code point's category.
            UnicodeCategory cat = CharUnicodeInfo.GetUnicodeCategory(s, i);
            int cp = pair ? char.ConvertToUtf32(c, s[i + 1]) : c;
            if (pair) i++;

            // ZWJ is Format and would fail BadCodePoint, so it is let through first; it also ends
            // a run of marks.
            if (cp == 8205 /* U+200D ZWJ */) { markRun = 0; continue; }

            if (BadCodePoint(cp, cat)) return false;
            if (cat == UnicodeCategory.NonSpacingMark || cat == UnicodeCategory.EnclosingMark)
            {
                // Allows 3 marks in a row and 8 in total: "e" followed by four combining marks
                // fails on the fourth. marks only counts marks that passed the run limit.
                if (++markRun <= NoticeMarksRun && ++marks <= NoticeMarksMax) continue;
                return false;
            }
            markRun = 0;
            if (IsLetterOrDigit(cp, cat)) hasLetter = true;
        }
        return hasLetter;
    }

    static bool BadCodePoint(int cp, UnicodeCategory cat)
    {
        // Direction controls and the Format, separator, surrogate and unassigned categories all
        // make the whole text invalid.
        if (cp == 8206 || cp == 8207) return true;                                     // LRM RLM
        if (cp >= 8234 && cp <= 8238) return true;                                     // LRE..RLO
        if (cp >= 8294 && cp <= 8297) return true;                                     // LRI..PDI
        return cat == UnicodeCategory.Control || cat == UnicodeCategory.Format
            || cat == UnicodeCategory.LineSeparator
            || cat == UnicodeCategory.ParagraphSeparator
            || cat == UnicodeCategory.Surrogate
            || cat == UnicodeCategory.OtherNotAssigned;
    }

    static bool IsLetterOrDigit(int cp, UnicodeCategory cat)
    {
        // The Hangul fillers are letters by category, so they are excluded to keep filler-only
        // text from passing the letter test.
        if (cp == 0x115F || cp == 0x1160 || cp == 0x3164 || cp == 0xFFA0) return false;  // Hangul filler
        return cat == UnicodeCategory.UppercaseLetter
            || cat == UnicodeCategory.LowercaseLetter
            || cat == UnicodeCategory.TitlecaseLetter
            || cat == UnicodeCategory.ModifierLetter
            || cat == UnicodeCategory.OtherLetter
            || cat == UnicodeCategory.DecimalDigitNumber;
    }

    /// <summary>
    /// Stricter than Url: t.me and '@' are excluded, and no port may be written even when it is
    /// 443. The path, query and fragment are split from the raw string and must each match their
    /// regex.
    /// </summary>
    public static string NoticeUrl(string raw)
    {
        string u = Safe.Url(raw);
        if (u == null || !raw.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return null;
        if (raw.IndexOf('@') >= 0) return null;
        var uri = new Uri(u);
        string host = uri.Host.ToLowerInvariant();
        if (host != "dalrotec.com" && host != "www.dalrotec.com") return null;
        string r = raw.Substring("https://".Length);
        int i = r.IndexOfAny(new char[] { '/', '?', '#' });
        string authority = i < 0 ? r : r.Substring(0, i);
        if (authority.IndexOf(':') >= 0) return null;
        string rest = i < 0 ? "" : r.Substring(i);
        string frag = "";
        int h = rest.IndexOf('#');
        // The fragment is split off first, so a '?' inside it is not taken as a query.
        if (h >= 0) { frag = rest.Substring(h + 1); rest = rest.Substring(0, h); }
        string query = "";
        int q = rest.IndexOf('?');
        if (q >= 0) { query = rest.Substring(q + 1); rest = rest.Substring(0, q); }
        // The path is lowercased before the regex but also checked for "//"; the result is still
        // the normalized u from Url.
        if (!NoticePathRe.IsMatch(rest.ToLowerInvariant())
            || rest.IndexOf("//", StringComparison.Ordinal) >= 0
            || !NoticeQueryRe.IsMatch(query) || !NoticeFragRe.IsMatch(frag)) return null;
        return u;
    }
}
