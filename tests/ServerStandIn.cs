using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

// The DalroTec server stand-in (stubs/server.py) on a free port for one test class: start it,
// point the program at Url (Opt.Api), call its /test/... endpoints with Test, read its Log; Dispose
// stops it. Extra arguments go to the script (--relay, --hy2, --download-dir).
sealed class ServerStandIn : IDisposable
{
    public readonly string Url, LogPath;
    readonly Process proc;

    static ServerStandIn()
    {
        // Every Windows machine has a MachineGuid; Fp builds the device fingerprint from it, and the
        // stand-in tells devices apart by that fingerprint. Mono's registry starts without it.
        if (Fp.MachineGuid() == null)
            using (var k = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                k.SetValue("MachineGuid", Guid.NewGuid().ToString());
    }

    public ServerStandIn(string args = "")
    {
        string root = RouteTests.Root();
        LogPath = Path.Combine(Path.GetTempPath(), "dt-server-" + Guid.NewGuid().ToString("N") + ".log");
        proc = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(root, "stubs", "server.py") + "\" --port 0 --log \"" + LogPath + "\" " + args)
            { UseShellExecute = false, RedirectStandardOutput = true });
        proc.OutputDataReceived += delegate { };
        proc.BeginOutputReadLine();
        for (int i = 0; i < 100 && Url == null; i++)
        {
            Match m = Regex.Match(Log(), @"слушает (127\.0\.0\.1:\d+)");
            if (m.Success) Url = "http://" + m.Groups[1].Value; else Thread.Sleep(100);
        }
        if (Url == null) { Dispose(); throw new InvalidOperationException("server stand-in did not start: " + Log()); }
    }

    public string Log()
    {
        try { using (var f = new FileStream(LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) return new StreamReader(f, Encoding.UTF8).ReadToEnd(); }
        catch (IOException) { return ""; }
    }

    // the last code the stand-in "mailed" to this address, or null
    public string Code(string email)
    {
        MatchCollection m = Regex.Matches(Log(), "почта для " + Regex.Escape(email) + @": код (\d{6})");
        return m.Count > 0 ? m[m.Count - 1].Groups[1].Value : null;
    }

    // POST /test/NAME with a JSON body; returns the answer's JSON.
    public object Test(string name, object body)
    {
        using (var w = new WebClient { Encoding = Encoding.UTF8 })
            return Json.Parse(w.UploadString(Url + "/test/" + name, Json.Write(body)));
    }

    public void Dispose()
    {
        try { if (!proc.HasExited) proc.Kill(); proc.WaitForExit(5000); } catch (Exception) { }
        try { File.Delete(LogPath); } catch (Exception) { }
    }
}
