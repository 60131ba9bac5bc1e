/*
 * Runs the client patch path end to end against a LoopbackFeed. Each test makes a fresh game
 * folder, publishes a signed manifest with payloads, builds an engine for that folder and applies
 * the feed. It then checks the files on disk, the PatchResult counts and the feed's request
 * counters. xUnit builds a new instance per test, so each test gets its own listener, port and
 * key, and Dispose removes every game folder and state folder it made.
 */
using System.Security.Cryptography;
using Xunit;

namespace Zenralor.Launcher;

public sealed class ClientUpdateTests : IDisposable
{
    readonly LoopbackFeed feed = new();
    public void Dispose() => feed.Dispose();

    /// <summary>
    /// Report calls the callback on the reporting thread instead of posting it the way
    /// Progress&lt;T&gt; does, so the token is cancelled while the download step is still running.
    /// </summary>
    sealed class InlineProgress(Action<PatchProgress> callback) : IProgress<PatchProgress>
    {
        public void Report(PatchProgress value) => callback(value);
    }

    [Fact]
    public async Task UpdateOnStartInstallsFromOneFeedRequestThenLeavesUnchangedFilesUnopened()
    {
        string game = feed.NewGame();
        // Two payloads under release 7. Paths are relative to the game folder and may include
        // subfolders.
        feed.Publish(7, [feed.Payload("Data/a.bin", "asset"), feed.Payload("Belnoto_mc.exe", "client")]);
        using PatchEngine engine = feed.Engine(game);
        // As MainWindow does: one manifest for the launcher check and the client patch.
        SignedPatch latest = await engine.FetchManifest(feed.Uri);
        // The published manifest has no launcher package, and Stage returns null. Passing latest
        // lets it reuse the fetched manifest.
        Assert.Null(await LauncherUpdater.Stage(engine, feed.Uri, Path.Combine(game, "launcher.exe"), new Version(1, 0), null, default, latest));
        PatchResult first = await engine.ApplyFeed(feed.Uri, null, default, false, latest);
        // ManifestRequests staying at 1 shows that neither Stage nor ApplyFeed asked for the
        // manifest again once latest was passed in.
        Assert.Equal((7, 2, 2, 1), (first.Release, first.Changed, first.VerifiedFiles, feed.ManifestRequests));
        Assert.Equal("client", File.ReadAllText(Path.Combine(game, "Belnoto_mc.exe")));
        // After an install there is no .zenralor folder in the game folder, and the cache under
        // the metadata path holds nothing.
        Assert.False(Directory.Exists(Path.Combine(game, ".zenralor")));
        Assert.Empty(Directory.EnumerateFileSystemEntries(engine.MetadataPath("cache")));

        // At the same release with verifyAll false, nothing is verified or downloaded.
        PatchResult again = await engine.ApplyFeed(feed.Uri, verifyAll: false);
        Assert.Equal((0, 0, 0L), (again.VerifiedFiles, again.Changed, again.DownloadBytes));
    }

    [Fact]
    public async Task CheckFilesRestoresASameSizeCorruptedFile()
    {
        string game = feed.NewGame();
        byte[] asset = RandomNumberGenerator.GetBytes(4096);
        feed.Publish(1, [feed.Payload("Data/a.bin", asset), feed.Payload("b.txt", "b")]);
        using PatchEngine engine = feed.Engine(game);
        await engine.ApplyFeed(feed.Uri);
        // The corrupt copy has the same length, so a size check alone cannot find it. Only a full
        // content check with verifyAll can.
        File.WriteAllBytes(Path.Combine(game, "Data/a.bin"), RandomNumberGenerator.GetBytes(asset.Length));

        PatchResult repaired = await engine.ApplyFeed(feed.Uri, verifyAll: true);
        // Both files are checked, and only the corrupted one is rewritten.
        Assert.Equal((2, 1), (repaired.VerifiedFiles, repaired.Changed));
        Assert.Equal(asset, File.ReadAllBytes(Path.Combine(game, "Data/a.bin")));
    }

    [Fact]
    public async Task CancelLeavesInstalledFilesAndKeepsTheDownloadForTheNextTry()
    {
        string game = feed.NewGame();
        File.WriteAllText(Path.Combine(game, "keep.txt"), "keep");
        // 500,000 random bytes give the download enough time to report progress before it
        // finishes.
        byte[] large = RandomNumberGenerator.GetBytes(500_000);
        feed.Publish(1, [feed.Payload("keep.txt", large)]);
        using PatchEngine engine = feed.Engine(game);
        using CancellationTokenSource cancellation = new();
        // ThrowsAnyAsync also accepts TaskCanceledException and other subclasses of
        // OperationCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => engine.ApplyFeed(feed.Uri,
            new InlineProgress(p => { if (p.Title == "Downloading update") cancellation.Cancel(); }), cancellation.Token));
        Assert.Equal("keep", File.ReadAllText(Path.Combine(game, "keep.txt")));

        PatchResult next = await engine.ApplyFeed(feed.Uri);
        // A positive RangeFrom shows the retry resumed from the kept partial. If 200,000 bytes
        // were kept, DownloadBytes would be 300,000.
        Assert.True(feed.RangeFrom > 0 && next.DownloadBytes == large.Length - feed.RangeFrom);
        Assert.Equal(large, File.ReadAllBytes(Path.Combine(game, "keep.txt")));
    }

    [Fact]
    public async Task UntrustedManifestsAndCorruptDownloadsAreRejectedBeforeAnythingChanges()
    {
        string game = feed.NewGame();
        feed.Publish(5, [feed.Payload("a.txt", "installed")]);
        using (PatchEngine engine = feed.Engine(game)) await engine.ApplyFeed(feed.Uri);
        PatchFile update = feed.Payload("a.txt", "update");
        // Each case publishes one flaw: a flipped signature bit, an older release than the
        // installed 5, a path leaving the folder, a reserved device name, a payload URL on another
        // host, and payload bytes whose hash no longer matches.
        List<Action> cases =
        [
            () => feed.Publish(6, [update], tamper: true),
            () => feed.Publish(4, [update]),
            () => feed.Publish(6, [update, feed.Payload("../outside.txt", "x")]),
            () => feed.Publish(6, [update, feed.Payload("Data/CON.txt", "x")]),
            () => feed.Publish(6, [update with { Url = "https://elsewhere.example/a.txt" }]),
            () => { feed.Publish(6, [update]); feed.Corrupt = true; },
        ];
        foreach (Action publish in cases)
        {
            publish();
            using PatchEngine engine = feed.Engine(game);
            await Assert.ThrowsAsync<InvalidDataException>(() => engine.ApplyFeed(feed.Uri));
            Assert.Equal("installed", File.ReadAllText(Path.Combine(game, "a.txt")));
            Assert.False(File.Exists(Path.Combine(game, "../outside.txt")));
        }
    }

    [Fact]
    public async Task FailedInstallPutsBackReplacedAndRemovedFilesThenDeletionsRemoveOnlyNamedFiles()
    {
        string game = feed.NewGame();
        File.WriteAllText(Path.Combine(game, "a.txt"), "old-a");
        File.WriteAllText(Path.Combine(game, "obsolete.txt"), "obsolete");
        File.WriteAllText(Path.Combine(game, "personal.txt"), "mine");
        Directory.CreateDirectory(Path.Combine(game, "folder"));
        PatchFile a = feed.Payload("a.txt", "new-a");
        // The folder comes after obsolete.txt, so the failure follows a replacement and a removal.
        feed.Publish(1, [a], ["obsolete.txt", "folder"]);
        using PatchEngine engine = feed.Engine(game);
        // Removing "folder" throws IOException after a.txt was replaced and obsolete.txt removed.
        await Assert.ThrowsAsync<IOException>(() => engine.ApplyFeed(feed.Uri));
        // The rollback restores both the replaced file and the removed one.
        Assert.Equal(("old-a", "obsolete"), (File.ReadAllText(Path.Combine(game, "a.txt")), File.ReadAllText(Path.Combine(game, "obsolete.txt"))));
        // No installed-release marker is written for the failed release.
        Assert.False(File.Exists(engine.MetadataPath("installed-release.txt")));

        feed.Publish(1, [a], ["obsolete.txt"]);
        // One file replaced and one removed. personal.txt survives because deletions touch only
        // the named paths.
        PatchResult pruned = await engine.ApplyFeed(feed.Uri);
        Assert.Equal((1, 1), (pruned.Changed, pruned.Removed));
        Assert.False(File.Exists(Path.Combine(game, "obsolete.txt")));
        Assert.Equal("mine", File.ReadAllText(Path.Combine(game, "personal.txt")));
    }

    [Fact]
    public async Task PartialDownloadInTheOldClientCacheIsMovedOutAndResumed()
    {
        string game = feed.NewGame();
        byte[] large = RandomNumberGenerator.GetBytes(200_000);
        PatchFile file = feed.Payload("large.bin", large);
        feed.Publish(1, [file]);
        Directory.CreateDirectory(Path.Combine(game, ".zenralor", "cache"));
        // The partial in the old cache is named by the payload hash plus ".bin.part" and holds the
        // first 12,345 bytes.
        File.WriteAllBytes(Path.Combine(game, ".zenralor", "cache", file.Sha256 + ".bin.part"), large[..12_345]);
        // A helper relocated from the old folder runs from its copy in the state folder, which stays.
        string running = Path.Combine(PatchEngine.StateDirectoryFor(game), "launcher-update", "launcher.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(running)!);
        File.WriteAllText(running, "running");
        Directory.CreateDirectory(Path.Combine(game, ".zenralor", "launcher-update"));
        File.WriteAllText(Path.Combine(game, ".zenralor", "launcher-update", "launcher.exe"), "legacy");
        using PatchEngine engine = feed.Engine(game);
        // Constructing the engine moves the old folder out. The running copy keeps "running"
        // rather than being overwritten by the legacy one.
        Assert.False(Directory.Exists(Path.Combine(game, ".zenralor")));
        Assert.Equal("running", File.ReadAllText(running));

        PatchResult result = await engine.ApplyFeed(feed.Uri);
        // The download resumes at 12,345 and fetches the remaining 187,655 bytes.
        Assert.Equal((12_345L, large.Length - 12_345L), (feed.RangeFrom, result.DownloadBytes));
        Assert.Equal(large, File.ReadAllBytes(Path.Combine(game, "large.bin")));
    }
}
