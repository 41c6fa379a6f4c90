using System;
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Security.Cryptography.X509Certificates;
using System.Management;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Web.Script.Serialization;

// Сообщение, текст которого подбирается по языку при показе.
internal class Msg {
    public readonly string Key; public readonly object[] Args;
    public Msg(string key, params object[] args) { Key = key; Args = args; }
    public string In(bool en) { return L.Fmt(Key, en, Args); }
    public string Ru() { return In(false); }
    public override string ToString() { return In(L.En); }
}

// Автопереход на прямой маршрут при сбоях обычного и откат с UDP на TCP.
// Чистая логика: замеры, показ окна и сеть — уровнем выше.
internal class AutoDirect {
    public const int AD_FAILS = 3;
    public const int AD_BACK = 3;
    public const int UDP_FAILS = 3;
    public static readonly TimeSpan MinStay = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan MinStaySwing = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan SwingWindow = TimeSpan.FromMinutes(10);

    public bool Active;                           // действует прямой (автопереход)
    public DateTime Since;                        // с какого времени действует
    public DateTime? LastBack;                    // когда вернулись в последний раз
    public int Fails;                             // счёт провалов (автопереход)
    public int ProbeOk;                           // проба: подряд успехов
    // UDP-откат: Udp — маршрут сейчас по UDP;
    // UdpFallback — откат на TCP случился, UdpFallSince — когда.
    public bool Udp;
    public bool UdpFallback;
    public DateTime UdpFallSince;
    public int UdpFails;

    // Замер обычного маршрута. Действие — только после 3 провалов подряд и при отвечающем прямом.
    // Провалы по UDP и по TCP считаются отдельно.
    public AdAct OnRoute(bool can, bool routeOk, bool directOk) {
        // While the direct route is active, route checks are ignored completely and no counter
        // moves. Fails therefore cannot build up during the direct period.
        if (Active) return AdAct.None;
        // When can is false, the route check does not apply, and both counters are cleared just as
        // they are on a success. A streak of failures never survives a pause or a success.
        if (!can || routeOk) { Fails = 0; UdpFails = 0; return AdAct.None; }
        if (Udp) {
            UdpFails++;
            // UdpFails keeps climbing past the threshold while direct does not answer. The first
            // check where direct answers then triggers the switch at once, with no fresh count of
            // three.
            if (UdpFails < UDP_FAILS || !directOk) return AdAct.None;  // нет прямого — и сдвигать нечего
            // On UDP, failures lead to dropping to TCP, never straight to the direct route. Fails
            // stays untouched here, so after the drop the route needs three TCP failures of its
            // own before it goes direct.
            return AdAct.ToTcp;
        }
        Fails++;
        // Same rule as for UDP. Fails can exceed AD_FAILS while direct is down, and the first
        // check where direct answers yields GoDirect.
        if (Fails < AD_FAILS || !directOk) return AdAct.None;
        return AdAct.GoDirect;
    }
    // Откат с UDP на TCP: счётчики с нуля, флаг отката запоминается.
    public void FallToTcp(DateTime now) {
        // Both counters are cleared so that the TCP count starts from zero. UdpFallSince is
        // recorded only here.
        Udp = false; UdpFallback = true; UdpFallSince = now; UdpFails = 0; Fails = 0;
    }
    // Попытка вернуть UDP после отката: снять флаг; true — если откат был.
    public bool RetryUdp() { bool r = UdpFallback; UdpFallback = false; UdpFails = 0; return r; }
    // Вход в прямой: отсчёт выдержки — с этого момента.
    public void Enter(DateTime now) { Active = true; Since = now; ProbeOk = 0; Fails = 0; }

    // Если вошли снова в пределах SwingWindow после возврата — выдержка длиннее.
    public TimeSpan MinStayNow {
        // Since is the time of the latest Enter, so the gap measured is from the last return to
        // the re-entry. Example: return at 12:01 and re-entry at 12:05 is a 4 minute gap, under
        // the 10 minute window, so the stay is 5 minutes. Re-entry at 12:12 is an 11 minute gap,
        // so the stay is 60 seconds. Before the first return, LastBack is null and the normal stay
        // applies.
        get { return (LastBack != null && (Since - LastBack.Value) < SwingWindow) ? MinStaySwing : MinStay; }
    }

    // Проба в прямом: возврат после 3 успехов подряд, но не раньше выдержки.
    public AdAct OnProbe(DateTime now, bool ok) {
        if (!Active) return AdAct.None;
        // A single failed probe resets the run, so only consecutive successes count.
        ProbeOk = ok ? ProbeOk + 1 : 0;
        // Both conditions must hold at the same time. Three successes inside the stay do not
        // return early, and once ProbeOk reaches 3 it keeps growing. The first successful probe
        // after the stay ends therefore returns. Example: probes at 15, 30 and 45 s reach 3, but
        // 45 s is under 60 s, so the return happens at the 60 s probe.
        if (ProbeOk < AD_BACK || (now - Since) < MinStayNow) return AdAct.None;
        return AdAct.Return;
    }

    // Время возврата записывается только при действительном выходе.
    public void Leave(DateTime now) { if (Active) { Active = false; LastBack = now; ProbeOk = 0; Fails = 0; } }

    public void ResetFails() { Fails = 0; UdpFails = 0; }

    public int Interval(bool visible) {
        // В прямом и в норме — раз в 15 с при открытом окне, раз в 30 с в фоне
        if (Active) return visible ? 15 : 30;
        // The UDP branch is checked before the general failure branch. Any UDP failure on the
        // current UDP route gives the 2 s interval, whether the window is visible or not.
        if (Udp && UdpFails > 0) return 2;       // после провала по UDP — замер через 2 с
        // The 10 s interval applies even in the background. The UdpFails check here catches
        // failures left over after Udp was switched off by other means than FallToTcp, which
        // clears them.
        if (Fails > 0 || UdpFails > 0) return 10;  // после сбоя — замер раз в 10 с
        return visible ? 15 : 30;
    }

    // Самопроверка логики без сети.
    public static string SelfTest(out bool ok) {
        var sb = new System.Text.StringBuilder();
        int bad = 0;
        Action<bool, string> ck = (cond, what) => {
            sb.AppendLine((cond ? "ok   " : "FAIL ") + what);
            if (!cond) bad++;
        };
        var t0 = new DateTime(2026, 10, 8, 12, 0, 0);

        // Провалы маршрута и переход на прямой
        var a = new AutoDirect();
        ck(a.OnRoute(true, false, true) == AdAct.None && a.Fails == 1, "1 провал — ничего");
        ck(a.Interval(false) == 10, "после провала замер через 10 с (в фоне тоже)");
        ck(a.OnRoute(true, false, true) == AdAct.None, "2 провала — ничего");
        ck(a.OnRoute(true, false, true) == AdAct.GoDirect, "3 провала, напрямую отвечает — напрямую");
        a = new AutoDirect();
        a.OnRoute(true, false, true); a.OnRoute(true, false, true);
        ck(a.OnRoute(true, true, true) == AdAct.None && a.Fails == 0, "успех сбрасывает счёт");
        ck(a.Interval(true) == 15 && a.Interval(false) == 30, "без провалов — 15 / 30 с (фон 30 с с 2.4.0)");
        ck(a.OnRoute(true, false, true) == AdAct.None, "снова 1 провал — ничего");
        a = new AutoDirect();
        for (int i = 0; i < 5; i++) a.OnRoute(true, false, false);
        ck(!a.Active && a.Fails == 5, "5 провалов без прямого — не переходим");
        ck(a.OnRoute(true, false, true) == AdAct.GoDirect, "прямой ожил при провале маршрута — напрямую");
        a = new AutoDirect();
        for (int i = 0; i < 5; i++) ck(a.OnRoute(false, false, true) == AdAct.None, "can=false, провал " + (i + 1) + " — ничего");
        ck(a.Fails == 0, "can=false — счёт 0");

        // Пробы в прямом и возврат после выдержки
        a = new AutoDirect();
        a.Enter(t0);
        ck(a.Interval(true) == 15 && a.Interval(false) == 30, "проба — 15 / 30 с");
        ck(a.OnProbe(t0.AddSeconds(15), true) == AdAct.None, "проба 1 — ничего");
        ck(a.OnProbe(t0.AddSeconds(30), true) == AdAct.None, "проба 2 — ничего");
        ck(a.OnProbe(t0.AddSeconds(45), true) == AdAct.None && a.ProbeOk == 3, "проба 3, но 45 с < 60 — ничего");
        ck(a.OnProbe(t0.AddSeconds(60), true) == AdAct.Return, "проба 4, 60 с — вернуться");
        a.Leave(t0.AddSeconds(60));
        ck(!a.Active && a.LastBack == t0.AddSeconds(60), "вышли, время возврата записано");
        a = new AutoDirect();
        a.Enter(t0);
        a.OnProbe(t0.AddSeconds(70), true); a.OnProbe(t0.AddSeconds(85), true);
        ck(a.OnProbe(t0.AddSeconds(100), false) == AdAct.None && a.ProbeOk == 0, "провал пробы — счёт 0");
        a.OnProbe(t0.AddSeconds(115), true); a.OnProbe(t0.AddSeconds(130), true);
        ck(a.OnProbe(t0.AddSeconds(145), true) == AdAct.Return, "снова 3 подряд после 60 с — вернуться");

        // Частые переходы: выдержка 5 мин
        a = new AutoDirect();
        a.Enter(t0);
        a.Leave(t0.AddMinutes(1));                // назад через минуту
        for (int i = 0; i < 3; i++) a.OnRoute(true, false, true);
        var t1b = t0.AddMinutes(5);
        a.Enter(t1b);
        // Re-entry 4 minutes after the return falls inside the 10 minute window, so the 5 minute
        // stay applies.
        ck(a.MinStayNow == MinStaySwing, "повторный сбой через 4 мин после возврата — выдержка 5 мин");
        var act = AdAct.None; var at = DateTime.MinValue;
        // The probes use the real 15 s step. The loop stops at the first Return, so the return
        // time comes out exactly at 300 s.
        for (int s = 15; s <= 600 && act == AdAct.None; s += 15) {
            act = a.OnProbe(t1b.AddSeconds(s), true);
            if (act == AdAct.Return) at = t1b.AddSeconds(s);
        }
        ck(act == AdAct.Return && (at - t1b) == TimeSpan.FromMinutes(5), "возврат ровно через 5 мин (" + (at - t1b) + ")");

        // Редкие переходы: обычная выдержка
        a = new AutoDirect();
        a.Enter(t0);
        a.Leave(t0.AddMinutes(1));
        a.Enter(t0.AddMinutes(12));               // сбой через 11 мин после возврата
        ck(a.MinStayNow == MinStay, "сбой через 11 мин после возврата — выдержка 60 с");

        // Остальное
        a = new AutoDirect();
        ck(a.OnProbe(t0, true) == AdAct.None, "проба вне автоперехода — ничего");
        a.Enter(t0);
        ck(a.OnRoute(true, false, true) == AdAct.None && a.Fails == 0, "замер маршрута в автопереходе — ничего");

        // Выход кнопкой: счётчики с нуля
        a = new AutoDirect();
        a.Enter(t0);
        a.OnProbe(t0.AddSeconds(15), true);
        a.Leave(t0.AddSeconds(20));
        ck(!a.Active && a.ProbeOk == 0 && a.Fails == 0, "выход кнопкой — счётчики 0");
        ck(a.OnRoute(true, false, true) == AdAct.None && a.OnRoute(true, false, true) == AdAct.None && a.OnRoute(true, false, true) == AdAct.GoDirect,
            "после выхода — снова 3 провала до перехода");

        // UDP-откат
        a = new AutoDirect();
        a.Udp = true;
        ck(a.OnRoute(true, false, true) == AdAct.None && a.UdpFails == 1 && a.Fails == 0, "UDP: 1 провал — ничего, счёт UDP");
        ck(a.Interval(false) == 2 && a.Interval(true) == 2, "UDP: после провала замер через 2 с");
        ck(a.OnRoute(true, false, true) == AdAct.None, "UDP: 2 провала — ничего");
        ck(a.OnRoute(true, false, true) == AdAct.ToTcp, "UDP: 3 провала, напрямую отвечает — обычный режим");
        a.FallToTcp(t0);
        ck(!a.Udp && a.UdpFallback && a.UdpFails == 0 && a.Fails == 0, "откат: UDP выкл, флаг отката, счётчики 0");
        ck(a.Interval(false) == 30, "после отката без провалов — фон 30 с");
        ck(a.OnRoute(true, false, true) == AdAct.None && a.OnRoute(true, false, true) == AdAct.None && a.OnRoute(true, false, true) == AdAct.GoDirect,
            "TCP после отката: 3 провала — автопереход");

        // UDP без отвечающего прямого — остаёмся на UDP
        a = new AutoDirect();
        a.Udp = true;
        for (int i = 0; i < 5; i++) a.OnRoute(true, false, false);
        ck(a.Udp && !a.UdpFallback && a.UdpFails == 5, "UDP: 5 провалов без прямого — остаёмся на UDP");
        ck(a.OnRoute(true, true, true) == AdAct.None && a.UdpFails == 0, "UDP: успех сбрасывает счёт");
        a.OnRoute(true, false, true); a.OnRoute(true, false, true);
        ck(a.OnRoute(false, false, true) == AdAct.None && a.UdpFails == 0, "UDP: маршрут выкл (can=false) — счёт 0");

        // Повтор UDP после отката
        a = new AutoDirect();
        a.Udp = true;
        for (int i = 0; i < 3; i++) a.OnRoute(true, false, true);
        a.FallToTcp(t0);
        ck(a.RetryUdp() && !a.UdpFallback && a.UdpFails == 0, "повтор UDP после отката — флаг снят");
        ck(!a.RetryUdp(), "повтор без отката — false (нечего повторять)");

        // В автопереходе замер UDP не учитывается
        a = new AutoDirect();
        a.Enter(t0);
        a.Udp = true;
        ck(a.OnRoute(true, false, true) == AdAct.None && a.UdpFails == 0, "автопереход: замер UDP не учитывается");

        ok = bad == 0;
        sb.AppendLine(ok ? "ИТОГ: все проверки прошли" : "ИТОГ: не прошло " + bad);
        return sb.ToString();
    }
}
