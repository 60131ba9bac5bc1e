/*
 * Runs an end-to-end self-check of the patch engine, the launcher updater and the game start
 * settings against a local HTTP server that Run starts itself. The server and the test body share
 * closure variables. Publish rewrites the signed manifest, Payload registers content-addressed
 * bodies, and the flags corrupt, ignoreRanges and badRange change how later responses are built.
 * Counters record downloads and manifest requests. Scenarios prepare a folder, publish a feed,
 * call PatchEngine or LauncherUpdater and pass a condition to Check, which throws on the first
 * failure. Titles of passed checks go to a JSON report, and finally stops the listener so the
 * server task ends.
 */
using System.IO;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;

namespace Zenralor.Launcher;

/// <summary>
/// Run is the only entry point; everything else is a helper used by it.
/// </summary>
internal static class PatchEngineTests
{
    /// <summary>
    /// Report calls the delegate directly on the caller's thread, not through a synchronization
    /// context. A test can therefore cancel a token or lock a file at the exact moment the engine
    /// reports a step, before the engine moves on.
    /// </summary>
    private sealed class InlineProgress(Action<PatchProgress> callback) : IProgress<PatchProgress>
    {
        public void Report(PatchProgress value) => callback(value);
    }

    /// <summary>
    /// Resolves a relative path inside the engine's state directory for a given game folder. The
    /// checks use it to read and lock receipts, caches and transaction folders, which are expected
    /// to live outside the game folder itself.
    /// </summary>
    internal static string StateFile(string game, string relative) =>
        PatchEngine.GuardPath(PatchEngine.StateDirectoryFor(game), relative);

    public static async Task Run()
    {
        // The GUID in "N" format is 32 hex digits, so every run gets a fresh folder and installed
        // state from earlier runs cannot affect the release checks.
        string root = Path.Combine(@"C:\RaiderZ\Build\LauncherTests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        List<string> checks = [];
        // Throws with the title as the message, so the run stops at the first failed expectation.
        // Only titles that passed are added to the list that ends up in the report.
        void Check(string title, bool ok) { if (!ok) throw new Exception(title); checks.Add(title); }

        using RSA key = RSA.Create(2048);
        using TcpListener portProbe = new(IPAddress.Loopback, 0);
        // Binding to port 0 lets the OS choose a free loopback port. The port is read, the probe
        // is stopped, and the HttpListener is then registered on that same number.
        portProbe.Start();
        int port = ((IPEndPoint)portProbe.LocalEndpoint).Port;
        portProbe.Stop();
        using HttpListener listener = new();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Uri uri = new($"http://127.0.0.1:{port}/manifest.json");
        // These locals are captured by both Serve and the test body. Changing manifest, signature
        // or one of the flags changes what the next HTTP request returns.
        byte[] manifest = [], signature = [];
        Dictionary<string, byte[]> payloads = [];
        int downloads = 0, manifestRequests = 0;
        bool corrupt = false, ignoreRanges = false;
        // Records the start offset of the last Range request that was honoured, so resume checks
        // can compare it with the expected byte count.
        long? rangeFrom = null;
        bool badRange = false;

        // Handles one request at a time until the listener stops. It serves three kinds of path:
        // the manifest wrapped in JSON, the raw signature, and registered payloads. Anything else
        // gets a 404 with an empty body.
        async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                // When the listener is stopped or disposed in finally, the pending GetContextAsync
                // throws one of these two exceptions, which is how the loop ends.
                try { ctx = await listener.GetContextAsync(); }
                catch (HttpListenerException) { break; }
                catch (ObjectDisposedException) { break; }
                try
                {
                    // Routing looks only at the absolute path, so query strings are ignored.
                    // Payload keys must match it exactly, for example "/files/<hash>".
                    string path = ctx.Request.Url!.AbsolutePath;
                    byte[] body;
                    if (path == "/manifest.json")
                    {
                        manifestRequests++;
                        // The signature bytes are ASCII base64 text, so GetString gives back the
                        // same text. The manifest itself is base64-encoded so the exact signed
                        // bytes travel intact inside the JSON.
                        body = JsonSerializer.SerializeToUtf8Bytes(new { manifestBase64 = Convert.ToBase64String(manifest), signature = System.Text.Encoding.ASCII.GetString(signature) });
                    }
                    else if (path == "/manifest.json.sig") body = signature;
                    else if (payloads.TryGetValue(path, out var data))
                    {
                        // Counts every payload request, including ranged and restarted ones.
                        // Checks use this to prove that unchanged, cached or deletion-only work
                        // transfers nothing.
                        downloads++;
                        // Cloning keeps the stored payload intact when corrupt flips a bit, so
                        // turning corrupt off afterwards serves the real content again.
                        body = (byte[])data.Clone();
                        // Flipping the lowest bit of the first byte keeps the size the same but
                        // changes the SHA-256. The engine's hash check, not a size check, must
                        // catch it.
                        if (corrupt && body.Length > 0) body[0] ^= 1;
                        // A header "bytes=12345-" becomes "12345-" after Replace and "12345" after
                        // TrimEnd, which parses as the start offset. When ignoreRanges is set the
                        // header is skipped, and a full 200 response is sent instead.
                        if (!ignoreRanges && ctx.Request.Headers["Range"] is { } range && long.TryParse(range.Replace("bytes=", "").TrimEnd('-'), out long start))
                        {
                            rangeFrom = start;
                            ctx.Response.StatusCode = 206;
                            // For the 21-byte launcher body resumed at 5, the header is "bytes
                            // 5-20/21". With badRange it becomes "bytes 6-20/21", while the body
                            // still starts at byte 5, so the client must notice the mismatch.
                            ctx.Response.Headers["Content-Range"] = $"bytes {start + (badRange ? 1 : 0)}-{body.Length - 1}/{body.Length}";
                            body = body[(int)start..];
                        }
                    }
                    else { ctx.Response.StatusCode = 404; body = Array.Empty<byte>(); }
                    // Sets an explicit length so the client can tell a complete partial response
                    // from a truncated one.
                    ctx.Response.ContentLength64 = body.Length;
                    await ctx.Response.OutputStream.WriteAsync(body);
                }
                catch (Exception e) when (e is IOException or HttpListenerException) { }
                finally { ctx.Response.Close(); }
            }
        }
        // Runs the server loop on the thread pool; the finally block awaits it after the listener
        // stops.
        Task serve = Task.Run(Serve);

        try
        {
            // Registers a body under the lowercase hex SHA-256 of its content. Identical bodies
            // share one URL: the two texture files with bytes 1,2,3,4 map to the same key. The
            // returned URL is relative, so it resolves against the manifest address.
            PatchFile Payload(string path, byte[] body)
            {
                string hash = Convert.ToHexString(SHA256.HashData(body)).ToLowerInvariant();
                payloads["/files/" + hash] = body;
                return new PatchFile(path, body.Length, hash, "files/" + hash);
            }
            // Signs the exact serialized manifest bytes with RSA PKCS#1 v1.5 over SHA-256 and
            // stores the signature as base64 ASCII. Any later change to manifest or signature has
            // to be re-signed, or the engine must reject it.
            void Publish(long release, params PatchFile[] files)
            {
                manifest = JsonSerializer.SerializeToUtf8Bytes(new PatchManifest(1, release, "Test", [.. files], null, null));
                signature = System.Text.Encoding.ASCII.GetBytes(Convert.ToBase64String(key.SignData(manifest, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)));
            }
            // Same as Publish, but the first constructor argument is 2 and a deletion list is
            // passed, which the deletion scenarios depend on.
            void PublishWithDeletions(long release, List<string> deletes, params PatchFile[] files)
            {
                manifest = JsonSerializer.SerializeToUtf8Bytes(new PatchManifest(2, release, "Deletion test", [.. files], deletes, null));
                signature = System.Text.Encoding.ASCII.GetBytes(Convert.ToBase64String(key.SignData(manifest, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)));
            }
            // A new engine is built on the given folder each time, so it sees the state left by
            // earlier engines there. Only InvalidDataException counts as a rejection; any other
            // exception escapes and aborts the run.
            async Task<bool> Rejects(string folder)
            {
                try
                {
                    using PatchEngine engine = new(folder, key, allowInsecurePublisher: true);
                    await engine.ApplyFeed(uri, null);
                    return false;
                }
                catch (InvalidDataException) { return true; }
            }

            // Two new files on an empty folder: both must be downloaded, so the counter reaches 2
            // after the first feed.
            PatchFile file = Payload("Data/test.bin", System.Text.Encoding.UTF8.GetBytes("original-content"));
            PatchFile exe = Payload("Raiderz_mc.exe", System.Text.Encoding.UTF8.GetBytes("fixture-executable"));
            Publish(1, file, exe);
            using (PatchEngine engine = new(root, key, allowInsecurePublisher: true))
            {
                Check("initial installation verifies and installs payloads",
                    (await engine.ApplyFeed(uri)).Changed == 2 && downloads == 2 &&
                    await File.ReadAllTextAsync(Path.Combine(root, "Data/test.bin")) == "original-content");

                // The legacy ".zenralor" folder must not be created in the game folder, and the
                // receipt path must not start with the game root.
                Check("launcher receipts and work files stay outside the game directory",
                    !Directory.Exists(Path.Combine(root, ".zenralor")) && File.Exists(StateFile(root, "last-manifest.json")) &&
                    !StateFile(root, "last-manifest.json").StartsWith(root, StringComparison.OrdinalIgnoreCase));
                Check("successful patches discard downloaded blobs and transaction copies",
                    !Directory.EnumerateFileSystemEntries(StateFile(root, "cache")).Any() &&
                    !Directory.EnumerateFileSystemEntries(StateFile(root, "transactions")).Any());

                // Applying the same signed feed again must neither change nor fetch anything; the
                // download counter stays at 2.
                PatchResult unchangedResult = await engine.ApplyFeed(uri);
                Check("unchanged files cause zero payload downloads", unchangedResult.Changed == 0 && unchangedResult.DownloadBytes == 0 && downloads == 2);

                // Only the content of test.bin changes and the exe hash is the same, so one new
                // download (counter 3) is expected.
                PatchFile replacement = Payload("Data/test.bin", System.Text.Encoding.UTF8.GetBytes("updated-content"));
                Publish(2, replacement, exe);
                Check("only changed files are downloaded",
                    (await engine.ApplyFeed(uri)).Changed == 1 && downloads == 3 &&
                    await File.ReadAllTextAsync(Path.Combine(root, "Data/test.bin")) == "updated-content");

                // Release 2 is installed at this point, so re-publishing release 1 with valid
                // signatures must be refused as a rollback.
                Publish(1, file, exe);
                Check("rollback to older release is rejected", await Rejects(root));
                Publish(3, replacement, exe);
                // Swapping the first base64 character between 'A' and 'B' changes the decoded
                // signature while it stays valid base64, so the failure has to come from
                // verification, not parsing.
                signature[0] = signature[0] == 'A' ? (byte)'B' : (byte)'A';
                Check("modified manifest signature is rejected", await Rejects(root));
                // These rejected feeds all reuse release 4, which is above the installed release
                // 2. The traversal check also confirms that nothing was written next to the root
                // folder.
                Publish(4, Payload("../outside.txt", [1, 2, 3]));
                Check("signed path traversal is rejected", await Rejects(root) && !File.Exists(Path.Combine(Path.GetDirectoryName(root)!, "outside.txt")));
                // The two names differ only in case, so on a case-insensitive file system they
                // would target one file.
                Publish(4, Payload("duplicate.txt", [1]), Payload("DUPLICATE.txt", [2]));
                Check("case-insensitive duplicate paths are rejected", await Rejects(root));
                Publish(4, Payload("CON.txt", [1]));
                Check("Windows device names are rejected", await Rejects(root));

                // A valid manifest entry whose served bytes are altered by the corrupt flag. The
                // installed file must still hold the release-2 text afterwards.
                PatchFile bad = Payload("Data/test.bin", System.Text.Encoding.UTF8.GetBytes("corrupted-download"));
                Publish(4, bad);
                corrupt = true;
                Check("corrupt payload is rejected before touching installed files",
                    await Rejects(root) && await File.ReadAllTextAsync(Path.Combine(root, "Data/test.bin")) == "updated-content");
                // Reset here, or every later payload request would be corrupted too.
                corrupt = false;
            }

            // Pre-creates the legacy state layout inside the game folder so the engine has to find
            // and migrate an existing partial download.
            string resumed = Path.Combine(root, "resume");
            Directory.CreateDirectory(Path.Combine(resumed, ".zenralor/cache"));
            byte[] large = RandomNumberGenerator.GetBytes(200_000);
            PatchFile largeFile = Payload("large.bin", large);
            Publish(1, largeFile);
            // The partial file holds the first 12,345 of 200,000 bytes. The engine is expected to
            // request "bytes=12345-" and download 200,000 − 12,345 = 187,655 bytes, then hash the
            // joined file.
            await File.WriteAllBytesAsync(Path.Combine(resumed, ".zenralor", "cache", largeFile.Sha256 + ".bin.part"), large[..12_345]);
            using (PatchEngine resumedEngine = new(resumed, key, allowInsecurePublisher: true))
            {
                PatchResult resumedResult = await resumedEngine.ApplyFeed(uri);
                Check("HTTP range resumes partial downloads and validates full hash",
                    rangeFrom == 12_345 && resumedResult.DownloadBytes == large.Length - 12_345 &&
                    File.ReadAllBytes(Path.Combine(resumed, "large.bin")).SequenceEqual(large));
                // After migration the legacy folder must be gone, and the installed-release
                // receipt must exist in the external state directory.
                Check("legacy .zenralor partial download migrates and the client folder is removed",
                    !Directory.Exists(Path.Combine(resumed, ".zenralor")) && File.Exists(StateFile(resumed, "installed-release.txt")));
            }

            string cancelled = Path.Combine(root, "cancel");
            Directory.CreateDirectory(cancelled);
            await File.WriteAllTextAsync(Path.Combine(cancelled, "keep.txt"), "keep");
            // Half a megabyte makes the download long enough for a cancellation issued from the
            // first download progress report to take effect before the file is replaced.
            PatchFile cancellationFile = Payload("keep.txt", RandomNumberGenerator.GetBytes(500_000));
            Publish(1, cancellationFile);
            using (CancellationTokenSource cancellation = new())
            using (PatchEngine cancellationEngine = new(cancelled, key, allowInsecurePublisher: true))
            {
                bool stopped = false;
                try
                {
                    // The callback cancels the token as soon as the engine reports the download
                    // step. stopped stays false if ApplyFeed completes normally, which fails the
                    // check.
                    await cancellationEngine.ApplyFeed(uri, new InlineProgress(p =>
                        {
                            if (p.Title == "Downloading update") cancellation.Cancel();
                        }), cancellation.Token);
                }
                catch (OperationCanceledException) { stopped = true; }
                Check("cancelled download leaves installed files unchanged",
                    stopped &&
                    await File.ReadAllTextAsync(Path.Combine(cancelled, "keep.txt")) == "keep");
            }

            // The folder starts with old content that the manifest will replace, so a restore can
            // be observed.
            string rollback = Path.Combine(root, "rollback");
            Directory.CreateDirectory(rollback);
            await File.WriteAllTextAsync(Path.Combine(rollback, "a.txt"), "old-a");
            await File.WriteAllTextAsync(Path.Combine(rollback, "b.txt"), "old-b");
            Publish(1, Payload("a.txt", System.Text.Encoding.UTF8.GetBytes("new-a")), Payload("b.txt", System.Text.Encoding.UTF8.GetBytes("new-b")));
            FileStream? locked = null;
            bool failed = false;
            using (PatchEngine rollbackEngine = new(rollback, key, allowInsecurePublisher: true))
            {
                try
                {
                    // Once the engine reports installing a.txt, b.txt is opened with
                    // FileShare.None. Replacing b.txt then fails with IOException after a.txt has
                    // already changed, and both files must go back to their old text.
                    await rollbackEngine.ApplyFeed(uri, new InlineProgress(p =>
                    {
                        if (p.Title == "Installing update" && p.Detail == "a.txt")
                            locked = new(Path.Combine(rollback, "b.txt"), FileMode.Open, FileAccess.Read, FileShare.None);
                    }));
                }
                catch (IOException) { failed = true; }
                finally { locked?.Dispose(); }
            }
            Check("commit failure restores previously replaced files",
                failed && await File.ReadAllTextAsync(Path.Combine(rollback, "a.txt")) == "old-a" &&
                await File.ReadAllTextAsync(Path.Combine(rollback, "b.txt")) == "old-b");

            // Same content as the installed test.bin, so release 5 only deletes files and
            // downloads nothing.
            PatchFile stable = Payload("Data/test.bin", System.Text.Encoding.UTF8.GetBytes("updated-content"));
            await File.WriteAllTextAsync(Path.Combine(root, "TokenIconLicenses.txt"), "remove-token-file");
            await File.WriteAllTextAsync(Path.Combine(root, "READ ME - RaiderZ Europe.txt"), "remove-readme-file");
            // A file absent from both manifest and deletion list, used to show that only the
            // listed names are removed.
            await File.WriteAllTextAsync(Path.Combine(root, "personal-note.txt"), "keep-my-file");
            PublishWithDeletions(5, ["TokenIconLicenses.txt", "READ ME - RaiderZ Europe.txt"], stable, exe);
            using (PatchEngine deletionEngine = new(root, key, allowInsecurePublisher: true))
            {
                int downloadsBeforeDeletion = downloads;
                PatchResult pruned = await deletionEngine.ApplyFeed(uri);
                Check("signed deletion-only patch removes exactly named files without downloads",
                    pruned.Removed == 2 && pruned.Changed == 0 && pruned.DownloadBytes == 0 &&
                    downloads == downloadsBeforeDeletion &&
                    !File.Exists(Path.Combine(root, "TokenIconLicenses.txt")) &&
                    !File.Exists(Path.Combine(root, "READ ME - RaiderZ Europe.txt")) &&
                    File.ReadAllText(Path.Combine(root, "personal-note.txt")) == "keep-my-file");

                // The same release applied again finds nothing left to remove, so every count is
                // zero.
                PatchResult alreadyPruned = await deletionEngine.ApplyFeed(uri);
                Check("repeating file removals is idempotent", alreadyPruned.Removed == 0 && alreadyPruned.Changed == 0 && alreadyPruned.DownloadBytes == 0);
            }
            // Each of these release-6 feeds must fail validation as a whole; nothing is installed,
            // so the next attempt can reuse release 6.
            PublishWithDeletions(6, ["../outside.txt"], stable, exe);
            Check("signed deletion traversal is rejected", await Rejects(root));
            // Targets the legacy state folder's release receipt through the deletion list.
            PublishWithDeletions(6, [".zenralor/installed-release.txt"], stable, exe);
            Check("deleting updater metadata is rejected", await Rejects(root));
            // The same path is listed for both update and deletion.
            PublishWithDeletions(6, ["Data/test.bin"], stable, exe);
            Check("update and deletion path conflict is rejected", await Rejects(root));
            Directory.CreateDirectory(Path.Combine(root, "keep-folder"));
            await File.WriteAllTextAsync(Path.Combine(root, "keep-folder", "inside.txt"), "safe");
            // Naming a directory is expected to fail with IOException rather than
            // InvalidDataException. The file inside must survive, showing no recursive delete
            // happened.
            PublishWithDeletions(6, ["keep-folder"], stable, exe);
            failed = false;
            using (PatchEngine recursiveDeletionEngine = new(root, key, allowInsecurePublisher: true))
            {
                try { await recursiveDeletionEngine.ApplyFeed(uri); }
                catch (IOException) { failed = true; }
            }
            Check("directory deletion is rejected without recursive removal", failed && File.ReadAllText(Path.Combine(root, "keep-folder", "inside.txt")) == "safe");

            // obsolete.txt is listed for deletion. The b.txt lock then makes the install fail, so
            // the restore must cover both the deleted file and the replaced files.
            await File.WriteAllTextAsync(Path.Combine(rollback, "obsolete.txt"), "restore-me");
            PublishWithDeletions(2, ["obsolete.txt"],
                Payload("a.txt", System.Text.Encoding.UTF8.GetBytes("new-a")),
                Payload("b.txt", System.Text.Encoding.UTF8.GetBytes("new-b")));
            // locked and failed are reused from the earlier rollback scenario and must be reset
            // before the callback and catch set them again.
            locked = null;
            failed = false;
            using (PatchEngine deleteRollbackEngine = new(rollback, key, allowInsecurePublisher: true))
            {
                try
                {
                    await deleteRollbackEngine.ApplyFeed(uri, new InlineProgress(p =>
                    {
                        if (p.Title == "Installing update" && p.Detail == "a.txt")
                            locked = new(Path.Combine(rollback, "b.txt"), FileMode.Open, FileAccess.Read, FileShare.None);
                    }));
                }
                catch (IOException) { failed = true; }
                finally { locked?.Dispose(); }
            }
            Check("failed installation restores removed files and replaced files",
                failed && File.ReadAllText(Path.Combine(rollback, "obsolete.txt")) == "restore-me" &&
                File.ReadAllText(Path.Combine(rollback, "a.txt")) == "old-a" &&
                File.ReadAllText(Path.Combine(rollback, "b.txt")) == "old-b");

            // This folder is not created beforehand; the first ApplyFeed installs release 1 into
            // it before the failure scenario.
            string metadataRollback = Path.Combine(root, "metadata-rollback");
            PatchFile unchanged = Payload("stable.bin", [5, 6, 7]);
            Publish(1, unchanged);
            using (PatchEngine metadataEngine = new(metadataRollback, key, allowInsecurePublisher: true))
                await metadataEngine.ApplyFeed(uri);
            await File.WriteAllTextAsync(Path.Combine(metadataRollback, "obsolete.txt"), "metadata-restore");
            PublishWithDeletions(2, ["obsolete.txt"], unchanged);
            failed = false;
            // An exclusive lock on the receipt makes the final metadata write fail after
            // obsolete.txt has been removed. The engine must then undo the removal and leave the
            // installed release at 1.
            using (FileStream lockedMetadata = new(StateFile(metadataRollback, "last-manifest.json"), FileMode.Open, FileAccess.Read, FileShare.None))
            using (PatchEngine metadataEngine = new(metadataRollback, key, allowInsecurePublisher: true))
            {
                try { await metadataEngine.ApplyFeed(uri); }
                catch (IOException) { failed = true; }
            }
            Check("metadata commit failure restores removal and installed version",
                failed && File.ReadAllText(Path.Combine(metadataRollback, "obsolete.txt")) == "metadata-restore" &&
                File.ReadAllText(StateFile(metadataRollback, "installed-release.txt")) == "1");

            // Scenarios comparing the fast start mode (verifyAll: false) with full verification,
            // using one large asset and one small executable.
            string fast = Path.Combine(root, "fast-start");
            byte[] assetBytes = RandomNumberGenerator.GetBytes(250_000);
            PatchFile asset = Payload("Data/large-asset.bin", assetBytes);
            PatchFile clientFile = Payload("Raiderz_mc.exe", System.Text.Encoding.UTF8.GetBytes("client-version-one"));
            Publish(1, asset, clientFile);
            using (PatchEngine fastEngine = new(fast, key, allowInsecurePublisher: true))
            {
                await fastEngine.ApplyFeed(uri);
                // Holding the asset with FileShare.None means any attempt to open it throws. This
                // proves which modes read installed files.
                using (FileStream lockedAsset = new(Path.Combine(fast, "Data/large-asset.bin"), FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    // The receipt matches the feed, so fast mode must succeed while the asset is
                    // locked, with VerifiedFiles equal to 0.
                    PatchResult quickStart = await fastEngine.ApplyFeed(uri, verifyAll: false);
                    Check("normal startup compares installed manifest without opening game assets",
                        quickStart.VerifiedFiles == 0 && quickStart.Changed == 0);

                    PatchFile clientStable = Payload("Raiderz_mc.exe", System.Text.Encoding.UTF8.GetBytes("client-version-two"));
                    Publish(2, asset, clientStable);
                    // Only the executable entry changed between releases, so exactly one file is
                    // checked and replaced while the asset lock is still held.
                    PatchResult quickUpdate = await fastEngine.ApplyFeed(uri, verifyAll: false);
                    Check("normal update verifies only changed manifest entries",
                        quickUpdate.VerifiedFiles == 1 && quickUpdate.Changed == 1);
                    failed = false;
                    // Without verifyAll: false the engine reads every file. Reading the locked
                    // asset must raise IOException.
                    try { await fastEngine.ApplyFeed(uri); }
                    catch (IOException) { failed = true; }
                    Check("Check files still performs a full integrity read", failed);
                }

                // Random bytes of the same length defeat any size-only check. Full verification
                // must hash both files (VerifiedFiles 2) and restore the asset (Changed 1).
                await File.WriteAllBytesAsync(Path.Combine(fast, "Data/large-asset.bin"), RandomNumberGenerator.GetBytes(assetBytes.Length));
                PatchResult verified = await fastEngine.ApplyFeed(uri);
                Check("explicit repair restores same-size corrupted game assets",
                    verified.VerifiedFiles == 2 && verified.Changed == 1 &&
                    File.ReadAllBytes(Path.Combine(fast, "Data/large-asset.bin")).SequenceEqual(assetBytes));
                // A deleted file is detected even in fast mode; only that entry is verified and
                // restored.
                File.Delete(Path.Combine(fast, "Raiderz_mc.exe"));
                PatchResult missingFile = await fastEngine.ApplyFeed(uri, verifyAll: false);
                Check("fast startup still restores missing game files",
                    missingFile.VerifiedFiles == 1 && missingFile.Changed == 1 &&
                    File.Exists(Path.Combine(fast, "Raiderz_mc.exe")));
                // Unparsable receipt text makes fast mode fall back to checking both manifest
                // entries.
                await File.WriteAllTextAsync(StateFile(fast, "last-manifest.json"), "invalid local receipt");
                PatchResult legacyReceipt = await fastEngine.ApplyFeed(uri, verifyAll: false);
                Check("invalid local receipt falls back to full validation",
                    legacyReceipt.VerifiedFiles == 2);

                int requestsBefore = manifestRequests;
                // The manifest is fetched once and the signed result is handed to both calls. The
                // request counter must rise by exactly one.
                SignedPatch oneFeed = await fastEngine.FetchManifest(uri);
                await LauncherUpdater.Stage(fastEngine, uri, Path.Combine(fast, "RaiderZ-Europe-Launcher.exe"), new Version(2, 3, 3), null, signedFeed: oneFeed);
                await fastEngine.ApplyFeed(uri, verifyAll: false, signedFeed: oneFeed);
                Check("launcher and game version checks share one signed feed request",
                    manifestRequests == requestsBefore + 1);
            }

            // Only builds the start settings; nothing is launched here.
            ProcessStartInfo start = MainWindow.GameStartInfo(@"C:\Game Folder");
            Check("game start requests manifest-required Windows elevation and preserves arguments",
                start.UseShellExecute && start.Verb == "runas" && start.WorkingDirectory == @"C:\Game Folder" &&
                start.FileName == @"C:\Game Folder\Belnoto_mc.exe" &&
                start.ArgumentList.Contains(MainWindow.GameHost) && start.ArgumentList.Contains("-ingamelogin"));

            // The self-update scenarios share this folder, the staged launcher and the
            // launcherPackage published below.
            string self = Path.Combine(root, "self-update");
            Directory.CreateDirectory(self);
            string targetLauncher = Path.Combine(self, "RaiderZ-Europe-Launcher.exe");
            await File.WriteAllTextAsync(targetLauncher, "old-launcher");
            PatchFile launcherFile = Payload("launcher-fixture.exe", System.Text.Encoding.UTF8.GetBytes("new-verified-launcher"));
            // Reuses the size, hash and relative URL of a registered payload, so the package
            // download is served by the same test server.
            LauncherPackage launcherPackage = new("2.3.1", launcherFile.Size, launcherFile.Sha256, launcherFile.Url);
            // Publishes release 10 with the stable data file, an empty deletion list and the given
            // launcher package, signed like Publish.
            void PublishSelfUpdate(LauncherPackage package)
            {
                manifest = JsonSerializer.SerializeToUtf8Bytes(new PatchManifest(2, 10, "Self update", [stable], [], package));
                signature = System.Text.Encoding.ASCII.GetBytes(Convert.ToBase64String(key.SignData(manifest, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)));
            }
            PublishSelfUpdate(launcherPackage);
            int downloadCountBeforeLauncher;
            StagedLauncher stage;
            using (PatchEngine selfEngine = new(self, key, allowInsecurePublisher: true))
            {
                downloadCountBeforeLauncher = downloads;
                // The running version 2.3.1 equals the package version, so Stage must return null
                // without downloading. With 2.3.0 it must stage the new binary and leave the
                // installed launcher untouched.
                StagedLauncher? unneeded = await LauncherUpdater.Stage(selfEngine, uri, targetLauncher, new Version(2, 3, 1));
                Check("current launcher version causes no executable download", unneeded is null && downloads == downloadCountBeforeLauncher);
                stage = await LauncherUpdater.Stage(selfEngine, uri, targetLauncher, new Version(2, 3, 0)) ??
                    throw new Exception("Missing staged launcher");
                Check("new launcher is downloaded and verified before installation",
                    await File.ReadAllTextAsync(stage.Binary) == "new-verified-launcher" && await File.ReadAllTextAsync(targetLauncher) == "old-launcher");
            }
            using (PatchEngine rangedLauncherEngine = new(self, key, allowInsecurePublisher: true))
            {
                string partialLauncher = Path.Combine(self, "launcher-range-test.part");
                byte[] launcherBytes = System.Text.Encoding.UTF8.GetBytes("new-verified-launcher");
                // The first 7 of 21 bytes are saved, so the resume request must start at offset 7
                // and the finished file must equal the full package.
                await File.WriteAllBytesAsync(partialLauncher, launcherBytes[..7]);
                rangeFrom = null;
                await rangedLauncherEngine.DownloadLauncher(new Uri(uri, launcherPackage.Url), partialLauncher, launcherPackage);
                Check("launcher download resumes verified package from saved byte offset",
                    rangeFrom == 7 && File.ReadAllBytes(partialLauncher).SequenceEqual(launcherBytes));
                // A complete file whose hash matches must be accepted without any request.
                downloadCountBeforeLauncher = downloads;
                await rangedLauncherEngine.DownloadLauncher(new Uri(uri, launcherPackage.Url), partialLauncher, launcherPackage);
                Check("complete verified launcher cache needs no network transfer", downloads == downloadCountBeforeLauncher);
                await File.WriteAllBytesAsync(partialLauncher, launcherBytes[..5]);
                // With ranges ignored the server answers with the whole body. The check requires
                // the result to equal the package exactly, without duplicated leading bytes.
                ignoreRanges = true;
                try { await rangedLauncherEngine.DownloadLauncher(new Uri(uri, launcherPackage.Url), partialLauncher, launcherPackage); }
                finally { ignoreRanges = false; }
                Check("launcher download safely restarts when server ignores Range",
                    File.ReadAllBytes(partialLauncher).SequenceEqual(launcherBytes));
                await File.WriteAllBytesAsync(partialLauncher, launcherBytes[..5]);
                // The Content-Range start is one byte past the 5 already saved. The download must
                // throw InvalidDataException and leave the partial file at 5 bytes.
                badRange = true;
                bool badRangeRejected = false;
                try { await rangedLauncherEngine.DownloadLauncher(new Uri(uri, launcherPackage.Url), partialLauncher, launcherPackage); }
                catch (InvalidDataException) { badRangeRejected = true; }
                finally { badRange = false; }
                Check("launcher resume rejects mismatched Content-Range before appending", badRangeRejected && new FileInfo(partialLauncher).Length == 5);
                // A 21-byte file of random bytes has the right size but the wrong hash. It must be
                // discarded and fetched again with exactly one request.
                await File.WriteAllBytesAsync(partialLauncher, RandomNumberGenerator.GetBytes(launcherBytes.Length));
                downloadCountBeforeLauncher = downloads;
                await rangedLauncherEngine.DownloadLauncher(new Uri(uri, launcherPackage.Url), partialLauncher, launcherPackage);
                Check("invalid complete launcher cache is replaced and reverified",
                    downloads == downloadCountBeforeLauncher + 1 && File.ReadAllBytes(partialLauncher).SequenceEqual(launcherBytes));
            }

            bool restarted = false;
            // The callback gets the path of the installed launcher and stands in for the restart.
            // restarted is true only if the new content was in place when it ran, and the returned
            // path must hold the previous executable.
            string backup = await LauncherUpdater.InstallVerified(stage, uri, key, new Version(2, 3, 0), file =>
                restarted = File.ReadAllText(file) == "new-verified-launcher");
            Check("verified self update replaces launcher and retains recovery backup",
                restarted && File.ReadAllText(targetLauncher) == "new-verified-launcher" && File.ReadAllText(backup) == "old-launcher");
            Check("self update stages and retains its one recovery backup outside the client",
                !Directory.Exists(Path.Combine(self, ".zenralor")) &&
                !stage.Binary.StartsWith(self, StringComparison.OrdinalIgnoreCase) &&
                !backup.StartsWith(self, StringComparison.OrdinalIgnoreCase));

            await File.WriteAllTextAsync(targetLauncher, "old-launcher");
            // FileShare.Read stops the launcher file from being replaced until the background task
            // disposes the stream after 700 ms. InstallVerified must wait for that rather than
            // fail.
            using (FileStream imageLock = new(targetLauncher, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                Task releaseLock = Task.Run(async () =>
                {
                    await Task.Delay(700);
                    imageLock.Dispose();
                });
                await LauncherUpdater.InstallVerified(stage, uri, key, new Version(2, 3, 0), _ => { });
                await releaseLock;
            }
            Check("self update waits for a temporary Windows executable lock",
                File.ReadAllText(targetLauncher) == "new-verified-launcher");

            await File.WriteAllTextAsync(targetLauncher, "old-launcher");
            bool pendingLaunchFailed = false;
            try
            {
                // The restart callback throws, so the install must fail and the old executable
                // must be back in place.
                await LauncherUpdater.InstallVerified(stage, uri, key, new Version(2, 3, 0), _ =>
                    throw new IOException("Simulated restart failure"));
            }
            catch (IOException) { pendingLaunchFailed = true; }
            Check("self update launch failure restores the old executable",
                pendingLaunchFailed && File.ReadAllText(targetLauncher) == "old-launcher");

            bool downgradeRejected = false;
            // The running version 2.4.0 is newer than the package's 2.3.1, so installing must be
            // refused.
            try { await LauncherUpdater.InstallVerified(stage, uri, key, new Version(2, 4, 0), _ => { }); }
            catch (InvalidDataException) { downgradeRejected = true; }
            Check("launcher downgrade is rejected",
                downgradeRejected && File.ReadAllText(targetLauncher) == "old-launcher");

            // Overwrites the staged binary after staging. Its hash no longer matches the signed
            // package and installation must stop before touching the target.
            await File.WriteAllTextAsync(stage.Binary, "tampered-launcher");
            bool tamperedRejected = false;
            try { await LauncherUpdater.InstallVerified(stage, uri, key, new Version(2, 3, 0), _ => { }); }
            catch (InvalidDataException) { tamperedRejected = true; }
            Check("modified staged launcher is rejected before replacing installed executable",
                tamperedRejected && File.ReadAllText(targetLauncher) == "old-launcher");

            // The signature is valid, but the package URL points to another host. Rejects applies
            // the feed through PatchEngine, which must refuse it.
            PublishSelfUpdate(launcherPackage with { Version = "9.0", Url = "https://untrusted.example/launcher.exe" });
            Check("off-host launcher download is rejected despite a valid signature",
                await Rejects(self));

            PublishSelfUpdate(launcherPackage);
            // Decodes the base64 signature, flips one bit of its first byte and re-encodes it. The
            // text stays well-formed while the signature no longer verifies.
            byte[] decodedSignature = Convert.FromBase64String(System.Text.Encoding.ASCII.GetString(signature));
            decodedSignature[0] ^= 1;
            signature = System.Text.Encoding.ASCII.GetBytes(Convert.ToBase64String(decodedSignature));
            bool signatureRejected = false;
            using (PatchEngine untrusted = new(self, key, allowInsecurePublisher: true))
            {
                try { await LauncherUpdater.Stage(untrusted, uri, targetLauncher, new Version(2, 3, 0)); }
                catch (InvalidDataException) { signatureRejected = true; }
            }
            Check("self update rejects an invalid publisher signature",
                signatureRejected && File.ReadAllText(targetLauncher) == "old-launcher");

            string texturesFolder = Path.Combine(root, "texture-profiles");
            Directory.CreateDirectory(texturesFolder);
            // fileindex.msf and the standard copy have identical bytes and so one download URL.
            // The ultra file differs in size and content.
            PatchFile standard = Payload("fileindex.msf", [1, 2, 3, 4]);
            PatchFile standardCopy = Payload("Data/UltraTextures.standard.msf", [1, 2, 3, 4]);
            PatchFile ultra = Payload("Data/UltraTextures.ultra.msf", [5, 6, 7, 8, 9]);
            Publish(20, standard, standardCopy, ultra);
            using (PatchEngine textureEngine = new(texturesFolder, key, allowInsecurePublisher: true))
            {
                await textureEngine.ApplyFeed(uri);
                string activeTexture = Path.Combine(texturesFolder, standard.Path);
                // Replaces the active index with the ultra variant. Both the fast and the full
                // pass must leave that choice in place.
                File.Copy(Path.Combine(texturesFolder, ultra.Path), activeTexture, true);
                foreach (bool verifyAll in new[] { false, true })
                {
                    await textureEngine.ApplyFeed(uri, null, CancellationToken.None, verifyAll);
                    Check($"active Ultra index survives {(verifyAll ? "repair" : "launch")}",
                        await PatchEngine.FileMatches(activeTexture, ultra.Size, ultra.Sha256, CancellationToken.None));
                }
                // Release 21 changes the ultra content. After a fast apply the active index is
                // expected to match the standard file again.
                Publish(21, standard, standardCopy, Payload(ultra.Path, [9, 8, 7, 6, 5]));
                await textureEngine.ApplyFeed(uri, null, CancellationToken.None, false);
                Check("new revision selects its current standard index",
                    await PatchEngine.FileMatches(activeTexture, standard.Size, standard.Sha256, CancellationToken.None));
            }

            // The report lists the number of passed checks, their titles and the run folder. It is
            // only written when every check has passed, because Check throws otherwise.
            var result = new { checks = checks.Count, passed = checks, root };
            string resultPath = @"C:\RaiderZ\Build\LauncherTests\validation.json";
            await File.WriteAllTextAsync(resultPath, JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true }));
        }
        finally
        {
            // Stopping the listener makes the pending GetContextAsync throw, Serve leaves its
            // loop, and awaiting it ensures the server task has finished before Run returns or
            // rethrows.
            listener.Stop();
            await serve;
        }
    }
}
