/*
 * Provides small rule helpers for a desktop client: a themed check box control, entry-point
 * selection from a base-info JSON object, rate limits for settings requests, a quality-measurement
 * accumulator that builds periodic summary dictionaries, update-retry and trial-consent decisions,
 * and layout and visibility rules for a UDP mode row. Most members are static functions that take
 * the current state and timestamps as arguments and return a decision, so the caller keeps that
 * state and passes it back in. CfgKick and QualityReport keep their own state between calls.
 * CfgKick holds a gap and a list of forced request times. QualityReport holds samples and
 * counters, which Build reports and then clears to start a new window. Trial consent moves around
 * as TrialConsent values that TrialRules functions take and return.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// Флажок в стиле приложения
/// </summary>
internal class CheckMark : Flat
{
    /// <summary>
    /// The current checked state. It changes only through the Checked setter, so each change is
    /// followed by a repaint and the event.
    /// </summary>
    private bool on;

    /// <summary>
    /// Raised after each real change of Checked, whether it comes from a click or from code.
    /// Assigning the value it already has does not raise it.
    /// </summary>
    public event EventHandler CheckedChanged;

    public CheckMark()
    {
        Cursor = Cursors.Hand;
        Size = new Size(Ui.D(18f), Ui.D(18f));
    }

    public bool Checked
    {
        get { return on; }
        set
        {
            // Assigning the current value returns early, so there is no repaint and no event. A
            // handler that sets the same value again therefore does not trigger itself.
            if (on == value)
                return;
            on = value;
            Invalidate();
            // Copies the delegate to a local before the null test, so a handler removed between
            // the test and the call cannot lead to a call on null.
            EventHandler handler = CheckedChanged;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }
    }

    protected override void OnClick(EventArgs e)
    {
        // A click on a disabled control leaves the state unchanged. base.OnClick still runs, so
        // Click subscribers are notified either way.
        if (Enabled)
            Checked = !Checked;
        base.OnClick(e);
    }

    /// <summary>
    /// Цвета заливки и рамки: [0] — фон, [1] — рамка (Empty — без рамки)
    /// </summary>
    public static Color[] Colors(Theme t, bool on, bool hover, bool enabled)
    {
        // A disabled box ignores hover and uses fixed mixes. When enabled, hover changes only the
        // border of an unchecked box and only the fill of a checked one. A checked box, enabled or
        // not, gets no border.
        if (!enabled)
        {
            if (!on)
                return new Color[] { t.Sub, Ui.Mix(t.Line, t.Muted, 0.15f) };
            return new Color[] { Ui.Mix(t.Line, t.Muted, 0.55f), Color.Empty };
        }
        if (!on)
            return new Color[] { t.Sub, hover ? t.Muted : Ui.Mix(t.Line, t.Muted, 0.35f) };
        return new Color[] { hover ? t.AccentHover : t.Accent, Color.Empty };
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        // Shows the hand cursor only while enabled, which matches OnClick ignoring clicks on a
        // disabled box.
        Cursor = Enabled ? Cursors.Hand : Cursors.Default;
        base.OnEnabledChanged(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        Begin(g);
        Theme theme = Ui.T;
        // Subtracting one keeps the right and bottom edges of the border inside the client area.
        Rectangle rect = new Rectangle(0, 0, Width - 1, Height - 1);
        Color[] colors = Colors(theme, on, hover, Enabled);
        Ui.Box(g, rect, Ui.D(4f), colors[0], colors[1]);
        // An unchecked box draws only its fill and border; the tick is drawn only in the checked
        // state.
        if (!on)
            return;

        using (Pen pen = new Pen(Color.White, Math.Max(1.6f, Ui.K * 2f)))
        {
            pen.StartCap = LineCap.Round;
            pen.EndCap = LineCap.Round;
            // The tick points are fractions of the control size, so the mark scales with it. At 18
            // by 18 the points are (4.5, 9.36), (7.74, 12.6) and (13.68, 5.76).
            float w = Width;
            float h = Height;
            g.DrawLines(pen, new PointF[]
            {
                new PointF(w * 0.25f, h * 0.52f),
                new PointF(w * 0.43f, h * 0.7f),
                new PointF(w * 0.76f, h * 0.32f)
            });
        }
    }
}

/// <summary>
/// Правила выбора точки входа
/// </summary>
internal static class EntryRules
{
    /// <summary>
    /// Tells whether the base info sorts entries into groups. It returns true if any cfg.servers
    /// item has the remarks main, alt or reserve, or if any entries item has the node main or alt.
    /// Null arrays are skipped, so input without either array gives false.
    /// </summary>
    public static bool HasGroups(object baseInfo)
    {
        object[] servers = Json.Arr(Json.Get(baseInfo, "cfg"), "servers");
        if (servers != null)
        {
            foreach (object server in servers)
            {
                string remarks = Json.Get(server, "remarks") as string;
                if (remarks == "main" || remarks == "alt" || remarks == "reserve")
                    return true;
            }
        }

        object[] entries = Json.Arr(baseInfo, "entries");
        if (entries != null)
        {
            foreach (object entry in entries)
            {
                string node = Json.Get(entry, "node") as string;
                if (node == "main" || node == "alt")
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Builds the choosable entry names in first-seen order, without duplicates and leaving out
    /// "reserve" and empty names. Node values from entries take priority, and cfg.servers remarks
    /// are used only when entries yield nothing. For example, the nodes [main, reserve, main, alt]
    /// give [main, alt].
    /// </summary>
    public static List<string> Offered(object baseInfo)
    {
        List<string> result = new List<string>();
        object[] entries = Json.Arr(baseInfo, "entries");
        if (entries != null)
        {
            foreach (object entry in entries)
            {
                string node = Json.Get(entry, "node") as string;
                if (!string.IsNullOrEmpty(node) && node != "reserve" && !result.Contains(node))
                    result.Add(node);
            }
        }
        if (result.Count > 0)
            return result;

        object[] servers = Json.Arr(Json.Get(baseInfo, "cfg"), "servers");
        if (servers != null)
        {
            foreach (object server in servers)
            {
                string remarks = Json.Get(server, "remarks") as string;
                if (!string.IsNullOrEmpty(remarks) && remarks != "reserve" && !result.Contains(remarks))
                    result.Add(remarks);
            }
        }
        return result;
    }

    public static bool Stale(string entry, object baseInfo)
    {
        // An empty entry, "auto" or null base info is never stale.
        if (string.IsNullOrEmpty(entry) || entry == "auto" || baseInfo == null)
            return false;
        // An entry is stale only when groups exist and it is not offered. A saved "reserve" is
        // stale as soon as groups are present, because Offered always drops reserve. Any name is
        // kept while no groups exist.
        return HasGroups(baseInfo) && !Offered(baseInfo).Contains(entry);
    }
}

/// <summary>
/// Ограничение частоты запросов настроек
/// </summary>
internal class CfgKick
{
    /// <summary>
    /// GapMin and GapMax are minutes, ForceMaxHour is a count, and the other limits are seconds.
    /// </summary>
    public const int GapMin = 5;
    public const int StuckSec = 60;
    public const int RecentSec = 30;
    public const int GapMax = 20;
    public const int ForceGapSec = 120;
    public const int ForceMaxHour = 6;
    public const int ResumeMinSec = 15;
    public const int ResumeMaxSec = 120;

    /// <summary>
    /// Time of the last request taken. MinValue lets the very first Allow pass the gap test.
    /// </summary>
    public DateTime Last = DateTime.MinValue;
    /// <summary>
    /// Minimum number of minutes between normal requests. Backoff doubles it up to GapMax, and
    /// Reset returns it to GapMin.
    /// </summary>
    public int Gap = GapMin;
    /// <summary>
    /// Times of forced requests. Took appends them in call order, and Decide prunes them.
    /// </summary>
    private readonly List<DateTime> forced = new List<DateTime>();

    public bool Allow(DateTime now, DateTime lastConfigAt)
    {
        // Both conditions must hold: at least Gap minutes since Last, and at least RecentSec
        // seconds since settings last arrived. If lastConfigAt lies in the future, the second test
        // fails.
        if ((now - Last).TotalMinutes >= Gap)
            return (now - lastConfigAt).TotalSeconds >= RecentSec;
        return false;
    }

    public void Backoff()
    {
        // Starting from the minimum, the gap grows 5, 10, 20, 20 minutes.
        Gap = Math.Min(GapMax, Gap * 2);
    }

    public void Reset()
    {
        Gap = GapMin;
    }

    public void Mark(DateTime now)
    {
        Last = now;
    }

    public static bool Stuck(DateTime started, DateTime now)
    {
        return (now - started).TotalSeconds > StuckSec;
    }

    /// <summary>
    /// Возвращает причину отказа или null, если запрос можно делать
    /// </summary>
    public string Decide(DateTime now, DateTime lastConfigAt, bool force, bool busy, bool signedIn)
    {
        // Sign-in is checked first and an active request second, so those reasons take priority
        // over any timing reason.
        if (!signedIn)
            return "нет входа";
        if (busy)
            return "запрос уже идёт";

        double sinceConfig = (now - lastConfigAt).TotalSeconds;
        // Normal requests obey only Allow. Forced requests skip the Gap rule but must pass the
        // three checks below. Decide records nothing, so the caller must call Took once a request
        // is actually made.
        if (!force)
        {
            if (!Allow(now, lastConfigAt))
                return "не чаще раза в " + Gap + " мин";
            return null;
        }

        // A negative interval, meaning lastConfigAt is later than now, skips this check instead of
        // blocking.
        if (sinceConfig >= 0d && sinceConfig < RecentSec)
            return "настройки только что запрашивались";

        // Drops times older than an hour and also times later than now, so a clock moved backwards
        // does not block forced requests.
        forced.RemoveAll(t => t > now || (now - t).TotalMinutes >= 60d);
        // The last element is the most recent forced request because Took appends in time order.
        // The next forced request is refused until 120 seconds after it.
        if (forced.Count > 0 && (now - forced[forced.Count - 1]).TotalSeconds < ForceGapSec)
            return "принудительный запрос был меньше 2 мин назад";
        if (forced.Count >= ForceMaxHour)
            return "потолок — " + ForceMaxHour + " принудительных запросов в час";
        return null;
    }

    public void Took(DateTime now, bool force)
    {
        // Normal and forced requests both update Last, so a forced request also restarts the
        // normal gap.
        Mark(now);
        if (force)
            forced.Add(now);
    }

    public int ForcedLastHour(DateTime now)
    {
        int count = 0;
        // Counts without pruning, using the same one-hour window and the same rule against future
        // times as Decide.
        foreach (DateTime t in forced)
        {
            if (t <= now && (now - t).TotalMinutes < 60d)
                count++;
        }
        return count;
    }

    public static int ResumeStep(DateTime now, DateTime resumeAt, bool hasNet, bool busy)
    {
        // Returns 1 when the step after resume may go ahead. It always waits 15 seconds, and while
        // there is no network or a request is running it waits up to 120 seconds. At 40 seconds
        // with no network the result is 0; at 130 seconds it is 1 regardless.
        double since = (now - resumeAt).TotalSeconds;
        if (since < ResumeMinSec)
            return 0;
        if ((!hasNet || busy) && since < ResumeMaxSec)
            return 0;
        return 1;
    }

    public static bool RouteFail(int fails, bool directOk)
    {
        // Fewer than three failures never count as a route failure; from three on, it counts only
        // if the direct path works.
        if (fails >= 3)
            return directOk;
        return false;
    }
}

/// <summary>
/// Файлы лицензий сторонних компонентов
/// </summary>
internal static class Licenses
{
    public const string Notices = "THIRD-PARTY-NOTICES.txt";
    public const string SingBox = "LICENSE-sing-box.txt";
    public const string SsRust = "LICENSE-shadowsocks-rust.txt";

    public static string NoticesPath
    {
        // Resolved against Opt.ExeDir each time it is read.
        get { return Path.Combine(Opt.ExeDir, Notices); }
    }

    /// <summary>
    /// All three license file names, with the notices file first.
    /// </summary>
    public static readonly string[] Files = new string[] { Notices, SingBox, SsRust };
}

internal class ReportCtx
{
    /// <summary>
    /// Settings for one summary that Build copies into the report. Restarts is a running total;
    /// Build reports its increase since the previous window, not the total itself.
    /// </summary>
    public string Entry;
    public int Vpn;
    public bool Bypass;
    public bool SysProxy;
    public int Restarts;
    public string Os;
    /// <summary>
    /// These defaults are also what Build writes when the field is null.
    /// </summary>
    public string Mode = "tcp";
    public string Net = "other";
    public List<string> Terms = new List<string>();
}

internal class ReportGate
{
    /// <summary>
    /// False until the first Apply, so the first Apply returns a message even when reports are off.
    /// </summary>
    private bool known;

    public bool On { get; private set; }

    /// <summary>
    /// Применяет настройку отправки сводок; возвращает строку для журнала при изменении
    /// </summary>
    public string Apply(object cfgJson)
    {
        // A message is returned only on the first call or when the wanted value changes. Calling
        // Apply twice with report true returns text once and null the second time. After Reset,
        // the next Apply logs again.
        bool wanted = QualityReport.Wanted(cfgJson);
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
    /// <summary>
    /// Key under "ex" in the summary that holds the per-path statistics.
    /// </summary>
    public const string Exchange = "binance_f";
    private const int Cap = 2000;
    public const string BothFail = "both_fail";
    public const int Jitter = 30;

    /// <summary>
    /// rFail counts route failures recorded under failOk, dFail counts direct failures, adIn counts
    /// entries into auto-direct, udpFb counts fallbacks, and restarts0 is the restart total at the
    /// start of the window.
    /// </summary>
    private int rFail;
    private int dFail;
    private int adIn;
    private int udpFb;
    private int restarts0;
    /// <summary>
    /// adSec holds the accumulated auto-direct seconds. adFrom is the start of the current
    /// auto-direct spell, or null when there is none.
    /// </summary>
    private double adSec;
    private DateTime? adFrom;
    private Dictionary<string, object> check;
    private DateTime started;
    /// <summary>
    /// Latency samples in milliseconds for the route (r) and direct (d) paths, each limited to Cap
    /// by Add.
    /// </summary>
    private readonly List<long> r = new List<long>();
    private readonly List<long> d = new List<long>();
    private readonly Dictionary<string, int> errs = new Dictionary<string, int>();

    public QualityReport()
    {
        started = DateTime.UtcNow;
    }

    public bool HasData
    {
        // Error kinds, auto-direct data and UDP fallbacks do not count as data here, only samples
        // and path failures.
        get { return r.Count + d.Count + rFail + dFail > 0; }
    }

    public bool Offline
    {
        // True when neither path has a successful sample, the direct path has failures, and no
        // error kinds were recorded. Route failures do not matter here.
        get { return r.Count == 0 && d.Count == 0 && dFail > 0 && errs.Count == 0; }
    }

    public void Cycle(bool route, long rMs, long dMs, string errKind, bool failOk, bool netUp)
    {
        // The route sample is handled only while the route is on, but the direct sample is
        // recorded on every cycle. A negative millisecond value means that path failed.
        if (route)
        {
            if (rMs >= 0L)
            {
                Add(r, rMs);
            }
            else if (failOk || errKind == "down")
            {
                string kind = null;
                if (dMs >= 0L)
                {
                    if (failOk)
                        rFail++;
                    kind = errKind ?? "other";
                }
                else if (netUp)
                {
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

        // For example, route on, rMs −1, dMs 40, errKind null and failOk true give rFail 1,
        // errs["other"] 1, and 40 added to d.
        if (dMs >= 0L)
            Add(d, dMs);
        else
            dFail++;
    }

    private static void Add(List<long> xs, long v)
    {
        // At capacity the oldest sample is removed first, so the list keeps the latest 2000
        // values.
        if (xs.Count >= Cap)
            xs.RemoveAt(0);
        xs.Add(v);
    }

    public void AutoDirectEnter(DateTime utc)
    {
        // Counts every entry, but keeps only the first start time. A repeated enter without a
        // leave does not restart the timing.
        adIn++;
        if (!adFrom.HasValue)
            adFrom = utc;
    }

    public void AutoDirectLeave(DateTime utc)
    {
        // Negative spans are clamped to zero, and a leave without a matching enter adds nothing.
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
        // Only the latest check result is kept; null texts are stored as empty strings.
        item["problem"] = problem ?? "";
        item["fix"] = fix ?? "";
        check = item;
    }

    public static Dictionary<string, object> PathStats(List<long> xs, int fail)
    {
        Dictionary<string, object> stats = new Dictionary<string, object>();
        List<long> sorted = new List<long>(xs);
        sorted.Sort();
        // An empty list yields only n and fail, without med, p90 or max.
        stats["n"] = sorted.Count;
        if (sorted.Count > 0)
        {
            int c = sorted.Count;
            // For an even count the median is the mean rounded half up: [10, 20, 30, 41] gives
            // (20+30+1)/2 = 25.
            stats["med"] = c % 2 == 1 ? sorted[c / 2] : (sorted[c / 2 - 1] + sorted[c / 2] + 1L) / 2L;
            // Nearest-rank 90th percentile. Five samples give ceil(4.5) − 1 = index 4 (the
            // maximum), and one sample gives index 0.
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
        // Window length in seconds, clamped to 30..3600, so 5 seconds reports 30 and two hours
        // report 3600.
        report["win"] = Math.Max(Jitter, Math.Min(EveryMax, (int)(utc - started).TotalSeconds));

        Dictionary<string, object> paths = new Dictionary<string, object>();
        // Each path key appears only if that path has a sample or a failure, so an unused route
        // path is left out.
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

        // An open auto-direct spell is split at the window boundary. The time so far counts here,
        // and the spell restarts at utc so the next window counts the rest.
        if (adFrom.HasValue)
        {
            adSec += Math.Max(0d, (utc - adFrom.Value).TotalSeconds);
            adFrom = utc;
        }
        Dictionary<string, object> ad = new Dictionary<string, object>();
        ad["sec"] = (int)Math.Min(EveryMax, adSec);
        ad["in"] = adIn;
        report["ad"] = ad;

        // Restarts since the window began, clamped to zero if the total drops below the baseline.
        report["restarts"] = Math.Max(0, ctx.Restarts - restarts0);
        report["udp_fb"] = udpFb;

        Dictionary<string, object> errors = new Dictionary<string, object>();
        // Copies the counts into a new dictionary, so clearing errs below does not empty the
        // returned report.
        foreach (KeyValuePair<string, int> pair in errs)
            errors[pair.Key] = pair.Value;
        report["errs"] = errors;
        report["terms"] = ctx.Terms.ToArray();
        if (check != null)
            report["check"] = check;
        if (!string.IsNullOrEmpty(ctx.Os))
            report["os"] = ctx.Os;

        // Starts a new window. adFrom is not cleared, so a spell that is still running carries on
        // into the next window.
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
        // Sets the baseline so the first window does not count restarts that happened earlier.
        restarts0 = n;
    }

    public static bool Wanted(object cfgJson)
    {
        return Json.Bool(cfgJson, "report", false);
    }

    public static int Every(object json)
    {
        // The "every" value in seconds, with a default argument of 600, clamped to 300..3600.
        long every = Json.Long(json, "every", EveryDefault);
        return (int)Math.Max(EveryMin, Math.Min(EveryMax, every));
    }

    public static int FirstDelay(double u)
    {
        // u is clamped to 0..0.999, so the result falls in 300..599; for example, u = 0.5 gives
        // 450.
        return EveryMin + (int)(Math.Max(0d, Math.Min(0.999, u)) * 300d);
    }

    public static int NextDelay(int code, int retryAfter, object json, double u)
    {
        // Maps u in 0..1 to a whole-second jitter from −30 to +30; u = 0.25 gives round(−0.5·30) =
        // −15.
        int jitter = (int)Math.Round((Math.Max(0d, Math.Min(1d, u)) * 2d - 1d) * Jitter);
        // After a 200 response the server interval plus jitter is used, never below 300; with
        // every 600 and u = 0.25 that gives 585. A 429 with a positive retryAfter uses at least
        // 300 and no jitter. Any other code gives 600 plus jitter.
        if (code == 200)
            return Math.Max(EveryMin, Every(json) + jitter);
        if (code == 429 && retryAfter > 0)
            return Math.Max(retryAfter, EveryMin);
        return EveryDefault + jitter;
    }

    public static string OsLine()
    {
        try
        {
            // A missing key makes key null, so the call below throws and the catch returns plain
            // "Windows"; the same happens when the build is not numeric.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion"))
            {
                string display = key.GetValue("DisplayVersion") as string;
                string buildText = key.GetValue("CurrentBuild") as string;
                int build;
                if (!int.TryParse(buildText, out build))
                    return "Windows";
                // A build of 22000 or more names 11, 10240 or more names 10, and a lower build
                // names no version. The display version is added only when it has 1 to 8 letters
                // or digits. Build 19045 with "22H2" gives "Windows 10 22H2 19045".
                string line = "Windows "
                    + (build >= 22000 ? "11" : build >= 10240 ? "10" : "")
                    + " "
                    + (display != null && Regex.IsMatch(display, "^[A-Za-z0-9]{1,8}$") ? display + " " : "")
                    + build;
                // Collapses the double spaces left by empty parts, so build 9600 becomes "Windows
                // 9600".
                return Regex.Replace(line, " +", " ");
            }
        }
        catch (Exception)
        {
            return "Windows";
        }
    }
}

/// <summary>
/// Правила проверки и повторов обновления
/// </summary>
internal static class UpdRules
{
    public const string ErrRun = "u_err_run";
    public const string ErrLaunch = "u_err_launch";
    public const int ErrorCancelled = 1223;
    public const int ChecksPerDay = 4;

    /// <summary>
    /// A download call that returns a result string or null and reports any error through err.
    /// </summary>
    public delegate string DownloadFn(UpdateInfo u, out Msg err);

    public static bool Replace(UpdateInfo cur, string stage, UpdateInfo u)
    {
        // A null check result never replaces the current one. Otherwise it replaces it unless a
        // download of the same version is already running.
        if (u == null)
            return false;
        if (cur == null || stage != "downloading")
            return true;
        return cur.Version != u.Version;
    }

    public static bool Fresh(UpdateInfo cur, UpdateInfo u)
    {
        if (u == null)
            return false;
        // A result is new when there is no current one, or when its version, hash or size differs.
        return cur == null || cur.Version != u.Version || cur.Sha256 != u.Sha256 || cur.Size != u.Size;
    }

    public static bool OnCheck(UpdateInfo cur, string stage, UpdateInfo u, out bool fresh)
    {
        bool replace = Replace(cur, stage, u);
        // fresh can be true only when the result also replaces the current one.
        fresh = replace && Fresh(cur, u);
        return replace;
    }

    public static bool RetryAfterError(string stage, bool autoUpdate, bool manual, string errKey, ref int retries, ref int waited)
    {
        // Runs once per check in the error stage with auto-update on. A manual check retries at
        // once. An automatic one waits ChecksBefore checks, so a launch error retries after 1,
        // then 2, then 4 checks, and ErrRun always waits 4.
        if (!autoUpdate || stage != "error")
            return false;
        waited = waited + 1;
        if (!manual && waited < ChecksBefore(retries, errKey))
            return false;
        retries = retries + 1;
        waited = 0;
        return true;
    }

    public static string RunErrKey(Exception ex)
    {
        Win32Exception win32 = ex as Win32Exception;
        // Only the cancelled native code maps to ErrRun. Every other exception, including
        // non-Win32 ones, maps to ErrLaunch.
        if (win32 == null || win32.NativeErrorCode != ErrorCancelled)
            return ErrLaunch;
        return ErrRun;
    }

    public static string NativeCode(Exception ex)
    {
        Win32Exception win32 = ex as Win32Exception;
        if (win32 == null)
            return "";
        return "код " + win32.NativeErrorCode;
    }

    public static void OnNewError(ref int waited)
    {
        // A new error resets the wait count, so its waiting starts over.
        waited = 0;
    }

    public static int ChecksBefore(int retries, string errKey)
    {
        if (errKey == ErrRun)
            return ChecksPerDay;
        if (retries <= 0)
            return 1;
        if (retries == 1)
            return 2;
        return ChecksPerDay;
    }

    public static bool TakeNext(UpdateInfo cur, UpdateInfo next)
    {
        // The next result is taken only when it keeps the same version but differs in hash or
        // size.
        return cur != null && next != null && next.Version == cur.Version && Fresh(cur, next);
    }

    public static bool StaleStage(string stage, bool otherDownloading)
    {
        return stage == "downloading" && !otherDownloading;
    }

    public static string Guarded(DownloadFn fn, UpdateInfo u, out Msg err)
    {
        // Any exception from the download call is logged and turned into a u_err_other message
        // with a null result, so the caller sees every failure through err.
        try
        {
            return fn(u, out err);
        }
        catch (Exception ex)
        {
            Log.W("обновление: сбой загрузчика — " + ex.GetType().Name + ": " + ex.Message);
            err = new Msg("u_err_other", new object[] { ex.Message });
            return null;
        }
    }
}

/// <summary>
/// Правила согласия при запросе пробного периода
/// </summary>
internal static class TrialRules
{
    public static string ConsentUrl(int code, string errCode, bool needConsent, string renew, string fallback)
    {
        // Only a 409 response that marks consent as needed, by its error code or by the flag,
        // yields a link.
        if (code != 409 || (errCode != "need_consent" && !needConsent))
            return null;
        string url = Safe.Url(renew);
        if (url != null)
        {
            string host = new Uri(url).Host.ToLowerInvariant();
            if (host == "dalrotec.com" || host == "www.dalrotec.com")
                return url;
        }
        return Safe.Url(fallback);
    }

    public static string ForLang(string url, bool en)
    {
        const string site = "https://dalrotec.com/";
        // Only links under the fixed site root are changed. For English, a path such as "profile"
        // becomes "en/profile", and a Russian request removes that prefix again.
        if (url == null || !url.StartsWith(site, StringComparison.Ordinal))
            return url;
        string rest = url.Substring(site.Length);
        bool isEn = rest.StartsWith("en/", StringComparison.Ordinal);
        if (en && !isEn)
            return site + "en/" + rest;
        if (!en && isEn)
            return site + rest.Substring(3);
        return url;
    }

    public static string ButtonKey(string consentUrl)
    {
        if (consentUrl == null)
            return "n_get_trial";
        return "n_open_profile";
    }

    public static bool ConsentInApp(bool needConsent, bool sentWithConsent)
    {
        return needConsent && !sentWithConsent;
    }

    public static Dictionary<string, object> TrialBody(bool consent)
    {
        Dictionary<string, object> body = new Dictionary<string, object>();
        // The consent key is added only when it is true; otherwise the body stays empty.
        if (consent)
            body["consent"] = true;
        return body;
    }

    public static TrialConsent Reset()
    {
        return TrialConsent.None;
    }

    public static TrialConsent On(TrialEvent e, TrialConsent s)
    {
        // A successful settings response, sign-in and sign-out clear the consent state. Other
        // events keep it, and null becomes None.
        switch (e)
        {
            case TrialEvent.Config200:
            case TrialEvent.SignIn:
            case TrialEvent.SignOut:
                return Reset();
            default:
                return s ?? TrialConsent.None;
        }
    }

    public static TrialConsent Checked(TrialConsent s, bool on)
    {
        // A new object is made only for an in-app state whose tick actually changes; it shares
        // Links with the old one.
        if (s == null || !s.InApp || s.On == on)
            return s ?? TrialConsent.None;
        return new TrialConsent { InApp = true, On = on, Links = s.Links };
    }

    /// <summary>
    /// 0 — обычная кнопка, 1 — согласие в приложении, 2 — переход в профиль
    /// </summary>
    public static int Button(TrialConsent s)
    {
        // null, or a state that is neither in-app nor has a profile link, gets the plain button.
        if (s == null)
            return 0;
        if (s.InApp)
            return 1;
        if (s.ProfileUrl == null)
            return 0;
        return 2;
    }

    public static bool CanRequest(TrialConsent s)
    {
        int button = Button(s);
        // The plain button can always request, the in-app button only when ticked, and the profile
        // button never.
        return button == 0 || (button == 1 && s.On);
    }

    public static bool ButtonEnabled(int button, bool on, bool busy)
    {
        // The profile button stays enabled even while busy; the others are disabled while busy,
        // and the in-app button also needs the tick. Unknown codes are disabled.
        if (button == 2)
            return true;
        if (busy)
            return false;
        if (button == 0)
            return true;
        if (button == 1)
            return on;
        return false;
    }

    public static bool SendConsent(TrialConsent s)
    {
        return s != null && s.InApp && s.On;
    }

    public static string[] ConsentRowLinks(TrialConsent s, bool en)
    {
        // The links array must have at least three items; each one is adjusted to the language by
        // ForLang.
        string[] links = s != null && s.Links != null ? s.Links : EmailAuth.ConsentLinks(null, en);
        string[] result = new string[3];
        for (int i = 0; i < 3; i++)
            result[i] = ForLang(links[i], en);
        return result;
    }

    public static TrialConsent AfterTrial(TrialConsent s, AuthKind kind, int code, string errCode, bool needConsent, string renew, string fallback, object raw, bool en, bool sentWithConsent)
    {
        // Success clears the state. A fallback, trial_device or update_app keeps the current one.
        // Other failures become None when there is no consent link.
        if (kind == AuthKind.Sent || kind == AuthKind.Ok)
            return TrialConsent.None;
        if (kind == AuthKind.Fallback || errCode == "trial_device" || errCode == "update_app")
            return s ?? TrialConsent.None;
        string url = ConsentUrl(code, errCode, needConsent, renew, fallback);
        if (url == null)
            return TrialConsent.None;
        // With a constant true, this reduces to not having sent with consent. A first 409 asking
        // for consent shows the unticked in-app row; if it recurs after sending with consent, the
        // profile link is offered instead.
        if (ConsentInApp(true, sentWithConsent))
            return new TrialConsent { InApp = true, On = false, Links = EmailAuth.ConsentLinks(raw, en) };
        return new TrialConsent { ProfileUrl = url };
    }
}

internal class TrialConsent
{
    public string ProfileUrl;
    public bool InApp;
    public bool On;
    public string[] Links;

    /// <summary>
    /// The shared empty state: no profile link and not in-app, so Button returns 0 for it.
    /// </summary>
    public static readonly TrialConsent None = new TrialConsent();
}

internal static class RouteRules
{
    public static bool DownNotify(bool failNotified, bool canAuto, bool directOk, bool worked, bool accessEnded)
    {
        // There is no notice when one was already given, or when automatic direct switching is
        // possible and the direct path works. Otherwise it notifies if the route had worked, or if
        // direct works and access has not ended.
        if (failNotified || (canAuto && directOk))
            return false;
        return worked || (directOk && !accessEnded);
    }
}

/// <summary>
/// Правила строки режима UDP
/// </summary>
internal static class UdpRowRules
{
    /// <summary>
    /// With a 100-unit button, TextW gives 448 − 32 − 100 − 16 = 300.
    /// </summary>
    public const int CardW = 448;
    public const int Pad = 16;
    public const int Gap = 16;
    public const int BtnPad = 20;
    public const int BtnH = 30;
    public const int H1 = 59;
    public const int H2 = 75;
    public const string FromMain = "главный экран";
    public const string FromSettings = "настройки";
    public const string FromCheck = "проверка связи";
    public const string FromHint = "подсказка";
    public const int RowNone = 0;
    public const int RowHint = 1;
    public const int RowOn = 2;
    public const int FixUdpTurnOn = 0;
    public const int FixUdpRecheck = 1;
    public const string HintAction = "udp_on";
    /// <summary>
    /// A "later" choice hides the hint for one day, measured in seconds.
    /// </summary>
    public const long LaterSec = 86400L;

    public static int TextW(int btnW)
    {
        return CardW - 2 * Pad - btnW - Gap;
    }

    public static int RowKind(bool signedIn, bool udpMode, bool haveHint, int udpEntries, bool singBox, long laterAt, long now)
    {
        // Sign-in is checked first and UDP mode second, so an active mode shows its row whether or
        // not a hint exists. The hint row needs a hint, UDP entries, the flag, and no active
        // "later".
        if (!signedIn)
            return RowNone;
        if (udpMode)
            return RowOn;
        if (!haveHint || udpEntries <= 0 || !singBox || LaterActive(laterAt, now))
            return RowNone;
        return RowHint;
    }

    public static string KindName(int k)
    {
        switch (k)
        {
            case RowOn:
                return "режим включён";
            case RowHint:
                return FromHint;
        }
        return "нет";
    }

    public static bool Restarts(bool turnOn, bool routeOn, bool autoDirect, bool available, bool udpNow)
    {
        // Turning off restarts only when UDP is active now. Turning on restarts only when the
        // route is on, not in auto-direct, and UDP is available.
        if (!turnOn)
            return udpNow;
        if (routeOn && !autoDirect)
            return available;
        return false;
    }

    public static bool NeedConfirm(int conns, bool restarts)
    {
        // Asks for confirmation only when a restart is due and the connection count is nonzero.
        return restarts && conns != 0;
    }

    public static bool Available(int udpEntries, bool singBox)
    {
        if (udpEntries > 0)
            return singBox;
        return false;
    }

    public static string SubKey(bool fallback, bool autoDirect, bool available)
    {
        // Unavailability is reported first. A fallback shows its warning only outside auto-direct.
        if (!available)
            return "u_main_unavail";
        if (!fallback || autoDirect)
            return "u_on_sub";
        return "u_main_fallback";
    }

    public static bool SubWarn(string key)
    {
        return key == "u_main_fallback" || key == "u_main_unavail";
    }

    public static bool OffIsLater(bool turnOn, string from, bool haveHint)
    {
        // Switching off from the main screen while a hint exists counts as choosing "later".
        if (!turnOn && from == FromMain)
            return haveHint;
        return false;
    }

    public static void LaterThenApply(Action later, Action apply)
    {
        if (later != null)
        {
            // A failure of "later" is logged and apply still runs. apply is not guarded, so its
            // exceptions reach the caller.
            try
            {
                later();
            }
            catch (Exception ex)
            {
                Log.W("подсказка UDP: «Позже» не записан (" + ex.GetType().Name + ": " + ex.Message + ") — режим меняем всё равно");
            }
        }
        apply();
    }

    public static bool UserOrigin(string from)
    {
        return from == FromMain || from == FromSettings || from == FromCheck || from == FromHint;
    }

    public static int CheckFixUdp(bool udpMode)
    {
        if (!udpMode)
            return FixUdpTurnOn;
        return FixUdpRecheck;
    }

    public static int CheckFixUdpAgainSec(int act)
    {
        // A recheck runs again after 5 seconds, and turning UDP on after 12.
        if (act != FixUdpRecheck)
            return 12;
        return 5;
    }

    public static DateTime CheckFixUdpAgainAt(int act, DateTime pending, DateTime now)
    {
        DateTime at = now.AddSeconds(CheckFixUdpAgainSec(act));
        // For a recheck, a pending time later than the computed one wins; MaxValue means nothing
        // is pending. With now + 5 and pending now + 20, the result is pending.
        if (act == FixUdpRecheck && pending != DateTime.MaxValue && pending > at)
            return pending;
        return at;
    }

    public static bool LaterActive(long laterAt, long now)
    {
        // Active when set, no more than a day ahead of now, and less than a day old. laterAt = now
        // − 3600 is active, while now − 90000 and now + 100000 are not.
        return laterAt > 0L && laterAt <= now + LaterSec && now - laterAt < LaterSec;
    }

    /// <summary>
    /// Убирает из списка уведомления с действием и возвращает подсказку UDP, если она была
    /// </summary>
    public static Notice TakeHint(List<Notice> ns)
    {
        Notice hint = null;
        if (ns == null)
            return null;
        // Walking backwards keeps RemoveAt from skipping items. Every notice with an action is
        // removed, not only the hint. With several hints, the one earliest in the list is
        // returned; null items stay in place.
        for (int i = ns.Count - 1; i >= 0; i--)
        {
            if (ns[i] != null && ns[i].Action != null)
            {
                if (ns[i].Action == HintAction)
                    hint = ns[i];
                ns.RemoveAt(i);
            }
        }
        return hint;
    }

    public static bool OpensWindowOnly(Notice n)
    {
        return n != null && n.Action != null;
    }

    public static int Lines(string text, Font f, int w)
    {
        Size size = Ui.Measure(text, f, w);
        // One line when the wrapped height is at most 1.5 times the height of "Ag"; anything
        // taller counts as two, never more.
        if (size.Height <= Ui.Measure("Ag", f).Height * 3 / 2)
            return 1;
        return 2;
    }

    public static int OffBtnW(string text)
    {
        return Ui.Measure(text, Ui.F(9f, true)).Width + Ui.D(BtnPad);
    }

    public static int SettingsSubW()
    {
        // For a 17-unit scroll bar this gives 464 − 23 − 32 − 42 − 16 = 351.
        return 464 - Math.Max(16, SystemInformation.VerticalScrollBarWidth + 6) - 32 - 42 - 16;
    }
}
