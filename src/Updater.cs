using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;

namespace Zenralor.Launcher;

/// <summary>Patch-Fortschritt für die Launcher-UI.</summary>
public record PatchProgress(string Title, string Detail, double Percent);

/// <summary>
/// Summary of a finished patch run; Removed and VerifiedFiles default to zero when omitted.
/// </summary>
public record PatchResult(long Release, int Changed, long DownloadBytes, int Removed = 0, int VerifiedFiles = 0);
