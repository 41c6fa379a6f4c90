/*
 * Plain data types: a terminal definition with its process names, one TCP connection record, and a
 * per-terminal snapshot of connection counts that can print a one-line summary.
 */
using System.Management;
using System.Net.NetworkInformation;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Security.Principal;
using System.Security.Cryptography;

// ------------- data model -------------
internal class TermDef {
    public readonly string Id, Name, Slug;
    public readonly string[] Procs;
    /// <summary>
    /// Through params, callers list process names inline, and a call with none gives an empty Procs
    /// array.
    /// </summary>
    public TermDef(string id, string name, string slug, params string[] procs) {
        Id = id; Name = name; Slug = slug; Procs = procs;
    }
}

internal class TcpConn {
    public int  State;
    public int  Pid;
    public int  LPort, RPort;
    public string LIp, RIp;
    public bool RLoop;
}

// снимок состояния одного терминала
internal class TermInfo {
    public string Id, Name, Slug;
    public int Pids, Proxy, Direct, Other;
    public string LogMode;
    public TermState State;
    /// <summary>
    /// Shallow copy through MemberwiseClone, so later changes to the copy's integer counters leave
    /// the original unchanged.
    /// </summary>
    public TermInfo Copy() { return (TermInfo)MemberwiseClone(); }
    public string Brief() {
        // The journal part is added only when LogMode is not null.
        return Name + ": " + State + " (к прокси " + Proxy + ", к биржам напрямую " + Direct
             + ", через другой локальный прокси " + Other + (LogMode != null ? ", журнал: " + LogMode : "") + ")";
    }
}
