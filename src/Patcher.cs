using System.Collections.Generic;
using System.Buffers;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Web;
namespace Zenralor.Launcher;

public record PatchFile(string Path, long Size, string Sha256, string Url);
public record LauncherPackage(string Version, long Size, string Sha256, string Url);
/// <summary>
/// Deletes and Launcher are null when the manifest omits them.
/// </summary>
public record PatchManifest(int Schema, long Release, string Label, List<PatchFile> Files, List<string>? Deletes = null, LauncherPackage? Launcher = null);
/// <summary>
/// The raw payload and envelope are kept next to the parsed manifest.
/// </summary>
public record SignedPatch(PatchManifest Manifest, byte[] Payload, byte[] Envelope);
