/*
 * Persists a device token and a pending-logout record as DPAPI CurrentUser blobs, and a cached
 * JSON object as plain text, all in the data folder. Writes go to a .tmp file that then replaces
 * the target. The readers turn a missing or unreadable file into null. SaveToken and WriteAtomic
 * let exceptions through, while the other methods log or swallow them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

// Токен устройства: DPAPI CurrentUser. Не расшифровался — считаем, что входа нет.
// Кэш base.json — обычный файл, без шифрования.
static class Store
{
    /// <summary>
    /// Protect and Unprotect need these same bytes and the same Windows user, so changing the
    /// string makes existing device.dat and revoke.dat unreadable.
    /// </summary>
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("DalroTec device token v2");

    public static string TokenPath { get { return Path.Combine(Opt.DataDir, "device.dat"); } }
    public static string BasePath { get { return Path.Combine(Opt.DataDir, "base.json"); } }

    public static string LoadToken()
    {
        try
        {
            if (!File.Exists(TokenPath)) return null;
            byte[] enc = File.ReadAllBytes(TokenPath);
            // Unprotect throws for another user's blob or corrupt bytes; the catch below turns
            // that into null.
            byte[] dec = ProtectedData.Unprotect(enc, Entropy, DataProtectionScope.CurrentUser);
            string t = Encoding.UTF8.GetString(dec).Trim();
            // A token that is empty or whitespace only counts as absent.
            return t.Length > 0 ? t : null;
        }
        catch (Exception e)
        {
            Log.W("device.dat не расшифрован (" + e.GetType().Name + ") — нужен вход заново");
            return null;
        }
    }

    public static void SaveToken(string t)
    {
        byte[] enc = ProtectedData.Protect(Encoding.UTF8.GetBytes(t), Entropy, DataProtectionScope.CurrentUser);
        string p = TokenPath + ".tmp";
        File.WriteAllBytes(p, enc);
        // File.Move won't overwrite, so the old file is deleted first; until the move finishes,
        // only the .tmp copy exists.
        if (File.Exists(TokenPath)) File.Delete(TokenPath);
        File.Move(p, TokenPath);
    }

    public static void DeleteToken() { Del(TokenPath); }

    // ---- отложенный отзыв токена на сервере -----------------------------------------------
    // Если logout не дошёл до сервера, токен сохраняется в revoke.dat и отзыв повторяется,
    // пока сервер не даст окончательный ответ.
    public static string RevokePath { get { return Path.Combine(Opt.DataDir, "revoke.dat"); } }

    public static bool HasRevoke() { return File.Exists(RevokePath); }

    // В файл — тоже DPAPI CurrentUser, с меткой all|/one| (кого повторять).
    public static void SaveRevoke(string tok, bool all)
    {
        try
        {
            // The decrypted payload is "all|" or "one|" followed by the token, which tells Retry
            // whether to log out every device.
            byte[] enc = ProtectedData.Protect(Encoding.UTF8.GetBytes((all ? "all|" : "one|") + tok), Entropy, DataProtectionScope.CurrentUser);
            string p = RevokePath + ".tmp";
            File.WriteAllBytes(p, enc);
            if (File.Exists(RevokePath)) File.Delete(RevokePath);
            File.Move(p, RevokePath);
        }
        catch (Exception e) { Log.W("revoke.dat не записан: " + e.Message); }
    }

    public static string LoadRevoke(out bool all)
    {
        all = false;
        try
        {
            if (!File.Exists(RevokePath)) return null;
            byte[] dec = ProtectedData.Unprotect(File.ReadAllBytes(RevokePath), Entropy, DataProtectionScope.CurrentUser);
            string s = Encoding.UTF8.GetString(dec).Trim();
            // Text without either prefix is taken whole as the token, with all left false.
            if (s.StartsWith("all|")) { all = true; s = s.Substring(4); }
            else if (s.StartsWith("one|")) s = s.Substring(4);
            return s.Length > 0 ? s : null;
        }
        catch (Exception e)
        {
            Log.W("revoke.dat не расшифрован (" + e.GetType().Name + ") — отзыв не повторить, файл удалён");
            // Deleting the file means later calls return null at once instead of failing again on
            // the same blob.
            Del(RevokePath);
            return null;
        }
    }

    public static void DeleteRevoke() { Del(RevokePath); }

    public static Dictionary<string, object> LoadBase()
    {
        try
        {
            if (!File.Exists(BasePath)) return null;
            // A top-level array or scalar becomes null through Obj, the same result as a missing
            // file.
            return Json.Obj(Json.Parse(File.ReadAllText(BasePath, Encoding.UTF8)));
        }
        catch (Exception e)
        {
            Log.W("base.json не прочитан: " + e.Message);
            return null;
        }
    }

    public static void SaveBase(Dictionary<string, object> b)
    {
        // A failure is only logged, and if writing the .tmp fails, the previous base.json is kept.
        try { WriteAtomic(BasePath, Json.Write(b)); }
        catch (Exception e) { Log.W("base.json не записан: " + e.Message); }
    }

    public static void Del(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception e) { Log.W("не удалён " + path + ": " + e.Message); }
    }

    public static void WriteAtomic(string path, string text)
    {
        string p = path + ".tmp";
        // The file is written without a BOM, and reading with Encoding.UTF8 works whether a BOM is
        // present or not.
        File.WriteAllText(p, text, new UTF8Encoding(false));
        if (File.Exists(path)) File.Delete(path);
        File.Move(p, path);
    }

    public static string ReadOrNull(string path)
    {
        // Any read error also yields null here, and nothing is logged.
        try { return File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : null; }
        catch (Exception) { return null; }
    }
}
