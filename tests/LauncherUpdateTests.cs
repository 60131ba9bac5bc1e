/*
 * Covers launcher self-update. The constructor writes an old launcher into a fresh game folder and
 * publishes release 10, which has no client files but does have a launcher package 2.3.1. Stage,
 * given the running version 2.3.0, downloads that package into the engine's metadata folder.
 * InstallVerified checks it against the feed and key, swaps it in, keeps a backup of the old
 * launcher and runs the restart callback. The last test drives DownloadLauncher directly against
 * the server's different ways of answering Range requests.
 */
using Xunit;

namespace Zenralor.Launcher;

public sealed class LauncherUpdateTests : IDisposable
{
    readonly LoopbackFeed feed = new();
    readonly string game, target;
    readonly PatchFile launcher;
    readonly LauncherPackage package;
    public void Dispose() => feed.Dispose();

    public LauncherUpdateTests()
    {
        game = feed.NewGame();
        target = Path.Combine(game, "launcher.exe");
        File.WriteAllText(target, "old-launcher");
        launcher = feed.Payload("launcher.exe", "new-verified-launcher");
        package = new("2.3.1", launcher.Size, launcher.Sha256, launcher.Url);
        feed.Publish(10, [], [], package);
    }

    async Task<StagedLauncher> Stage()
    {
        using PatchEngine engine = feed.Engine(game);
        // The null-forgiving operator is used because Stage returns null when nothing newer is
        // offered. The engine is disposed once staging returns.
        return (await LauncherUpdater.Stage(engine, feed.Uri, target, new Version(2, 3, 0)))!;
    }

    [Fact]
    public async Task NewerLauncherIsStagedOutsideTheGameFolderInstalledAndRestartedWithABackup()
    {
        StagedLauncher stage = await Stage();
        using (PatchEngine engine = feed.Engine(game))
            Assert.StartsWith(engine.MetadataPath("launcher-update") + Path.DirectorySeparatorChar, stage.Binary);
        Assert.Equal("old-launcher", File.ReadAllText(target));

        string? restarted = null;
        // The callback gets the installed file's path, and reading it proves the restart sees the
        // new binary.
        string backup = await LauncherUpdater.InstallVerified(stage, feed.Uri, feed.Key, new Version(2, 3, 0), file => restarted = File.ReadAllText(file));
        Assert.Equal(("new-verified-launcher", "new-verified-launcher"), (restarted, File.ReadAllText(target)));
        Assert.Equal("old-launcher", File.ReadAllText(backup));
        // The backup is kept outside the game folder.
        Assert.False(backup.StartsWith(game));
    }

    [Fact]
    public async Task OnlyANewerIntactPackageReplacesTheLauncherAndAFailedRestartPutsTheOldOneBack()
    {
        using (PatchEngine engine = feed.Engine(game))
            Assert.Null(await LauncherUpdater.Stage(engine, feed.Uri, target, new Version(2, 3, 1)));
        Assert.Equal(0, feed.Downloads);

        StagedLauncher stage = await Stage();
        // With 2.4 as the current version, the staged 2.3.1 is no longer newer and is rejected.
        await Assert.ThrowsAsync<InvalidDataException>(() => LauncherUpdater.InstallVerified(stage, feed.Uri, feed.Key, new Version(2, 4), _ => { }));
        // A throwing restart surfaces as that IOException, and the old launcher is back in place.
        await Assert.ThrowsAsync<IOException>(() => LauncherUpdater.InstallVerified(stage, feed.Uri, feed.Key, new Version(2, 3), _ => throw new IOException("restart failed")));
        Assert.Equal("old-launcher", File.ReadAllText(target));
        // Same stage, changed bytes: the content check rejects it before the target is touched.
        File.WriteAllText(stage.Binary, "tampered-launcher-...");
        await Assert.ThrowsAsync<InvalidDataException>(() => LauncherUpdater.InstallVerified(stage, feed.Uri, feed.Key, new Version(2, 3), _ => { }));
        Assert.Equal("old-launcher", File.ReadAllText(target));
    }

    [Fact]
    public async Task LauncherDownloadResumesOnlyWhatTheServerReallyResumes()
    {
        using PatchEngine engine = feed.Engine(game);
        string partial = Path.Combine(game, "launcher.part");
        byte[] bytes = System.Text.Encoding.UTF8.GetBytes("new-verified-launcher");
        Task Download() => engine.DownloadLauncher(new Uri(feed.Uri, package.Url), partial, package);

        // From a 7-byte partial the request asks for "bytes=7-", and the 206 remainder completes
        // the file.
        File.WriteAllBytes(partial, bytes[..7]);
        await Download();
        Assert.Equal(7, feed.RangeFrom);
        Assert.Equal(bytes, File.ReadAllBytes(partial));
        // A complete partial is not fetched again, so Downloads stays at 1.
        await Download();
        Assert.Equal(1, feed.Downloads);

        File.WriteAllBytes(partial, bytes[..5]);
        // The server now answers with 200 and the whole body, so the partial has to be replaced,
        // not appended to.
        feed.IgnoreRanges = true;
        await Download();
        Assert.Equal(bytes, File.ReadAllBytes(partial));

        File.WriteAllBytes(partial, bytes[..5]);
        feed.IgnoreRanges = false;
        // The Content-Range starts one byte past the request. The download throws and leaves the
        // 5-byte partial as it was.
        feed.BadRange = true;
        await Assert.ThrowsAsync<InvalidDataException>(Download);
        Assert.Equal(5, new FileInfo(partial).Length);

        feed.BadRange = false;
        // A partial of the right length with wrong contents triggers one more download, which
        // replaces it.
        File.WriteAllBytes(partial, new byte[bytes.Length]);
        int before = feed.Downloads;
        await Download();
        Assert.Equal(before + 1, feed.Downloads);
        Assert.Equal(bytes, File.ReadAllBytes(partial));
    }
}
