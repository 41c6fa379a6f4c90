// Stand-in for the DalroTec installer (the real one is a Windows setup .exe run as "/S /update")
// and for the publisher's release step that signs latest.json. Runs under Mono on Linux.
//
//   DalroTecSetup.exe --publish DIR VERSION
//       puts a copy of this program into DIR as DalroTec-VERSION-setup.exe and writes DIR/latest.json
//       (its Windows entry: version, url relative to latest.json, size, sha256), signed with the
//       stand-in publisher's private key below; Updater holds the public half. A release build of
//       the program carries the real publisher's public key instead.
//   DalroTec-VERSION-setup.exe /S /update [program args]
//       what Updater.Run starts: the version is in the file's own name (Updater.Download saves it
//       so); the program is the process that started it (its parent), installed where the
//       environment variable DALROTEC_EXE says (stubs/start sets it; a real installer knows its
//       install folder). Waits for it to quit, then starts it again with the given args
//       (Opt.PassArgs) and "--updated VERSION". It installs no files.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Stubs
{
    public static class Setup
    {
        const string PrivateKey = "<RSAKeyValue><Modulus>hxc64UEWG/525PIsas1x5P9oKqpMV7uWFcyWpbVXeCKKrx+HY6tcZiqVpnaHLCmK2S7B7N5SlkDbHlWsaVHN4OofuaJpuuYdgTdx006jZSC/XyKdrz6qLNZAvGy3A7+7evRsxmmS4K/5Z5TzAwQxZXkLPzam3VoPJy93EF6ScMFsm+YO/SsLqS8KONjqSqBAMQQp9jhfAOWJDPpnscmtNGjXSs+D/5N6bQzyZ2J5B2HhH9oVnVlFnpIrFdYJj0Z5rp5Rs7woAgSDZuJMavWz1iyof0cz13XzDy4gCCItk/xPBcnd8LE2YAe9Bgn5hBoJ5uDAmKFxRNHQJ2LDkfWWSw==</Modulus><Exponent>AQAB</Exponent><P>24mVjcBAbeE0hblsmEstXWnzz07qi43ecLkGBxakEUtzJF4Tn+eX8vS4mEeqjARaKrSDYdSXCFzHatfRufDFhe33VVrIfsgNSU7oxfOsf3HwaL5JfYpYuZcm4E9Gwu1XFZBk2fG/lPyNyti8YIt44CxswWuJGvFjBttLR5IMRf8=</P><Q>nYcYB6Usfr5zSEZCx3NPVhfWAx26BiYbbfFuG3oexrmiZPNKwnIHsD1IBoJMSOvj2c6g2wdn+Mn5uGI0Wegw8T2vKE7Gfe5vqqMcTNBEm9fPwHsg7rLXKChY7gmEUAX3nyB2ZeDJKbOVfjBXDCyHs2U1+2DHTArQ7vlCX0nh57U=</Q><DP>O6Z7g0N8fh6V1cvXDN5IWjxiqa5onjiS+w/a6mwlcimNBJGnRWh46ePCkGXQmjDIixf3JsrLqtMCwC4Z5yrbkJNjA8ch+QjES2nsZ3TZJtu/lcY2U60WhH7kakhAEtDIO6y7Kli8VG/22une7WCYHFkVx8w/OZni7UcCglTVjuM=</DP><DQ>GkgNtEjUcZjotugyAAC2/dAgPojZHmmBLgiXrDHlrJYQB/OnR2Wq7rZqq9tVSt1AOHiG0cQcjp9z8FVCErXwZG88J+dsqln7e2aXNCGTMMUCvkRMrEZeKy8AF0azMn6sX3oVBs5IAZMan+EExN0xDrcWGIh+96reTOB9OFSlQfk=</DQ><InverseQ>ChOjiSkwH4T0qp7yd4AwBshBqiSFgfzuG4dOkAC/6PGyvwIRHEE/D1ae8Kz191ENi5hiBncRx1S+5iOAwcTTF4ECKzqBFk+oHjVjJ3oD3qorw1LCK9Se0B8PVFu6gcp6/ZohqtS9eqzusYuT7wAK3c/uzgJjwKQtI7v6y0zWH0Q=</InverseQ><D>EekZjF3lwYZmWwpkqzBb5mGafPWhM4ySZIeAfa3iT/I8cuV6PNOuZ3lD6BMU7tz/JLZXTcFYL8Wfh5EST9BhvG0uEZ2f6QCzbrtcIwjtDu5dkQ5025QyWcl6QcEkLqIQCEg518CNka6jIYGVCpRWvD5lKFdlnjlfgvF/FrODNOGuN4ogTOcPFGNSr717OgNIlr7kdkAbWxRvvapRpgRS5XhlASpnrKn8oj6LI3bvBYZirIBLoa8HHt+e7BzRVf+bpaOYAFVmxRfPBE6EY0lvtEZ6RVf1OtYJW4ggGmAxDpaVvKb6XcM9wxtF6YcCudiyYLDdLgyckW4kUREiQlwPGQ==</D></RSAKeyValue>";

        static int Main(string[] a)
        {
            if (a.Length == 3 && a[0] == "--publish") { Console.WriteLine(Publish(a[1], a[2])); return 0; }
            if (a.Length >= 2 && a[0] == "/S" && a[1] == "/update") return Update(a.Skip(2).ToArray());
            Console.Error.WriteLine("usage: DalroTecSetup.exe --publish DIR VERSION | /S /update [args]");
            return 2;
        }

        // Returns the path of the published installer.
        public static string Publish(string dir, string version)
        {
            Directory.CreateDirectory(dir);
            string name = "DalroTec-" + version + "-setup.exe", file = Path.Combine(dir, name);
            File.Copy(typeof(Setup).Assembly.Location, file, true);
            byte[] exe = File.ReadAllBytes(file);
            string sha;
            using (var h = SHA256.Create()) sha = BitConverter.ToString(h.ComputeHash(exe)).Replace("-", "").ToLowerInvariant();
            byte[] data = Encoding.UTF8.GetBytes("{\"windows\":{\"version\":\"" + version + "\",\"url\":\"" + name
                + "\",\"size\":" + exe.Length + ",\"sha256\":\"" + sha + "\"}}");
            byte[] sig;
            using (var rsa = new RSACryptoServiceProvider()) { rsa.FromXmlString(PrivateKey); sig = rsa.SignData(data, "SHA256"); }
            File.WriteAllText(Path.Combine(dir, "latest.json"),
                "{\"data\":\"" + Convert.ToBase64String(data) + "\",\"sig\":\"" + Convert.ToBase64String(sig) + "\"}");
            return file;
        }

        static int Update(string[] args)
        {
            Match m = Regex.Match(Path.GetFileName(typeof(Setup).Assembly.Location), @"^DalroTec-(.+)-setup\.exe$");
            int pid = int.Parse(Stat("self")[1]);
            string exe = Environment.GetEnvironmentVariable("DALROTEC_EXE");
            if (!m.Success || exe == null) { Console.Error.WriteLine("setup: no version in the file name or no DALROTEC_EXE"); return 1; }
            Console.WriteLine("setup " + m.Groups[1].Value + ": waiting for " + pid + " (" + exe + ") to quit");
            // The program quits right after starting us, often before we read its /proc: then our
            // parent is already another process, not the program.
            for (int i = 0; Alive(pid, Path.GetFileName(exe)); i++)
            {
                if (i == 600) { Console.Error.WriteLine("setup: the program did not quit in 2 minutes"); return 1; }
                Thread.Sleep(200);
            }
            var argv = args.Concat(new[] { "--updated", m.Groups[1].Value });
            Process.Start(new ProcessStartInfo(exe, string.Join(" ", argv.Select(Quote))) { UseShellExecute = false });
            return 0;
        }

        // /proc/PID/stat after the "(name)": state, ppid, ...
        static string[] Stat(string pid)
        {
            string s = File.ReadAllText("/proc/" + pid + "/stat");
            return s.Substring(s.LastIndexOf(')') + 2).Split(' ');
        }

        static bool Alive(int pid, string exe)
        {
            try { return Stat(pid.ToString())[0] != "Z" && File.ReadAllText("/proc/" + pid + "/cmdline").Contains(exe); } catch (IOException) { return false; }
        }

        static string Quote(string s) { return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""; }
    }
}
