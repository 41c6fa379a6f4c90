/*
 * Turns Windows autostart on or off through a value named Opt.RunName under the current user's Run
 * key; registry failures are logged, and IsOn then reports off.
 */
using System;
using Microsoft.Win32;

// Автозапуск: значение Opt.RunName в HKCU\...\Run. Команда — exe с аргументами режима и --tray (старт в трее).
static class AutoRun
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public static string Command { get { return "\"" + typeof(AutoRun).Assembly.Location + "\"" + Opt.PassArgs() + " --tray"; } }

    public static bool IsOn()
    {
        try
        {
            using (var k = Registry.CurrentUser.OpenSubKey(RunKey))
                return k != null && !string.IsNullOrEmpty(k.GetValue(Opt.RunName) as string);
        }
        catch (Exception e) { Log.W("автозапуск: Run не прочитан: " + e.Message); return false; }
    }

    public static void Set(bool on)
    {
        try
        {
            using (var k = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                // With false, DeleteValue treats an absent value as a no-op instead of throwing,
                // so turning off twice logs no failure.
                if (on) k.SetValue(Opt.RunName, Command);
                else k.DeleteValue(Opt.RunName, false);
            }
        }
        catch (Exception e) { Log.W("автозапуск: Run не записан: " + e.Message); }
    }
}
