using System;
using System.Collections.Generic;

//  Счётчик пингов за последний час: медиана, p95 и число провалов для строки в плашке.
internal class RouteHour {
    public const int Minutes = 60;  //  окно
    public const int MinOk = 5;     //  меньше — цифр не показываем
    public const int Cap = 1000;    //  предохранитель памяти

    List<DateTime> ts = new List<DateTime>();
    List<long> ms = new List<long>();   //  -1 — пинг не дошёл

    public int Count { get { return ts.Count; } }

    /// <summary>
    /// Over Cap the oldest entries go first, both lists in step; then Trim drops those older than
    /// an hour.
    /// </summary>
    public void Add(DateTime utc, long v) { ts.Add(utc); ms.Add(v); while (ts.Count > Cap) { ts.RemoveAt(0); ms.RemoveAt(0); } Trim(utc); }
    public void Clear() { ts.Clear(); ms.Clear(); }

    //  Один замер: r — время ответа, d — признак, что провал засчитывается. Ни того, ни другого — замер не идёт в статистику.
    public bool AddCycle(DateTime utc, long r, long d) { return AddCycle(utc, r, d, true); }

    //  failOk — false, пока провал ещё не считается (см. HourWarmup).
    public bool AddCycle(DateTime utc, long r, long d, bool failOk)
    {
        if (r >= 0) { Add(utc, r); return true; }
        // A failure is stored as -1, so it counts in fail but never in median or p95.
        if (d >= 0 && failOk) { Add(utc, -1); return true; }
        return false;
    }

    void Trim(DateTime now)
    {
        // Walks backwards so RemoveAt never shifts entries not yet checked. Entries over a minute
        // ahead of now (clock moved back) are dropped too.
        for (int i = ts.Count - 1; i >= 0; i--)
            if ((now - ts[i]).TotalMinutes > Minutes || ts[i] > now.AddMinutes(1)) { ts.RemoveAt(i); ms.RemoveAt(i); }
    }

    //  Медиана — средний элемент или округлённое среднее двух средних; p95 = ceil(0.95n)-й по порядку.
    public void Stats(DateTime now, out long median, out long p95, out int ok, out int fail)
    {
        Trim(now);
        var s = new List<long>(); fail = 0;
        for (int i = 0; i < ms.Count; i++) if (ms[i] >= 0) s.Add(ms[i]); else fail++;
        ok = s.Count; median = p95 = 0;
        // With no successful pings, median and p95 stay 0.
        if (ok == 0) return;
        s.Sort();
        // An even count rounds half up. Example: 10, 20, 30, 41 gives (20+30+1)/2 = 25.
        median = ok % 2 == 1 ? s[ok / 2] : (s[ok / 2 - 1] + s[ok / 2] + 1) / 2;
        int rank = (int)Math.Ceiling(0.95 * ok);
        // Example: 20 values give rank 19, so s[18]. A single value gives rank 1, so s[0].
        p95 = s[Math.Max(0, Math.Min(ok, rank) - 1)];
    }

    //  Строка в плашку; при малом числе замеров — текст «мало данных», провалы дописываются всегда.
    public string Text(DateTime now)
    {
        long med, p95; int ok, fail;
        Stats(now, out med, out p95, out ok, out fail);
        string s = ok < MinOk ? L.T("hour_few") : L.F("hour_line", med, p95);
        if (fail > 0) s += L.F("hour_fails", fail);
        return s;
    }
}
