/*
 * Keeps a game folder in step with a signed manifest. VerifyEnvelope checks the RSA signature and
 * the manifest's paths and URLs. ApplyFeed then compares each listed file with the disk, downloads
 * the missing ones into a cache and installs them under an undo stack, writing the release number
 * and the signed payload last as its receipt. All working data lives in a state folder under the
 * user's local application data, named from a hash of the game folder path, and GuardPath confines
 * every game and state path to its root.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace Zenralor.Launcher;

/// <summary>
/// Path is relative to the game folder and Url relative to the feed; Sha256 is hex and is compared
/// without regard to case.
/// </summary>
public record PatchFile(string Path, long Size, string Sha256, string Url);
public record LauncherPackage(string Version, long Size, string Sha256, string Url);
/// <summary>
/// ApplyFeed refuses a Release below the installed one; a null Deletes means nothing is removed.
/// </summary>
public record PatchManifest(int Schema, long Release, string Label, List<PatchFile> Files, List<string>? Deletes = null, LauncherPackage? Launcher = null);
/// <summary>
/// Payload holds the exact signed manifest bytes, later stored as the receipt; Envelope is kept so
/// Reverify can check it again.
/// </summary>
public record SignedPatch(PatchManifest Manifest, byte[] Payload, byte[] Envelope);

/// <summary>
/// Keeps a game folder patched from one signed feed. Receipts, the download cache and the
/// transaction copies live in a per-game state folder outside the game folder.
/// </summary>
public sealed class PatchEngine : IDisposable
{
    /// <summary>
    /// Placeholder for the publisher's own public key: its private half was never kept, so no
    /// feed verifies against it until the publisher's key takes its place.
    /// </summary>
    const string PublisherKey = """
        -----BEGIN PUBLIC KEY-----
        MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAiNW/YR/8PnX/VZjQLz9m
        byzicWTyyJkh6ZPetNmO1pcWuOrkDEBQgGohDHOjxrn0ptjGnzcuugMJcIRju0xn
        ffL6uGrm4kLT/pu3L9SrXZ2LR3BDl8/C5ox9/A69rdzddkyUoPuCzw3yEqfs7Ku+
        dZp7EaUAak5+bAe7wMznbTLHNpDKZNHc3YH29fCwBnfd9P0IF33YHHCpqABBTHZ1
        Prd2aAy+kif+1P6N2Rl2isu9/hIhAuTOIwLATunAr1DiDk6efH7o7bQ8IjZg9AZp
        JX5H3PPi3v6I1Hhfcy9dVmQ1fV6iQ75rha5y/YoSK2oIgB2Pz39K31pmT04Epzxi
        AwIDAQAB
        -----END PUBLIC KEY-----
        """;
    static readonly HttpClient Http = new();
    /// <summary>
    /// Web defaults match property names without regard to case, so camelCase manifest fields fill
    /// these records.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Holds CON, PRN, AUX, NUL, COM1–COM9 and LPT1–LPT9, 22 names, matched without regard to case.
    /// </summary>
    static readonly HashSet<string> DeviceNames = new(["CON", "PRN", "AUX", "NUL", .. Enumerable.Range(1, 9).SelectMany(n => new[] { $"COM{n}", $"LPT{n}" })], StringComparer.OrdinalIgnoreCase);
    readonly string game, state;
    readonly RSA key;
    /// <summary>
    /// ownsKey is true only when the engine loaded the built-in key itself, and only then does
    /// Dispose release it.
    /// </summary>
    readonly bool ownsKey, allowInsecurePublisher;

    /// <summary>
    /// A null key means the built-in publisher key. allowInsecurePublisher lets a plain-http feed
    /// through (the self-check's loopback feed). migrateLegacyState brings the old in-client state over.
    /// </summary>
    public PatchEngine(string gameFolder, RSA? publisherKey = null, bool allowInsecurePublisher = false, bool migrateLegacyState = true)
    {
        game = Path.GetFullPath(gameFolder);
        // The state folder is derived from the path alone, so the same game folder finds its
        // receipts and cache again.
        state = StateDirectoryFor(gameFolder);
        Directory.CreateDirectory(state);
        ownsKey = publisherKey == null;
        key = publisherKey ?? LoadPublicKey();
        this.allowInsecurePublisher = allowInsecurePublisher;
        if (migrateLegacyState) MigrateLegacyState();
    }

    public void Dispose()
    {
        if (ownsKey) key.Dispose();
    }

    public static string StateDirectoryFor(string gameFolder)
    {
        // Trimming the trailing separator and upper-casing make "C:\Game\" and "c:\game" give the
        // same id.
        string folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(gameFolder)).ToUpperInvariant();
        // The id is the first 16 hex digits, 64 bits, of the SHA-256 of the UTF-8 path.
        string id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(folder)))[..16];
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zenralor", "Launcher", id);
    }

    public static string GuardPath(string root, string relative)
    {
        string prefix = Path.GetFullPath(root);
        // The trailing separator stops a sibling such as "C:\GameOld" from counting as inside
        // "C:\Game".
        if (!Path.EndsInDirectorySeparator(prefix)) prefix += Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(Path.Combine(prefix, relative));
        // A rooted relative path is refused even when it lands inside root; for other paths,
        // "..\x" under "C:\Game" resolves to "C:\x" and throws.
        if (Path.IsPathRooted(relative) || !full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"The path {relative} leaves {root}.");
        return full;
    }

    public string GamePath(string relative) => GuardPath(game, relative);

    /// <summary>
    /// ".zenralor/" was the in-client metadata folder; here it names the state folder itself.
    /// </summary>
    public string MetadataPath(string relative) =>
        GuardPath(state, relative.StartsWith(".zenralor/", StringComparison.OrdinalIgnoreCase) ? relative[".zenralor/".Length..] : relative);

    /// <summary>
    /// What the state folder already holds is kept: a helper relocated from the old folder runs from
    /// its copy there, and that running file can't be overwritten.
    /// </summary>
    public void MigrateLegacyState()
    {
        string legacy = GamePath(".zenralor");
        if (!Directory.Exists(legacy)) return;
        foreach (string file in Directory.EnumerateFiles(legacy, "*", SearchOption.AllDirectories))
        {
            string target = GuardPath(state, Path.GetRelativePath(legacy, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            if (!File.Exists(target)) File.Move(file, target);
        }
        // Legacy files that were not moved, because their target already existed, are removed with
        // the folder here.
        Directory.Delete(legacy, true);
    }

    public static RSA LoadPublicKey()
    {
        RSA publisher = RSA.Create();
        publisher.ImportFromPem(PublisherKey);
        return publisher;
    }

    /// <summary>
    /// Checks the RSA PKCS#1 SHA-256 signature over the decoded manifest, then the manifest's rules.
    /// Every failure is an InvalidDataException.
    /// </summary>
    public static SignedPatch VerifyEnvelope(byte[] envelope, Uri feed, RSA key, bool allowInsecurePublisher)
    {
        if (!allowInsecurePublisher && feed.Scheme != Uri.UriSchemeHttps) throw new InvalidDataException("The patch feed must use HTTPS.");
        byte[] payload;
        PatchManifest? manifest;
        try
        {
            using JsonDocument document = JsonDocument.Parse(envelope);
            // The signature covers the decoded manifest bytes, not the envelope's JSON text, and
            // is checked before those bytes are deserialized.
            payload = Convert.FromBase64String(document.RootElement.GetProperty("manifestBase64").GetString()!);
            byte[] signature = Convert.FromBase64String(document.RootElement.GetProperty("signature").GetString()!);
            if (!key.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) throw new InvalidDataException("The patch signature is invalid.");
            manifest = JsonSerializer.Deserialize<PatchManifest>(payload, Json);
        }
        catch (Exception error) when (error is JsonException or FormatException or KeyNotFoundException or InvalidOperationException or ArgumentException)
        {
            // A missing property, a non-string value, a null string or bad base64 all end here;
            // the signature failure above is not in the filter and passes through unchanged.
            throw new InvalidDataException("The signed patch cannot be read.", error);
        }
        if (manifest?.Files == null) throw new InvalidDataException("The signed patch lists no files.");
        // One set covers both lists without regard to case, so a path listed twice, or both
        // installed and deleted, is refused.
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        foreach (string path in manifest.Files.Select(file => file.Path).Concat(manifest.Deletes ?? []))
            if (!IsClientPath(path) || !seen.Add(path)) throw new InvalidDataException($"The signed patch names an invalid or repeated path: {path}");
        IEnumerable<string> urls = manifest.Files.Select(file => file.Url);
        if (manifest.Launcher != null)
        {
            LauncherUpdater.ParseVersion(manifest.Launcher.Version);
            urls = urls.Append(manifest.Launcher.Url);
        }
        // Each URL is resolved against the feed: a relative one takes the feed's host, while an
        // absolute one must match its scheme, host and port.
        foreach (string url in urls)
            if (url == null || !Uri.TryCreate(feed, url, out Uri? resolved) || Uri.Compare(resolved, feed, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) != 0)
                throw new InvalidDataException($"The signed patch points outside the feed's host: {url}");
        return new SignedPatch(manifest, payload, envelope);
    }

    /// <summary>
    /// A relative path inside the game folder, with no Windows device name and nothing under the
    /// old .zenralor metadata folder.
    /// </summary>
    static bool IsClientPath(string? path)
    {
        string[] parts = path?.Split('/', '\\') ?? [];
        // No segment may be empty, "." or "..", which rules out leading, doubled and trailing
        // slashes; the device test uses the part before the first dot with trailing spaces
        // trimmed, so "Data/aux.dat" and "nul .txt" fail.
        return parts.Length > 0 && !Path.IsPathRooted(path) && !parts[0].Equals(".zenralor", StringComparison.OrdinalIgnoreCase) &&
            parts.All(part => part is not ("" or "." or "..") && !DeviceNames.Contains(part.Split('.')[0].TrimEnd()));
    }

    public SignedPatch Reverify(SignedPatch signed, Uri feed) => VerifyEnvelope(signed.Envelope, feed, key, allowInsecurePublisher);

    public async Task<SignedPatch> FetchManifest(Uri feed, CancellationToken token = default) =>
        VerifyEnvelope(await Http.GetByteArrayAsync(feed, token), feed, key, allowInsecurePublisher);

    /// <summary>
    /// verifyAll hashes every file (Check files). Without it, entries unchanged since the receipt
    /// whose file is there with its size stay unopened. Nothing installed changes before every
    /// download is verified, and a failed install puts back every file and receipt it touched.
    /// </summary>
    public async Task<PatchResult> ApplyFeed(Uri feed, IProgress<PatchProgress>? progress = null, CancellationToken token = default, bool verifyAll = true, SignedPatch? signedFeed = null)
    {
        // A manifest passed in is re-verified with this engine's key and HTTPS rule rather than
        // downloaded again.
        SignedPatch signed = signedFeed == null ? await FetchManifest(feed, token) : Reverify(signedFeed, feed);
        PatchManifest manifest = signed.Manifest;
        string releasePath = MetadataPath("installed-release.txt"), receiptPath = MetadataPath("last-manifest.json");
        // The check runs only when the release file parses; an equal release passes so a full
        // check can repair, while installed 42 against manifest 41 throws.
        if (File.Exists(releasePath) && long.TryParse(await File.ReadAllTextAsync(releasePath, token), out long installed) && manifest.Release < installed)
            throw new InvalidDataException($"Release {manifest.Release} is older than the installed release {installed}.");
        // A missing or unreadable receipt gives null, which makes the loop hash every file.
        Dictionary<string, PatchFile>? receipt = verifyAll ? null : ReadReceipt(receiptPath);
        List<PatchFile> pending = [];
        int verified = 0;
        foreach (PatchFile file in manifest.Files)
        {
            string path = GamePath(file.Path);
            // A file is skipped when the receipt lists the same size and hash and the file on disk
            // has that size; its content is not read.
            if (receipt != null && receipt.TryGetValue(file.Path, out PatchFile? known) && known.Size == file.Size &&
                known.Sha256.Equals(file.Sha256, StringComparison.OrdinalIgnoreCase) && new FileInfo(path) is { Exists: true } info && info.Length == file.Size)
                continue;
            verified++;
            // Percent counts hashed files against all files, so with 10 files and 4 skipped the
            // last report is 60 percent.
            progress?.Report(new("Checking files", file.Path, 100.0 * verified / manifest.Files.Count));
            if (await FileMatches(path, file.Size, file.Sha256, token)) continue;
            // A texture profile copied over the active index is kept while the same manifest ships it.
            bool activeProfile = false;
            // Only fileindex.msf gets this test: it counts as current when it matches any
            // Data/UltraTextures.*.msf entry of this manifest.
            if (file.Path.Equals("fileindex.msf", StringComparison.OrdinalIgnoreCase))
                foreach (PatchFile profile in manifest.Files.Where(f => f.Path.StartsWith("Data/UltraTextures.", StringComparison.OrdinalIgnoreCase) && f.Path.EndsWith(".msf", StringComparison.OrdinalIgnoreCase)))
                    activeProfile = activeProfile || await FileMatches(path, profile.Size, profile.Sha256, token);
            if (!activeProfile) pending.Add(file);
        }

        string cache = MetadataPath("cache"), transactions = MetadataPath("transactions");
        Directory.CreateDirectory(cache);
        long downloaded = 0;
        // Cache files are named by hash, so two entries with the same content share one file and
        // the second Download returns 0 at once.
        foreach (PatchFile file in pending)
            downloaded += await Download(new Uri(feed, file.Url), MetadataPath($"cache/{file.Sha256}.bin.part"), file.Size, file.Sha256, file.Path, progress, token);
        // Catches a cancel that arrives after the last download, or when nothing was pending,
        // before anything is installed.
        token.ThrowIfCancellationRequested();

        Directory.CreateDirectory(transactions);
        Stack<Action> undo = new();
        // Moves an existing file into the transaction folder, from where a failure puts it back.
        bool Backup(string path)
        {
            if (!File.Exists(path)) return false;
            // Naming each copy by the undo count gives it a name of its own within this run;
            // overwriting replaces a copy left by an earlier failed run.
            string copy = Path.Combine(transactions, undo.Count.ToString());
            File.Move(path, copy, true);
            undo.Push(() => File.Move(copy, path, true));
            return true;
        }
        void Put(string path, string source)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            bool replaced = Backup(path);
            // The cache file is copied, not moved, so a rolled-back install leaves its downloads
            // for the next try.
            File.Copy(source, path);
            if (!replaced) undo.Push(() => File.Delete(path));
        }
        int removed = 0;
        try
        {
            // Files go first, then deletes, then release and receipt, so the receipt changes only
            // when every earlier step succeeded.
            for (int index = 0; index < pending.Count; index++)
            {
                progress?.Report(new("Installing update", pending[index].Path, 100.0 * index / pending.Count));
                Put(GamePath(pending[index].Path), MetadataPath($"cache/{pending[index].Sha256}.bin.part"));
            }
            foreach (string delete in manifest.Deletes ?? [])
            {
                string path = GamePath(delete);
                if (Directory.Exists(path)) throw new IOException($"{delete} is a folder and is not removed.");
                // Deleting means moving into the transaction folder so a rollback can restore the
                // file; a file already absent is not counted.
                if (Backup(path)) removed++;
            }
            string release = Path.Combine(transactions, "release.new"), payload = Path.Combine(transactions, "manifest.new");
            // From here the writes ignore the token, and the install loop never checks it, so a
            // cancel cannot stop the install halfway.
            await File.WriteAllTextAsync(release, manifest.Release.ToString(), CancellationToken.None);
            await File.WriteAllBytesAsync(payload, signed.Payload, CancellationToken.None);
            Put(releasePath, release);
            Put(receiptPath, payload);
        }
        catch
        {
            while (undo.Count > 0) undo.Pop()();
            // The undo actions, run newest first, have restored every touched file before the
            // original exception goes on.
            throw;
        }
        foreach (string folder in new[] { cache, transactions })
        {
            // Only after success are downloads and backup copies dropped, by recreating both
            // folders empty.
            Directory.Delete(folder, true);
            Directory.CreateDirectory(folder);
        }
        return new PatchResult(manifest.Release, pending.Count, downloaded, removed, verified);
    }

    /// <summary>
    /// The files of the last installed manifest, or null when the receipt can't be read.
    /// </summary>
    static Dictionary<string, PatchFile>? ReadReceipt(string path)
    {
        // A receipt with repeated paths or no files list raises an ArgumentException and, like a
        // missing or corrupt file, gives null.
        try { return JsonSerializer.Deserialize<PatchManifest>(File.ReadAllBytes(path), Json)?.Files.ToDictionary(file => file.Path, StringComparer.OrdinalIgnoreCase); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException or ArgumentException) { return null; }
    }

    public Task DownloadLauncher(Uri url, string partialPath, LauncherPackage package, IProgress<PatchProgress>? progress = null, CancellationToken token = default) =>
        Download(url, partialPath, package.Size, package.Sha256, "Launcher " + package.Version, progress, token);

    /// <summary>
    /// Resumes a saved partial file with a Range request and starts over when the server sends the
    /// whole body. A result that fails its hash is deleted. Returns the bytes transferred.
    /// </summary>
    static async Task<long> Download(Uri url, string partialPath, long size, string sha256, string detail, IProgress<PatchProgress>? progress, CancellationToken token)
    {
        long offset = File.Exists(partialPath) ? new FileInfo(partialPath).Length : 0;
        // A partial file of full size or more is kept when it matches and counts as 0 bytes;
        // otherwise the download restarts and FileMode.Create truncates it.
        if (offset >= size)
        {
            if (await FileMatches(partialPath, size, sha256, token)) return 0;
            offset = 0;
        }
        using HttpRequestMessage request = new(HttpMethod.Get, url);
        if (offset > 0) request.Headers.Range = new RangeHeaderValue(offset, null);
        using HttpResponseMessage response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();
        // A 200 reply carries the whole body, so the offset resets and the file is rewritten; a
        // 206 starting anywhere but the offset throws.
        if (response.StatusCode != HttpStatusCode.PartialContent) offset = 0;
        else if (response.Content.Headers.ContentRange?.From != offset) throw new InvalidDataException($"The server resumed {detail} at the wrong offset.");
        long received = 0;
        await using (Stream body = await response.Content.ReadAsStreamAsync(token))
        await using (FileStream output = new(partialPath, offset > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None))
        {
            byte[] buffer = new byte[1 << 16];
            // A cancel here leaves the written bytes in the partial file, so the next call resumes
            // from them.
            for (int read; (read = await body.ReadAsync(buffer, token)) > 0;)
            {
                await output.WriteAsync(buffer.AsMemory(0, read), token);
                received += read;
                // Offset 400, received 100 and size 1000 report 50 percent; a zero size reports
                // 100.
                progress?.Report(new("Downloading update", detail, size == 0 ? 100 : 100.0 * (offset + received) / size));
            }
        }
        if (!await FileMatches(partialPath, size, sha256, token))
        {
            // Removing the file makes the next attempt start from zero instead of resuming bad
            // bytes.
            File.Delete(partialPath);
            throw new InvalidDataException($"The download of {detail} does not match its signed hash.");
        }
        return received;
    }

    public static async Task<bool> FileMatches(string path, long size, string sha256, CancellationToken token)
    {
        if (!File.Exists(path) || new FileInfo(path).Length != size) return false;
        await using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, true);
        // ToHexString yields upper case, so the comparison ignores case to accept lower-case
        // manifest hashes.
        return Convert.ToHexString(await SHA256.HashDataAsync(stream, token)).Equals(sha256, StringComparison.OrdinalIgnoreCase);
    }
}
