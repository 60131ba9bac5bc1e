/*
 * Stages and applies a signed self-update of the launcher. Stage gets the signed manifest, places
 * a newer launcher binary and its signed envelope in the metadata update folder, and returns null
 * when nothing is newer. Schedule stages an update for the running process and starts the staged
 * binary as a helper, passing the parent process id, target, envelope and mode. ApplyHelper runs
 * in that helper: it checks its own location, signature, version and hash, waits for the parent,
 * takes the instance lock, and calls InstallVerified to swap the binary with a backup and restart.
 * If the install fails, it starts the old launcher with an argument that skips the update once.
 */
using System.IO;
using System.Security.Cryptography;

namespace Zenralor.Launcher;

/// <summary>Patch progress for the launcher window.</summary>
public record PatchProgress(string Title, string Detail, double Percent);

public record PatchResult(long Release, int Changed, long DownloadBytes, int Removed = 0, int VerifiedFiles = 0);

/// <summary>
/// Binary is the staged executable, Envelope the signed JSON saved beside it, Target the full path
/// of the launcher to replace, and Package the manifest entry the binary was checked against.
/// </summary>
record StagedLauncher(string Binary,string Envelope,string Target,LauncherPackage Package);
static partial class LauncherUpdater{
 /// <summary>
 /// An assembly without a version counts as 0.0.0.0.
 /// </summary>
 internal static Version CurrentVersion=>Normalize(System.Reflection.Assembly.GetExecutingAssembly().GetName().Version??new(0,0));
 static Version Normalize(Version v)=>new(v.Major,v.Minor,Math.Max(v.Build,0),Math.Max(v.Revision,0));
 internal static Version ParseVersion(string value){
  if(!Version.TryParse(value,out var version))throw new InvalidDataException("Invalid launcher version in the signed patch.");
  return Normalize(version);
 }
 internal static Version BinaryVersion(string file)=>ParseVersion(System.Diagnostics.FileVersionInfo.GetVersionInfo(file).FileVersion??"0.0.0.0");
 internal static async Task<StagedLauncher?> Stage(PatchEngine engine,Uri feed,string target,Version current,IProgress<PatchProgress>? progress=null,CancellationToken token=default,SignedPatch? signedFeed=null){
  // A manifest the caller already holds is checked again against the feed instead of being fetched
  // a second time.
  var signed=signedFeed==null?await engine.FetchManifest(feed,token):engine.Reverify(signedFeed,feed);var package=signed.Manifest.Launcher;
  // The package must be strictly newer, so an equal version stages nothing.
  if(package==null||ParseVersion(package.Version)<=Normalize(current))return null;
  // The file name uses the normalized version, so "2.1" becomes launcher-2.1.0.0.exe.
  var path=engine.MetadataPath($".zenralor/launcher-update/launcher-{ParseVersion(package.Version)}.exe");Directory.CreateDirectory(Path.GetDirectoryName(path)!);
  // A file that already matches the signed size and hash is reused. Otherwise the download goes to
  // a .part file that is moved into place only after DownloadLauncher returns, so an interrupted
  // download never sits under the final name.
  if(!await PatchEngine.FileMatches(path,package.Size,package.Sha256,token)){var partial=path+".part";await engine.DownloadLauncher(new(feed,package.Url),partial,package,progress,token);File.Move(partial,path,true);}
  // The helper verifies this saved envelope itself, so it needs no network access to trust the
  // binary.
  var envelope=path+".signed.json";await File.WriteAllBytesAsync(envelope,signed.Envelope,token);
  return new(path,envelope,Path.GetFullPath(target),package);
 }
 /// <summary>
 /// Replaces the launcher with a staged package that its signed envelope, version, size and hash
 /// allow, and keeps one backup of the old launcher in the state folder. The copy is tried again
 /// while the old launcher still locks its file. The self-check's loopback feed is plain http, so
 /// allowInsecurePublisher lets it through unless the caller (the helper) passes false.
 /// </summary>
 internal static async Task<string> InstallVerified(StagedLauncher stage,Uri feed,RSA key,Version installed,Action<string> restart,bool allowInsecurePublisher=true){
  // The envelope is verified again from disk instead of relying on the staged record.
  var signed=PatchEngine.VerifyEnvelope(await File.ReadAllBytesAsync(stage.Envelope),feed,key,allowInsecurePublisher);
  if(signed.Manifest.Launcher!=stage.Package||ParseVersion(stage.Package.Version)<=Normalize(installed))throw new InvalidDataException("The staged launcher is not a newer signed package.");
  if(!await PatchEngine.FileMatches(stage.Binary,stage.Package.Size,stage.Package.Sha256,CancellationToken.None))throw new InvalidDataException("The staged launcher does not match the signed package.");
  var backup=PatchEngine.GuardPath(PatchEngine.StateDirectoryFor(Path.GetDirectoryName(stage.Target)!),"launcher-backup.exe");Directory.CreateDirectory(Path.GetDirectoryName(backup)!);File.Copy(stage.Target,backup,true);
  // A locked target gets up to 40 tries 250 ms apart, about 10 seconds; the 40th IOException
  // escapes. restart is inside the try, so if the new launcher fails to start, the backup is
  // copied back too.
  try{for(var attempt=1;;attempt++){try{File.Copy(stage.Binary,stage.Target,true);break;}catch(IOException)when(attempt<40){await Task.Delay(250);}}restart(stage.Target);}
  catch{File.Copy(backup,stage.Target,true);throw;}
  return backup;
 }
 internal static async Task<bool> Schedule(PatchEngine engine,Uri feed,IProgress<PatchProgress>? progress,CancellationToken token,bool headless=false,SignedPatch? preFetchedManifest=null){
  var target=Environment.ProcessPath??throw new IOException("Cannot locate the installed launcher.");var stage=await Stage(engine,feed,target,CurrentVersion,progress,token,preFetchedManifest);if(stage==null)return false;
  token.ThrowIfCancellationRequested();progress?.Report(new("Restarting the launcher","The verified launcher update is ready.",100));
  var start=new System.Diagnostics.ProcessStartInfo(stage.Binary){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=Path.GetDirectoryName(stage.Target)!};
  // ApplyHelper relies on this argument order: parent id, target, envelope, then "check" for
  // headless or "normal".
  foreach(var argument in new[]{"--apply-launcher-update",Environment.ProcessId.ToString(),stage.Target,stage.Envelope,headless?"check":"normal"})start.ArgumentList.Add(argument);
  if(System.Diagnostics.Process.Start(start)==null)throw new IOException("Could not start the launcher update helper.");return true;
 }
 internal static async Task ApplyHelper(int parentId,string target,string envelope,bool headless){
  target=Path.GetFullPath(target);var folder=Path.GetDirectoryName(target)!;using var engine=new PatchEngine(folder,null,false,false);
  var binary=Environment.ProcessPath??throw new IOException("Cannot locate the update helper.");
  var updateFolder=engine.MetadataPath("launcher-update")+Path.DirectorySeparatorChar;
  var legacyFolder=engine.GamePath(".zenralor/launcher-update")+Path.DirectorySeparatorChar;
  // The trailing separator on each folder stops a sibling folder whose name only begins the same
  // way from passing. The binary and the envelope must both be in the same folder.
  var current=Path.GetFullPath(binary).StartsWith(updateFolder,StringComparison.OrdinalIgnoreCase)&&Path.GetFullPath(envelope).StartsWith(updateFolder,StringComparison.OrdinalIgnoreCase);
  var legacy=Path.GetFullPath(binary).StartsWith(legacyFolder,StringComparison.OrdinalIgnoreCase)&&Path.GetFullPath(envelope).StartsWith(legacyFolder,StringComparison.OrdinalIgnoreCase);
  if((!current&&!legacy)||!target.EndsWith(".exe",StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Invalid launcher update location.");
  PatchEngine.GuardPath(current?updateFolder:legacyFolder,Path.GetRelativePath(current?updateFolder:legacyFolder,binary));PatchEngine.GuardPath(current?updateFolder:legacyFolder,Path.GetRelativePath(current?updateFolder:legacyFolder,envelope));
  // The feed is fixed here and http publishers are refused.
  using var key=PatchEngine.LoadPublicKey();var signed=PatchEngine.VerifyEnvelope(await File.ReadAllBytesAsync(envelope),new("https://updates.example/launcher/manifest.json"),key,false);
  // The running helper must be exactly the version the envelope signs, not only a newer one.
  var package=signed.Manifest.Launcher??throw new InvalidDataException("Missing signed launcher package.");if(ParseVersion(package.Version)!=CurrentVersion)throw new InvalidDataException("The helper version does not match the signed launcher package.");
  if(!await PatchEngine.FileMatches(binary,package.Size,package.Sha256,CancellationToken.None))throw new InvalidDataException("The update helper does not match the signed package.");
  // A helper started from the legacy folder copies itself and its envelope into the current update
  // folder, then starts that copy with the same parent and target and exits. The copy then passes
  // the location check as current.
  if(legacy){
   Directory.CreateDirectory(updateFolder);var stableBinary=engine.MetadataPath($"launcher-update/launcher-{ParseVersion(package.Version)}.exe");var stableEnvelope=stableBinary+".signed.json";
   File.Copy(binary,stableBinary,true);File.Copy(envelope,stableEnvelope,true);
   var relocate=new System.Diagnostics.ProcessStartInfo(stableBinary){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=folder};
   foreach(var argument in new[]{"--apply-launcher-update",parentId.ToString(),target,stableEnvelope,headless?"check":"normal"})relocate.ArgumentList.Add(argument);
   if(System.Diagnostics.Process.Start(relocate)==null)throw new IOException("Cannot relocate the verified launcher helper.");
   return;
  }
  // A parent that has already gone away is ignored. A live parent whose main module is another
  // executable is rejected. Waiting longer than 45 seconds ends with a TimeoutException.
  try{using var parent=System.Diagnostics.Process.GetProcessById(parentId);if(!parent.HasExited){var moduleFile=parent.MainModule?.FileName;if(moduleFile!=null&&!Path.GetFullPath(moduleFile).Equals(target,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("The update parent is not the installed launcher.");await parent.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(45));}}
  catch(ArgumentException){}
  catch(InvalidOperationException){}
  engine.MigrateLegacyState();
  FileStream? lease=null;
  // This gives up to 120 tries 250 ms apart, about 30 seconds. FileShare.None keeps any other
  // launcher from opening the lock while it is held.
  for(var attempt=0;attempt<120&&lease==null;attempt++){try{lease=new FileStream(engine.MetadataPath(".zenralor/launcher-instance.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);}catch(IOException){await Task.Delay(250);}}
  if(lease==null)throw new IOException("Another launcher is still running. Close it and try again.");
  // The installed version is read from the target's file version. The restart callback releases
  // the lock first so the new launcher can take it. On any failure, the catch starts the old
  // target with --skip-launcher-update-once, ignores any error from that start, and rethrows.
  try{await InstallVerified(new(binary,envelope,target,package),new("https://updates.example/launcher/manifest.json"),key,BinaryVersion(target),file=>{lease.Dispose();lease=null;var start=new System.Diagnostics.ProcessStartInfo(file){UseShellExecute=false,CreateNoWindow=headless,WorkingDirectory=folder};if(headless)start.ArgumentList.Add("--check-launcher-update");if(System.Diagnostics.Process.Start(start)==null)throw new IOException("The updated launcher could not be started.");},false);}
  catch{lease?.Dispose();lease=null;var start=new System.Diagnostics.ProcessStartInfo(target){UseShellExecute=false,CreateNoWindow=headless,WorkingDirectory=folder};start.ArgumentList.Add("--skip-launcher-update-once");if(headless)start.ArgumentList.Add("--check-launcher-update");try{System.Diagnostics.Process.Start(start);}catch(Exception){}throw;}
  finally{lease?.Dispose();}
 }
}
