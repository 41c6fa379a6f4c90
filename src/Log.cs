/*
 * Appends timestamped lines to a log file in the data folder and keeps the last 300 in memory for
 * Tail. One lock covers both, so concurrent writers can't interleave lines or race the rotation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

// Лог с ротацией 1 МБ.
static class Log
{
    static readonly object lk = new object();
    static readonly LinkedList<string> recent = new LinkedList<string>();

    public static string FilePath { get { return Path.Combine(Opt.DataDir, "dalrotec.log"); } }

    public static void W(string s)
    {
        string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + s;
        lock (lk)
        {
            recent.AddLast(line);
            while (recent.Count > 300) recent.RemoveFirst();
            // Disk errors are swallowed, so W never throws and the line still stays in memory.
            try
            {
                var fi = new FileInfo(FilePath);
                // Past 1 MiB the file becomes dalrotec.log.old, replacing any earlier one, so about
                // 2 MiB at most is kept.
                if (fi.Exists && fi.Length > 1024 * 1024)
                {
                    string old = FilePath + ".old";
                    if (File.Exists(old)) File.Delete(old);
                    File.Move(FilePath, old);
                }
                File.AppendAllText(FilePath, line + "\r\n", Encoding.UTF8);
            }
            catch (Exception) { }
        }
    }

    public static List<string> Tail(int n)
    {
        lock (lk)
        {
            var all = new List<string>(recent);
            // A copy is returned, and when fewer than n lines are held, all of them come back.
            return all.Count > n ? all.GetRange(all.Count - n, n) : all;
        }
    }
}
