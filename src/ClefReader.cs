using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

// По двум последним журналам сервера (log-*.clef) запоминает для каждого pid режим
// orders/proxy; при каждом чтении разбирается только дописанное с прошлого раза.
class ClefReader {
    readonly Dictionary<string, long> off = new Dictionary<string, long>();   // файл -> с какого смещения читать дальше
    readonly Dictionary<int, string> mode = new Dictionary<int, string>();    // pid -> orders|full

    // pids — работающие терминалы; orders важнее full
    public string Read(string dir, System.Collections.Generic.ICollection<int> pids) {
        if (pids == null || pids.Count == 0) return null;
        try {
            if (!Directory.Exists(dir)) return null;
            var fs = new List<string>(Directory.GetFiles(dir, "log-*.clef"));
            fs.Sort(StringComparer.OrdinalIgnoreCase);       // новее — позже
            // Only the last two files in name order are read. Older files keep their entries in
            // off but are never opened again.
            for (int i = Math.Max(0, fs.Count - 2); i < fs.Count; i++) {
                string p = fs[i];
                long o; if (!off.TryGetValue(p, out o)) o = 0;
                using (FileStream s = new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
                    if (s.Length < o) o = 0;                  // файл пересоздали: читаем с начала
                    if (s.Length == o) continue;
                    s.Seek(o, SeekOrigin.Begin);
                    byte[] buf = new byte[s.Length - o];
                    s.Read(buf, 0, buf.Length);
                    // With no '\n' in buf, end is 0, so nothing is parsed and the offset stays
                    // put. For example, with a 100-byte tail whose last '\n' is at index 79, end
                    // is 80 and the next read starts at o + 80.
                    int end = Array.LastIndexOf(buf, (byte)'\n') + 1;   // строку без '\n' сервер ещё дописывает: её прочтём в следующий раз
                    var rd = new StreamReader(new MemoryStream(buf, 0, end), Encoding.UTF8);
                    string line;
                    while ((line = rd.ReadLine()) != null) {
                        int pid;
                        string m = Terminals.VatagaLine(line, out pid);
                        if (m != null && pid > 0) {
                            mode[pid] = m;
                        }
                    }
                    // This is set only after the whole tail is parsed, so an exception part way
                    // through leaves the old offset and the tail is read again next time.
                    off[p] = o + end;
                }
            }
        } catch { }
        string full = null;
        foreach (int pid in pids) {
            string m;
            if (mode.TryGetValue(pid, out m)) {
                // The first pid in "orders" decides. Otherwise the last non-orders mode found
                // wins.
                if (m == "orders") return "orders";
                full = m;
            }
        }
        return full;
    }
}
