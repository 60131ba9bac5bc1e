using System.Runtime.CompilerServices;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Windows;
namespace Zenralor.Launcher;
public partial class App:Application{
 FileStream? instance;
 protected override void OnExit(ExitEventArgs e){instance?.Dispose();base.OnExit(e);}
 protected override async void OnStartup(StartupEventArgs e){
  base.OnStartup(e);
  // The helper mode returns before the instance lock is taken at startup, because the helper
  // acquires that lock later, after the old launcher exits.
  if(e.Args.Length==5&&e.Args[0]=="--apply-launcher-update"){
   try{await LauncherUpdater.ApplyHelper(int.Parse(e.Args[1]),e.Args[2],e.Args[3],e.Args[4]=="check");Shutdown(0);}
   catch(Exception error){try{using var engine=new PatchEngine(Path.GetDirectoryName(e.Args[2])!,null,false,false);File.AppendAllText(engine.MetadataPath("launcher-update.log"),DateTime.UtcNow.ToString("O")+" "+error+Environment.NewLine);}catch(Exception){}Shutdown(1);}
   return;
  }
  if(e.Args.Contains("--self-test")){
   try{await PatchEngineTests.Run();Shutdown(0);}catch(Exception error){File.WriteAllText("launcher-test-failure.txt",error.ToString());Shutdown(1);}
   return;
  }
  if(e.Args.Length==2&&(e.Args[0]=="--verify-feed"||e.Args[0]=="--check-game-update")){
   try{using var engine=new PatchEngine(e.Args[1],null,false,true);var result=await engine.ApplyFeed(new("https://updates.example/launcher/manifest.json"),null,CancellationToken.None,e.Args[0]=="--verify-feed",null);File.WriteAllText(engine.MetadataPath("live-feed-validation.json"),JsonSerializer.Serialize(result));Shutdown(0);}
   catch(Exception error){File.WriteAllText("launcher-feed-failure.txt",error.ToString());Shutdown(1);}
   return;
  }
  // FileShare.None makes the lock exclusive to one launcher per folder, and IOException means one
  // is already running. Preview mode skips the lock, and headless checks exit with code 2 without
  // a message box.
  if(!e.Args.Contains("--preview")){try{using var first=new PatchEngine(AppContext.BaseDirectory,null,false,true);var lockPath=first.MetadataPath(".zenralor/launcher-instance.lock");Directory.CreateDirectory(Path.GetDirectoryName(lockPath)!);instance=new FileStream(lockPath,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);}catch(IOException){if(!e.Args.Contains("--check-launcher-update")){MessageBox.Show("The launcher is already running for this game folder.","BelnoTo Europe");}Shutdown(2);return;}}
  if(e.Args.Contains("--check-launcher-update")){
   // When no update starts, the current version and hash of the running binary are written as
   // proof.
   try{using var engine=new PatchEngine(AppContext.BaseDirectory,null,false,true);var updateStarted=!e.Args.Contains("--skip-launcher-update-once")&&await LauncherUpdater.Schedule(engine,new("https://updates.example/launcher/manifest.json"),null,CancellationToken.None,true,null);if(!updateStarted){var proof=engine.MetadataPath(".zenralor/launcher-update-validation.json");var hashValue=Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(await File.ReadAllBytesAsync(Environment.ProcessPath!)));await File.WriteAllTextAsync(proof,JsonSerializer.Serialize(new{launcher=LauncherUpdater.CurrentVersion.ToString(),hash=hashValue,installationUpdated=false}));}Shutdown(0);}
   catch(Exception error){File.WriteAllText(Path.Combine(AppContext.BaseDirectory,"launcher-self-update-failure.txt"),error.ToString());Shutdown(1);}return;
  }
  var window=new MainWindow(e.Args.Contains("--preview"),e.Args.Contains("--skip-launcher-update-once"));MainWindow=window;window.Show();
 }
}
record StagedLauncher(string Binary,string Envelope,string Target,LauncherPackage Package);
static partial class LauncherUpdater{
 internal static Version CurrentVersion=>Normalize(System.Reflection.Assembly.GetExecutingAssembly().GetName().Version??new(0,0));
 static Version Normalize(Version v)=>new(v.Major,v.Minor,Math.Max(v.Build,0),Math.Max(v.Revision,0));
 internal static Version ParseVersion(string value){
  if(!Version.TryParse(value,out var version))throw new InvalidDataException("Invalid launcher version in the signed patch.");
  return Normalize(version);
 }
 /// <summary>
 /// A binary with no file version counts as 0.0.0.0.
 /// </summary>
 internal static Version BinaryVersion(string file)=>ParseVersion(System.Diagnostics.FileVersionInfo.GetVersionInfo(file).FileVersion??"0.0.0.0");
 internal static async Task<StagedLauncher?> Stage(PatchEngine engine,Uri feed,string target,Version current,IProgress<PatchProgress>? progress,CancellationToken token,SignedPatch? supplied=null){
  var signed=supplied==null?await engine.FetchManifest(feed,token):engine.Reverify(supplied,feed);var package=signed.Manifest.Launcher;
  // Returns null when the manifest has no launcher package or its version is not newer than the
  // current one.
  if(package==null||ParseVersion(package.Version)<=Normalize(current))return null;
  var path=engine.MetadataPath($".zenralor/launcher-update/launcher-{ParseVersion(package.Version)}.exe");Directory.CreateDirectory(Path.GetDirectoryName(path)!);
  // An already staged file that matches the size and hash is reused. A new download goes to
  // ".part" first, so an interrupted download is never left at the final path.
  if(!await PatchEngine.FileMatches(path,package.Size,package.Sha256,token)){var partial=path+".part";await engine.DownloadLauncher(new(feed,package.Url),partial,package,progress,token);File.Move(partial,path,true);}
  var envelope=path+".signed.json";await File.WriteAllBytesAsync(envelope,signed.Envelope,token);
  return new(path,envelope,Path.GetFullPath(target),package);
 }
 internal static async Task<bool> Schedule(PatchEngine engine,Uri feed,IProgress<PatchProgress>? progress,CancellationToken token,bool headless=false,SignedPatch? supplied=null){
  var target=Environment.ProcessPath??throw new IOException("Cannot locate the installed launcher.");var stage=await Stage(engine,feed,target,CurrentVersion,progress,token,supplied);if(stage==null)return false;
  token.ThrowIfCancellationRequested();progress?.Report(new("Restarting the launcher","The verified launcher update is ready.",100));
  var start=new System.Diagnostics.ProcessStartInfo(stage.Binary){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=Path.GetDirectoryName(stage.Target)!};
  // The argument order must match the five-argument parsing in OnStartup.
  foreach(var argument in new[]{"--apply-launcher-update",Environment.ProcessId.ToString(),stage.Target,stage.Envelope,headless?"check":"normal"})start.ArgumentList.Add(argument);
  if(System.Diagnostics.Process.Start(start)==null)throw new IOException("Could not start the launcher update helper.");return true;
 }
 internal static async Task ApplyHelper(int parentId,string target,string envelope,bool headless){
  target=Path.GetFullPath(target);var folder=Path.GetDirectoryName(target)!;using var engine=new PatchEngine(folder,null,false,false);
  var binary=Environment.ProcessPath??throw new IOException("Cannot locate the update helper.");
  // The trailing separator stops the prefix check from matching a sibling folder such as
  // "launcher-update2".
  var updateFolder=engine.MetadataPath("launcher-update")+Path.DirectorySeparatorChar;
  var legacyFolder=engine.GamePath(".zenralor/launcher-update")+Path.DirectorySeparatorChar;
  // The helper binary and the envelope must both sit under the same update folder, either the
  // current metadata folder or the legacy game-folder one.
  var current=Path.GetFullPath(binary).StartsWith(updateFolder,StringComparison.OrdinalIgnoreCase)&&Path.GetFullPath(envelope).StartsWith(updateFolder,StringComparison.OrdinalIgnoreCase);
  var legacy=Path.GetFullPath(binary).StartsWith(legacyFolder,StringComparison.OrdinalIgnoreCase)&&Path.GetFullPath(envelope).StartsWith(legacyFolder,StringComparison.OrdinalIgnoreCase);
  if((!current&&!legacy)||!target.EndsWith(".exe",StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Invalid launcher update location.");
  PatchEngine.GuardPath(current?updateFolder:legacyFolder,Path.GetRelativePath(current?updateFolder:legacyFolder,binary));PatchEngine.GuardPath(current?updateFolder:legacyFolder,Path.GetRelativePath(current?updateFolder:legacyFolder,envelope));
  using var key=PatchEngine.LoadPublicKey();var signed=PatchEngine.VerifyEnvelope(await File.ReadAllBytesAsync(envelope),new("https://updates.example/launcher/manifest.json"),key,false);
  // The running helper is the new launcher, so its own version must equal the signed package
  // version.
  var package=signed.Manifest.Launcher??throw new InvalidDataException("Missing signed launcher package.");if(ParseVersion(package.Version)!=CurrentVersion)throw new InvalidDataException("The helper version does not match the signed launcher package.");
  if(!await PatchEngine.FileMatches(binary,package.Size,package.Sha256,CancellationToken.None))throw new InvalidDataException("The update helper does not match the signed package.");
  // A helper started from the legacy folder copies itself and the envelope into the metadata
  // folder. It then restarts from there with the same arguments and does not install anything
  // itself.
  if(legacy){
   Directory.CreateDirectory(updateFolder);var stableBinary=engine.MetadataPath($"launcher-update/launcher-{ParseVersion(package.Version)}.exe");var stableEnvelope=stableBinary+".signed.json";
   File.Copy(binary,stableBinary,true);File.Copy(envelope,stableEnvelope,true);
   var relocate=new System.Diagnostics.ProcessStartInfo(stableBinary){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=folder};
   foreach(var argument in new[]{"--apply-launcher-update",parentId.ToString(),target,stableEnvelope,headless?"check":"normal"})relocate.ArgumentList.Add(argument);
   if(System.Diagnostics.Process.Start(relocate)==null)throw new IOException("Cannot relocate the verified launcher helper.");
   return;
  }
  // The parent must be the installed launcher at the target path, and the helper waits up to 45
  // seconds for it to exit. ArgumentException means the parent id no longer refers to a running
  // process.
  try{using var parent=System.Diagnostics.Process.GetProcessById(parentId);if(!parent.HasExited){var moduleFile=parent.MainModule?.FileName;if(moduleFile!=null&&!Path.GetFullPath(moduleFile).Equals(target,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("The update parent is not the installed launcher.");await parent.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(45));}}
  catch(ArgumentException){}
  catch(InvalidOperationException){}
  engine.MigrateLegacyState();
  FileStream? lease=null;
  // Retries for about 30 seconds (120 attempts at 250 ms) until the old launcher releases the
  // instance lock. Holding the lock keeps a new launcher from starting during the swap.
  for(var attempt=0;attempt<120&&lease==null;attempt++){try{lease=new FileStream(engine.MetadataPath(".zenralor/launcher-instance.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);}catch(IOException){await Task.Delay(250);}}
  if(lease==null)throw new IOException("Another launcher is still running. Close it and try again.");
  // The callback releases the lease before it starts the installed launcher, so that launcher can
  // take the instance lock itself. If the install fails, the old target is restarted with
  // --skip-launcher-update-once so it does not go straight back into the same update.
  try{await InstallVerified(new(binary,envelope,target,package),new("https://updates.example/launcher/manifest.json"),key,BinaryVersion(target),file=>{lease.Dispose();lease=null;var start=new System.Diagnostics.ProcessStartInfo(file){UseShellExecute=false,CreateNoWindow=headless,WorkingDirectory=folder};if(headless)start.ArgumentList.Add("--check-launcher-update");if(System.Diagnostics.Process.Start(start)==null)throw new IOException("The updated launcher could not be started.");},false);}
  catch{lease?.Dispose();lease=null;var start=new System.Diagnostics.ProcessStartInfo(target){UseShellExecute=false,CreateNoWindow=headless,WorkingDirectory=folder};start.ArgumentList.Add("--skip-launcher-update-once");if(headless)start.ArgumentList.Add("--check-launcher-update");try{System.Diagnostics.Process.Start(start);}catch(Exception){}throw;}
  finally{lease?.Dispose();}
 }
}
