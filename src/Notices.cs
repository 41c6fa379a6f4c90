using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

// Уведомление сервера.
class Notice {
    public string Id, Kind;
    public string Text; public string Button;          // шарик поверх иконки
    public string Title, Body, Url, Action;            // окно с кнопкой
    public bool Toast;
    public long Every;                                 // не чаще N с на вид шарика
}

// notices.json — когда какие уведомления показаны и скрыты.
class NoticeState {
    public static string FilePath { get { return Path.Combine(Opt.DataDir, "notices.json"); } }

    public const int IdsMax = 20;
    public const int KindsMax = 32;
    public const int HiddenMax = 20;
    public const long GapSec = 86400;

    public readonly Dictionary<string, long> Kinds = new Dictionary<string, long>();   // когда был показан шарик этого вида
    public readonly List<string> Ids = new List<string>();                              // показанные шарики (20 штук)
    public readonly Dictionary<string, long> Hidden = new Dictionary<string, long>();   // id -> когда по нему был щелчок
    public long Last;                                                                   // когда какой-либо шарик был показан
    public const long HideSec = 43200;     // полсуток после щелчка

    static bool TimeOk(object v, out long t) {
        t = 0;                                 // 4102444800 = 2100 год
        // int/long/decimal — JSON без точки, double — с точкой. Числа как строки не
        // разбираются
        if (!(v is int || v is long || v is decimal || v is double)) return false;
        double d = Convert.ToDouble(v, CultureInfo.InvariantCulture);
        // This rejects negatives, NaN and anything past the bound. Fractions are truncated, so 1.9
        // becomes 1.
        if (!(d >= 0) || !(d <= 4102444800.0)) return false;   // NaN тоже отбрасывается
        t = (long)d;
        return true;
    }

    public static NoticeState Load(string path) {
        var s = new NoticeState();
        try {
            if (!File.Exists(path)) return s;
            // A parse error anywhere goes to the catch, and the whole state is then treated as
            // empty.
            var o = Json.Obj(Json.Parse(File.ReadAllText(path, Encoding.UTF8)));
            if (o == null) throw new FormatException("не объект");
            long t;
            var kinds = Json.Obj(Json.Get(o, "kinds"));
            if (kinds != null) foreach (var kv in kinds) {
                // Only accepted entries count toward the limit. Later entries in file order are
                // dropped.
                if (s.Kinds.Count >= NoticeState.KindsMax) break;            // сверх лимита — отбрасываем
                if (Safe.NoticeKindOk(kv.Key) && TimeOk(kv.Value, out t)) s.Kinds[kv.Key] = t;
            }
            var ids = Json.Arr(o, "ids");
            // Invalid and duplicate ids are skipped, keeping the first occurrence.
            if (ids != null) foreach (object x in ids) { string id = x as string; if (Safe.NoticeIdOk(id) && !s.Ids.Contains(id)) s.Ids.Add(id); }
            while (s.Ids.Count > NoticeState.IdsMax) s.Ids.RemoveAt(0);
            var hid = Json.Obj(Json.Get(o, "hidden"));
            if (hid != null) foreach (var kv in hid) {
                if (s.Hidden.Count >= NoticeState.HiddenMax) break;
                if (Safe.NoticeIdOk(kv.Key) && TimeOk(kv.Value, out t)) s.Hidden[kv.Key] = t;
            }
            // A missing or invalid value leaves 0, which ToastDue reads as no previous toast.
            if (TimeOk(Json.Get(o, "last"), out t)) s.Last = t;
        } catch (Exception e) { Log.W("notices.json не прочитан (" + e.GetType().Name + ") — как пустой"); return new NoticeState(); }
        return s;
    }

    public bool Save(string path) {
        // Writing to .tmp first means a failed write leaves the existing file untouched.
        string tmp = path + ".tmp";
        try {
            var o = new Dictionary<string, object>();
            // Load does not read this field.
            o["v"] = 1;
            var kinds = new Dictionary<string, object>();
            foreach (var kv in Kinds) kinds[kv.Key] = kv.Value;
            o["kinds"] = kinds;
            o["ids"] = Ids.ToArray();
            var hid = new Dictionary<string, object>();
            foreach (var kv in Hidden) hid[kv.Key] = kv.Value;
            o["hidden"] = hid;
            o["last"] = Last;
            File.WriteAllText(tmp, Json.Write(o), new UTF8Encoding(false));
            if (File.Exists(path)) {                           // замена без резервной копии
                // Only IOException reaches the fallback. Any other exception goes to the outer
                // catch and returns false.
                try { File.Replace(tmp, path, null); }
                catch (IOException) { File.Delete(path); File.Move(tmp, path); }     // замена не удалась — удаляем и переносим
            } else File.Move(tmp, path);
            return true;
        } catch (Exception e) {
            Log.W("notices.json не записан: " + e.Message);
            // The leftover .tmp is removed best-effort, and errors here are ignored.
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            return false;
        }
    }

    /// <summary>Удаляет запись с самым ранним временем.</summary>
    static void DropOldest(Dictionary<string, long> d) {
        string oldest = null;
        foreach (var kv in d)
            if (oldest == null || kv.Value < d[oldest]) oldest = kv.Key;
        if (oldest != null) d.Remove(oldest);
    }
    void AddId(string id) {
        Ids.Remove(id);                                       // наверх списка, не дубликат
        Ids.Add(id);
        while (Ids.Count > NoticeState.IdsMax) Ids.RemoveAt(0);
    }
    public void Mark(Notice n, long now) {
        // Eviction happens only when a new kind is added. Refreshing an existing kind keeps the
        // count.
        if (Kinds.Count >= NoticeState.KindsMax && !Kinds.ContainsKey(n.Kind)) DropOldest(Kinds);
        Kinds[n.Kind] = now; Last = now; AddId(n.Id);
    }
    /// <summary>Щелчок на шарике: id считается показанным и скрывается на полсуток.</summary>
    public void MarkClicked(Notice n, long now) {
        AddId(n.Id);
        // Hidden is capped the same way, and MarkLater entries share this limit.
        if (Hidden.Count >= NoticeState.HiddenMax && !Hidden.ContainsKey(n.Id)) DropOldest(Hidden);
        Hidden[n.Id] = now;
    }
    /// <summary>«Отложить» — запоминается по виду уведомления, не по id.</summary>
    public void MarkLater(string kind, long now) {
        // The prefix keeps postponements apart from notice ids in the same Hidden map.
        string k = "later:" + kind;
        if (Hidden.Count >= NoticeState.HiddenMax && !Hidden.ContainsKey(k)) DropOldest(Hidden);
        Hidden[k] = now;
    }
    public long LaterAt(string kind) { long t; return Hidden.TryGetValue("later:" + kind, out t) ? t : 0; }
    /// <summary>Время дальше суток в будущем не считается.</summary>
    public bool IsHidden(string id, long now) {
        long t;
        // A time more than GapSec ahead, for example after the clock moved back, is ignored
        // instead of hiding the notice indefinitely. With t = 0, the id is hidden at now = 43199
        // and visible at now = 43200.
        return id != null && Hidden.TryGetValue(id, out t) && t <= now + GapSec && now - t < HideSec;
    }
}

static class NoticeRules {
    public const int StartDelaySec = 150;
    public const double ExpiryWarnDays = 3.0;

    /// <summary>
    /// This gives Unix seconds, truncated.
    /// </summary>
    public static long Now() { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds; }

    // шарик поверх иконки: уведомления включены, прошло StartDelaySec с запуска, этот id
    // ещё не показан, любого шарика за сутки не было, такого вида не было за окно Every.
    public static bool ToastDue(Notice n, NoticeState s, long now, double sinceStartSec,
        bool notifyOn, out string why) {
        why = null;
        if (n == null || !n.Toast) { why = "без шарика"; return false; }
        if (!notifyOn) { why = "уведомления выключены"; return false; }
        if (sinceStartSec < StartDelaySec) { why = "рано после запуска"; return false; }
        if (s.Ids.Contains(n.Id)) { why = "этот id уже показан"; return false; }
        // The same future-time guard as IsHidden applies: a Last more than a day ahead does not
        // block toasts.
        if (s.Last > 0 && s.Last <= now + NoticeState.GapSec && now - s.Last < NoticeState.GapSec) { why = "шарик сервера был меньше суток назад"; return false; }
        long k;
        if (s.Kinds.TryGetValue(n.Kind, out k) && k <= now + NoticeState.GapSec && now - k < n.Every) { why = "вид показан недавно"; return false; }
        return true;
    }

    /// <summary>Есть ли среди уведомлений вид renew_*.</summary>
    public static bool HasRenew(List<Notice> ns) {
        if (ns == null) return false;
        foreach (Notice n in ns)
            if (n != null && n.Kind != null && n.Kind.StartsWith("renew_", StringComparison.Ordinal)) return true;
        return false;
    }
    // окно «срок скоро кончится»: до конца меньше трёх суток, ещё не показано в этом
    // сеансе и сервер не прислал своё уведомление о продлении.
    public static bool ExpiryDue(long expires, long now, bool warned, List<Notice> ns, out string why) {
        why = null;
        if (expires <= 0) { why = "срока нет"; return false; }
        // For example, 172800 s left gives days = 2.0, which is due.
        double days = (expires - now) / 86400.0;
        // Exactly 3.0 days is not due, and an expiry that has already passed is not due either.
        if (days <= 0 || days >= ExpiryWarnDays) { why = "до конца не меньше 3 суток или уже закончился"; return false; }
        if (warned) { why = "уже показано в этом сеансе"; return false; }
        if (HasRenew(ns)) { why = "сервер прислал уведомление о продлении — своё окно не показываем"; return false; }
        return true;
    }

    // Строка «Доступ»: при скором конце срока — продление, иначе — опрос, если он прислан.
    public class AccessRow { public string Key; public Notice N; public bool Warn; }

    public static AccessRow AccessLink(List<Notice> ns, object me, long now, bool ended) {
        var r = new AccessRow();
        if (ended || me == null) return r;                       // не вошли — ничего
        long expires = Json.Long(me, "expires", 0);
        Notice renew = null;                                     // renew_*
        Notice weekly = null;                                    // survey_weekly/renew_survey
        if (ns != null) foreach (Notice n in ns) {
            if (n == null || n.Kind == null) continue;
            // The first matching notice of each kind wins. A renew_survey notice can fill both
            // renew and weekly.
            if (renew == null && n.Kind.StartsWith("renew_", StringComparison.Ordinal)) renew = n;
            if (weekly == null) {
                if (n.Kind == "survey_weekly" || n.Kind == "renew_survey") weekly = n;
            }
        }
        // With no expiry, days is MaxValue, so the warning branch cannot fire.
        double days = expires > 0 ? (expires - now) / 86400.0 : double.MaxValue;
        // Here exactly 3 days counts, unlike in ExpiryDue. N stays null when no renew_* notice
        // arrived, but Key is still acc_renew.
        if (days > 0 && days <= NoticeRules.ExpiryWarnDays) { r.Warn = true; r.Key = "acc_renew"; r.N = renew; }
        else if (weekly != null) { r.Key = "acc_survey"; r.N = weekly; }
        return r;
    }

    // вход через сайт: почта или Google
    public static bool SiteAccount(object me) {
        string acc = Json.Get(me, "account") as string;
        return acc == "email" || acc == "google";
    }
}

// Предупреждение о VPN или прокси. Виды: vpn (Bad — плохо, иначе мягко), proxy.
class WarnCond {
    public string Kind;            // vpn | proxy
    public string Name;
    public bool Bad;               // vpn: true — плохо (красный), false — мягко
    public string Full;            // полное имя, если усекли
    public bool TermsFull;
    public bool Soft { get { return Kind == "vpn" && !Bad; } }
    public bool ProxyOk { get { return Kind == "proxy" && TermsFull; } }
    /// <summary>
    /// A soft vpn has the same "ok" tone as a proxy with TermsFull.
    /// </summary>
    public string Tone { get { return Kind == "proxy" ? (TermsFull ? "ok" : "warn") : (Bad ? "bad" : "ok"); } }
    public string ShortKey {
        get { return Kind == "proxy" ? (TermsFull ? "vpnw_proxy_ok_short" : "vpnw_short_proxy")
            : (Bad ? "vpnw_short" : "vpnw_soft_short"); }
    }
    public string TitleKey {
        get { return Kind == "proxy" ? (TermsFull ? "vpnw_proxy_ok_title" : "vpnw_proxy_title")
            : (Bad ? "vpnw_title" : "vpnw_soft_title"); }
    }
    public string BodyKey {
        get { return Kind == "proxy" ? (TermsFull ? "vpnw_proxy_ok_body" : "vpnw_proxy_body")
            : (Bad ? "vpnw_bad_body" : "vpnw_soft_body"); }
    }
    // плохой vpn отличается от мягкого видом vpnbad
    public string KeyKind { get { return Kind == "vpn" && Bad ? "vpnbad" : Kind; } }
    /// <summary>
    /// Full is preferred over Name. Values longer than 75 characters are replaced by a hash, which
    /// keeps the key short.
    /// </summary>
    public string Key { get { string v = Full ?? Name; return KeyKind + ":" + (v.Length > 75 ? "#" + VpnWarn.Hash(v) : v); } }
}
