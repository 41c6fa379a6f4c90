using System;
using System.Collections.Generic;
using System.IO;

// Настройки пользователя: settings.json в папке данных. Нет файла или он битый — значения по умолчанию.
internal class Settings
{
    public int Port = Opt.DefaultPort;
    public bool RouteOn = true;
    public string Entry = "auto";
    public bool AutoStart = true;
    public bool AutoUpdate = true;
    public bool Notify = true;
    public bool AutoDirect = true;
    public bool UdpMode;
    public bool Bypass;
    public bool ShowGraph;
    public string Theme = "system";
    public string Lang = "system";
    // Свёрнутая плашка VPN и время последних уведомлений по ключам (VpnWarn).
    public string VpnwHidKey;
    public long VpnwHidAt;
    public Dictionary<string, long> VpnwToast = new Dictionary<string, long>();

    public static string FilePath { get { return Path.Combine(Opt.DataDir, "settings.json"); } }

    public static Settings Load()
    {
        var s = new Settings();
        object o = null;
        try { string text = Store.ReadOrNull(FilePath); if (text != null) o = Json.Parse(text); }
        catch (Exception e) { Log.W("settings.json не прочитан: " + e.Message); }
        if (Json.Obj(o) == null) return s;
        long port = Json.Long(o, "port", s.Port);
        // Порт вне 1025..65535 — как в --port: остаётся прежний.
        if (port >= 1025 && port <= 65535) s.Port = (int)port;
        s.RouteOn = Json.Bool(o, "route_on", s.RouteOn);
        s.Entry = Json.Str(o, "entry") ?? s.Entry;
        s.AutoStart = Json.Bool(o, "auto_start", s.AutoStart);
        s.AutoUpdate = Json.Bool(o, "auto_update", s.AutoUpdate);
        s.Notify = Json.Bool(o, "notify", s.Notify);
        s.AutoDirect = Json.Bool(o, "auto_direct", s.AutoDirect);
        s.UdpMode = Json.Bool(o, "udp_mode", s.UdpMode);
        s.Bypass = Json.Bool(o, "bypass", s.Bypass);
        s.ShowGraph = Json.Bool(o, "show_graph", s.ShowGraph);
        s.Theme = Json.Str(o, "theme") ?? s.Theme;
        s.Lang = Json.Str(o, "lang") ?? s.Lang;
        string hid = Json.Str(o, "vpnw_hid_key");
        if (VpnWarn.KeyOk(hid)) { s.VpnwHidKey = hid; s.VpnwHidAt = Json.Long(o, "vpnw_hid_at", 0); }
        var toast = Json.Obj(Json.Get(o, "vpnw_toast"));
        if (toast != null)
            foreach (KeyValuePair<string, object> kv in toast)
                if (VpnWarn.KeyOk(kv.Key) && s.VpnwToast.Count < VpnWarn.MaxToastKeys) s.VpnwToast[kv.Key] = Json.Long(toast, kv.Key, 0);
        return s;
    }

    public void Save()
    {
        var o = new Dictionary<string, object> {
            { "port", Port }, { "route_on", RouteOn }, { "entry", Entry }, { "auto_start", AutoStart },
            { "auto_update", AutoUpdate }, { "notify", Notify }, { "auto_direct", AutoDirect }, { "udp_mode", UdpMode },
            { "bypass", Bypass }, { "show_graph", ShowGraph }, { "theme", Theme }, { "lang", Lang },
            { "vpnw_hid_key", VpnwHidKey }, { "vpnw_hid_at", VpnwHidAt }, { "vpnw_toast", VpnwToast },
        };
        try { Directory.CreateDirectory(Opt.DataDir); Store.WriteAtomic(FilePath, Json.Write(o)); }
        catch (Exception e) { Log.W("settings.json не записан: " + e.Message); }
    }

    // Строка для диагностики.
    public string Describe()
    {
        return "порт " + Port + ", маршрут " + (RouteOn ? "вкл" : "выкл") + ", вход " + Entry + ", UDP " + (UdpMode ? "вкл" : "выкл")
            + ", автопереход " + (AutoDirect ? "вкл" : "выкл") + ", bypass " + (Bypass ? "вкл" : "выкл") + ", автозапуск " + (AutoStart ? "вкл" : "выкл")
            + ", автообновление " + (AutoUpdate ? "вкл" : "выкл") + ", уведомления " + (Notify ? "вкл" : "выкл") + ", тема " + Theme + ", язык " + Lang;
    }
}
