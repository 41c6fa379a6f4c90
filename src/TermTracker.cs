using System;
using System.Collections.Generic;

// Показанное состояние терминала: хорошее показываем сразу, плохое — только когда оно
// держится не меньше 20 с. Уведомление — если отказ держится не меньше 60 с, один раз
// на непрерывную цепочку отказа и не чаще раза в 10 минут.
class TermTracker {
    class Track {
        public TermState Shown, Cand;
        public DateTime CandSince;
        public DateTime BadSince = DateTime.MinValue;
        public bool Notified;           // в этой непрерывной цепочке шарик уже был
        public DateTime LastNotify = DateTime.MinValue;
    }
    readonly Dictionary<string, Track> tracks = new Dictionary<string, Track>();

    /// <summary>По пачке свежих замеров возвращает показанное; notify — кому впервые за
    /// цепочку устойчивый отказ (≥60 с, не чаще раза в 10 мин).</summary>
    public List<TermInfo> Update(DateTime now, List<TermInfo> fresh, out List<TermInfo> notify) {
        notify = new List<TermInfo>();
        var outp = new List<TermInfo>();
        var seen = new HashSet<string>();
        foreach (TermInfo c in fresh) {
            // NotRunning samples are not added to seen, so their track is reset below.
            if (c.State == TermState.NotRunning) continue;
            seen.Add(c.Id);
            Track t;
            if (!tracks.TryGetValue(c.Id, out t)) { t = new Track(); tracks[c.Id] = t; }
            // CandSince restarts on every change of raw state. Switching between two bad states
            // therefore restarts the hold before the new one is shown.
            if (c.State != t.Cand) { t.Cand = c.State; t.CandSince = now; }
            bool bad = Terminals.Bad(c.State);
            if (!bad) t.Shown = c.State;
            else if (t.Shown != c.State && (now - t.CandSince).TotalSeconds >= Terminals.HoldBadSeconds) t.Shown = c.State;
            // устойчивость отказа — по настоящему состоянию, уведомление — по показанному
            if (bad) { if (t.BadSince == DateTime.MinValue) { t.BadSince = now; t.Notified = false; } }
            else { t.BadSince = DateTime.MinValue; t.Notified = false; }
            // This needs both the raw and the shown state to be bad. BadSince counts from the
            // first bad sample, even when the kind of failure changes.
            if (bad && Terminals.Bad(t.Shown) && !t.Notified && (now - t.BadSince).TotalSeconds >= Terminals.NotifyAfterSeconds
                && (now - t.LastNotify).TotalMinutes >= Terminals.NotifyEveryMinutes) {
                // LastNotify survives across chains and resets, so the 10-minute spacing also
                // holds for a terminal that restarted.
                t.Notified = true; t.LastNotify = now;
                TermInfo q = c.Copy(); q.State = t.Shown; notify.Add(q);
            }
            if (t.Shown != TermState.NotRunning) { TermInfo q2 = c.Copy(); q2.State = t.Shown; outp.Add(q2); }
        }
        // Terminals absent from the batch keep their track and LastNotify. Only the states and the
        // chain are cleared.
        foreach (var kv in tracks)
            if (!seen.Contains(kv.Key)) { kv.Value.Shown = TermState.NotRunning; kv.Value.Cand = TermState.NotRunning; kv.Value.BadSince = DateTime.MinValue; }
        return outp;
    }
}
