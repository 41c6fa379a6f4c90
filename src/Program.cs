using System;
using System.Threading;
using System.Windows.Forms;

// Точка входа: режимы командной строки (печать в stdout, код 0 — всё прошло) и обычный запуск.
static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        Opt.Parse(args);
        int[] ports;
        bool ok;
        if (TermScanArgs(args, out ports))
        {
            // Только чтение: в папку данных ничего не пишется.
            Console.Write(Terminals.ScanReport(ports));
            return 0;
        }
        if (Opt.Has(args, "--selftest-indicator"))
        {
            Console.Write(Terminals.SelfTest(out ok));
            return ok ? 0 : 1;
        }
        if (Opt.Has(args, "--selftest-autodirect"))
        {
            Console.Write(AutoDirect.SelfTest(out ok));
            return ok ? 0 : 1;
        }
        // Обычный запуск: одна копия на папку данных; вторая показывает окно первой.
        System.IO.Directory.CreateDirectory(Opt.DataDir);
        Settings st = Settings.Load();
        L.Use(st.Lang);
        bool first;
        using (new Mutex(true, Opt.MutexName, out first))
        {
            if (!first)
            {
                EventWaitHandle show;
                bool shown = EventWaitHandle.TryOpenExisting(Opt.ShowEvent, out show) && show.Set();
                Log.W("вторая копия: " + (shown ? "показано окно первой" : "первая не ответила") + " — выходим");
                if (!shown && !Opt.QuietUi) MessageBox.Show(L.T("already_running"), "DalroTec", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return 0;
            }
            Application.EnableVisualStyles();
            var form = new MainForm(st);
            form.WatchEvents();
            // --tray: окно не показываем, только значок у часов
            if (!Opt.Tray) form.Show();
            Application.Run();
        }
        return 0;
    }

    // --term-scan [порт]: без порта или с неверным — 1081 и 1080; false — ключа нет.
    public static bool TermScanArgs(string[] args, out int[] ports)
    {
        ports = null;
        int i = Array.IndexOf(args, "--term-scan");
        if (i < 0) return false;
        int p;
        if (i + 1 < args.Length && int.TryParse(args[i + 1], out p) && p >= 1025 && p <= 65535) ports = new[] { p };
        else ports = new[] { Opt.DefaultPort1081, Opt.Port1080 };
        return true;
    }
}
