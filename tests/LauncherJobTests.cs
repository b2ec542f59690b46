using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ChronoCCGLauncher.Configuration;
using ChronoCCGLauncher.Models;
using ChronoCCGLauncher.Services;
using Xunit;

namespace ChronoCCGLauncher.Tests;

/// <summary>
/// One test a launcher job, calling the services in the order MainWindow does.
/// </summary>
public sealed class LauncherJobTests : LauncherTestBase
{
    [Fact]
    public async Task InstallsTheGameResumingAPartialDownloadThenLaunchesIt()
    {
        byte[] archive = PublishGame("2026.12.1");
        GameInstallService installService = new GameInstallService();
        ManifestClient manifestClient = new ManifestClient(Configuration);

        GameBuildManifest manifest = await manifestClient.GetGameManifestAsync();
        installService.CleanupStaleArtifacts();
        string archiveFileName = Path.GetFileName(manifest.File);
        string stalePartialPath = Path.Combine(LauncherPaths.DownloadsDirectory, "ChronoCCG-old.zip.partial");
        File.WriteAllText(stalePartialPath, "stale");
        // PruneStaleDownloads gets the current archive name, so the partial of a different archive
        // written just above is expected to be gone afterwards.
        installService.PruneStaleDownloads(archiveFileName);
        string partialPath = Path.Combine(LauncherPaths.DownloadsDirectory, archiveFileName + ".partial");
        string zipPath = Path.Combine(LauncherPaths.DownloadsDirectory, archiveFileName);
        File.WriteAllBytes(partialPath, archive[..100]);

        await new DownloadService().DownloadAsync(
            manifestClient.BuildDownloadUrl(manifest.File), partialPath, manifest.SizeBytes, new Progress<DownloadProgress>());
        Assert.True(await installService.VerifyAsync(partialPath, manifest.SizeBytes, manifest.Sha256, new Progress<double>()));
        // Only a verified partial is renamed to the final zip name; overwrite replaces any zip
        // already there.
        File.Move(partialPath, zipPath, overwrite: true);
        await installService.ExtractAsync(zipPath, new Progress<double>());
        installService.SwapStagingIntoGame();
        installService.WriteState(new InstalledGameState
        {
            InstalledBuildVersion = manifest.BuildVersion,
            InstalledDisplayVersion = manifest.DisplayVersion
        });

        Assert.False(File.Exists(stalePartialPath));
        string log = TodaysLog();
        Assert.Contains("Resuming download from byte 100.", log);
        Assert.DoesNotContain("did not honor the range request", log);
        Assert.Equal("2026.12.1", installService.ReadState()?.InstalledBuildVersion);
        Assert.True(installService.IsGameInstalled());

        // The game is the shell script from PublishGame and runs on its own, so the test polls for
        // up to ten seconds. It waits until launched.txt exists and is not empty, because the file
        // can appear before echo has written to it.
        new GameLaunchService().Launch(manifest.GameExecutable);
        string launchedPath = Path.Combine(LauncherPaths.GameDirectory, "launched.txt");
        Stopwatch waited = Stopwatch.StartNew();
        while ((!File.Exists(launchedPath) || File.ReadAllText(launchedPath).Length == 0) && waited.Elapsed < TimeSpan.FromSeconds(10))
        {
            Thread.Sleep(50);
        }

        // The script echoes its arguments into its working folder, so this checks that Launch
        // passes exactly -ChronoLauncher and starts the game inside the game folder.
        Assert.Equal("-ChronoLauncher", File.ReadAllText(launchedPath).Trim());
    }

    [Fact]
    public async Task SelfUpdateDownloadsAndVerifiesTheInstallerOnlyForAnotherVersion()
    {
        SelfUpdateService selfUpdateService = new SelfUpdateService(
            new ManifestClient(Configuration), new DownloadService(), new GameInstallService());

        PublishLauncher(LauncherVersion.Full);
        // A manifest carrying the launcher's own version must return false and must not even
        // create the self-update folder.
        Assert.False(await selfUpdateService.TryRunSelfUpdateAsync(new Progress<DownloadProgress>()));
        Assert.False(Directory.Exists(LauncherPaths.SelfUpdateDirectory));

        byte[] installer = PublishLauncher("9.9.9");
        // For another version, the installer must end up under its final name with matching bytes
        // and no .partial left behind; the return value is not asserted here.
        await selfUpdateService.TryRunSelfUpdateAsync(new Progress<DownloadProgress>());
        string installerPath = Path.Combine(LauncherPaths.SelfUpdateDirectory, "ChronoCCGLauncherSetup.exe");
        Assert.Equal(installer, File.ReadAllBytes(installerPath));
        Assert.False(File.Exists(installerPath + ".partial"));
    }

    [Fact]
    public void IsGameRunningOnlyWhileAProcessNamedChronoCCGRuns()
    {
        string fakeGamePath = Path.Combine(TempRoot, GameLaunchService.GameProcessName);
        // A copy of sleep under the game process name gives a process whose name matches, so
        // IsGameRunning can be checked without the game.
        File.Copy("/usr/bin/sleep", fakeGamePath);
        using Process fakeGame = Process.Start(fakeGamePath, "30");

        Assert.True(GameLaunchService.IsGameRunning());
        fakeGame.Kill();
        // Waiting for exit makes sure the process is gone before the negative check.
        fakeGame.WaitForExit();
        Assert.False(GameLaunchService.IsGameRunning());
    }

    [Fact]
    public void LogIsWrittenToTodaysFileAndOnlyTheTenNewestAreKept()
    {
        // Twelve old logs plus today's make thirteen; keeping the ten newest drops days 01 to 03,
        // so 03 must be gone and 04 kept.
        for (int day = 1; day <= 12; day++)
        {
            File.WriteAllText(Path.Combine(LauncherPaths.LogsDirectory, $"launcher-202001{day:D2}.log"), "old");
        }

        // The base constructor already initialized logging before these files existed, so this
        // second call is what has to prune them.
        LogService.Initialize();

        string[] logFileNames = Directory.GetFiles(LauncherPaths.LogsDirectory).Select(Path.GetFileName).ToArray()!;
        Assert.Equal(10, logFileNames.Length);
        Assert.DoesNotContain("launcher-20200103.log", logFileNames);
        Assert.Contains("launcher-20200104.log", logFileNames);
        Assert.Contains($"Launcher v{LauncherVersion.Full} (Live) starting.", TodaysLog());
    }

    [Fact]
    public void CleanupRestoresAnInterruptedSwapAndRemovesStaging()
    {
        // An old-game folder with no game folder is what an interrupted swap leaves behind.
        // Cleanup is expected to move it back so the game counts as installed, and to leave
        // neither it nor staging.
        Directory.CreateDirectory(LauncherPaths.OldGameDirectory);
        File.WriteAllText(Path.Combine(LauncherPaths.OldGameDirectory, GameExecutableFileName), "game");
        Directory.CreateDirectory(LauncherPaths.StagingDirectory);

        new GameInstallService().CleanupStaleArtifacts();

        Assert.True(new GameInstallService().IsGameInstalled());
        Assert.False(Directory.Exists(LauncherPaths.OldGameDirectory));
        Assert.False(Directory.Exists(LauncherPaths.StagingDirectory));
    }

    [Fact]
    public void CleanupKeepsTheOldGameWhenRestoringItFails()
    {
        string oldExecutablePath = Path.Combine(LauncherPaths.OldGameDirectory, GameExecutableFileName);
        Directory.CreateDirectory(LauncherPaths.OldGameDirectory);
        File.WriteAllText(oldExecutablePath, "game");
        // A file where the game folder belongs makes the restore move fail.
        File.WriteAllText(LauncherPaths.GameDirectory, "");
        GameInstallService installService = new GameInstallService();

        installService.CleanupStaleArtifacts();
        // The old game must survive a failed restore instead of being removed with the other
        // leftovers.
        Assert.True(File.Exists(oldExecutablePath));

        // The next install's swap fails on the same file and must still leave the old game.
        Directory.CreateDirectory(LauncherPaths.StagingDirectory);
        // ThrowsAny also accepts any subclass of IOException.
        Assert.ThrowsAny<IOException>(() => installService.SwapStagingIntoGame());
        Assert.True(File.Exists(oldExecutablePath));
    }
}
