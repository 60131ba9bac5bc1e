/*
 * Routes startup by command-line arguments into headless modes or the main window. The headless
 * modes are applying a launcher update, self-tests, feed checks and launcher update checks. Each
 * one calls Shutdown(0) on success and Shutdown(1) on failure, usually writing the exception text
 * to a file. Outside preview mode, an exclusive lock file in the folder's metadata permits one
 * launcher per folder. The stream stays open until OnExit disposes it.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
namespace Zenralor.Launcher;
public partial class App:Application{
 FileStream? instance;
 protected override void OnExit(ExitEventArgs e){instance?.Dispose();base.OnExit(e);}
 protected override async void OnStartup(StartupEventArgs e){
  base.OnStartup(e);
  // Needs exactly five arguments; an unparsable integer in the second jumps to the catch.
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
   // --verify-feed passes true as ApplyFeed's fourth argument, while --check-game-update passes
   // false.
   try{using var engine=new PatchEngine(e.Args[1],null,false,true);var result=await engine.ApplyFeed(new("https://updates.example/launcher/manifest.json"),null,CancellationToken.None,e.Args[0]=="--verify-feed",null);File.WriteAllText(engine.MetadataPath("live-feed-validation.json"),JsonSerializer.Serialize(result));Shutdown(0);}
   catch(Exception error){File.WriteAllText("launcher-feed-failure.txt",error.ToString());Shutdown(1);}
   return;
  }
  // FileShare.None makes a second open throw IOException, which becomes exit code 2, silently
  // under --check-launcher-update.
  if(!e.Args.Contains("--preview")){try{using var first=new PatchEngine(AppContext.BaseDirectory,null,false,true);var lockPath=first.MetadataPath(".zenralor/launcher-instance.lock");Directory.CreateDirectory(Path.GetDirectoryName(lockPath)!);instance=new FileStream(lockPath,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);}catch(IOException){if(!e.Args.Contains("--check-launcher-update")){MessageBox.Show("The launcher is already running for this game folder.","BelnoTo Europe");}Shutdown(2);return;}}
  if(e.Args.Contains("--check-launcher-update")){
   // When no update started, it records the current version and the running executable's SHA-256
   // hex as proof.
   try{using var engine=new PatchEngine(AppContext.BaseDirectory,null,false,true);var updateStarted=!e.Args.Contains("--skip-launcher-update-once")&&await LauncherUpdater.Schedule(engine,new("https://updates.example/launcher/manifest.json"),null,CancellationToken.None,true,null);if(!updateStarted){var proof=engine.MetadataPath(".zenralor/launcher-update-validation.json");var hashValue=Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(await File.ReadAllBytesAsync(Environment.ProcessPath!)));await File.WriteAllTextAsync(proof,JsonSerializer.Serialize(new{launcher=LauncherUpdater.CurrentVersion.ToString(),hash=hashValue,installationUpdated=false}));}Shutdown(0);}
   catch(Exception error){File.WriteAllText(Path.Combine(AppContext.BaseDirectory,"launcher-self-update-failure.txt"),error.ToString());Shutdown(1);}return;
  }
  var window=new MainWindow(e.Args.Contains("--preview"),e.Args.Contains("--skip-launcher-update-once"));MainWindow=window;window.Show();
 }
}
