using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Microsoft.Win32;

internal class ReportCtx
{
    public string Entry;
    public int Vpn;
    public bool Bypass;
    public bool SysProxy;
    public int Restarts;
    public string Os;
    public string Mode = "tcp";
    public string Net = "other";
    public List<string> Terms = new List<string>();
}

internal class ReportGate
{
    private bool known;

    public bool On { get; private set; }

    /// <summary>
    /// Применяет настройку отправки сводок; возвращает строку для журнала при изменении
    /// </summary>
    public string Apply(object cfgJson)
    {
        bool wanted = QualityReport.Wanted(cfgJson);
        // A message comes back on the first apply and on every change, otherwise null, so the log
        // records only transitions.
        string message = known && wanted == On
            ? null
            : wanted
                ? "сводки замеров: сервер принимает (согласие редакции с замерами есть)"
                : "сводки замеров: не отправляются — нет согласия редакции с замерами программы";
        On = wanted;
        known = true;
        return message;
    }

    public void Reset()
    {
        On = false;
        known = false;
    }
}

/// <summary>
/// Накопление замеров качества связи и сборка сводки
/// </summary>
internal class QualityReport
{
    public const int EveryDefault = 600;
    public const int EveryMin = 300;
    public const int EveryMax = 3600;
    public const string Exchange = "binance_f";
    private const int Cap = 2000;
    public const string BothFail = "both_fail";
    public const int Jitter = 30;

    private int rFail;
    private int dFail;
    private int adIn;
    private int udpFb;
    private int restarts0;
    private double adSec;
    private DateTime? adFrom;
    private Dictionary<string, object> check;
    private DateTime started;
    private readonly List<long> r = new List<long>();
    private readonly List<long> d = new List<long>();
    private readonly Dictionary<string, int> errs = new Dictionary<string, int>();

    public QualityReport()
    {
        started = DateTime.UtcNow;
    }

    public bool HasData
    {
        get { return r.Count + d.Count + rFail + dFail > 0; }
    }

    public bool Offline
    {
        // Offline means only direct failures and no route error kinds, so it stays false once any
        // route error has been counted.
        get { return r.Count == 0 && d.Count == 0 && dFail > 0 && errs.Count == 0; }
    }

    public void Cycle(bool route, long rMs, long dMs, string errKind, bool failOk, bool netUp)
    {
        if (route)
        {
            if (rMs >= 0L)
            {
                Add(r, rMs);
            }
            else if (failOk || errKind == "down")
            {
                string kind = null;
                // The direct path worked, so the failure belongs to the route alone; rFail grows
                // only when failOk is set, while "down" is still counted in errs.
                if (dMs >= 0L)
                {
                    if (failOk)
                        rFail++;
                    kind = errKind ?? "other";
                }
                else if (netUp)
                {
                    // When both paths failed and the network is up, the failure is filed as
                    // both_fail unless the route already named "down" or "probe_down".
                    kind = errKind == "down" || errKind == "probe_down" ? errKind : BothFail;
                }
                if (kind != null)
                {
                    int n;
                    errs.TryGetValue(kind, out n);
                    errs[kind] = n + 1;
                }
            }
        }

        // The direct sample is recorded on every cycle whether or not the route path was measured.
        if (dMs >= 0L)
            Add(d, dMs);
        else
            dFail++;
    }

    private static void Add(List<long> xs, long v)
    {
        // Each list keeps at most Cap samples, dropping the oldest first, so memory stays bounded
        // between builds.
        if (xs.Count >= Cap)
            xs.RemoveAt(0);
        xs.Add(v);
    }

    public void AutoDirectEnter(DateTime utc)
    {
        adIn++;
        if (!adFrom.HasValue)
            adFrom = utc;
    }

    public void AutoDirectLeave(DateTime utc)
    {
        if (adFrom.HasValue)
            adSec += Math.Max(0d, (utc - adFrom.Value).TotalSeconds);
        adFrom = null;
    }

    public void UdpFallback()
    {
        udpFb++;
    }

    public void Check(int state, string problem, string fix)
    {
        Dictionary<string, object> item = new Dictionary<string, object>();
        item["state"] = state;
        item["problem"] = problem ?? "";
        item["fix"] = fix ?? "";
        check = item;
    }

    public static Dictionary<string, object> PathStats(List<long> xs, int fail)
    {
        Dictionary<string, object> stats = new Dictionary<string, object>();
        List<long> sorted = new List<long>(xs);
        sorted.Sort();
        stats["n"] = sorted.Count;
        if (sorted.Count > 0)
        {
            int c = sorted.Count;
            // Even counts average the two middle values rounding halves up, e.g. 10 and 15 give
            // (10+15+1)/2 = 13; odd counts take the middle value.
            stats["med"] = c % 2 == 1 ? sorted[c / 2] : (sorted[c / 2 - 1] + sorted[c / 2] + 1L) / 2L;
            // Nearest-rank 90th percentile clamped into range: with 10 samples ceil(9.0)-1 = index
            // 8, with 1 sample index 0.
            stats["p90"] = sorted[Math.Max(0, Math.Min(c, (int)Math.Ceiling(0.9 * c)) - 1)];
            stats["max"] = sorted[c - 1];
        }
        stats["fail"] = fail;
        return stats;
    }

    /// <summary>
    /// Собирает сводку за окно и начинает новое окно
    /// </summary>
    public Dictionary<string, object> Build(DateTime utc, ReportCtx ctx)
    {
        Dictionary<string, object> report = new Dictionary<string, object>();
        report["v"] = 1;
        // Window length in seconds is clamped to [Jitter, EveryMax], so a report built right after
        // the last one still says 30 and a long pause says at most 3600.
        report["win"] = Math.Max(Jitter, Math.Min(EveryMax, (int)(utc - started).TotalSeconds));

        Dictionary<string, object> paths = new Dictionary<string, object>();
        if (r.Count > 0 || rFail > 0)
            paths["r"] = PathStats(r, rFail);
        if (d.Count > 0 || dFail > 0)
            paths["d"] = PathStats(d, dFail);
        Dictionary<string, object> ex = new Dictionary<string, object>();
        ex[Exchange] = paths;
        report["ex"] = ex;

        report["net"] = ctx.Net ?? "other";
        report["vpn"] = ctx.Vpn;
        report["bypass"] = ctx.Bypass ? 1 : 0;
        report["sysproxy"] = ctx.SysProxy ? 1 : 0;
        report["mode"] = ctx.Mode ?? "tcp";
        if (!string.IsNullOrEmpty(ctx.Entry))
            report["entry"] = ctx.Entry;

        // An auto-direct stretch still open is cut at the build time and restarted from it, so its
        // seconds count in this window and the rest go to the next one.
        if (adFrom.HasValue)
        {
            adSec += Math.Max(0d, (utc - adFrom.Value).TotalSeconds);
            adFrom = utc;
        }
        Dictionary<string, object> ad = new Dictionary<string, object>();
        // Capped at one hour to match the window ceiling.
        ad["sec"] = (int)Math.Min(3600d, adSec);
        ad["in"] = adIn;
        report["ad"] = ad;

        // Restarts are reported as the difference from the count saved at the last build or
        // StartRestarts; Max keeps it non-negative if the counter went backwards.
        report["restarts"] = Math.Max(0, ctx.Restarts - restarts0);
        report["udp_fb"] = udpFb;

        Dictionary<string, object> errors = new Dictionary<string, object>();
        foreach (KeyValuePair<string, int> pair in errs)
            errors[pair.Key] = pair.Value;
        report["errs"] = errors;
        report["terms"] = ctx.Terms.ToArray();
        if (check != null)
            report["check"] = check;
        if (!string.IsNullOrEmpty(ctx.Os))
            report["os"] = ctx.Os;

        // Everything below starts a new window; the saved restart count and start time must be set
        // here or the next report would double count.
        r.Clear();
        d.Clear();
        rFail = dFail = adIn = udpFb = 0;
        adSec = 0d;
        errs.Clear();
        check = null;
        restarts0 = ctx.Restarts;
        started = utc;
        return report;
    }

    public void StartRestarts(int n)
    {
        restarts0 = n;
    }

    public static bool Wanted(object cfgJson)
    {
        return Json.Bool(cfgJson, "report", false);
    }

    public static int Every(object json)
    {
        long every = Json.Long(json, "every", EveryDefault);
        // The server value is clamped to [300, 3600]; a missing "every" gives 600.
        return (int)Math.Max(EveryMin, Math.Min(EveryMax, every));
    }

    public static int FirstDelay(double u)
    {
        // The first delay falls in [300, 599] seconds: u is clamped below 1, so 0.5 gives 300 +
        // 150 = 450.
        return EveryMin + (int)(Math.Max(0d, Math.Min(0.999, u)) * 300d);
    }

    public static int NextDelay(int code, int retryAfter, object json, double u)
    {
        // Jitter spans ±30 seconds: u = 0 gives -30, u = 1 gives +30.
        int jitter = (int)Math.Round((Math.Max(0d, Math.Min(1d, u)) * 2d - 1d) * Jitter);
        // On success the server interval is used with jitter but never below 300; with Every = 600
        // and u = 1 the delay is 630.
        if (code == 200)
            return Math.Max(EveryMin, Every(json) + jitter);
        // A 429 with Retry-After waits that long but no less than EveryMin; other failures fall
        // back to 600 ± 30.
        if (code == 429 && retryAfter > 0)
            return Math.Max(retryAfter, EveryMin);
        return EveryDefault + jitter;
    }

    public static string OsLine()
    {
        try
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion"))
            {
                string display = key.GetValue("DisplayVersion") as string;
                string buildText = key.GetValue("CurrentBuild") as string;
                int build;
                if (!int.TryParse(buildText, out build))
                    return "Windows";
                // Build 22000 and up is named 11, 10240 and up is named 10, anything lower gets no
                // number and the extra space is collapsed below.
                string line = "Windows "
                    + (build >= 22000 ? "11" : build >= 10240 ? "10" : "")
                    + " "
                    + (display != null && Regex.IsMatch(display, "^[A-Za-z0-9]{1,8}$") ? display + " " : "")
                    + build;
                return Regex.Replace(line, " +", " ");
            }
        }
        catch (Exception)
        {
            return "Windows";
        }
    }
}
