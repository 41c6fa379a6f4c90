using System;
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
