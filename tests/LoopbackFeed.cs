/*
 * Serve answers one request at a time and serves both the envelope and the payloads. Tests toggle
 * Corrupt, IgnoreRanges and BadRange between calls to change those answers, then read Downloads,
 * ManifestRequests and RangeFrom to see what the engine asked for. Publish signs the serialized
 * manifest with Key, and Engine hands the same key to each PatchEngine, so one key both signs and
 * verifies.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;

namespace Zenralor.Launcher;

/// <summary>
/// A signed feed on loopback with a key made here: /manifest.json serves the envelope, and each
/// payload is served by its content hash, with "bytes=N-" Range requests answered. It also makes
/// the game folders of a test and removes them with their state folders.
/// </summary>
sealed class LoopbackFeed : IDisposable
{
    readonly HttpListener listener = new();
    readonly Dictionary<string, byte[]> payloads = [];
    readonly List<string> folders = [];
    public readonly RSA Key = RSA.Create(2048);
    public readonly Uri Uri;
    public byte[] Envelope = [];
    public int Downloads, ManifestRequests;
    public bool Corrupt, IgnoreRanges, BadRange;
    /// <summary>
    /// Start of the last Range request that was answered; null until a Range request is honoured.
    /// </summary>
    public long? RangeFrom;

    public LoopbackFeed()
    {
        // Binding port 0 lets the OS pick a free port, and the probe releases it so the listener
        // can take it.
        TcpListener probe = new(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Uri = new($"http://127.0.0.1:{port}/manifest.json");
        // Fire-and-forget. The loop ends when GetContextAsync throws after Stop.
        _ = Task.Run(Serve);
    }

    async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception) { return; }
            byte[] body = [];
            string path = context.Request.Url!.AbsolutePath;
            if (path == "/manifest.json") { ManifestRequests++; body = Envelope; }
            else if (payloads.TryGetValue(path, out byte[]? data))
            {
                Downloads++;
                // Cloning keeps the stored payload intact when Corrupt flips a bit, so later
                // requests get the original bytes.
                body = (byte[])data.Clone();
                if (Corrupt) body[0] ^= 1;
                // Only the "bytes=N-" form is understood: "bytes=7-" becomes "7". Any other form
                // fails to parse and gets the full body with status 200.
                if (!IgnoreRanges && context.Request.Headers["Range"] is { } range && long.TryParse(range.Replace("bytes=", "").TrimEnd('-'), out long start))
                {
                    RangeFrom = start;
                    context.Response.StatusCode = 206;
                    // For start 7 on a 21-byte body this sends "bytes 7-20/21". BadRange makes it
                    // "bytes 8-20/21" while still sending from byte 7.
                    context.Response.Headers["Content-Range"] = $"bytes {start + (BadRange ? 1 : 0)}-{body.Length - 1}/{body.Length}";
                    body = body[(int)start..];
                }
            }
            else context.Response.StatusCode = 404;
            // Write errors are swallowed because the client may have cancelled mid-body. Close
            // runs either way.
            try { await context.Response.OutputStream.WriteAsync(body); }
            catch (Exception) { }
            finally { context.Response.Close(); }
        }
    }

    public PatchFile Payload(string path, byte[] body)
    {
        // Payloads are keyed by lowercase hex SHA-256, so identical bytes share one entry. The
        // relative URL "files/<hash>" resolves against the manifest URI.
        string hash = Convert.ToHexString(SHA256.HashData(body)).ToLowerInvariant();
        payloads["/files/" + hash] = body;
        return new PatchFile(path, body.Length, hash, "files/" + hash);
    }

    public PatchFile Payload(string path, string text) => Payload(path, System.Text.Encoding.UTF8.GetBytes(text));

    /// <summary>With tamper set, one bit of the signature is flipped.</summary>
    public void Publish(long release, List<PatchFile> files, List<string>? deletes = null, LauncherPackage? launcher = null, bool tamper = false)
    {
        byte[] manifest = JsonSerializer.SerializeToUtf8Bytes(new PatchManifest(2, release, "Test", files, deletes, launcher));
        byte[] signature = Key.SignData(manifest, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        if (tamper) signature[0] ^= 1;
        // The manifest travels as base64 so the verifier checks the exact signed bytes, not a
        // re-serialized copy.
        Envelope = JsonSerializer.SerializeToUtf8Bytes(new { manifestBase64 = Convert.ToBase64String(manifest), signature = Convert.ToBase64String(signature) });
    }

    public string NewGame()
    {
        string folder = Path.Combine(Path.GetTempPath(), "zenralor-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        folders.Add(folder);
        return folder;
    }

    public PatchEngine Engine(string game) => new(game, Key, allowInsecurePublisher: true);

    public void Dispose()
    {
        // Stopping the listener ends Serve. Each game folder is then deleted together with the
        // engine's state folder for it.
        listener.Stop();
        Key.Dispose();
        foreach (string folder in folders)
            foreach (string path in new[] { folder, PatchEngine.StateDirectoryFor(folder) })
                if (Directory.Exists(path)) Directory.Delete(path, true);
    }
}
