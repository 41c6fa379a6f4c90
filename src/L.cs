/*
 * Provides Russian and English text for the interface, plus a few helpers that depend on the
 * language: date formatting, route node names and a server-count phrase with Russian plural
 * endings. The flat Table of key, Russian and English triples is turned into a dictionary once,
 * when the type is first used. Every lookup goes through Get, which falls back to the key itself
 * when there is no entry. The shared static flag En picks the language for T, F, Date, Node and
 * ExitIps. Use recomputes En from the lang setting, and for "system" it asks the Windows UI
 * language. Until Use runs, En stays false, so text comes out in Russian.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

/// <summary>
/// A static class, so it has no instances. The language state lives in the static fields En and
/// Setting and is shared by every caller in the process. The lookup dictionary is built from Table
/// during type initialization.
/// </summary>
static class L
{
    /// <summary>
    /// String constants for route groups. In this class only GroupReserve is tested, in Node, where
    /// a node equal to "reserve" is shown as the emergency-entry text instead of a per-node name.
    /// </summary>
    public const string GroupMain = "main", GroupAlt = "alt", GroupReserve = "reserve";
    /// <summary>
    /// False selects index 0 of each entry (Russian) and true selects index 1 (English). The
    /// default is false, so until Use runs every lookup returns Russian text, even when Setting
    /// says "system" on an English Windows.
    /// </summary>
    public static bool En;
    // Код языка.
    public static string Code { get { return En ? "en" : "ru"; } }

    // Язык Windows — по нему выбирается русский или английский, если настройка lang=system.
    public static bool SystemRu()
    {
        // Any exception while reading the culture is caught and makes the method return true. A
        // failure therefore falls back to a Russian interface rather than English.
        try
        {
            // The two-letter ISO 639-1 code of the current UI culture, for example "uk" for a
            // Ukrainian Windows display language.
            string c = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            // Four codes count as Russian-reading: ru, uk, be and kk. Any other code, for example
            // "de" or "en", makes this return false, and with the "system" setting the interface
            // becomes English.
            return c == "ru" || c == "uk" || c == "be" || c == "kk";
        }
        catch (Exception) { return true; }
    }

    /// <summary>
    /// Holds the lang setting after Use has normalized it, so it is always one of the three values
    /// in Keys once Use has run. Its initial value "system" does not by itself update En.
    /// </summary>
    public static string Setting = "system";
    /// <summary>
    /// The three setting values that Use keeps, in this order. Any other input to Use becomes
    /// "system".
    /// </summary>
    public static readonly string[] Keys = { "system", "ru", "en" };

    // Разбор настройки lang: "ru", "en" или "system" (всё остальное — "system") и пересчет
    // языка интерфейса. Что угодно другое — к "system".
    public static bool Use(string setting)
    {
        // The comparison is exact and case-sensitive. "EN", null, an empty string or "de" all
        // become "system". Only the exact strings "ru" and "en" are kept.
        Setting = setting == "ru" || setting == "en" ? setting : "system";
        // Worked example: Setting "system" on a machine whose UI culture is "de" gives SystemRu
        // false, so english is true. With "system" on a "kk" culture, SystemRu is true, so english
        // is false. "en" forces English and "ru" forces Russian, whatever the Windows language is.
        bool english = Setting == "en" || (Setting == "system" && !SystemRu());
        // The change is measured against the old En before it is overwritten. If the assignment
        // below came first, changed would always be false.
        bool changed = english != En;
        En = english;
        // Returns true only when the interface language actually flips. Calling Use("ru") while En
        // is already false returns false, even if Setting itself changed from "system" to "ru".
        return changed;
    }
    /// <summary>
    /// Reads the current fields and reports no validation. After Use("system") on an English
    /// Windows it yields "system → en". Before Use has run it shows "system → ru", because En still
    /// holds its default.
    /// </summary>
    public static string Describe() { return Setting + " → " + Code; }

    /// <summary>
    /// Turns the flat Table into the lookup dictionary. Each entry maps a key to a two-element
    /// array of Russian at index 0 and English at index 1, the order Get relies on.
    /// </summary>
    static Dictionary<string, string[]> Build()
    {
        // The dictionary uses the default string comparer, so keys are matched exactly and
        // case-sensitively: "Yes" does not find "yes".
        var d = new Dictionary<string, string[]>();
        // Steps three items at a time. The condition i + 2 < Length only accepts complete triples,
        // so one or two leftover strings at the end of Table would be ignored rather than read
        // past the array. Assigning through the indexer means a key that appears twice keeps its
        // later translation without throwing.
        for (int i = 0; i + 2 < Table.Length; i += 3)
            d[Table[i]] = new[] { Table[i + 1], Table[i + 2] };
        // The result is stored once in map and is not modified anywhere in this class afterwards.
        return d;
    }

    /// <summary>
    /// Tells whether a key has its own translation, as opposed to Get's fallback of returning the
    /// key itself.
    /// </summary>
    public static bool Has(string key)
    {
        // Exact, case-sensitive match. A null key makes the dictionary throw
        // ArgumentNullException, which is why Node checks node for null before building a key from
        // it.
        return map.ContainsKey(key);
    }
    /// <summary>
    /// Lists every key that has a translation.
    /// </summary>
    public static IEnumerable<string> AllKeys()
    {
        // Returns the dictionary's own key collection rather than a copy. Its enumeration order is
        // whatever the dictionary yields and is not promised to follow Table.
        return map.Keys;
    }
    /// <summary>
    /// Looks up a key in an explicitly chosen language, ignoring En, and performs no {0}
    /// substitution. Placeholders in the text come back literally.
    /// </summary>
    public static string Text(string key, bool en)
    {
        // A missing key returns the key itself, as with T.
        return Get(key, en);
    }

    /// <summary>
    /// The single lookup used by Text, T and Fmt. All fallback behaviour for unknown keys is
    /// decided here.
    /// </summary>
    static string Get(string key, bool en)
    {
        // Receives the Russian and English pair when the key is found.
        string[] v;
        // The language flag is turned into an index, false to 0 and true to 1. An unknown key is
        // returned unchanged, for example T("unknown_key") gives "unknown_key", so a missing
        // translation shows the raw key instead of failing.
        return map.TryGetValue(key, out v) ? v[en ? 1 : 0] : key;
    }

    // Текст на текущем языке; ключ без перевода вернется сам.
    public static string T(string key)
    {
        // The language is read from En at the moment of the call, so strings fetched before Use
        // changes En keep the old language.
        return Get(key, En);
    }
    // T с подстановкой {0}, {1}…
    public static string F(string key, params object[] args)
    {
        // Formats in the current language. With En true, F("val_ms", 42) picks "{0} ms" and
        // returns "42 ms".
        return Fmt(key, En, args);
    }
    /// <summary>
    /// Formats in Russian no matter what En holds.
    /// </summary>
    public static string Ru(string key, params object[] args)
    {
        // Passing false also makes any Msg arguments render through In(false), so the whole result
        // stays in one language.
        return Fmt(key, false, args);
    }
    /// <summary>
    /// Shared formatter for F and Ru. It resolves the template, converts the arguments, then
    /// substitutes them, and degrades to the bare template instead of throwing.
    /// </summary>
    internal static string Fmt(string key, bool en, object[] args)
    {
        // If the key has no entry, the key itself becomes the format string, so any braces in an
        // unknown key are treated as placeholders.
        var fmt = Get(key, en);
        // With null or no arguments the template is returned as is, placeholders included.
        // F("val_ms") in Russian gives "{0} мс".
        if (args == null || args.Length == 0) return fmt;
        // A fresh array receives the converted arguments, so the caller's params array is left
        // unchanged.
        var a = new object[args.Length];
        // Each argument is examined separately, so Msg values and plain values can be mixed in one
        // call.
        for (int i = 0; i < args.Length; i++)
        {
            // The as cast yields null both for null arguments and for anything that is not a Msg.
            // Such arguments are passed through untouched.
            var m = args[i] as Msg;
            // A Msg argument is replaced by its In(en) result, using the same language flag as the
            // outer template. Other values, including null, keep their original object.
            a[i] = m != null ? (object)m.In(en) : args[i];
        }
        // InvariantCulture fixes how numbers are rendered, with "." as the decimal separator in
        // both languages. string.Format throws FormatException when a template names an index
        // beyond the supplied arguments, such as "{1}" with one argument, or has unbalanced
        // braces. The handler then returns the template without substitution.
        try { return string.Format(CultureInfo.InvariantCulture, fmt, a); }
        catch (FormatException) { return fmt; }   // повреждённый перевод — показать без подстановки
    }
    // Дата в нужном языке: 26.05.2026 / 26 May 2026.
    public static string Date(DateTime d)
    {
        // In English the date is formatted as day without a leading zero, abbreviated month name
        // and four-digit year, using invariant month names. In Russian it is formatted as
        // two-digit day, two-digit month and four-digit year separated by dots. The Russian branch
        // passes no culture, so the current culture is used.
        return En ? d.ToString("d MMM yyyy", CultureInfo.InvariantCulture)
                  : d.ToString("dd.MM.yyyy");
    }
    /// <summary>
    /// Picks the display name for a route node. The order of the checks matters: the reserve group,
    /// then a per-node translation, then the exit case, then raw values.
    /// </summary>
    public static string Node(string node, string serverLabel)
    {
        // "reserve" is handled first, so it shows the emergency-entry text even if a
        // "node_reserve" key were added later.
        if (node == GroupReserve) return T("group_reserve");
        // The null check guards Has, since a null key would throw. For example node "khv2" finds
        // "node_khv2" and becomes "Маршрут 2" or "Route 2". A node literally named "exit" also
        // matches here and gets the exit text.
        if (node != null && Has("node_" + node)) return T("node_" + node);
        // A node "tokyo", or a server label of "Токио" or "Tokyo" in either spelling, maps to the
        // node_exit text. The label test lets an unknown or null node still be recognised by its
        // label.
        if (node == "tokyo" || serverLabel == "Токио" || serverLabel == "Tokyo") return T("node_exit");
        // The final fallback prefers the server label, then the node string, then a dash. With
        // both null the result is "—", so the method never returns null.
        return serverLabel ?? node ?? "—";
    }
    // Хвост «{0} (N серверов, авто)» / «{0} (N servers, auto)».
    public static string ExitIps(string names, int n)
    {
        // The last digit and the last two digits of n drive the Russian plural rule. For n = 23
        // they are 3 and 23. For n = 112 they are 2 and 12.
        int m1 = n % 10, m2 = n % 100;
        // "few" covers last digits 2 to 4 except the teens 12 to 14. So 3 and 22 are few, while
        // 12, 13, 5 and 11 are not. Counts ending in 1, such as 1 or 21, also fall to the other
        // branch. A negative n gives a negative remainder and also falls to the other branch.
        bool few = m1 >= 2 && m1 <= 4 && (m2 < 12 || m2 > 14);
        // The choice only changes the Russian wording, "сервера" or "серверов", because both
        // English templates read "servers". F uses the current En, and names fills {0} while n
        // fills {1}. In Russian, n = 3 with names "A" gives "A (3 сервера, авто)".
        return F(few ? "exit_ips_few" : "exit_ips_many", names, n);
    }

    /// <summary>
    /// A flat array of triples in the order key, Russian text, English text. Build relies on that
    /// exact stride of three: a missing or extra string shifts every later entry into the wrong
    /// slot. Lines starting with // are source comments, not array items. Because F and Ru pass the
    /// same arguments to either language, the Russian and English texts of one key should use the
    /// same placeholder indexes.
    /// </summary>
    static readonly string[] Table = {
        "ms", "мс", "ms",
        "yes", "да", "yes",
        "no", "нет", "no",
        "node_khv", "Маршрут 1", "Route 1",
        "node_khv2", "Маршрут 2", "Route 2",
        "node_cloud1", "Маршрут 3", "Route 3",
        "node_vvo", "Маршрут 4", "Route 4",
        "node_cloud2", "Маршрут 5", "Route 5",
        "node_cloud3", "Маршрут 6", "Route 6",
        "node_cloud4", "Маршрут 7", "Route 7",
        "node_exit", "у серверов бирж", "next to the exchanges",
        "already_running", "DalroTec уже запущен — значок у часов в правом нижнем углу (может быть под стрелкой ^).", "DalroTec is already running — look for its icon in the system tray, bottom right (it may be under the ^ arrow).",
        "ver_label", "версия {0}", "version {0}",
        "test_suffix", " · тест", " · test",
        // ---- Настройки и трей ----
        "btn_settings", "Настройки", "Settings",
        "btn_done", "Готово", "Done",
        "tray_open", "Открыть", "Open",
        "tray_route_off", "Выключить маршрут", "Turn route off",
        "tray_route_on", "Включить маршрут", "Turn route on",
        "tray_restart", "Перезапустить", "Restart",
        "tray_quit", "Выйти из программы", "Quit DalroTec",
        "tray_starting", "DalroTec: запуск…", "DalroTec: starting…",
        "tray_tip", "DalroTec: {0}", "DalroTec: {0}",
        "tray_tip_off", "маршрут выключен", "route off",
        // ---- Главный экран ----
        "hero_not_set", "Маршрут не настроен", "Route not set up",
        "hero_no_key", "нет ключа маршрута", "No route key",
        "hero_sign_in_hint", "войдите в аккаунт — DalroTec получит ключ сам", "Sign in and DalroTec will get your key",
        "hero_on", "Маршрут включён", "Route on",
        "hero_off", "Маршрут выключен", "Route off",
        "hero_no_conn", "Нет соединения", "No connection",
        "hero_proxy_dead", "Прокси не отвечает", "Proxy not responding",
        "hero_access_ended", "доступ закончился — продлите в боте @fastroutebot", "Access expired — renew in @fastroutebot",
        "hero_access_blocked", "доступ закрыт — вопросы @fastroutesupport или support@fastroute.example", "Access blocked — contact @fastroutesupport or support@fastroute.example",
        "hero_access_ended_site", "доступ закончился — продлите в профиле на сайте", "Access expired — renew in your profile on the website",
        "hero_no_trial", "Пробного доступа ещё нет", "No trial access yet",
        "hero_check_net", "проверьте интернет; статус узлов — в канале @fastroutenews", "Check your internet; server status: @fastroutenews",
        "hero_direct", "терминал идёт напрямую, без нашего сервера", "Terminal connects directly, not through our servers",
        "hero_working", "Работает", "Working",
        "hero_working_ms", "Работает · Binance {0} мс", "Working · Binance {0} ms",
        "hero_checking", "Проверяем…", "Checking…",
        "hero_ad", "Напрямую — маршрут недоступен", "Direct — route is down",
        "hero_ad_detail", "проверяем входы: {0} из {1}", "checking entries: {0} of {1}",
        "hero_udp_fallback", "UDP не проходит — DalroTec работает в обычном режиме", "UDP doesn't get through — DalroTec works in the normal mode",
        "hero_hint", "Прокси для терминала: HTTP 127.0.0.1:{0}", "Terminal proxy: HTTP 127.0.0.1:{0}",
        "term_full", "{0} — весь поток через DalroTec", "{0} — full stream via DalroTec",
        "term_orders", "{0} — через DalroTec только заявки, лента напрямую", "{0} — only orders via DalroTec, market data direct",
        "term_orders_sub", "Включите прокси и для ленты (маркет-даты)", "Turn on the proxy for market data too",
        "term_orders_sub_vataga", "В подключении биржи выберите режим прокси «Весь поток»", "In the exchange connection, set proxy mode to “Full stream”",
        "term_orders_sub_tiger", "Включите галочку «Использовать прокси для маркет дата»", "Turn on “Use proxy for market data”",
        "term_direct", "{0} идёт напрямую, мимо DalroTec", "{0} goes direct, bypassing DalroTec",
        "term_direct_sub", "Включите в терминале прокси HTTP 127.0.0.1:{0}", "Set proxy HTTP 127.0.0.1:{0} in the terminal",
        "term_notconn", "{0} не подключён к DalroTec", "{0} is not connected to DalroTec",
        "term_notconn_sub", "Укажите в терминале прокси HTTP 127.0.0.1:{0}", "Set proxy HTTP 127.0.0.1:{0} in the terminal",
        "term_1080_sub", "Порт 1080 занят другой программой — укажите в терминале порт {0}", "Port 1080 is used by another app — set port {0} in your terminal",
        "term_routeoff", "{0} подключён, но маршрут выключен — идёт напрямую", "{0} is connected, but the route is off — going direct",
        "term_routedirect", "{0} подключён; автопереход — сейчас напрямую", "{0} is connected; auto-switch — direct for now",
        "term_down", "{0} — маршрут не запущен", "{0} — the route is not running",
        "term_conn", "{0} — подключена к DalroTec", "{0} — connected to DalroTec",
        "term_none", "Торговый терминал не запущен", "No trading terminal is running",
        "term_fix", "Как настроить", "How to set up",
        "term_more", "и ещё {0}", "and {0} more",
        "ts_full", "весь поток", "full stream",
        "ts_orders", "только заявки", "orders only",
        "ts_direct", "напрямую!", "direct!",
        "ts_notconn", "не подключён!", "not connected!",
        "ts_routeoff", "маршрут выкл.", "route off",
        "ts_routedirect", "сейчас напрямую", "direct for now",
        "ts_down", "ждёт маршрут", "waiting for route",
        "ts_conn", "подключена", "connected",
        // ---- Уведомления ----
        "b_term_direct", "{0} идёт мимо DalroTec", "{0} bypasses DalroTec",
        "b_term_direct_text", "В терминале не указан прокси DalroTec. Укажите HTTP 127.0.0.1:{0} — инструкция в окне DalroTec.", "DalroTec proxy isn't set in the terminal. Set HTTP 127.0.0.1:{0} — instructions in the DalroTec window.",
        "b_term_orders", "{0}: лента идёт напрямую", "{0}: market data goes direct",
        "b_term_orders_text", "Через DalroTec идут только заявки. Включите прокси для всего потока (в Vataga — режим «Весь поток»).", "Only orders go via DalroTec. Use the proxy for the full stream (in Vataga — “Full stream” mode).",
        // ---- Строка состояния сети ----
        "d_terms", "Терминалы: ", "Terminals: ",
        "d_terms_other", "; других программ через прокси: {0}", "; other programs via the proxy: {0}",
        // ---- Колонка «Маршрут» ----
        "power_on", "ВКЛ", "ON",
        "power_off", "ВЫКЛ", "OFF",
        "entry_missing", "входа «{0}» нет в ключе — работаем на «авто»", "Entry “{0}” isn’t in your key — using Auto",
        "tile_route", "Binance Futures · через маршрут", "Binance Futures · via route",
        "tile_route_off", "Через маршрут · выключен", "Via route · off",
        "tile_direct", "Binance Futures · напрямую", "Binance Futures · direct",
        "no_answer", "нет ответа", "no response",
        "val_ms", "{0} мс", "{0} ms",
        // ---- График ----
        "graph_title", "Задержка за 10 минут, мс", "Latency, last 10 min, ms",
        "graph_route", "маршрут", "route",
        "graph_direct", "напрямую", "direct",
        "graph_m10", "−10 мин", "−10 min",
        "graph_m5", "−5 мин", "−5 min",
        "graph_now", "сейчас", "now",
        "graph_wait", "первый замер — через несколько секунд", "First measurement in a few seconds",
        "graph_toggle", "График за 10 минут", "10-minute chart",
        "hour_line", "За час через маршрут: обычно {0} мс, худшее {1} мс", "Last hour via route: typical {0} ms, worst {1} ms",
        "hour_fails", ", без ответа: {0}", ", no answer: {0}",
        "hour_few", "За час: пока мало замеров", "Last hour: not enough measurements yet",
        // ---- Предупреждения о VPN ----
        "vpnw_title", "Включён VPN — задержка может вырасти", "VPN is on — latency may grow",
        "vpnw_bad_body", "VPN «{0}» включён, и DalroTec не может идти мимо него — задержка будет выше. Выключите VPN на время торговли или откройте «Проверить связь».", "VPN “{0}” is on and DalroTec can’t bypass it — latency will be higher. Turn the VPN off while trading or open “Check connection”.",
        "vpnw_proxy_title", "Включён системный прокси", "A system proxy is on",
        "vpnw_proxy_body", "Включён системный прокси {0}. Терминал может идти через него, а не через DalroTec. Укажите в терминале прокси 127.0.0.1:{1}.", "A system proxy {0} is on. Your terminal may use it instead of DalroTec. Set proxy 127.0.0.1:{1} in your terminal.",
        "vpnw_check", "Проверить связь", "Check connection",
        "vpnw_ok", "Понятно", "Got it",
        "vpnw_short", "⚠ VPN включён — подробнее", "⚠ VPN is on — details",
        "vpnw_short_proxy", "⚠ Системный прокси включён — подробнее", "⚠ System proxy is on — details",
        "vpnw_toast", "Включён VPN «{0}» — задержка может вырасти. Подсказка — в окне DalroTec.", "VPN “{0}” is on — latency may grow. See the tip in the DalroTec window.",
        "vpnw_toast_proxy", "Включён системный прокси {0} — терминал может идти мимо DalroTec. Подсказка — в окне DalroTec.", "System proxy {0} is on — your terminal may bypass DalroTec. See the tip in the DalroTec window.",
        "vpnw_soft_title", "VPN включён — DalroTec работает мимо него", "VPN is on — DalroTec bypasses it",
        "vpnw_soft_body", "Маршрут до биржи идёт мимо VPN, задержка не страдает. Соединения терминала, которые идут не через прокси 127.0.0.1:{1}, пойдут через VPN — проверьте, что в терминале указан прокси DalroTec.", "The route to the exchange bypasses the VPN, so latency is not affected. Terminal connections that don't use the 127.0.0.1:{1} proxy will go through the VPN — make sure the DalroTec proxy is set in your terminal.",
        "vpnw_soft_short", "✓ VPN включён — подробнее", "✓ VPN is on — details",
        "vpnw_soft_toast", "VPN «{0}» включён — DalroTec работает мимо него. Проверьте, что в терминале указан прокси DalroTec.", "VPN “{0}” is on — DalroTec bypasses it. Make sure the DalroTec proxy is set in your terminal.",
        "vpnw_proxy_ok_title", "Системный прокси включён — терминалы идут через DalroTec", "System proxy is on — terminals go through DalroTec",
        "vpnw_proxy_ok_body", "Системный прокси {0} включён, но найденные терминалы идут через DalroTec — всё в порядке. Если запустите другой терминал, проверьте, что в нём указан прокси 127.0.0.1:{1}.", "System proxy {0} is on, but the terminals found go through DalroTec — all good. If you start another terminal, make sure it uses the 127.0.0.1:{1} proxy.",
        "vpnw_proxy_ok_short", "✓ Системный прокси включён — подробнее", "✓ System proxy is on — details",
        // ---- Нижняя строка адреса ----
        "row_addr", "Адрес для терминала", "Terminal proxy address",
        "addr_1080", "127.0.0.1:1080 (подходит и {0})", "127.0.0.1:1080 ({0} works too)",
        "addr_1080_busy", "127.0.0.1:{0} · 1080 занят", "127.0.0.1:{0} · 1080 busy",
        "copy", "Копировать", "Copy",
        "copy_done", "Скопировано", "Copied",
        // ---- Строки «О сервере» (колонка справа) ----
        "row_entry", "Вход", "Entry",
        "row_exit", "Выход", "Exit",
        "row_vpn", "VPN на компьютере", "VPN on this computer",
        "row_access", "Доступ", "Access",
        "row_account", "Аккаунт", "Account",
        "entry_route_off", "маршрут выключен", "route off",
        "entry_auto", "Авто", "Auto",
        "entry_auto_best", "Авто (лучший выбор)", "Auto (best choice)",
        "group_reserve", "Аварийный вход", "Emergency entry",
        "entry_auto_now", "Авто — сейчас {0}", "Auto — now {0}",
        "entry_manual", "{0} (выбран вручную)", "{0} (manual)",
        "entry_udp", "{0} · UDP", "{0} · UDP",
        "exit_ips_few", "{0} ({1} сервера, авто)", "{0} ({1} servers, auto)",
        "exit_ips_many", "{0} ({1} серверов, авто)", "{0} ({1} servers, auto)",
        // ---- VPN на компьютере и Доступ ----
        "vpn_none", "нет", "none",
        "vpn_bypass", "обходим ({0})", "bypassed ({0})",
        "vpn_cant", "не удалось обойти ({0})", "can’t bypass ({0})",
        "access_ended", "закончился", "expired",
        "access_blocked", "закрыт", "blocked",
        "access_until", "до {0}", "until {0}",
        "access_installer", "по ключу из установщика", "installer key",
        "access_none", "нет", "none",
        "acc_survey", "📝 Опрос недели — +1 день", "📝 Weekly survey — +1 day",
        "acc_renew", "Продлить", "Renew",
        "acc_signed_in", "вход выполнен", "signed in",
        "acc_signed_out", "вход не выполнен", "not signed in",
        "sign_out", "Выйти", "Sign out",
        "sign_in", "Войти", "Sign in",
        "sign_out_all", "Выйти везде", "Sign out all",
        "a_all_title", "Выйти на всех устройствах", "Sign out everywhere",
        "a_all_sub", "Отключит программу на всех компьютерах", "Signs DalroTec out on all computers",
        // ---- Диагностика и помощь ----
        "btn_restart", "Перезапустить", "Restart",
        "btn_setup", "Настройка терминала", "Terminal setup",
        "btn_diag", "Диагностика", "Diagnostics",
        "btn_help", "Помощь", "Help",
        // ---- Баннер доступа ----
        "n_access_ended", "Доступ закончился", "Your access has expired",
        "n_renew", "Продлить в боте", "Renew in bot",
        "n_renew_site", "Продлить", "Renew",
        "n_no_trial", "Пробного доступа ещё нет", "No trial access yet",
        "n_get_trial", "Получить пробный доступ", "Get trial access",
        "n_open_profile", "Открыть профиль", "Open profile",
        "n_access_blocked", "Доступ закрыт — напишите в поддержку: @fastroutesupport или support@fastroute.example", "Access blocked — contact support: @fastroutesupport or support@fastroute.example",
        "n_support", "Поддержка", "Support",
        "n_sign_in", "Войдите, чтобы ключ обновлялся сам", "Sign in to keep your key up to date",
        // ---- Обновление ----
        "n_downloading", "Скачиваем версию {0}…", "Downloading version {0}…",
        "n_dl_failed", "Обновление {0} не скачалось: {1}", "Update {0} failed to download: {1}",
        "n_retry", "Повторить", "Retry",
        "n_dry", "Версия {0}: установщик запустился бы (сухой прогон)", "Version {0}: installer would start now (dry run)",
        "n_update_now", "Обновить сейчас", "Update now",
        "n_update", "Обновить", "Update",
        "n_too_long", "Обновите программу — версия {0} ждёт установки", "Please update — version {0} is waiting to install",
        "n_ready", "Обновление {0} скачано — установится, когда терминал отключится", "Update {0} is downloaded — it installs once your terminal disconnects",
        "n_available", "Доступна версия {0}", "Version {0} is available",
        // ---- Маршрут (группа настроек) ----
        "g_route", "Маршрут", "Route",
        "s_entry", "Вход в маршрут", "Entry point",
        "s_entry_sub", "Авто — самый быстрый вход; вручную — только выбранный", "Auto picks the fastest entry; manual uses only the one you pick",
        "s_port", "Порт прокси", "Proxy port",
        "s_apply", "Применить", "Apply",
        "s_port_hint", "в терминале: HTTP 127.0.0.1:{0}", "In your terminal: HTTP 127.0.0.1:{0}",
        "s_port_hint_1080", "В терминале: 127.0.0.1:1080 или 127.0.0.1:{0}", "In your terminal: 127.0.0.1:1080 or 127.0.0.1:{0}",
        "p1080_busy", "Порт 1080 занят другой программой — укажите в терминале порт {0} или закройте ту программу и перезапустите маршрут", "Port 1080 is used by another app — set port {0} in your terminal, or close that app and restart the route",
        // ---- Сторонние компоненты и лицензии ----
        "s_licenses", "Сторонние компоненты и лицензии", "Third-party components and licenses",
        "s_licenses_sub", "sing-box (GPL-3.0), shadowsocks-rust (MIT)", "sing-box (GPL-3.0), shadowsocks-rust (MIT)",
        "s_open", "Открыть", "Open",
        "s_port_bad", "порт — число от 1025 до 65535", "Port must be a number from 1025 to 65535",
        "s_port_changed", "порт изменён — в терминале: HTTP 127.0.0.1:{0}", "Port changed — in your terminal: HTTP 127.0.0.1:{0}",
        // ---- Запуск и обновления ----
        "g_startup", "Запуск и обновления", "Startup and updates",
        "s_autostart", "Запускать вместе с Windows", "Start with Windows",
        "s_autostart_sub", "маршрут готов сразу после входа в систему", "The route is ready as soon as you sign in to Windows",
        "s_autoupdate", "Обновлять автоматически", "Update automatically",
        "s_autoupdate_sub", "новая версия ставится, когда терминал не подключён", "New versions install while your terminal is disconnected",
        "s_check", "Проверить", "Check",
        "s_version", "Версия {0}", "Version {0}",
        "s_not_checked", "обновления ещё не проверяли", "Not checked yet",
        "s_checking", "проверяем…", "Checking…",
        // ---- Уведомления ----
        "g_notify", "Уведомления", "Notifications",
        "s_notify", "Показывать уведомления", "Show notifications",
        "s_notify_sub", "сбой и восстановление маршрута, новая версия, срок доступа", "Route down or back up, new versions, access expiry",
        "s_auto_direct", "Если маршрут недоступен — напрямую", "Go direct if the route is down",
        "s_auto_direct_sub", "Пока входы DalroTec не отвечают, терминал идёт напрямую и не теряет связь. Маршрут вернётся сам.", "While DalroTec entries are unreachable, the terminal connects directly and stays online. The route comes back automatically.",
        // ---- Плохая сеть (UDP) ----
        "s_udp", "Плохая сеть (UDP)", "Poor network (UDP)",
        "s_udp_sub", "Только при плохом интернете: мобильный, Wi-Fi с потерями. На хорошей линии обычный режим быстрее. Если UDP не проходит — DalroTec сам вернётся к обычному.", "Only for poor internet: mobile, lossy Wi-Fi. On a good line the normal mode is faster. If UDP doesn't get through, DalroTec falls back by itself.",
        "u_on_title", "Плохая сеть (UDP) включена", "Poor network (UDP) is on",
        "u_on_sub", "На хорошей линии обычный режим быстрее — выключите, если интернет в порядке", "On a good line the normal mode is faster — turn it off if your internet is fine",
        "u_main_fallback", "UDP не проходит — работает обычный режим", "UDP doesn't get through — using the normal mode",
        "u_main_unavail", "UDP сейчас недоступен — работает обычный режим", "UDP isn't available now — using the normal mode",
        "q_udp_on", "Терминал переподключится к бирже на несколько секунд. Включайте, когда нет открытых заявок.", "The terminal will reconnect to the exchange for a few seconds. Turn it on when you have no open orders.",
        "q_udp_off", "Терминал переподключится к бирже на несколько секунд. Выключайте, когда нет открытых заявок.", "The terminal will reconnect to the exchange for a few seconds. Turn it off when you have no open orders.",
        "u_btn_on", "Включить", "Turn on",
        "u_btn_off", "Выключить", "Turn off",
        "u_btn_cancel", "Отмена", "Cancel",
        "u_hint_later", "Позже", "Later",
        // ---- Оформление ----
        "g_look", "Оформление", "Appearance",
        "s_theme", "Тема", "Theme",
        "s_theme_sub", "«Как в системе» — следует за светлой или тёмной темой Windows", "“System” follows the Windows light or dark mode",
        "th_system", "Как в системе", "System",
        "th_light", "Светлая", "Light",
        "th_dark", "Тёмная", "Dark",
        "s_lang", "Язык / Language", "Language",
        "s_lang_sub", "«Как в системе» — по языку Windows", "“System” follows the Windows display language",
        "lang_system", "Как в системе", "System",
        "lang_ru", "Русский", "Русский",
        "lang_en", "English", "English",
        // ---- Аккаунт ----
        "g_account", "Аккаунт", "Account",
        "a_signed_in", "Вход выполнен", "Signed in",
        "a_ended", "доступ закончился — продлите в боте @fastroutebot", "Access expired — renew in @fastroutebot",
        "a_ended_site", "доступ закончился — продлите в профиле на сайте", "Access expired — renew in your profile on the website",
        "a_no_trial", "Пробного доступа ещё нет", "No trial access yet",
        "a_blocked", "доступ закрыт — @fastroutesupport или support@fastroute.example", "Access blocked — @fastroutesupport or support@fastroute.example",
        "a_until", "доступ до {0}", "Access until {0}",
        "a_signed_out", "Вход не выполнен", "Not signed in",
        "a_installer_key", "работаем на ключе из установщика — войдите, чтобы он обновлялся сам", "Using the installer key — sign in to keep it up to date",
        "a_need_login", "войдите, чтобы получить ключ маршрута", "Sign in to get your route key",
        // ---- Окно входа в аккаунт ----
        "l_title", "Вход в DalroTec", "Sign in to DalroTec",
        "l_text", "Войдите в аккаунт DalroTec удобным способом — программа сама получит ключ маршрута и будет обновлять настройки.", "Sign in to your DalroTec account any way you like — the app will get your route key and keep its settings up to date.",
        "l_tg", "Telegram", "Telegram",
        "l_google", "Google", "Google",
        "l_email", "Почта и пароль", "Email and password",
        "l_site_sub", "Почта и пароль — прямо здесь. Google — в браузере.", "Email and password — right here. Google — in your browser.",
        "l_tg_hint", "Нет Telegram на этом компьютере — войдите по почте здесь", "No Telegram on this computer? Sign in with email here",
        "l_google_hint", "Google откроет браузер по умолчанию — войдите в нём, программа подключится сама", "Google opens your default browser — sign in there and the app connects by itself",
        "l_google_nopw", "Входили через Google? Задайте пароль на сайте (Профиль → Вход и безопасность) — и входите по почте здесь", "Signed up with Google? Set a password on the website (Profile → Sign-in and security) to sign in with email here",
        "lf_title", "Вход по почте", "Sign in with email",
        "lf_title_reg", "Регистрация по почте", "Sign up with email",
        "lf_email", "Почта", "Email",
        "lf_pass", "Пароль", "Password",
        "lf_pass2", "Пароль ещё раз", "Repeat password",
        "lf_signin", "Войти", "Sign in",
        "lf_create", "Создать аккаунт", "Create account",
        "lf_forgot", "Забыли пароль?", "Forgot password?",
        "lf_code_sent", "Мы отправили код на {0} — введите его здесь", "We sent a code to {0} — enter it here",
        "lf_code_not_sent", "Письмо с кодом не ушло — нажмите «Отправить код ещё раз» чуть позже", "The email with the code wasn't sent — click Resend code a bit later",
        "lf_code", "Код из письма", "Code from the email",
        "lf_confirm", "Подтвердить", "Confirm",
        "lf_resend", "Отправить код ещё раз", "Resend code",
        "lf_owner_tg", "В эту учётку можно войти только через Telegram", "This account can only sign in with Telegram",
        // ---- Согласия при регистрации по почте и выдаче пробного доступа ----
        "lf_consent", "Принимаю {0} и {1}", "I accept {0} and {1}",
        "lf_consent_pd", "Даю {2}", "I give {2}",
        "lf_consent_terms", "условия использования", "the terms of use",
        "lf_consent_privacy", "политику конфиденциальности", "the privacy policy",
        "lf_consent_data", "согласие на обработку персональных данных", "consent to the processing of my personal data",
        "n_trial_consent", "Для пробного доступа нужно ваше согласие на обработку персональных данных", "Trial access needs your consent to the processing of personal data",
        "n_trial_terms", "Нажимая «Получить пробный доступ», вы принимаете {0} и {1}", "By clicking “Get trial access”, you accept {0} and {1}",
        "l_no_access", "Нет доступа? Оформить в боте @fastroutebot", "No access yet? Get it in @fastroutebot",
        "l_skip", "Продолжить без входа (на прежнем ключе)", "Continue without signing in (keep current key)",
        // ---- Уведомления входа ----
        "l_wait_google", "Войдите через Google на открывшейся странице fastroute.example и подтвердите подключение программы — ждём…", "Sign in with Google on the fastroute.example page that opened and confirm connecting the app — waiting…",
        "l_wait_email", "Войдите по почте и паролю на открывшейся странице fastroute.example и подтвердите подключение программы — ждём…", "Sign in with your email and password on the fastroute.example page that opened and confirm connecting the app — waiting…",
        "l_wait_tg_again", "Нажмите «Запустить» в боте @fastroutebot, затем «✅ Войти — это я» — ждём…", "Press Start in @fastroutebot, then “✅ Sign in — it's me” — waiting…",
        "l_wait_tg", "В Telegram откроется бот @fastroutebot — нажмите «Запустить», затем «✅ Войти — это я». Ждём подтверждения…", "@fastroutebot will open in Telegram — press Start, then “✅ Sign in — it's me”. Waiting for confirmation…",
        "l_getting", "Получаем ссылку для входа…", "Getting a sign-in link…",
        "l_start_failed", "Не удалось начать вход: {0}", "Couldn’t start sign-in: {0}",
        "l_left", "{0} (осталось {1})", "{0} ({1} left)",
        "l_timeout", "Время ожидания вышло — начните вход заново.", "Time is up — please start again.",
        "l_expired", "Ссылка устарела — начните вход заново.", "The sign-in link has expired — please start again.",
        "l_retrying", "{0} — пробуем ещё…", "{0} — retrying…",
        "l_revoked", "Это устройство отключено от аккаунта — войдите снова.", "This device was signed out of your account — please sign in again.",
        "l_blocked", "Доступ закрыт — вопросы @fastroutesupport или support@fastroute.example.", "Access blocked — contact @fastroutesupport or support@fastroute.example.",
        // ---- Ошибки обращения к серверу ----
        "e_net", "нет связи с сервером — проверьте интернет", "can’t reach the server — check your internet connection",
        "e_401", "устройство отключено от аккаунта — войдите снова", "this device was signed out — please sign in again",
        "e_403", "доступ закрыт — вопросы @fastroutesupport или support@fastroute.example", "access blocked — contact @fastroutesupport or support@fastroute.example",
        "e_410", "ссылка устарела — начните вход заново", "the sign-in link has expired — please start again",
        "e_429", "слишком часто — подождите несколько минут", "too many attempts — wait a few minutes",
        "e_code", "ошибка сервера (код {0}) — попробуйте позже", "server error (code {0}) — try again later",
        "e_no_answer", "нет ответа", "no response",
        "e_code_short", "код {0}", "code {0}",
        // ---- Главное окно: запуск, доступ, обновление ----
        "b_updated", "DalroTec обновлён", "DalroTec updated",
        "b_updated_text", "Установлена версия {0}.", "Version {0} is installed.",
        "b_bg", "DalroTec работает в фоне", "DalroTec is running in the background",
        "b_bg_text", "Маршрут продолжает работать. Окно — по значку у часов.", "The route keeps working. Open the window from the tray icon.",
        "b_ended", "Доступ DalroTec закончился", "Your DalroTec access has expired",
        "b_ended_text", "Продлить — в боте @fastroutebot.", "Renew it in @fastroutebot.",
        "b_ended_text_site", "Продлите в профиле на сайте.", "Renew it in your profile on the website.",
        "b_blocked", "Доступ DalroTec закрыт", "DalroTec access blocked",
        "b_blocked_text", "Вопросы — @fastroutesupport или support@fastroute.example.", "Questions: @fastroutesupport or support@fastroute.example.",
        "b_ending", "Доступ DalroTec заканчивается", "Your DalroTec access ends soon",
        "b_ending_text", "Доступ до {0} — продлить можно в боте @fastroutebot: опросом или оплатой.", "Access until {0} — renew in @fastroutebot with the survey or a payment.",
        "b_ending_text_site", "Доступ до {0} — продлить можно в профиле на сайте: опросом или оплатой.", "Access until {0} — renew in your profile on the website with the survey or a payment.",
        // ---- Уведомления о состоянии маршрута ----
        "b_proxy_back", "DalroTec: прокси снова работает", "DalroTec: proxy is back",
        "b_proxy_back_text", "Маршрут выключен — терминал идёт напрямую.", "The route is off — your terminal connects directly.",
        "b_route_back", "DalroTec: маршрут снова работает", "DalroTec: route is back",
        "b_route_back_text", "Binance через маршрут: {0} мс.", "Binance via route: {0} ms.",
        // ---- Прокси и маршрут не отвечают ----
        "b_proxy_dead", "DalroTec: прокси не отвечает", "DalroTec: proxy not responding",
        "b_proxy_dead_text", "Терминал может потерять связь. Нажмите «Перезапустить» в окне DalroTec.", "Your terminal may lose connection. Click Restart in the DalroTec window.",
        "b_route_dead", "DalroTec: маршрут не отвечает", "DalroTec: route not responding",
        "b_route_dead_text", "Проверьте интернет. Если включён VPN в режиме «весь трафик» — исключите из него sslocal.exe. Статус узлов — в канале @fastroutenews.", "Check your internet. If a VPN sends all traffic through itself, exclude sslocal.exe from it. Server status: @fastroutenews.",
        "b_ad_down", "DalroTec: маршрут недоступен", "DalroTec: route is down",
        "b_ad_down_text", "Входы DalroTec не отвечают — терминал переведён напрямую и не теряет связь. Маршрут вернётся сам.", "DalroTec entries are not responding — the terminal now connects directly and stays online. The route will come back automatically.",
        "b_ad_back_text", "Терминал снова идёт через маршрут: Binance {0} мс.", "The terminal goes through the route again: Binance {0} ms.",
        "b_udp_down", "DalroTec: UDP не проходит", "DalroTec: UDP doesn't get through",
        "b_udp_down_text", "UDP не проходит — DalroTec работает в обычном режиме. Снова попробуем UDP при смене сети или перезапуске.", "UDP doesn't get through — DalroTec works in the normal mode. It will try UDP again when the network changes or after a restart.",
        // ---- Обновление скачано ----
        "b_available", "Доступна версия DalroTec {0}", "DalroTec {0} is available",
        "b_available_text", "Нажмите «Обновить» в окне DalroTec.", "Click Update in the DalroTec window.",
        "b_downloaded", "Обновление DalroTec {0} скачано", "DalroTec {0} is downloaded",
        "b_downloaded_text", "Установится само, когда терминал отключится от прокси, — или нажмите «Обновить сейчас» в окне DalroTec.", "It installs once your terminal disconnects from the proxy, or click Update now in the DalroTec window.",
        "b_too_long", "Обновите DalroTec", "Please update DalroTec",
        "b_too_long_text", "Версия {0} скачана и ждёт установки — нажмите «Обновить сейчас» в окне DalroTec, когда терминал не торгует.", "Version {0} is downloaded and waiting. Click Update now in the DalroTec window when you’re not trading.",
        // ---- Выход ----
        "q_logout", "Выйти из аккаунта на этом компьютере? Маршрут остановится до следующего входа.", "Sign out on this computer? The route will stop until you sign in again.",
        "q_logout_all", "Выйти на всех устройствах? DalroTec отключится от вашего аккаунта на всех компьютерах, в том числе на этом: маршрут здесь остановится до следующего входа. Ключ маршрута не меняется.", "Sign out on all devices? DalroTec will be signed out of your account on every computer, including this one: the route will stop here until you sign in again. Your route key does not change.",
        "i_diag", "Отчёт скопирован в буфер обмена — вставьте его в чат поддержки @fastroutesupport или в письмо на support@fastroute.example. Ключей и паролей в нём нет.", "The report is copied to the clipboard — paste it into the support chat @fastroutesupport or an email to support@fastroute.example. It contains no keys or passwords.",
        // ---- Запуск ----
        "r_no_cfg", "нет настроек маршрута — войдите в аккаунт", "No route settings — please sign in",
        "r_no_ss", "нет sslocal.exe — возможно, его удалил антивирус; добавьте папку DalroTec в исключения и установите программу заново", "sslocal.exe is missing — your antivirus may have removed it. Add the DalroTec folder to its exclusions and reinstall DalroTec.",
        "r_test_1081", "тестовый режим: порт 1081 занят боевой копией — задайте другой порт", "Test mode: port 1081 belongs to the main copy — choose another port",
        "r_test_1080", "тестовый режим: порт 1080 оставлен боевой копии — задайте другой порт", "Test mode: port 1080 is left to the main copy — choose another port",
        "r_no_locals", "в sslocal.json нет locals", "sslocal.json has no locals",
        "r_port_mismatch", "в sslocal.json порт не совпадает с настройкой {0}", "The port in sslocal.json doesn’t match the setting {0}",
        "r_cfg_bad", "sslocal.json не читается: {0}", "Can’t read sslocal.json: {0}",
        "r_cfg_unsafe", "в sslocal.json недопустимое поле {0} — sslocal не запущен", "sslocal.json has a forbidden field {0} — sslocal not started",
        "r_port_busy", "порт {0} занят другой программой{1} — закройте её или смените порт в настройках", "Port {0} is used by another program{1} — close it or change the port in Settings",
        "r_no_sb", "нет sing-box.exe — режим UDP недоступен; возможно, его удалил антивирус — установите программу заново", "sing-box.exe is missing — UDP mode is unavailable. Your antivirus may have removed it; reinstall DalroTec.",
        "r_start_failed", "не удалось запустить {1}: {0}", "Couldn’t start {1}: {0}",
        // ---- Проверка обновления ----
        "u_server", "сервер обновлений: {0}", "Update server: {0}",
        "u_not_b64", "latest.json: не base64", "latest.json: not base64",
        "u_bad_sig", "подпись latest.json не сошлась — обновление не ставим", "latest.json signature check failed — update skipped",
        "u_no_win", "latest.json: нет версии для Windows", "latest.json: no Windows version",
        "u_latest", "установлена последняя версия ({0}, на сервере {1})", "You have the latest version ({0}, server: {1})",
        "u_latest_short", "установлена последняя версия", "You have the latest version",
        "u_available", "доступна версия {0}", "Version {0} is available",
        "u_check_error", "ошибка проверки: {0}", "Check failed: {0}",
        "u_err_size", "размер не совпал ({0} вместо {1})", "size mismatch ({0} instead of {1})",
        "u_err_sha", "sha256 не совпал", "sha256 mismatch",
        "u_err_net", "нет связи с сервером", "can’t reach the server",
        "u_err_file", "не удалось записать файл обновления — его держит другая программа (например, антивирус) или на диске нет места; нажмите «Повторить» позже", "couldn't write the update file — another app (e.g. antivirus) holds it or the disk is full; click Retry later",
        "u_err_run", "установщик не запустился", "the installer didn’t start",
        "u_err_launch", "установщик не запустился", "the installer didn’t start",
        "u_err_other", "{0}", "{0}",
        // ---- Диагностика ----
        "d_title", "DalroTec {0} — диагностика {1}", "DalroTec {0} — diagnostics {1}",
        "d_64", ", 64-бит", ", 64-bit",
        "d_build", "сборка", "build",
        "d_dir", "Каталог: ", "Folder: ",
        "d_test", " (тестовый режим)", " (test mode)",
        "d_login", "Вход: ", "Signed in: ",
        "d_login_yes", "да, @{0}", "yes, @{0}",
        "d_key", "; ключ: ", "; key: ",
        "d_access", "; доступ: ", "; access: ",
        "d_settings", "Настройки: ", "Settings: ",
        "d_autorun", "; автозапуск в реестре: ", "; autostart in registry: ",
        "d_lang", "; язык: ", "; language: ",
        "d_state", "Состояние: ", "Status: ",
        "d_api_path", "Связь с сервером DalroTec: ", "Connection to DalroTec server: ",
        "d_ss_running", "работает, PID {0}", "running, PID {0}",
        "d_ss_stopped", "не запущен", "not running",
        "d_restarts", ", авто-перезапусков ", ", auto-restarts ",
        "d_error", ", ошибка: ", ", error: ",
        "d_port", "Порт {0}: ", "Port {0}: ",
        "d_port_owner", "слушает {0} (PID {1})", "listened by {0} (PID {1})",
        "d_port_free", "никто не слушает", "nobody listening",
        "d_nic", "Сетевая карта (мимо VPN): ", "Network adapter (VPN bypass): ",
        "d_nic_none", "не найдена", "not found",
        "d_entry", "Вход маршрута: ", "Route entry: ",
        "d_exit", "; выход: ", "; exit: ",
        "d_server", "  сервер ", "  server ",
        "d_measures", "Замеры (время, маршрут, напрямую, мс):", "Measurements (time, route, direct, ms):",
        "d_last_err", "Последняя ошибка маршрута: ", "Last route error: ",
        "d_updates", "Обновления: ", "Updates: ",
        "d_not_checked", "не проверяли", "not checked",
        "d_log", "--- журнал DalroTec ---", "--- DalroTec log ---",
        "d_sslog", "--- журнал sslocal ---", "--- sslocal log ---",
        "d_sblog", "--- журнал sing-box ---", "--- sing-box log ---",
        "d_udp_server", "  UDP ", "  UDP ",
        // ---- Подсказки входа ----
        "tip_bot", "Бот @fastroutebot в Telegram", "@fastroutebot in Telegram",
        "tip_site", "Сайт fastroute.example", "fastroute.example website",
        "tip_profile", "Профиль на fastroute.example", "Your profile at fastroute.example",
        // ---- Бесплатный период на этом компьютере использован ----
        "b_trial_device", "DalroTec: бесплатный период недоступен", "DalroTec: free period unavailable",
        "b_trial_device_text", "На этом компьютере бесплатный период уже был. Подробности и оплата — в окне DalroTec.", "This computer has already had the free period. Details and payment are in the DalroTec window.",
        "b_update_app", "Обновите DalroTec", "Please update DalroTec",
        "b_update_app_text", "Для работы нужна новая версия программы — кнопка «Обновить» в окне DalroTec.", "A newer version of the app is required — click Update in the DalroTec window.",
        "n_trial_device", "На этом компьютере бесплатный период уже был — оформите подписку, чтобы продолжить.", "This computer has already had the free period — get a subscription to continue.",
        "n_buy", "Купить", "Buy",
        "n_update_app", "Обновите программу, чтобы продолжить", "Update the app to continue",
        "a_ended_trial", "бесплатный период на этом компьютере уже был — оформите подписку", "This computer has already had the free period — get a subscription",
        "a_ended_update", "обновите программу — fastroute.example/setup/", "Update the app — fastroute.example/en/setup/",
        "hero_access_ended_trial", "бесплатный период на этом компьютере уже был — «Купить» вверху", "This computer has already had the free period — click Buy above",
        "hero_access_ended_update", "обновите программу — кнопка вверху", "Update the app — button above",
        "access_ended_trial", "нет бесплатного периода", "no free period",
        "access_ended_update", "нужна новая версия", "update required",
        // ---- Проверка связи — кнопка в строке сети ----
        "btn_check", "Проверить связь", "Check connection",
        // ---- Проверка связи ----
        "c_title", "Проверка связи", "Connection check",
        "c_sub_run", "Проверяем по шагам — это займёт до 30 секунд…", "Checking step by step — this takes up to 30 seconds…",
        "c_sub_done", "Проверено в {0}", "Checked at {0}",
        "c_again", "Проверить снова", "Check again",
        "c_wait", "ждём…", "waiting…",
        "c_running", "проверяем…", "checking…",
        "c_skip", "не проверяли — маршрут не работает", "Not checked — the route isn't running",
        "c_net", "Интернет", "Internet",
        "c_net_ok", "Есть: сайт DalroTec отвечает за {0} мс", "Online: the DalroTec website answers in {0} ms",
        "c_net_ok_binance", "Есть: Binance напрямую отвечает за {0} мс", "Online: Binance answers directly in {0} ms",
        "c_net_bad", "Нет ответа ни от сайта DalroTec, ни от биржи — проверьте подключение к интернету", "Neither the DalroTec website nor the exchange answers — check your internet connection",
        "c_route", "Маршрут (вход DalroTec)", "Route (DalroTec entry)",
        "c_route_ok", "{0} отвечает за {1} мс", "{0} answers in {1} ms",
        "c_route_ok_udp", "Режим «Плохая сеть (UDP)»: связь с входом по UDP", "“Poor network (UDP)” mode: the entry is reached over UDP",
        "c_route_no_cfg", "Маршрут не настроен — войдите в аккаунт", "The route isn't set up — please sign in",
        "c_route_access", "Доступ закончился — маршрут не получает настройки", "Your access has expired — the route gets no settings",
        "c_route_off", "Маршрут выключен кнопкой — терминал идёт напрямую", "The route is switched off — the terminal connects directly",
        "c_route_stopped", "Маршрут не запущен: {0}", "The route isn't running: {0}",
        "c_route_stopped_any", "Маршрут не запущен", "The route isn't running",
        "c_route_dead", "Входы DalroTec не отвечают — их может не пропускать сеть", "DalroTec entries don't answer — your network may be blocking them",
        "c_route_ad", "Входы не отвечали — терминал временно идёт напрямую, маршрут вернётся сам", "The entries were down — the terminal temporarily connects directly; the route will come back by itself",
        "c_ex", "Биржа: через маршрут и напрямую", "Exchange: via route and direct",
        "c_ex_ok", "Binance через маршрут {0} мс, напрямую {1}", "Binance via route {0} ms, direct {1}",
        "c_ex_slow", "Через маршрут ({0} мс) медленнее, чем напрямую ({1} мс)", "Via route ({0} ms) is slower than direct ({1} ms)",
        "c_ex_bad", "Binance через маршрут не отвечает (напрямую — {0})", "Binance doesn't answer via the route (direct: {0})",
        "c_ex_direct_only", "Напрямую: {0}", "Direct: {0}",
        "c_ms", "{0} мс", "{0} ms",
        "c_no_answer", "нет ответа", "no response",
        "c_vpn", "VPN и другие сетевые программы", "VPN and other network apps",
        "c_vpn_none", "Не найдены — ничего не мешает маршруту", "None found — nothing gets in the way of the route",
        "c_vpn_bad", "VPN «{0}» включён, и маршрут не может обойти его", "VPN “{0}” is on and the route can't go around it",
        "c_vpn_apps", "Работают другие сетевые программы: {0}", "Other network apps are running: {0}",
        "c_vpn_proxy", "В Windows задан системный прокси {0}", "A Windows system proxy is set: {0}",
        "c_vpn_bypass_ok", "VPN «{0}» включён — маршрут идёт мимо него, всё в порядке", "VPN “{0}” is on — the route goes around it, all good",
        "c_vpn_leak", "VPN «{0}» включён, и часть соединений терминала идёт через него, а не через DalroTec", "VPN “{0}” is on and some terminal connections go through it instead of DalroTec",
        "c_do_vpn_leak", "Настройте терминал, чтобы весь поток шёл через прокси 127.0.0.1:{0}, — пошаговая инструкция на сайте.", "Set up your terminal so that the whole feed goes through the proxy 127.0.0.1:{0} — step-by-step guide on the website.",
        "c_term", "Терминал идёт через маршрут", "Terminal goes through the route",
        "c_term_ok", "Да: соединений через 127.0.0.1:{0} — {1}", "Yes: {1} connections via 127.0.0.1:{0}",
        "c_term_none", "К прокси 127.0.0.1:{0} сейчас никто не подключён — терминал не запущен или идёт мимо DalroTec", "Nothing is connected to the proxy 127.0.0.1:{0} — the terminal isn't running or bypasses DalroTec",
        "c_term_unknown", "Не удалось прочитать соединения Windows", "Couldn't read Windows connections",
        "c_ok", "Всё в порядке", "Everything is fine",
        "c_ok_text", "Маршрут работает, терминал подключён через DalroTec.", "The route works and the terminal is connected via DalroTec.",
        "c_ok_idle", "Маршрут работает. Терминал подключится через 127.0.0.1:{0}, когда вы его запустите.", "The route works. The terminal will connect via 127.0.0.1:{0} once you start it.",
        "c_problem", "Проблема: {0}", "Problem: {0}",
        "c_note", "Замечание: {0}", "Note: {0}",
        "c_do_net", "Проверьте Wi-Fi или кабель и нажмите «Проверить снова».", "Check your Wi-Fi or cable, then click Check again.",
        "c_do_login", "Войдите в аккаунт — DalroTec получит ключ маршрута сам.", "Sign in and DalroTec will get your route key.",
        "c_do_renew", "Продлите доступ — маршрут заработает сам.", "Renew your access and the route will work again by itself.",
        "c_do_route_on", "Включите маршрут — кнопка питания на главном экране.", "Turn the route on with the power button on the main screen.",
        "c_do_restart", "Перезапустите маршрут — обычно это помогает за несколько секунд.", "Restart the route — this usually helps within seconds.",
        "c_do_udp", "Включите режим «Плохая сеть (UDP)»: связь с входом пойдёт по UDP, его сеть часто пропускает.", "Turn on “Poor network (UDP)”: the entry will be reached over UDP, which networks often let through.",
        "c_do_vpn", "Добавьте sslocal.exe и sing-box.exe в исключения VPN или выключите его режим «весь трафик».", "Add sslocal.exe and sing-box.exe to the VPN exclusions or turn off its “all traffic” mode.",
        "c_do_apps", "Если терминал не подключается — выключите их на время торговли или добавьте DalroTec в исключения.", "If the terminal can't connect, turn them off while trading or add DalroTec to their exclusions.",
        "c_do_term", "Укажите в терминале прокси HTTP 127.0.0.1:{0} — пошаговая инструкция на сайте.", "Set the HTTP proxy 127.0.0.1:{0} in your terminal — step-by-step guide on the website.",
        "c_do_slow", "Перезапустите маршрут или выберите другой вход в настройках.", "Restart the route or pick another entry in Settings.",
        "c_wait_sum", "Идёт проверка…", "Checking…",
        "c_fix_restart", "Перезапустить маршрут", "Restart route",
        "c_fix_udp", "Включить «Плохая сеть (UDP)»", "Turn on “Poor network (UDP)”",
        "c_fix_setup", "Открыть инструкцию", "Open the guide",
        "c_fix_vpn", "Как настроить", "How to set it up",
        "c_fix_login", "Войти", "Sign in",
        "c_fix_renew", "Продлить", "Renew",
        "c_fix_route_on", "Включить маршрут", "Turn route on",
        "c_restart", "Перезапустить", "Restart",
        "c_fixing", "Готово — проверим ещё раз через несколько секунд…", "Done — checking again in a few seconds…",
        "c_send", "Не помогло? Отправить в поддержку", "Didn’t help? Send to support",
        "c_send_tg", "Не помогло? Написать в поддержку @fastroutesupport", "Didn’t help? Message support @fastroutesupport",
        "c_support_mail", "Вопросы — @fastroutesupport или support@fastroute.example", "Questions: @fastroutesupport or support@fastroute.example",
        "q_send", "Отправить отчёт проверки в поддержку DalroTec? В нём шаги проверки, версии и журнал программы — без ключей, паролей и почты.", "Send the check report to DalroTec support? It has the check steps, versions and the app log — no keys, passwords or emails.",
        "c_sending", "Отправляем…", "Sending…",
        "c_sent", "Отчёт отправлен — поддержка ответит в Telegram или на почту.", "Report sent — support will reply in Telegram or by email.",
        "c_send_429", "Отчёт уже отправлен недавно — подождите минуту.", "A report was sent recently — please wait a minute.",
        "c_send_fail", "Не отправлено: {0}", "Not sent: {0}"
    };

    /// <summary>
    /// Built during type initialization. Static field initializers run in textual order, so this
    /// line must stay below Table. If it were moved above, Build would read a Table that is still
    /// null and the type initializer would throw.
    /// </summary>
    static readonly Dictionary<string, string[]> map = Build();
}
