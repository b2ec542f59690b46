/*
 * Checks for a newer launcher, and when the published version string differs from the running one,
 * downloads the installer into a fresh temp folder, verifies it and starts it silently. Any
 * failure, including network errors, is logged and returns false so the launcher carries on. A
 * result of true means the installer was started.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using ChronoCCGLauncher.Configuration;
using ChronoCCGLauncher.Models;

namespace ChronoCCGLauncher.Services;

public sealed class SelfUpdateService
{
    private const string InstallerArguments = "/VERYSILENT /NORESTART";

    private readonly ManifestClient _manifestClient;
    private readonly DownloadService _downloadService;
    private readonly GameInstallService _installService;

    public SelfUpdateService(ManifestClient manifestClient, DownloadService downloadService, GameInstallService installService)
    {
        _manifestClient = manifestClient;
        _downloadService = downloadService;
        _installService = installService;
    }

    // Returns true when the installer was launched and the launcher should exit.
    public async Task<bool> TryRunSelfUpdateAsync(IProgress<DownloadProgress> progress)
    {
        try
        {
            LauncherUpdateManifest manifest = await _manifestClient.GetLauncherManifestAsync();
            // This is an exact string comparison, so any difference, including an older published
            // version, triggers an update.
            if (manifest.LauncherVersion == LauncherVersion.Full)
            {
                return false;
            }

            LogService.Info($"Self-update available: {LauncherVersion.Full} -> {manifest.LauncherVersion}.");

            // The folder is wiped so an installer left by an earlier attempt is never run. If the
            // delete fails, the outer catch ends the attempt.
            if (Directory.Exists(LauncherPaths.SelfUpdateDirectory))
            {
                Directory.Delete(LauncherPaths.SelfUpdateDirectory, recursive: true);
            }

            Directory.CreateDirectory(LauncherPaths.SelfUpdateDirectory);
            // Only the file name is kept, so the download stays inside the update folder even if
            // File contains directories.
            string installerFileName = Path.GetFileName(manifest.File);
            string partialFilePath = Path.Combine(LauncherPaths.SelfUpdateDirectory, installerFileName + ".partial");
            string installerPath = Path.Combine(LauncherPaths.SelfUpdateDirectory, installerFileName);

            await _downloadService.DownloadAsync(
                _manifestClient.BuildDownloadUrl(manifest.File), partialFilePath, manifest.SizeBytes, progress);

            bool verified = await _installService.VerifyAsync(
                partialFilePath, manifest.SizeBytes, manifest.Sha256, new Progress<double>());
            if (!verified)
            {
                LogService.Warning("Self-update installer failed verification; continuing with the current launcher.");
                return false;
            }

            // The file gets its real name only after verification, so an unverified download never
            // carries the installer's name.
            File.Move(partialFilePath, installerPath, overwrite: true);
            Process.Start(new ProcessStartInfo
            {
                FileName = installerPath,
                Arguments = InstallerArguments,
                UseShellExecute = true
            });
            return true;
        }
        catch (Exception exc)
        {
            LogService.Warning("Self-update check skipped: " + exc.Message);
            return false;
        }
    }
}
