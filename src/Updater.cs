using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

// Запись latest.json о сборке для Windows.
internal class UpdateInfo
{
    public string Version;      // версия сборки, "2.4.13"
    public string Url;          // полный адрес установщика
    public long Size;           // размер файла, байт
    public string Sha256;       // hex, нижний регистр
}

// Обновление: проверка latest.json (Opt.LatestUrl), скачивание в папку данных, запуск установщика.
//   latest.json = {"data": base64(JSON), "sig": base64(подпись RSA/SHA-256 байтов data)};
//   data = {"windows": {"version", "url", "size", "sha256"}}; url — полный или от latest.json.
// Подпись проверяется открытой половиной ключа издателя, она же зашита ниже.
static class Updater
{
    const string PublicKey = "<RSAKeyValue><Modulus>hxc64UEWG/525PIsas1x5P9oKqpMV7uWFcyWpbVXeCKKrx+HY6tcZiqVpnaHLCmK2S7B7N5SlkDbHlWsaVHN4OofuaJpuuYdgTdx006jZSC/XyKdrz6qLNZAvGy3A7+7evRsxmmS4K/5Z5TzAwQxZXkLPzam3VoPJy93EF6ScMFsm+YO/SsLqS8KONjqSqBAMQQp9jhfAOWJDPpnscmtNGjXSs+D/5N6bQzyZ2J5B2HhH9oVnVlFnpIrFdYJj0Z5rp5Rs7woAgSDZuJMavWz1iyof0cz13XzDy4gCCItk/xPBcnd8LE2YAe9Bgn5hBoJ5uDAmKFxRNHQJ2LDkfWWSw==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

    // Новая версия — запись о ней; иначе null, а status говорит почему.
    public static UpdateInfo Check(out Msg status)
    {
        string text;
        try
        {
            using (var rs = Open(Opt.LatestUrl, 15000))
            using (var rd = new StreamReader(rs.GetResponseStream(), Encoding.UTF8)) text = rd.ReadToEnd();
        }
        catch (WebException e) { status = NetErr(e, "latest.json"); return null; }
        object root = Json.Parse(text);
        byte[] data, sig;
        try { data = Convert.FromBase64String(Json.Str(root, "data")); sig = Convert.FromBase64String(Json.Str(root, "sig")); }
        catch (Exception e) when (e is FormatException || e is ArgumentNullException) { status = new Msg("u_not_b64"); return null; }
        using (var rsa = new RSACryptoServiceProvider())
        {
            rsa.FromXmlString(PublicKey);
            if (!rsa.VerifyData(data, "SHA256", sig)) { status = new Msg("u_bad_sig"); return null; }
        }
        object win = Json.Get(Json.Parse(Encoding.UTF8.GetString(data)), "windows");
        string url = Json.Str(win, "url");
        var u = new UpdateInfo { Size = Json.Long(win, "size", 0), Sha256 = (Json.Str(win, "sha256") ?? "").ToLowerInvariant() };
        Version v; Uri abs;
        if (!Version.TryParse(Json.Str(win, "version") ?? "", out v) || u.Size <= 0 || u.Sha256.Length != 64 || url == null
            || !Uri.TryCreate(new Uri(Opt.LatestUrl), url, out abs) || abs.Scheme != Uri.UriSchemeHttps && abs.Scheme != Uri.UriSchemeHttp)
        { status = new Msg("u_no_win"); return null; }
        u.Version = v.ToString(); u.Url = abs.AbsoluteUri;
        // Та же или старше установленной — ставить нечего.
        if (v <= new Version(Opt.Version)) { status = new Msg("u_latest", Opt.Version, u.Version); return null; }
        status = new Msg("u_available", u.Version);
        return u;
    }

    // Скачивание в папку данных. Файл отдаётся, только если сошлись размер и sha256; иначе null и err.
    public static string Download(UpdateInfo u, out Msg err)
    {
        string file = Path.Combine(Opt.DataDir, "DalroTec-" + u.Version + "-setup.exe"), part = file + ".part";
        long got = 0; string sha;
        bool disk = false;   // сбой ввода-вывода на диске, а не в сети
        try
        {
            using (var rs = Open(u.Url, 30000))
            {
                // Сервер сам назвал другой размер — не качаем.
                if (rs.ContentLength >= 0 && rs.ContentLength != u.Size) { err = new Msg("u_err_size", rs.ContentLength, u.Size); return null; }
                disk = true;
                using (var fs = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None))
                using (var net = rs.GetResponseStream())
                using (var h = SHA256.Create())
                {
                    var buf = new byte[81920];
                    for (;;)
                    {
                        disk = false;
                        int n = net.Read(buf, 0, buf.Length);
                        if (n <= 0) break;
                        got += n;
                        if (got > u.Size) break;   // больше обещанного — дальше не качаем
                        disk = true;
                        fs.Write(buf, 0, n);
                        h.TransformBlock(buf, 0, n, null, 0);
                    }
                    h.TransformFinalBlock(buf, 0, 0);
                    sha = Hex(h.Hash);
                }
            }
            if (got != u.Size) { Store.Del(part); err = new Msg("u_err_size", got, u.Size); return null; }
            if (sha != u.Sha256) { Store.Del(part); err = new Msg("u_err_sha"); return null; }
            disk = true;
            if (File.Exists(file)) File.Delete(file);
            File.Move(part, file);
        }
        catch (WebException e) { Store.Del(part); err = NetErr(e, "скачивание " + u.Version); return null; }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            Log.W("обновление " + u.Version + ": " + (disk ? "файл не записан" : "скачивание оборвалось") + " — " + e.Message);
            Store.Del(part); err = new Msg(disk ? "u_err_file" : "u_err_net"); return null;
        }
        err = null;
        return file;
    }

    // Перед запуском: файл сверяется с записью ещё раз и остаётся открытым только на чтение,
    // пока стартует установщик, — подменить его между сверкой и запуском нельзя.
    public static FileStream Recheck(string file, UpdateInfo u, out string err)
    {
        FileStream fs = null;
        try
        {
            fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (fs.Length != u.Size) err = L.Ru("u_err_size", fs.Length, u.Size);
            else using (var h = SHA256.Create()) err = Hex(h.ComputeHash(fs)) == u.Sha256 ? null : L.Ru("u_err_sha");
            fs.Position = 0;
        }
        catch (Exception e) { err = e.Message; }
        if (err == null) return fs;
        if (fs != null) fs.Dispose();
        return null;
    }

    // Тихая установка; Opt.PassArgs — чтобы установщик поднял программу тем же режимом.
    public static bool Run(string file, out string err)
    {
        try
        {
            Process.Start(new ProcessStartInfo(file, "/S /update" + Opt.PassArgs()) { UseShellExecute = true });
            err = null;
            return true;
        }
        catch (Exception e)
        {
            err = UpdRules.RunErrKey(e);
            Log.W("установщик не запустился: " + e.GetType().Name + ": " + e.Message + " " + UpdRules.NativeCode(e));
            return false;
        }
    }

    static HttpWebResponse Open(string url, int timeoutMs)
    {
        var rq = (HttpWebRequest)WebRequest.Create(url);
        rq.Timeout = timeoutMs; rq.ReadWriteTimeout = timeoutMs;
        rq.UserAgent = "DalroTec/" + Opt.Version;
        return (HttpWebResponse)rq.GetResponse();
    }

    // Ответ с кодом — «сервер обновлений: HTTP n»; ответа нет — «нет связи».
    static Msg NetErr(WebException e, string what)
    {
        var r = e.Response as HttpWebResponse;
        int code = r != null ? (int)r.StatusCode : 0;
        if (r != null) r.Close();
        Log.W("обновление: " + what + " — " + (code != 0 ? "HTTP " + code : e.Status + ": " + e.Message));
        return code != 0 ? new Msg("u_server", "HTTP " + code) : new Msg("u_err_net");
    }

    static string Hex(byte[] b) { return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant(); }
}
