/*
 * Runs the launcher's whole startup sequence, then keeps the game installed and current before
 * starting it. RunLauncherFlowAsync sets up logging and configuration, clears stale files, checks
 * for a launcher update and for a running game instance, and then starts the game update flow.
 * That flow fetches the manifest and compares it with the installed state. It then reuses or
 * downloads and verifies the archive, extracts it, swaps it in, records the new version and ends
 * in a countdown launch and shutdown. manifestClient, currentManifest and updateFlowRunning are
 * shared between the startup flow and the Retry and Play Anyway handlers.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Threading.Tasks;
using ChronoCCGLauncher.Configuration;
using ChronoCCGLauncher.Models;
using ChronoCCGLauncher.Services;

namespace ChronoCCGLauncher.Windows;

public partial class MainWindow : Window
{
    private const int LaunchCountdownSeconds = 3;
    private const int RateSampleIntervalSeconds = 1;
    private const int CountdownTickSeconds = 1;
    private const int AlreadyRunningCloseDelaySeconds = 5;

    private const int GameUpdateAttemptLimit = 3;
    /// <summary>
    /// The required free space is the archive size times this factor, so a 2 GB archive needs 6 GB
    /// free.
    /// </summary>
    private const long DiskSpaceSafetyFactor = 3L;
    private const long BytesPerGigabyte = 1024L * 1024L * 1024L;
    private const long BytesPerMegabyte = 1024L * 1024L;
    private const int PercentageMultiplier = 100;
    private const string LiveEnvironmentName = "Live";
    private const string FallbackGameExecutable = "ChronoCCG.exe";

    private readonly GameInstallService installService = new GameInstallService();
    private readonly DownloadService downloadService = new DownloadService();
    private readonly GameLaunchService launchService = new GameLaunchService();
    /// <summary>
    /// Stays null until RunLauncherFlowAsync builds it, so the update flow returns early if startup
    /// failed before that point.
    /// </summary>
    private ManifestClient? manifestClient;
    /// <summary>
    /// Set only after a successful manifest fetch; both the version label and Play Anyway read it,
    /// and Play Anyway uses the fallback executable while it is null.
    /// </summary>
    private GameBuildManifest? currentManifest;
    /// <summary>
    /// Shared guard between CheckAndUpdateGameAsync and OnPlayAnywayClicked; it is checked and set
    /// without locking because those handlers resume on the UI thread.
    /// </summary>
    private bool updateFlowRunning;

    public MainWindow()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    /// <summary>
    /// An async void handler; RunLauncherFlowAsync catches its own exceptions, so none reach the
    /// dispatcher from here.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs eventArgs)
    {
        await RunLauncherFlowAsync();
    }

    private async Task RunLauncherFlowAsync()
    {
        try
        {
            LogService.Initialize();
            LauncherConfiguration configuration = LauncherConfiguration.Load();
            manifestClient = new ManifestClient(configuration);
            UpdateVersionLabel();

            // Runs on the thread pool so the file cleanup doesn't block the window while it loads.
            await Task.Run(() => installService.CleanupStaleArtifacts());

            SetStatus("Checking for launcher updates...");
            SelfUpdateService selfUpdateService = new SelfUpdateService(manifestClient, downloadService, installService);
            bool launcherRestarting = await selfUpdateService.TryRunSelfUpdateAsync(CreateDownloadProgress());
            // A true result ends the launcher here, before any game check, leaving the update to
            // the self-update path.
            if (launcherRestarting)
            {
                SetStatus("Updating the launcher...");
                Application.Current.Shutdown();
                return;
            }

            // A second launcher exits after a short pause so the message stays readable.
            if (GameLaunchService.IsGameRunning())
            {
                SetStatus("ChronoCCG is already running.");
                await Task.Delay(TimeSpan.FromSeconds(AlreadyRunningCloseDelaySeconds));
                Application.Current.Shutdown();
                return;
            }

            await CheckAndUpdateGameAsync();
        }
        catch (Exception flowException)
        {
            // The full exception goes to the log, but the panel shows only its message and offers
            // no Play Anyway.
            LogService.Error($"Launcher flow failed: {flowException}");
            ShowErrorPanel($"Something went wrong: {flowException.Message}", canPlayAnyway: false);
        }
    }

    private async Task CheckAndUpdateGameAsync()
    {
        if (manifestClient == null)
        {
            return;
        }
        // Makes a Retry click ignored while a flow is already running.
        if (updateFlowRunning)
        {
            return;
        }

        updateFlowRunning = true;
        try
        {
            await RunGameUpdateFlowAsync();
        }
        finally
        {
            updateFlowRunning = false;
        }
    }

    private async Task RunGameUpdateFlowAsync()
    {
        if (manifestClient == null)
        {
            return;
        }

        HideErrorPanel();
        SetStatus("Checking for game updates...");

        GameBuildManifest manifest;
        try
        {
            manifest = await manifestClient.GetGameManifestAsync();
        }
        catch (Exception manifestException)
        {
            LogService.Error($"Game manifest fetch failed: {manifestException.Message}");
            // Play Anyway is offered only when game files already exist to fall back on.
            ShowErrorPanel(
                "Couldn't check for updates. Check your connection and try again.",
                canPlayAnyway: installService.IsGameInstalled());
            return;
        }

        currentManifest = manifest;
        UpdateVersionLabel();

        InstalledGameState? installedState = installService.ReadState();
        // The recorded version and the files on disk must both match; a matching state with
        // missing files falls through to a reinstall.
        if (installedState != null &&
            installedState.InstalledBuildVersion == manifest.BuildVersion &&
            installService.IsGameInstalled())
        {
            SetStatus($"Up to date (v{manifest.DisplayVersion}).");
            await LaunchWithCountdownAsync(manifest.GameExecutable);
            return;
        }

        // Space is checked on the drive that holds the launcher root, falling back to C:\ when the
        // root can't be found.
        DriveInfo updateDrive = new DriveInfo(Path.GetPathRoot(LauncherPaths.RootDirectory) ?? "C:\\");
        long requiredFreeBytes = manifest.SizeBytes * DiskSpaceSafetyFactor;
        if (updateDrive.AvailableFreeSpace < requiredFreeBytes)
        {
            // For a 1,073,741,824-byte archive, 3,221,225,472 bytes are needed, which the panel
            // shows as "3.0 GB".
            double neededGigabytes = requiredFreeBytes / (double)BytesPerGigabyte;
            ShowErrorPanel(
                $"Not enough disk space. About {neededGigabytes:F1} GB free is needed to update.",
                canPlayAnyway: false);
            return;
        }

        // Taking only the file name keeps the local archive inside the downloads directory;
        // downloads under other names are pruned first.
        string archiveFileName = Path.GetFileName(manifest.File);
        installService.PruneStaleDownloads(archiveFileName);
        // Bytes are written to the .partial path and renamed to the archive name only after
        // verification, so an archive found here came from an earlier completed download.
        string partialPath = Path.Combine(LauncherPaths.DownloadsDirectory, archiveFileName + ".partial");
        string zipPath = Path.Combine(LauncherPaths.DownloadsDirectory, archiveFileName);
        bool downloadVerified = false;

        if (File.Exists(zipPath))
        {
            SetStatus("Verifying a previously downloaded update...");
            // A failed re-check leaves downloadVerified false; the fresh download later overwrites
            // that archive on rename.
            if (await installService.VerifyAsync(zipPath, manifest.SizeBytes, manifest.Sha256,
                CreateRatioProgress("Verifying")))
            {
                downloadVerified = true;
            }
        }

        if (!downloadVerified)
        {
            // Each attempt wraps DownloadService's own three tries, so up to nine transfers can
            // run. A full-size partial that fails verification is treated as corrupt by the next
            // DownloadAsync and restarted from zero.
            for (int attempt = 1; attempt <= GameUpdateAttemptLimit; attempt++)
            {
                SetStatus($"Downloading v{manifest.DisplayVersion}...");
                try
                {
                    string downloadUrl = manifestClient.BuildDownloadUrl(manifest.File);
                    await downloadService.DownloadAsync(
                        downloadUrl,
                        partialPath,
                        manifest.SizeBytes,
                        CreateDownloadProgress());
                }
                catch (Exception downloadException)
                {
                    LogService.Error($"Download failed on update attempt {attempt}: {downloadException.Message}");
                    // A failed download uses up one attempt, and no extra delay is added here
                    // beyond DownloadService's own waits.
                    continue;
                }

                SetStatus("Verifying download...");
                if (await installService.VerifyAsync(partialPath, manifest.SizeBytes, manifest.Sha256,
                    CreateRatioProgress("Verifying")))
                {
                    File.Move(partialPath, zipPath, overwrite: true);
                    downloadVerified = true;
                    break;
                }
            }
        }

        if (!downloadVerified)
        {
            ShowErrorPanel("The update could not be downloaded and verified. Please try again.", canPlayAnyway: false);
            return;
        }

        SetStatus("Unpacking...");
        // If extraction or the swap throws, the state below is never written. The old version
        // stays recorded, so a later run updates again.
        await installService.ExtractAsync(zipPath, CreateRatioProgress("Unpacking"));

        SetStatus("Installing...");
        installService.SwapStagingIntoGame();

        InstalledGameState freshState = new InstalledGameState
        {
            InstalledBuildVersion = manifest.BuildVersion,
            InstalledDisplayVersion = manifest.DisplayVersion
        };
        installService.WriteState(freshState);

        // Failing to delete the archive isn't fatal, because the game is already installed and
        // recorded.
        try
        {
            File.Delete(zipPath);
        }
        catch (Exception archiveDeleteException)
        {
            LogService.Warning($"Could not delete the downloaded archive; it will be cleaned up on a later run: {archiveDeleteException.Message}");
        }

        SetStatus($"Update complete (v{manifest.DisplayVersion}).");
        await LaunchWithCountdownAsync(manifest.GameExecutable);
    }

    /// <summary>
    /// Shows 3, 2, 1 one second apart, then launches. If Launch throws, no shutdown happens and the
    /// exception goes to the caller.
    /// </summary>
    private async Task LaunchWithCountdownAsync(string gameExecutable)
    {
        for (int secondsRemaining = LaunchCountdownSeconds; secondsRemaining > 0; secondsRemaining--)
        {
            SetStatus($"Launching in {secondsRemaining}...");
            await Task.Delay(TimeSpan.FromSeconds(CountdownTickSeconds));
        }
        launchService.Launch(gameExecutable);
        SetStatus("Launching ChronoCCG...");
        await Task.Delay(TimeSpan.FromSeconds(CountdownTickSeconds));
        Application.Current.Shutdown();
    }

    /// <summary>
    /// Each call makes fresh rate counters captured by the closure. The first report only sets a
    /// baseline, and the rate is refreshed once a second or more has passed. For example, 5 MiB
    /// received over 1.25 s shows 4.0 MB/s. Progress&lt;T&gt; runs the callback on the UI context
    /// it was created on.
    /// </summary>
    private IProgress<DownloadProgress> CreateDownloadProgress()
    {
        Stopwatch rateStopwatch = Stopwatch.StartNew();
        long lastReportedBytes = -1L;
        double megabytesPerSecond = 0.0;

        return new Progress<DownloadProgress>(report =>
        {
            if (lastReportedBytes < 0)
            {
                lastReportedBytes = report.BytesReceived;
                rateStopwatch.Restart();
            }
            else if (rateStopwatch.Elapsed.TotalSeconds >= RateSampleIntervalSeconds)
            {
                long bytesThisSample = report.BytesReceived - lastReportedBytes;
                megabytesPerSecond = (bytesThisSample / (double)BytesPerMegabyte) / rateStopwatch.Elapsed.TotalSeconds;
                lastReportedBytes = report.BytesReceived;
                rateStopwatch.Restart();
            }

            // The bar takes a fraction from 0 to 1, the same scale CreateRatioProgress uses; an
            // unknown total shows 0.
            DownloadProgressBar.Value = report.TotalBytes > 0
                ? report.BytesReceived / (double)report.TotalBytes
                : 0.0;
            // Integer division truncates, so 1,572,864 bytes displays as 1 MB.
            ProgressDetailText.Text =
                $"{report.BytesReceived / BytesPerMegabyte} / {report.TotalBytes / BytesPerMegabyte} MB ({megabytesPerSecond:F1} MB/s)";
        });
    }

    private IProgress<double> CreateRatioProgress(string label)
    {
        return new Progress<double>(ratio =>
        {
            DownloadProgressBar.Value = ratio;
            // The ratio is expected as a fraction, so 0.456 shows "46%".
            ProgressDetailText.Text = $"{label}... {ratio * PercentageMultiplier:F0}%";
        });
    }

    private void SetStatus(string message)
    {
        LogService.Info($"Status: {message}");
        StatusText.Text = message;
    }

    private void UpdateVersionLabel()
    {
        // Any environment other than Live is shown in parentheses after the launcher version.
        string environmentSuffix = LauncherVersion.AppBuildEnvironment == LiveEnvironmentName
            ? string.Empty
            : " (" + LauncherVersion.AppBuildEnvironment + ")";
        string gameSuffix = currentManifest == null
            ? string.Empty
            : $" — Game v{currentManifest.DisplayVersion}";
        // The game part appears only after a manifest has been fetched.
        VersionText.Text = $"Launcher v{LauncherVersion.Full}{environmentSuffix}{gameSuffix}";
    }

    private void ShowErrorPanel(string message, bool canPlayAnyway)
    {
        ErrorText.Text = message;
        // Hidden rather than disabled, so the button takes no space when it isn't offered.
        PlayAnywayButton.Visibility = canPlayAnyway ? Visibility.Visible : Visibility.Collapsed;
        ErrorPanel.Visibility = Visibility.Visible;
    }

    private void HideErrorPanel()
    {
        ErrorPanel.Visibility = Visibility.Collapsed;
    }

    private async void OnRetryClicked(object sender, RoutedEventArgs eventArgs)
    {
        try
        {
            // Goes through the shared guard, so clicks during a running update or launch do
            // nothing.
            await CheckAndUpdateGameAsync();
        }
        catch (Exception retryException)
        {
            LogService.Error($"Retry failed: {retryException}");
            ShowErrorPanel($"Something went wrong: {retryException.Message}", canPlayAnyway: false);
        }
    }

    private async void OnPlayAnywayClicked(object sender, RoutedEventArgs eventArgs)
    {
        // Uses the same guard as updates, so Play Anyway can't start a launch alongside a running
        // update or retry.
        if (updateFlowRunning)
        {
            return;
        }
        updateFlowRunning = true;
        try
        {
            HideErrorPanel();
            // Falls back to the fixed executable name when no manifest was fetched.
            string gameExecutable = currentManifest == null ? FallbackGameExecutable : currentManifest.GameExecutable;
            await LaunchWithCountdownAsync(gameExecutable);
        }
        catch (Exception playAnywayException)
        {
            LogService.Error($"Play-anyway launch failed: {playAnywayException.Message}");
            ShowErrorPanel($"Couldn't launch the game: {playAnywayException.Message}", canPlayAnyway: false);
        }
        finally
        {
            updateFlowRunning = false;
        }
    }

    private void OnCloseClicked(object sender, RoutedEventArgs eventArgs)
    {
        // Closes the whole application, the same as the title bar close button below.
        Application.Current.Shutdown();
    }

    private void OnWindowMinimizeClicked(object sender, RoutedEventArgs eventArgs)
    {
        WindowState = WindowState.Minimized;
    }

    private void OnWindowCloseClicked(object sender, RoutedEventArgs eventArgs)
    {
        Application.Current.Shutdown();
    }
}
