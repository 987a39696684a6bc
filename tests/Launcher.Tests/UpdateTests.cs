/*
 * Drives the released launcher both as a process and as a headless window. Run starts a launcher
 * with TMPDIR set to a test folder, so its update log and helper folders land there. Feed serves
 * fixed bytes by path on loopback, Releases builds the release list it serves, and WithFeed points
 * the launcher at it for one call. The full update test goes through its steps in order: check,
 * offer, download and verify, stage, then a lone copy of the launcher swaps the stage into the
 * install.
 */
using System.Diagnostics;
using System.Formats.Tar;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using HPEngine.Launcher;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Xunit;
using static Launcher.Tests.Headless;

namespace Launcher.Tests;

/// <summary>The launcher's command line, and its update: feed, download, signature, hand-over and swap.</summary>
public class UpdateTests
{
    /// <summary>The keyed launcher as it is released: one file (the test build publishes it into launcher/).</summary>
    static readonly string Launcher = Path.Combine(AppContext.BaseDirectory, "launcher", SelfUpdate.LauncherName);

    static (int Code, string Out) Run(string exe, string tmp, params string[] args)
    {
        // UseShellExecute off is needed to redirect output and to override TMPDIR.
        var psi = new ProcessStartInfo(exe) { RedirectStandardOutput = true, UseShellExecute = false, Environment = { ["TMPDIR"] = tmp } };
        // ArgumentList passes each path as a single argument, even with spaces in it.
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // Output is read to its end before waiting, so a full pipe cannot stall the child while
        // the test waits for it to exit.
        var o = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, o);
    }

    /// <summary>
    /// The published launcher must print exactly its version and a newline, and exit 0.
    /// </summary>
    [Fact]
    public void Version_PrintsTheVersionTheReleaseWasPublishedWith() => Assert.Equal((0, "1.0.1\n"), Run(Launcher, Path.GetTempPath(), "--version"));

    /// <summary>
    /// A broken stage lacks HPEngine/HP1Setup. The helper then exits 1, keeps the old files and
    /// starts the old launcher. A whole stage replaces both files, exits 0 and starts the new one.
    /// Either way the stage folder is gone, since only three entries may remain.
    /// </summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void ApplyUpdate_SwapsTheStageIn_OrRollsBackABrokenOne_ThenStartsTheLauncher(bool broken)
    {
        using var t = new Temp();
        // Stand-in launchers: each only notes that it was started.
        string Fake(string dir, string which) => Write(Path.Combine(dir, SelfUpdate.LauncherName), $"#!/bin/sh\necho {which} > \"$(dirname \"$0\")/started\"\n", exe: true);
        Fake(t["app"], "old");
        Write(t["app/HPEngine/HP1Setup"], "old");
        // The new launcher is written into .hpengine-update, and that folder is the stage given to
        // the helper.
        var stage = Path.GetDirectoryName(Fake(t["app/.hpengine-update"], "new"))!;
        if (!broken) Write(t["app/.hpengine-update/HPEngine/HP1Setup"], "new");
        Directory.CreateDirectory(t["tmp"]);
        var (code, _) = Run(Launcher, t["tmp"], "--apply-update", int.MaxValue.ToString(), t["app"], stage, SelfUpdate.LauncherName);
        Assert.Equal(broken ? 1 : 0, code);
        var want = broken ? "old" : "new";
        // The started launcher writes its marker on its own, so the test polls for up to 20
        // seconds.
        Until(() => File.Exists(t["app/started"]), 20);
        Assert.Equal(want, File.ReadAllText(t["app/started"]).Trim());
        Assert.Equal(want, File.ReadAllText(t["app/HPEngine/HP1Setup"]));
        Assert.Equal(["HPEngine", SelfUpdate.LauncherName, "started"], Directory.GetFileSystemEntries(t["app"]).Select(Path.GetFileName).Order());
        Assert.Contains(broken ? "FAILED, the old install is back" : " updated (", File.ReadAllText(t["tmp/hpengine-update.log"]));
    }

    /// <summary>Serves fixed answers on 127.0.0.1; anything else is a 404.</summary>
    sealed class Feed : IDisposable
    {
        readonly HttpListener _http = new();
        public readonly string Url;
        public Feed(Dictionary<string, byte[]> files)
        {
            // Binding port 0 lets the system choose a free loopback port. The listener is then
            // stopped, so HttpListener can take that port under an http prefix.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)l.LocalEndpoint).Port}/";
            l.Stop();
            _http.Prefixes.Add(Url);
            _http.Start();
            // Serves until Dispose closes the listener. A request path is matched without its
            // leading slash, so keys are bare names such as releases.
            Task.Run(async () =>
            {
                while (_http.IsListening)
                {
                    var c = await _http.GetContextAsync();
                    if (files.TryGetValue(c.Request.Url!.AbsolutePath.TrimStart('/'), out var b)) await c.Response.OutputStream.WriteAsync(b);
                    else c.Response.StatusCode = 404;
                    // Closing the response sends it, a 404 with an empty body included.
                    c.Response.Close();
                }
            });
        }
        public void Dispose() => _http.Close();
    }

    /// <summary>
    /// One release in the shape Updates.Pick reads, with the archive and its .sig as assets whose
    /// download links point back at url, so the download comes from the same Feed.
    /// </summary>
    static byte[] Releases(string url, string tag) => Encoding.UTF8.GetBytes($$"""
        [{"tag_name":"{{tag}}","html_url":"{{url}}page","draft":false,"prerelease":false,"assets":[
          {"name":"{{SelfUpdate.ArchiveName}}","browser_download_url":"{{url}}{{SelfUpdate.ArchiveName}}"},
          {"name":"{{SelfUpdate.ArchiveName}}.sig","browser_download_url":"{{url}}{{SelfUpdate.ArchiveName}}.sig"}]}]
        """);

    static void WithFeed(string url, Action run)
    {
        // The variable is process-wide, and finally clears it even when an assertion inside fails.
        Environment.SetEnvironmentVariable("HPENGINE_RELEASES_URL", url);
        try { run(); }
        finally { Environment.SetEnvironmentVariable("HPENGINE_RELEASES_URL", null); }
    }

    /// <summary>
    /// An unserved path answers 404 and gives the cannot-check message. The served list holds only
    /// v1.0.0, the version Open passes, so it is up to date and the banner stays hidden.
    /// </summary>
    [AvaloniaTheory]
    [InlineData("missing", "Could not check for updates.")]
    [InlineData("releases", "HPEngine Launcher 1.0.0 is up to date.")]
    public void CheckForUpdates_SaysWhenItCannotCheckOrNothingIsNewer(string path, string said)
    {
        using var t = new Temp();
        using var feed = new Feed(new() { ["releases"] = Releases("http://127.0.0.1/", "v1.0.0") });
        WithFeed(feed.Url + path, () =>
        {
            var w = Open(t["game"], t["app"]);
            More(w, "CheckUpdates");
            Assert.Contains(said, Answer(w, "OK"));
            Assert.False(Find<Border>(w, "UpdateBanner").IsVisible);
            w.Close();
        });
    }

    [AvaloniaTheory]
    [InlineData(false)]
    [InlineData(true)]
    public void CheckForUpdates_OffersTheRelease_UpdateVerifiesTheSignature_AndTheHelperSwapsItIn(bool tampered)
    {
        // With no archive name there is no release asset to serve, and the test returns at once.
        if (SelfUpdate.ArchiveName is null) return;
        using var t = new Temp();
        // The release: a stand-in launcher that answers --version, and the HPEngine folder.
        var tar = new MemoryStream();
        // leaveOpen keeps the MemoryStream alive once disposing the gzip stream has flushed its
        // trailer. The bytes are read only after both blocks end.
        using (var gz = new GZipStream(tar, CompressionLevel.Fastest, true))
        using (var w = new TarWriter(gz))
        {
            // Mode 0755 lets the swapped-in launcher run at the end for --version.
            w.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, SelfUpdate.LauncherName)
                { Mode = (UnixFileMode)0b111_101_101, DataStream = new MemoryStream(Encoding.ASCII.GetBytes("#!/bin/sh\necho 9.9.9\n")) });
            w.WriteEntry(new PaxTarEntry(TarEntryType.Directory, "HPEngine/"));
            w.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, "HPEngine/HP1Setup") { DataStream = new MemoryStream([1]) });
        }
        var archive = tar.ToArray();
        var signer = new Ed25519Signer();
        // Signs the exact archive bytes with a fixed Ed25519 key. The .sig asset is the base64
        // signature and a newline.
        signer.Init(true, new Ed25519PrivateKeyParameters(Enumerable.Range(0, 32).Select(i => (byte)i).ToArray()));
        signer.BlockUpdate(archive, 0, archive.Length);
        var sig = Encoding.ASCII.GetBytes(Convert.ToBase64String(signer.GenerateSignature()) + "\n");
        // Flipping one bit after signing makes the signature no longer match those bytes.
        if (tampered) archive[^5] ^= 1;
        Directory.CreateDirectory(t["tmp"]);
        Directory.CreateDirectory(t["app"]);
        File.Copy(Launcher, t["app/" + SelfUpdate.LauncherName]);
        var tmp = Environment.GetEnvironmentVariable("TMPDIR");
        // The window's helper folder is created under TMPDIR, so it lands in tmp, and finally
        // restores the old value.
        Environment.SetEnvironmentVariable("TMPDIR", t["tmp"]);
        var files = new Dictionary<string, byte[]> { [SelfUpdate.ArchiveName] = archive, [SelfUpdate.ArchiveName + ".sig"] = sig };
        using var feed = new Feed(files);
        // The feed URL exists only once Feed is built. Feed reads this same dictionary on each
        // request, so the entry added late is still served.
        files["releases"] = Releases(feed.Url, "v9.9.9");
        try
        {
            WithFeed(feed.Url + "releases", () =>
            {
                var w = Open(t["game"], t["app"]);
                More(w, "CheckUpdates");
                // The banner shows only after the feed is read, so UI jobs run until it appears.
                Until(() => Find<Border>(w, "UpdateBanner").IsVisible);
                var update = Find<Button>(w, "UpdateButton");
                Assert.True(update.IsVisible);
                Click(update);
                var stage = t["app/" + SelfUpdate.StageName];
                if (tampered)
                {
                    Until(() => Error(w) is not null);
                    Assert.Equal("The download is not signed by HPEngine, so it was not installed.", Error(w));
                    Assert.False(Directory.Exists(stage));
                    w.Close();
                    return;
                }
                // Verified: the stage holds the new launcher, a copy of this process runs the swap, and the window closes.
                Until(() => !w.IsVisible);
                Assert.True(File.Exists(Path.Combine(stage, SelfUpdate.LauncherName)) && Directory.Exists(Path.Combine(stage, "HPEngine")));
                Assert.Single(Directory.GetDirectories(t["tmp"], SelfUpdate.HelperPrefix + "*"));
                // This process is no launcher: as StartHelper does, a lone copy of the installed launcher's one file swaps the stage in.
                var helper = Path.Combine(Directory.CreateDirectory(t["helper"]).FullName, SelfUpdate.LauncherName);
                File.Copy(t["app/" + SelfUpdate.LauncherName], helper);
                Assert.Equal(0, Run(helper, t["tmp"], "--apply-update", int.MaxValue.ToString(), t["app"], stage, SelfUpdate.LauncherName).Code);
                // The installed launcher is now the archive's script, and it answers 9.9.9.
                Assert.Equal((0, "9.9.9\n"), Run(t["app/" + SelfUpdate.LauncherName], t["tmp"], "--version"));
            });
        }
        finally { Environment.SetEnvironmentVariable("TMPDIR", tmp); }
    }
}
