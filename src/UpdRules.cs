using System;
using System.ComponentModel;

/// <summary>
/// Правила проверки и повторов обновления
/// </summary>
internal static class UpdRules
{
    public const string ErrRun = "u_err_run";
    public const string ErrLaunch = "u_err_launch";
    public const int ErrorCancelled = 1223;
    public const int ChecksPerDay = 4;

    public delegate string DownloadFn(UpdateInfo u, out Msg err);

    public static bool Replace(UpdateInfo cur, string stage, UpdateInfo u)
    {
        if (u == null)
            return false;
        // Any update replaces the current one unless a download is in progress; then only a
        // different version does.
        if (cur == null || stage != "downloading")
            return true;
        return cur.Version != u.Version;
    }

    public static bool Fresh(UpdateInfo cur, UpdateInfo u)
    {
        if (u == null)
            return false;
        // The same version with a different hash or size still counts as fresh.
        return cur == null || cur.Version != u.Version || cur.Sha256 != u.Sha256 || cur.Size != u.Size;
    }

    public static bool OnCheck(UpdateInfo cur, string stage, UpdateInfo u, out bool fresh)
    {
        bool replace = Replace(cur, stage, u);
        fresh = replace && Fresh(cur, u);
        return replace;
    }

    public static bool RetryAfterError(string stage, bool autoUpdate, bool manual, string errKey, ref int retries, ref int waited)
    {
        if (!autoUpdate || stage != "error")
            return false;
        // Each check in the error stage is counted; retry starts once enough have passed or at
        // once when manual.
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
        // Only cancellation (1223) is treated as a run error; any other exception or code is a
        // launch error.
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
        waited = 0;
    }

    /// <summary>
    /// Launch errors retry after 1, then 2, then 4 checks; run errors always wait 4.
    /// </summary>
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
        return cur != null && next != null && next.Version == cur.Version && Fresh(cur, next);
    }

    public static bool StaleStage(string stage, bool otherDownloading)
    {
        return stage == "downloading" && !otherDownloading;
    }

    public static string Guarded(DownloadFn fn, UpdateInfo u, out Msg err)
    {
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
