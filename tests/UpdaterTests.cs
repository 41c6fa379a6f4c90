/*
 * Tests Updater and UpdRules against a python http.server that serves a temporary www folder, with
 * Opt.Api pointed at it and Opt.DataDir at a temporary data folder, both restored in Dispose.
 * Publish puts an installer and a signed latest.json for a version into www/download. Tests then
 * alter latest.json or the installer (Flip, appended bytes) to check that Check, Download and
 * Recheck refuse a bad signature, hash or size with the right message.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

// Updater against latest.json and installers published by the stand-in (stubs/installer) into a
// folder served at /download/ on a free port.
public class UpdaterTests : IDisposable
{
    readonly string root = Path.Combine(Path.GetTempPath(), "dt-upd-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Opt.Api and Opt.DataDir are static, so their values are kept here for Dispose.
    /// </summary>
    readonly string dl, api = Opt.Api, dataDir = Opt.DataDir;
    readonly Process server;

    public UpdaterTests()
    {
        dl = Path.Combine(root, "www", "download");
        Directory.CreateDirectory(dl);
        Directory.CreateDirectory(Path.Combine(root, "data"));
        // Port 0 lets the system choose a free port, which the server prints on its first line.
        server = Process.Start(new ProcessStartInfo("python3", "-u -m http.server 0 --bind 127.0.0.1 --directory \"" + Path.Combine(root, "www") + "\"")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
        string line = server.StandardOutput.ReadLine();   // "Serving HTTP on 127.0.0.1 port N (...)"
        Opt.Api = "http://127.0.0.1:" + line.Split(' ')[5];
        Opt.DataDir = Path.Combine(root, "data") + "/";
    }

    public void Dispose()
    {
        server.Kill(); server.WaitForExit();
        Opt.Api = api; Opt.DataDir = dataDir;
        Directory.Delete(root, true);
    }

    string Publish(string version) { return Stubs.Setup.Publish(dl, version); }

    static void Flip(string file)
    {
        byte[] b = File.ReadAllBytes(file);
        // Flips the lowest bit of the middle byte, so the size stays the same and only the hash
        // changes; a 1000-byte file has byte 500 flipped.
        b[b.Length / 2] ^= 1;
        File.WriteAllBytes(file, b);
    }

    [Fact]
    public void NewerSignedVersionIsFoundAndDownloaded()
    {
        string setup = Publish("2.4.13");
        Msg status;
        // Check returns the offer only for a newer version, and status always carries a message
        // key.
        UpdateInfo u = Updater.Check(out status);
        Assert.Equal("u_available", status.Key);
        Assert.Equal("доступна версия 2.4.13", status.Ru());
        Assert.Equal("2.4.13", u.Version);
        Assert.Equal(new FileInfo(setup).Length, u.Size);
        Assert.True(UpdRules.Fresh(null, u));

        Msg err;
        // Guarded runs Download, which must land in the data folder with the exact bytes that were
        // published.
        string file = UpdRules.Guarded(Updater.Download, u, out err);
        Assert.Null(err);
        Assert.Equal(Path.GetFullPath(Path.Combine(root, "data")), Path.GetDirectoryName(Path.GetFullPath(file)));
        Assert.Equal(File.ReadAllBytes(setup), File.ReadAllBytes(file));
        Assert.Equal(file, Updater.Download(u, out err));   // again over the file left from before
    }

    [Fact]
    public void TheLatestOrAnOlderVersionIsNotOffered()
    {
        Publish(Opt.Version);
        Msg status;
        Assert.Null(Updater.Check(out status));
        // The message shows Opt.Version as 2.4.12 on both sides.
        Assert.Equal("установлена последняя версия (2.4.12, на сервере 2.4.12)", status.Ru());

        Publish("2.4.3");   // older, though "2.4.3" > "2.4.12" as text
        Assert.Null(Updater.Check(out status));
        Assert.Equal("u_latest", status.Key);
    }

    [Fact]
    public void AnUnsignedOrBrokenLatestJsonIsRefused()
    {
        Msg status;
        Assert.Null(Updater.Check(out status));          // nothing published: the server answers 404
        Assert.Equal("сервер обновлений: HTTP 404", status.Ru());

        Publish("2.4.13");
        string path = Path.Combine(dl, "latest.json"), json = File.ReadAllText(path);
        object doc = Json.Parse(json);
        string data = Encoding.UTF8.GetString(Convert.FromBase64String(Json.Str(doc, "data")));
        // Only the version inside the base64 data changes and the signature is left as it was, so
        // the check must fail.
        string forged = Convert.ToBase64String(Encoding.UTF8.GetBytes(data.Replace("2.4.13", "2.4.99")));
        File.WriteAllText(path, json.Replace(Json.Str(doc, "data"), forged));
        Assert.Null(Updater.Check(out status));
        Assert.Equal("подпись latest.json не сошлась — обновление не ставим", status.Ru());

        // A data field that is not base64 is refused before any signature check, with its own key.
        File.WriteAllText(path, json.Replace(Json.Str(doc, "data"), "не base64"));
        Assert.Null(Updater.Check(out status));
        Assert.Equal("u_not_b64", status.Key);
    }

    [Fact]
    public void ADownloadThatDoesNotMatchItsRecordIsNotKept()
    {
        string setup = Publish("2.4.13");
        Msg status, err;
        UpdateInfo u = Updater.Check(out status);

        Flip(setup);
        Assert.Null(Updater.Download(u, out err));
        Assert.Equal("sha256 не совпал", err.Ru());

        File.AppendAllText(setup, "x");
        Assert.Null(Updater.Download(u, out err));
        // With one byte appended, a size of 1000 is reported as "(1001 вместо 1000)".
        Assert.Equal("размер не совпал (" + (u.Size + 1) + " вместо " + u.Size + ")", err.Ru());
        // Neither failed download leaves an installer in the data folder.
        Assert.Empty(Directory.GetFiles(Path.Combine(root, "data"), "*.exe*"));
    }

    [Fact]
    public void RecheckHoldsTheGoodFileAndCatchesAChangedOne()
    {
        Publish("2.4.13");
        Msg status, err;
        UpdateInfo u = Updater.Check(out status);
        string file = Updater.Download(u, out err), why;

        // On a good file Recheck returns an open stream at position 0 that keeps others from
        // writing until it is disposed.
        using (FileStream guard = Updater.Recheck(file, u, out why))
        {
            Assert.Null(why);
            Assert.Equal(0, guard.Position);
            // nobody writes to it before the run
            Assert.Throws<IOException>(() => new FileStream(file, FileMode.Open, FileAccess.Write, FileShare.ReadWrite).Dispose());
        }

        Flip(file);
        // On a changed file Recheck returns null, and why holds the text of the reason.
        Assert.Null(Updater.Recheck(file, u, out why));
        Assert.Equal("sha256 не совпал", why);
        File.AppendAllText(file, "x");
        Assert.Null(Updater.Recheck(file, u, out why));
        Assert.StartsWith("размер не совпал", why);
    }

    [Fact]
    public void AnInstallerThatDoesNotStartGivesItsErrorKey()
    {
        string why;
        // A path with no file cannot be launched and gives u_err_launch.
        Assert.False(Updater.Run(Path.Combine(root, "data", "missing-setup.exe"), out why));
        Assert.Equal("u_err_launch", why);
        Assert.Equal("u_err_run", UpdRules.RunErrKey(new Win32Exception(UpdRules.ErrorCancelled)));   // the user said no to the prompt
    }
}
