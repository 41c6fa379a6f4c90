using System;
using System.IO;

// Разбор аргументов командной строки.
//
// Два режима запуска (отличие — только данные, exe один и тот же):
//   обычный — DataDir совпадает с папкой exe; запись в Run DalroTec, мьютекс DalroTecClient_v1;
//   тест    — DataDir в другом месте: свой мьютекс и события (..._test_<hash8>),
//             запись в Run DalroTecTest, если не задан --run-name.
// Режим теста выводится из того, разные ли DataDir и папка exe.
static class Opt
{
    /// <summary>
    /// Parse is meant to run before these fields are read; until then DataDir is the exe folder, so
    /// log and store files land there.
    /// </summary>
    public const string Version = "2.4.12";
    public const int Port1080 = 1080;
    public const int DefaultPort1081 = 1081;
    public const string DefaultApi = "https://service.example";

    public static readonly string ExeDir = AppDomain.CurrentDomain.BaseDirectory;
    public static string DataDir = ExeDir;
    public static string Api = DefaultApi;
    public static int DefaultPort = DefaultPort1081;
    public static string RunName = "DalroTec";
    public static string MutexName = "DalroTecClient_v1";
    public static string QuitEvent = "DalroTecQuit_v1";
    public static string ShowEvent = "DalroTecShow_v1";
    public static bool Test;
    public static bool QuietUi;
    public static bool Tray;
    public static string Updated;

    /// <summary>
    /// Matches a whole argument exactly and case-sensitively, so "--TRAY" does not count.
    /// </summary>
    public static bool Has(string[] args, string a)
    {
        foreach (var x in args) if (x == a) return true;
        return false;
    }

    public static void Parse(string[] a)
    {
        bool runnameOverridden = false;
        for (int i = 0; i < a.Length; i++)
        {
            string arg = a[i];
            // An option given last has no value and is skipped.
            string next = (i + 1 < a.Length) ? a[i + 1] : null;
            switch (arg)
            {
                case "--data-dir":
                    // A relative path resolves against the current directory, not the exe folder.
                    if (next != null) { DataDir = Path.GetFullPath(next); i++; }
                    break;
                case "--api":
                    if (next != null) { Api = next.TrimEnd('/'); i++; }
                    break;
                case "--port":
                    int p;
                    // The value is consumed even when invalid; anything outside 1025..65535 keeps
                    // the previous port.
                    if (next != null && int.TryParse(next, out p) && p >= 1025 && p <= 65535) DefaultPort = p;
                    i++;
                    break;
                case "--run-name":
                    if (next != null) { RunName = next; runnameOverridden = true; i++; }
                    break;
                case "--tray":
                    Tray = true;
                    break;
                case "--updated":
                    if (next != null) { Updated = next; i++; }
                    break;
            }
        }

        // Added before hashing so "C:\t" and "C:\t\" give the same hash and the same names.
        if (!DataDir.EndsWith("\\")) DataDir = DataDir + "\\";

        string norm = Path.GetFullPath(DataDir).TrimEnd('\\');
        string exeNorm = Path.GetFullPath(ExeDir).TrimEnd('\\');
        // Case and a trailing backslash are ignored, so naming the exe folder explicitly still
        // means a normal install.
        Test = !string.Equals(norm, exeNorm, StringComparison.OrdinalIgnoreCase);
        if (Test)
        {
            // Different test folders get different mutex and event names, so several test copies
            // run alongside each other and the normal install.
            string hash = Hash8(DataDir.ToLowerInvariant());
            MutexName = "DalroTecClient_test_" + hash;
            QuitEvent = "DalroTecQuit_test_" + hash;
            ShowEvent = "DalroTecShow_test_" + hash;
            if (!runnameOverridden) RunName = "DalroTecTest";
        }
    }

    static string Hash8(string s)
    {
        using (var sha = System.Security.Cryptography.SHA256.Create())
        {
            byte[] h = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(s));
            // First 4 bytes of SHA-256 as 8 lowercase hex digits.
            return BitConverter.ToString(h, 0, 4).Replace("-", "").ToLowerInvariant();
        }
    }

    // Аргументы для перезапуска тем же режимом (обновление, тест-запуск).
    // api тоже пробрасывается: без этого перезапуск ушёл бы на адрес по умолчанию.
    public static string PassArgs()
    {
        string s = "";
        // The trailing backslash is trimmed because a backslash right before the closing quote
        // would escape it when the command line is split.
        if (Test) s += " --data-dir \"" + DataDir.TrimEnd('\\') + "\"";
        // The address goes unquoted, so a value with spaces would split into several arguments.
        if (Api != DefaultApi) s += " --api " + Api;
        return s;
    }

    public static string LatestUrl
    {
        get { return Api == DefaultApi ? "https://service.example/download/latest.json" : Api + "/download/latest.json"; }
    }
}
