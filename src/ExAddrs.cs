/*
 * Keeps a map from exchange server address to its exchange and host, built from DNS answers passed
 * to Learn. A host whose CNAME names include one that Terminals.CdnName accepts keeps no
 * addresses; it is only listed in cdn and cdnN for reports. Otherwise each usable address is
 * stored with the time it was seen, and addresses flagged by Terminals.IsCdnIp are only counted in
 * cfN. Expire should be called periodically so entries older than a day drop out. Hosts and
 * Snapshot return copies, so callers cannot change the stored map.
 */
using System;
using System.Collections.Generic;

// Адреса серверов бирж: адрес -> биржа/хост. Записи с каноническим именем CDN и адреса
// сети Cloudflare не запоминаются, а только учитываются для отчёта. Адрес хранится сутки.
class ExAddrs {
    /// <summary>
    /// Seen is reset whenever Learn sees the address again, so Expire counts from the latest
    /// sighting.
    /// </summary>
    class Rec { public string Ex, Host; public DateTime Seen; }
    readonly Dictionary<string, Rec> byIp = new Dictionary<string, Rec>();        // адрес -> биржа/хост
    readonly Dictionary<string, string> cdn = new Dictionary<string, string>();    // запись -> каноническое имя CDN
    readonly Dictionary<string, int> cdnN = new Dictionary<string, int>();          // запись -> сколько у неё адресов
    readonly Dictionary<string, int> cfN = new Dictionary<string, int>();           // запись -> сколько её адресов в сети Cloudflare

    public int Count { get { return byIp.Count; } }

    /// <summary>names — имена записи (CNAME); ips — все её адреса.</summary>
    public void Learn(string host, string ex, IEnumerable<string> names, IEnumerable<string> ips,
        DateTime now) {
        // запись за CDN: адреса не запоминаем, прежние забываем
        string canon = null;
        if (names != null) foreach (string s in names)
            if (Terminals.CdnName(s)) { canon = s; break; }
        if (canon != null) {
            int taken = 0;
            if (ips != null) foreach (string s in ips) if (s != null) taken++;
            // The host is removed from cfN, so Stats lists it in only one of the two dropped
            // sections.
            cdn[host] = canon; cdnN[host] = taken; cfN.Remove(host); Forget(host); return;
        }
        // Removing both entries together keeps cdn and cdnN on the same keys, which Stats relies
        // on when it reads cdnN[kv.Key].
        cdn.Remove(host); cdnN.Remove(host);
        int cfCount = 0;
        if (ips != null) foreach (string ip in ips) {
            // Loopback and unspecified addresses are skipped and not counted anywhere.
            if (ip == null || Terminals.IsLoop(ip) || ip == "0.0.0.0" || ip == "::") continue;
            if (Terminals.IsCdnIp(ip)) { cfCount++; continue; }
            var r = new Rec(); r.Ex = ex; r.Host = host; r.Seen = now;
            // Another host resolving to the same address takes it over. Addresses this host had
            // before that are missing from ips stay until Expire.
            byIp[ip] = r;
        }
        if (cfCount > 0) cfN[host] = cfCount; else cfN.Remove(host);
    }
    public Dictionary<string, string> Hosts() {
        var d = new Dictionary<string, string>();
        foreach (var kv in byIp) d[kv.Key] = kv.Value.Host;
        return d;
    }
    public string Stats() {
        var hosts = new HashSet<string>();
        foreach (var kv in byIp) hosts.Add(kv.Value.Host);
        var cn = new List<string>();
        foreach (var kv in cdn) cn.Add(kv.Key + " → " + kv.Value + " (адресов " + cdnN[kv.Key] + ")");
        cn.Sort(StringComparer.Ordinal);
        var cf = new List<string>();
        foreach (var kv in cfN) cf.Add(kv.Key + " (адресов " + kv.Value + ")");
        cf.Sort(StringComparer.Ordinal);
        return "адресов бирж собрано " + byIp.Count + " (хостов " + hosts.Count + ")\r\n"
             + "отброшено как CDN по каноническому имени: " + (cn.Count == 0 ? "нет" : string.Join("; ", cn.ToArray())) + "\r\n"
             + "отброшено как сеть Cloudflare: " + (cf.Count == 0 ? "нет" : string.Join("; ", cf.ToArray()));
    }

    /// <summary>Забывает все адреса записи.</summary>
    public void Forget(string host) {
        var drop = new List<string>();
        // Keys are collected first because removing from a Dictionary while enumerating it throws.
        foreach (var kv in byIp) if (kv.Value.Host == host) drop.Add(kv.Key);
        foreach (string ip in drop) byIp.Remove(ip);
    }
    // адреса старше суток удаляются
    public void Expire(DateTime now) {
        var drop = new List<string>();
        // The comparison is strict, so an address seen exactly 24 hours ago is kept.
        foreach (var kv in byIp) if ((now - kv.Value.Seen).TotalHours > 24) drop.Add(kv.Key);
        foreach (string ip in drop) byIp.Remove(ip);
    }
    /// <summary>Адрес -> биржа.</summary>
    public Dictionary<string, string> Snapshot() {
        var d = new Dictionary<string, string>();
        foreach (var kv in byIp) d[kv.Key] = kv.Value.Ex;
        return d;
    }
    public string CdnHosts() {
        if (cdn.Count == 0) return "нет";
        var l = new List<string>();
        foreach (var kv in cdn) l.Add(kv.Key + " → " + kv.Value);
        l.Sort(StringComparer.Ordinal);
        return string.Join(", ", l.ToArray());
    }
}
