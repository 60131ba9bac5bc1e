/*
 * Runs the launcher window: on load it probes the login server and, outside preview mode, runs a
 * quick update, and Repair runs the same update with every file hashed. UpdateClient fetches the
 * signed manifest once and offers it to LauncherUpdater.Schedule, whose true result shuts the
 * application down. Otherwise it hands the manifest to PatchEngine.ApplyFeed and mirrors the
 * progress reports into the status controls. The updating flag and the cancellation source are the
 * shared state: the flag blocks a second update and stops the window from closing, and
 * UpdateClient's finally block resets both. Play starts the game elevated.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Input;

namespace Zenralor.Launcher;

public partial class MainWindow : Window
{
    /// <summary>
    /// Used twice: CheckServer probes it on a TCP port, and GameStartInfo passes it to the game
    /// after "-server".
    /// </summary>
    internal const string GameHost = "203.0.113.10";
    internal const string Feed = "https://patches.example/client/manifest.json";
    readonly bool preview;
    readonly bool skipLauncherUpdate;
    /// <summary>
    /// Non-null only while UpdateClient runs, so the cancel button and the Closing handler, which
    /// reach it with ?., do nothing between updates.
    /// </summary>
    CancellationTokenSource? cancellation;
    bool updating;
    /// <summary>
    /// The game folder is the launcher's own directory, so the launcher has to sit inside the
    /// extracted client folder.
    /// </summary>
    readonly string folder = AppContext.BaseDirectory;

    public MainWindow(bool preview, bool skipLauncherUpdate = false)
    {
        InitializeComponent();
        this.preview = preview;
        this.skipLauncherUpdate = skipLauncherUpdate;
        // CheckServer is started without being awaited, so the server probe and the update run
        // side by side.
        Loaded += async (_, _) =>
        {
            CheckServer();
            if (preview)
            {
                StatusTitle.Text = "BelnoTo Europe"; StatusDetail.Text = "Preview · Ready for testing"; Progress.Value = 100; return;
            }
            await UpdateClient(false);
        };
        Closing += (_, e) =>
        {
            if (!updating) return;
            // The close is refused and the update told to stop; once UpdateClient's finally block
            // clears updating, a second close goes through.
            cancellation?.Cancel(); e.Cancel = true; StatusDetail.Text = "Stopping the update safely …";
        };
    }

    /// <summary>
    /// Any failure, including the TimeoutException that WaitAsync raises after five seconds, is
    /// shown as offline.
    /// </summary>
    async Task CheckServer()
    {
        try
        {
            using TcpClient tcp = new();
            await tcp.ConnectAsync(GameHost, 7501).WaitAsync(TimeSpan.FromSeconds(5));
            ServerState.Text = "●  Login server online";
        }
        catch { ServerState.Text = "●  Login server offline"; }
    }

    async Task UpdateClient(bool fullCheck = false)
    {
        if (updating || preview) return;
        // Only the success path below turns Play back on, so after a cancel or a failure it stays
        // off.
        updating = true; PlayButton.IsEnabled = false; CancelButton.Visibility = Visibility.Visible;
        cancellation = new CancellationTokenSource();
        try
        {
            using PatchEngine engine = new(folder, migrateLegacyState: true);
            StatusTitle.Text = "Checking for updates";
            StatusDetail.Text = "Retrieving signed version information …";
            // The manifest is fetched and verified once; ApplyFeed re-checks this stored envelope
            // instead of downloading it again.
            SignedPatch latest = await engine.FetchManifest(new Uri(Feed), cancellation.Token);
            if (!skipLauncherUpdate && await LauncherUpdater.Schedule(
                engine, new Uri(Feed),
                new Progress<PatchProgress>(p => {
                    StatusTitle.Text = p.Title;
                    StatusDetail.Text = p.Detail;
                    Progress.Value = p.Percent;
                    Percent.Text =  $"{p.Percent:0} %";
                }),
                cancellation.Token, preFetchedManifest: latest))
            {
                // The shutdown is queued on the dispatcher, so this method returns and its finally
                // block runs before the application ends.
                Dispatcher.BeginInvoke(new Action(() => Application.Current.Shutdown()));
                return;
            }
            // fullCheck becomes ApplyFeed's verifyAll: false skips files the receipt already
            // vouches for, and true hashes every file.
            PatchResult result = await engine.ApplyFeed(new Uri(Feed),
                new Progress<PatchProgress>(p =>
                {
                    StatusTitle.Text = p.Title; StatusDetail.Text = p.Detail; Progress.Value = p.Percent;
                    Percent.Text = $"{p.Percent:0} %";
                }), cancellation.Token, fullCheck, latest);
            StatusTitle.Text = "Your client is up to date";
            // With 3 changed, 1 removed and 5242880 bytes this reads "3 updated · 1 removed · 5.0
            // MB downloaded", because the divisor is 1024 × 1024.
            StatusDetail.Text = result.Changed == 0 && result.Removed == 0 ? "No new files needed." :
                $"{result.Changed} updated · {result.Removed} removed · {result.DownloadBytes / 1048576.0:0.0} MB downloaded";
            BuildLabel.Text = "VERSION " + result.Release;
            Progress.Value = 100; Percent.Text = "100 %";
            PlayButton.IsEnabled = File.Exists(Path.Combine(folder, "Belnoto_mc.exe"));
        }
        catch (OperationCanceledException)
        {
            // ApplyFeed clears the cache folder only after a successful install, so partial
            // downloads stay there for Download to resume.
            StatusTitle.Text = "Update paused"; StatusDetail.Text = "Downloaded files will be reused on the next attempt.";
        }
        catch (Exception ex)
        {
            StatusTitle.Text = "Unable to complete the update";
            // InvalidDataException messages from PatchEngine, such as a bad signature, an older
            // release or a hash mismatch, are shown as written; every failure reaching here is
            // logged.
            StatusDetail.Text = ex is HttpRequestException ? "Cannot reach the patch server. Please try again."
                : ex is InvalidDataException ? ex.Message : "Close the game, check the installation folder and try again.";
            Log(ex);
        }
        finally
        {
            updating = false; CancelButton.Visibility = Visibility.Collapsed;
            cancellation.Dispose(); cancellation = null;
        }
    }

    void Play(object sender, RoutedEventArgs e)
    {
        try
        {
            // The start info asks for elevation, so Windows shows an administrator prompt first;
            // the window minimizes only after Process.Start returns.
            Process.Start(GameStartInfo(folder));
            WindowState = WindowState.Minimized;
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // Code 1223 is the case this handler treats as the user declining that prompt; it is
            // neither logged nor shown in a dialog.
            StatusTitle.Text = "Game start cancelled";
            StatusDetail.Text = "Approve the Windows administrator prompt to start the game.";
        }
        catch (Win32Exception ex)
        {
            StatusTitle.Text = "Unable to start the game";
            StatusDetail.Text = $"Windows error {ex.NativeErrorCode}: {GameStartError(ex.NativeErrorCode)}";
            Log(ex);
            MessageBox.Show(this, StatusDetail.Text + "\n\nPlace the launcher in the extracted game folder and run Check files.\nDiagnostic log: " + Path.Combine(folder, "zenralor-launcher.log"), "BelnoTo Europe",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            StatusTitle.Text = "Unable to start the game"; StatusDetail.Text = ex.Message; Log(ex);
        }
    }

    /// <summary>
    /// UseShellExecute must be true for the "runas" verb to take effect; the working directory lets
    /// the game find files relative to its folder.
    /// </summary>
    internal static ProcessStartInfo GameStartInfo(string gameFolder) => new(Path.Combine(gameFolder, "Belnoto_mc.exe"))
    {
        WorkingDirectory = gameFolder,
        UseShellExecute = true,
        Verb = "runas",
        ArgumentList = { "-Region", "west", "-ingamelogin", "-server", GameHost, "-Language", "en_us", "-country", "USA" }
    };

    /// <summary>
    /// Maps the Win32 error code from a failed start to advice; any code not listed gets the
    /// generic message that points to the log.
    /// </summary>
    internal static string GameStartError(int code) => code switch
    {
        2 or 3 => "The game executable or folder was not found.",
        5 => "Windows denied access to the game executable.",
        32 => "The game executable is in use by another process.",
        193 or 216 => "This game executable is not compatible with this Windows system.",
        126 or 1157 or 14001 => "A required game component is missing or mismatched. Re-extract the complete base client.",
        740 => "The game requires administrator approval. Accept the Windows prompt.",
        _ => "Windows could not start the game. See the diagnostic log for details."
    };

    async void Repair(object s, RoutedEventArgs e) => await UpdateClient(fullCheck: true);
    void CancelUpdate(object s, RoutedEventArgs e) => cancellation?.Cancel();
    void Website(object s, RoutedEventArgs e) => Open("https://community.example");
    void Account(object s, RoutedEventArgs e) => Open("https://community.example/account");
    static void Open(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    static void Log(Exception ex)
    {
        // Each entry is a UTC round-trip timestamp followed by the full exception text, stack
        // trace included.
        try { File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "zenralor-launcher.log"), $"{DateTime.UtcNow:O} {ex}{Environment.NewLine}"); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* logging must never damage the launcher */ }
    }
    void Minimize(object s, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    void CloseWindow(object s, RoutedEventArgs e) => Close();
    void DragTitle(object s, MouseButtonEventArgs e) { if (e.LeftButton == MouseButtonState.Pressed) DragMove(); }
}
