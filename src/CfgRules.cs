using System;
using System.Collections.Generic;

internal static class CfgRules {
  public const string ResumeWhy = "после сна";
  public const int RetryEverySec = 30;

  // After sleep the device states read True in the same frame sleep is
  // reported, so the wait in ResumeTick can bail before anything is done. A
  // kick that fails is re-armed after RetryEverySec.
  public class ResumeRetry {
    public bool Pending;
    public DateTime Next = DateTime.MinValue;
    public int Deferred;

    public bool Try(DateTime now, bool cfgFailed, bool measuredOk, bool busy,
                    bool signedIn, double sinceCfgSec, Func<bool> kick) {
      // The error check is here, not in ResumeRetryTick: that tick runs several
      // seconds after device states settle, so by then the route can be down
      // again and gating on it would leave the retry pending forever.
      if (!Pending) return false;
      if (!cfgFailed) { Pending = false; Deferred = 0; return false; }
      // A Next more than RetryEverySec ahead, as after the clock is set back, is ignored: with
      // Next 12:05:00 and now 12:00:00 the attempt goes ahead.
      if (now < Next && Next - now <= TimeSpan.FromSeconds(RetryEverySec))
        return false;
      // Pending and cfgFailed were checked above, so both pass as true.
      if (!ResumeRetryDue(true, true, measuredOk, busy, signedIn, sinceCfgSec))
        return false;
      if (kick()) { Pending = false; Deferred = 0; return true; }
      // Only a failed kick sets Next, and Deferred counts failures since the last success or
      // clear.
      Next = now.AddSeconds(RetryEverySec);
      Deferred++;
      return false;
    }

    public void Reset() { Pending = false; Deferred = 0; Next = DateTime.MinValue; }
  }

  public static bool ResumeRetryDue(bool pending, bool cfgFailed,
                                    bool measuredOk, bool busy, bool signedIn,
                                    double sinceCfgSec) {
    // The last refresh must be at least 30 s old, so 29.9 is not due.
    return pending && cfgFailed && measuredOk && !busy && signedIn
           && sinceCfgSec >= RetryEverySec;
  }

  // Checks the request that was just started is still in flight and that its
  // reason is the one given, so a reply that arrived first and started its
  // own request is not reported as a failed kick.
  public static bool KickStarted(bool busyAfter, string kickWhyAfter,
                                 string why) {
    return busyAfter && kickWhyAfter == why;
  }

  // A refresh reply is only judged for the one that was sent last.
  public static bool OwnCfgReply(int seq, int seqNow) { return seq == seqNow; }

  // A refresh that replaces an in-flight one must carry its own reason, or
  // an error from the replaced one is judged against the new one.
  public static int NewCfgReq(ref int seq, ref string kickWhy, string why) {
    kickWhy = why;
    // The new number is returned, and OwnCfgReply later compares against it.
    return ++seq;
  }

  // Clears a resume reason and reports it; returns true once when another
  // attempt is owed and the user is signed in, clearing the flag, so the
  // waiter makes exactly one extra attempt.
  public static bool StuckAfter(ref bool again, ref string kickWhy,
                                bool signedIn, out bool resumeMark) {
    // Only the resume reason is cleared, and resumeMark is reported even when no extra attempt is
    // owed.
    resumeMark = kickWhy == ResumeWhy;
    if (resumeMark) kickWhy = null;
    if (!again || !signedIn) return false;
    again = false;
    return true;
  }

  // A failed login re-reads the config; the buttons must follow or they stay
  // locked until the next refresh.
  public static bool StaleStartButtons(int gen, int genNow, bool formBusy) {
    return gen == genNow && !formBusy;
  }

  // A login that returned before an older config request can finish on top
  // of it. The older one must not write state: the tray would then offer
  // "Log in" under a displayed account.
  public static bool LoginStartFresh(int seqAtStart, int seqNow,
                                     bool haveToken) {
    return seqAtStart == seqNow && !haveToken;
  }

  // Per-reason throttle: each reason logs at most every 5 minutes, with the
  // count of entries skipped in between.
  public class SkipLog {
    public const int EverySec = 300;
    readonly Dictionary<string, DateTime> last = new Dictionary<string, DateTime>();
    readonly Dictionary<string, int> hidden = new Dictionary<string, int>();

    public bool Allow(string why, DateTime now, out int hiddenBefore) {
      hiddenBefore = 0;
      string w = why ?? "";
      DateTime prev;
      if (last.TryGetValue(w, out prev) && now >= prev
          && (now - prev).TotalSeconds < EverySec) {
        int h; hidden.TryGetValue(w, out h); hidden[w] = h + 1; return false;
      }
      // hiddenBefore gets the count skipped since this reason last logged.
      if (hidden.TryGetValue(w, out hiddenBefore)) hidden.Remove(w);
      // At 32 tracked reasons a new one clears all of them and their skip counts.
      if (last.Count >= 32 && !last.ContainsKey(w)) { last.Clear(); hidden.Clear(); }
      last[w] = now; return true;
    }

    // A failed or deferred pass must not run its successor unlogged.
    public void Passed(string why) {
      string w = why ?? "";
      last.Remove(w); hidden.Remove(w);
    }
  }
}
