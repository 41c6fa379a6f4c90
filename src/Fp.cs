using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Management;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Microsoft.Win32;

// Отпечаток устройства: хэши идентификаторов железа и системы собираются один раз
// в фоновом потоке; сами значения наружу не уходят.
internal static class Fp {
    private static int started;
    private static string dev;
    private static string usr;
    private static readonly ManualResetEvent done = new ManualResetEvent(false);
    private static string kinds = "";
    private static long ms = -1L;
    private static readonly string[] StubHw = new string[] {
        "00000000-0000-0000-0000-000000000000", "ffffffff-ffff-ffff-ffff-ffffffffffff",
        "03000200-0400-0500-0006-000700080009", "fefefefe-fefe-fefe-fefe-fefefefefefe",
        "00020003-0004-0005-0006-000700080009", "to be filled by o.e.m."
    };
    private static readonly string[] StubDisk = new string[] {
        "qm00001", "qm00002", "qm00003", "qm00004", "qm00005", "0", "00000000", "123456789",
        "default string", "to be filled by o.e.m."
    };
    private static readonly string[] VmWords = new string[] {
        "vmware", "virtualbox", "qemu", "kvm", "xen", "parallels", "virtual machine"
    };
    public static string Hash(string kind, string value) {
        // The prefix and kind are part of the hashed text, so the same value under a different
        // kind hashes differently. Trimming and lowercasing make case and whitespace variants hash
        // the same.
        string text = "DalroTec-fp-v1|" + kind + "|" + (value ?? "").Trim().ToLowerInvariant();
        using (SHA256 sha = SHA256.Create()) {
            // The output is 64 lowercase hex characters. That matches HexRe in CheckLogic.Clean,
            // so these hashes are masked if they reach a report.
            return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
        }
    }
    public static bool IsStubHw(string v) {
        string s = (v ?? "").Trim().ToLowerInvariant();
        return s == "" || Array.IndexOf(StubHw, s) >= 0;
    }
    public static bool IsStubDisk(string v) {
        string s = (v ?? "").Trim().ToLowerInvariant();
        return s == "" || Array.IndexOf(StubDisk, s) >= 0;
    }
    public static bool IsVm(string manufacturer, string model) {
        string s = ((manufacturer ?? "") + " " + (model ?? "")).ToLowerInvariant();
        foreach (string word in VmWords) {
            if (s.Contains(word)) return true;
        }
        return false;
    }
    // Диск берётся только когда UUID платы заглушка; одна пометка vm без хэшей — не отпечаток.
    public static string BuildDev(string hw, string os, string disk, bool? vm, out string kindsUsed) {
        List<string> parts = new List<string>();
        List<string> used = new List<string>();
        bool haveHw = !IsStubHw(hw);
        if (haveHw) {
            parts.Add("hw=" + Hash("hw", hw));
            used.Add("hw");
        }
        if (!string.IsNullOrEmpty(os) && os.Trim() != "") {
            parts.Add("os=" + Hash("os", os));
            used.Add("os");
        }
        // The disk serial is used only when the board UUID is missing or a placeholder. This
        // matches Collect, which queries the disk only in that case.
        if (!haveHw && !IsStubDisk(disk)) {
            parts.Add("disk=" + Hash("disk", disk));
            used.Add("disk");
        }
        if (vm.HasValue) {
            parts.Add("vm=" + (vm.Value ? "1" : "0"));
            used.Add("vm");
        }
        kindsUsed = string.Join(",", used.ToArray());
        // A lone vm flag is not a fingerprint. For example, a placeholder hw, an empty os and a
        // placeholder disk with vm=false give parts ["vm=0"], so this returns null. kindsUsed is
        // still "vm" here, so Collect clears kinds whenever dev is null.
        if (parts.Count == 0 || parts.Count == 1 && vm.HasValue) return null;
        string result = string.Join(";", parts.ToArray());
        if (result.Length > 600) return null;
        return result;
    }
    public static string Tz() {
        try {
            TimeZoneInfo zone = TimeZoneInfo.Local;
            // The offset is taken for the current moment, so it includes daylight saving, rounded
            // to whole minutes.
            int off = (int)Math.Round(zone.GetUtcOffset(DateTime.Now).TotalMinutes);
            return TzOf(zone.Id, off);
        } catch (Exception) {
            return null;
        }
    }
    public static string TzOf(string id, int offMinutes) {
        StringBuilder sb = new StringBuilder();
        string src = id ?? "";
        for (int i = 0; i < src.Length; i++) {
            char ch = src[i];
            // Only letters, digits and " ()+-._" are kept. For example, id "Russian Standard Time"
            // with offset 180 gives "win=Russian Standard Time;off=180".
            if (ch >= 'A' && ch <= 'Z' || ch >= 'a' && ch <= 'z' || ch >= '0' && ch <= '9' || " ()+-._".IndexOf(ch) >= 0)
                sb.Append(ch);
        }
        string name = sb.ToString().Trim();
        string off = offMinutes.ToString(CultureInfo.InvariantCulture);
        string result = (name != "" ? "win=" + name + ";" : "") + "off=" + off;
        // If the result exceeds 120 characters, the name is dropped and only the offset is kept.
        if (result.Length > 120) return "off=" + off;
        return result;
    }
    public static string Dev {
        // WaitOne(0) never blocks. The getter returns null until Collect has finished, and done is
        // set only after dev and usr are written.
        get { return done.WaitOne(0) ? dev : null; }
    }
    public static string Usr {
        get { return done.WaitOne(0) ? usr : null; }
    }
    public static string Describe() {
        if (!done.WaitOne(0)) return "отпечаток: ещё собирается";
        return "отпечаток: " + (kinds == "" ? "нет" : kinds) + (usr != null ? ", профиль системы" : "") + " (" + ms + " мс)";
    }
    public static void Start() {
        // Exchange lets only the first caller start a thread, even when Start is called
        // concurrently or again through Wait.
        if (Interlocked.Exchange(ref started, 1) == 1) return;
        new Thread(Collect) { IsBackground = true, Priority = ThreadPriority.BelowNormal }.Start();
    }
    public static bool Wait(int timeoutMs) {
        Start();
        return done.WaitOne(timeoutMs);
    }
    private static void Collect() {
        Stopwatch sw = Stopwatch.StartNew();
        try {
            string hw = Wmi("SELECT UUID FROM Win32_ComputerSystemProduct", "UUID");
            string os = MachineGuid();
            string disk = IsStubHw(hw) ? SystemDiskSerial() : null;
            bool? vm = null;
            // The same query runs twice, once per property, because Wmi returns a single property.
            string manufacturer = Wmi("SELECT Manufacturer, Model FROM Win32_ComputerSystem", "Manufacturer");
            string model = Wmi("SELECT Manufacturer, Model FROM Win32_ComputerSystem", "Model");
            // vm stays null only when neither value could be read. One readable value is enough to
            // decide.
            if (manufacturer != null || model != null) vm = IsVm(manufacturer, model);
            string used;
            dev = BuildDev(hw, os, disk, vm, out used);
            // kinds is emptied when no fingerprint was built, so Describe reports "нет" instead of
            // kinds that were discarded.
            kinds = dev == null ? "" : used;
            try {
                WindowsIdentity id = WindowsIdentity.GetCurrent();
                string sid = id != null && id.User != null ? id.User.Value : null;
                usr = string.IsNullOrEmpty(sid) ? null : Hash("usr", sid);
            } catch (Exception) {
                usr = null;
            }
        } catch (Exception) {
            dev = null;
        }
        // done is set even when collection threw, so Wait returns instead of running into its
        // timeout. In that case dev stays null.
        ms = sw.ElapsedMilliseconds;
        done.Set();
        Log.W(Describe());
    }
    private static string Wmi(string query, string prop) {
        try {
            EnumerationOptions opts = new EnumerationOptions();
            // Each WMI query is capped at five seconds. Collect runs up to five of them, so the
            // whole collection can take about that many multiples.
            opts.Timeout = TimeSpan.FromSeconds(5);
            opts.ReturnImmediately = true;
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(new ManagementScope("root\\cimv2"), new ObjectQuery(query), opts)) {
                using (ManagementObjectCollection rows = searcher.Get()) {
                    foreach (ManagementBaseObject row in rows) {
                        using (row) {
                            object value = row[prop];
                            if (value != null) return Convert.ToString(value, CultureInfo.InvariantCulture);
                        }
                    }
                }
            }
        } catch (Exception) {
        }
        return null;
    }
    public static string MachineGuid() {
        try {
            // The 64-bit registry view is forced so a 32-bit process reads the real MachineGuid
            // and not the redirected key.
            using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)) {
                using (RegistryKey key = root.OpenSubKey("SOFTWARE\\Microsoft\\Cryptography")) {
                    return key == null ? null : key.GetValue("MachineGuid") as string;
                }
            }
        } catch (Exception) {
            return null;
        }
    }
    private static string SystemDiskSerial() {
        try {
            string drive = (Environment.GetEnvironmentVariable("SystemDrive") ?? "C:").TrimEnd('\\');
            // The drive is spliced into a WQL literal, so anything other than a letter plus colon
            // falls back to "C:".
            if (drive.Length != 2 || drive[1] != ':') drive = "C:";
            EnumerationOptions opts = new EnumerationOptions();
            opts.Timeout = TimeSpan.FromSeconds(5);
            using (ManagementObjectSearcher parts = new ManagementObjectSearcher(new ManagementScope("root\\cimv2"),
                    new ObjectQuery("ASSOCIATORS OF {Win32_LogicalDisk.DeviceID='" + drive + "'} WHERE AssocClass=Win32_LogicalDiskToPartition"), opts)) {
                using (ManagementObjectCollection partRows = parts.Get()) {
                    foreach (ManagementBaseObject part in partRows) {
                        using (part) {
                            string partId = Convert.ToString(part["DeviceID"]);
                            // A partition id containing a quote would break the quoted WQL literal
                            // below, so it is skipped.
                            if (string.IsNullOrEmpty(partId) || partId.IndexOf('\'') >= 0) continue;
                            using (ManagementObjectSearcher drives = new ManagementObjectSearcher(new ManagementScope("root\\cimv2"),
                                    new ObjectQuery("ASSOCIATORS OF {Win32_DiskPartition.DeviceID='" + partId + "'} WHERE AssocClass=Win32_DiskDriveToDiskPartition"), opts)) {
                                using (ManagementObjectCollection driveRows = drives.Get()) {
                                    foreach (ManagementBaseObject disk in driveRows) {
                                        using (disk) {
                                            string serial = Convert.ToString(disk["SerialNumber"]);
                                            if (!string.IsNullOrEmpty(serial) && serial.Trim() != "") return serial.Trim();
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        } catch (Exception) {
        }
        return null;
    }
}
