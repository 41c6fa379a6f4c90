/*
 * Tests the indicator and AutoDirect self-tests, the CLEF log reader's handling of a half-written
 * line, and the built DalroTec.exe's --term-scan option. The term-scan test holds a real TCP
 * connection from a process named CScalp to a loopback listener, then runs the exe under mono and
 * checks its printed report. Run starts a program in the test's base directory and returns
 * everything it wrote to standard output.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

public class ProgramTests
{
    [Fact]
    public void IndicatorSelfTestPassesWithTheLiveTable()
    {
        bool ok;
        // SelfTest fills ok and returns a readable report, which is passed as the assertion
        // message so a failure shows the whole report.
        string report = Terminals.SelfTest(out ok);
        Assert.True(ok, report);
        Assert.Contains("всё прошло", report);
    }

    [Fact]
    public void VatagaModeWaitsForTheLineTheServerIsStillWriting()
    {
        string dir = Path.Combine(Path.GetTempPath(), "dt-clef-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            string log = Path.Combine(dir, "log-20261214.clef");
            string line = "{\"@mt\":\"Connection {ConnectionName} connected via proxy in {ProxyType} mode\",\"ProxyType\":\"Только заявки\",\"ProcessId\":4242}\n";
            // The split falls inside the ProxyType value, so the first write leaves a line without
            // its closing brace or newline, and the reader must return null instead of parsing it.
            int half = line.IndexOf("заявки");
            File.WriteAllText(log, line.Substring(0, half));
            var reader = new ClefReader();
            Assert.Null(reader.Read(dir, new[] { 4242 }));
            File.AppendAllText(log, line.Substring(half));
            // The same reader instance reads again once the rest of the line is appended, and the
            // completed line with ProcessId 4242 now yields "orders".
            Assert.Equal("orders", reader.Read(dir, new[] { 4242 }));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void AutoDirectSelfTestPasses()
    {
        bool ok;
        string report = AutoDirect.SelfTest(out ok);
        Assert.True(ok, report);
    }

    [Fact]
    public void TermScanCountsATerminalOnTheProxyPort()
    {
        string dir = Path.Combine(Path.GetTempPath(), "dt-scan-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        string fake = Path.Combine(dir, "CScalp");
        // A copy of bash named CScalp gives the scan a process of that name to find.
        Run("cp", "/bin/bash \"" + fake + "\"");
        var listener = new TcpListener(IPAddress.Loopback, 1097);
        // ReuseAddress lets the fixed port 1097 be bound again soon after an earlier run closed
        // it.
        listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        listener.Start();
        // Bash opens fd 3 as a TCP connection to 1097 and blocks reading it for up to 30 seconds,
        // which keeps the connection open during the scan.
        var term = Process.Start(new ProcessStartInfo(fake, "-c 'exec 3<>/dev/tcp/127.0.0.1/1097; read -t 30 -u 3'") { UseShellExecute = false });
        try
        {
            // Accepting first ensures the connection is established before the scan runs.
            using (listener.AcceptTcpClient())
            {
                string data = Path.Combine(dir, "data");
                string scan = Run("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DalroTec.exe") + "\" --data-dir \"" + data + "\" --term-scan 1097");
                Assert.Contains("CScalp: Full", scan);
                Assert.Contains("к прокси 1,", scan);
                // The data folder passed with --data-dir must still not exist, so a scan creates
                // no data folder.
                Assert.False(Directory.Exists(data));
                Assert.Contains("порты прокси 1081, 1080", Run("mono", "DalroTec.exe --term-scan 99999"));
            }
        }
        finally
        {
            try { term.Kill(); } catch (Exception) { } // it ends itself once the connection closes
            listener.Stop();
            Directory.Delete(dir, true);
        }
    }

    static string Run(string file, string args)
    {
        var psi = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory };
        using (var p = Process.Start(psi))
        {
            // Standard output is read to the end before WaitForExit, because a child that fills
            // the pipe would otherwise block and both processes would wait forever.
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }
    }
}
