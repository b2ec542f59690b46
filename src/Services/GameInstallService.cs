/*
 * Manages the local game install as a staged swap. A verified zip is extracted into a staging
 * folder, the current game folder is renamed to a backup, and staging is renamed into place, with
 * a rollback if that last rename fails. CleanupStaleArtifacts is meant to run first: it restores a
 * backup left by an interrupted swap before it removes leftovers. VerifyAsync deletes any file
 * that fails the size or SHA-256 check, so callers must download it again. Failures to read or
 * write the small JSON state file are logged, not thrown.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using ChronoCCGLauncher.Configuration;
using ChronoCCGLauncher.Models;

namespace ChronoCCGLauncher.Services;

public sealed class GameInstallService
{
    /// <summary>
    /// IsGameInstalled checks for this fixed file name, not the manifest's GameExecutable.
    /// </summary>
    private const string GameExecutableFileName = "ChronoCCG.exe";

    /// <summary>
    /// This is a 1 MiB read buffer for hashing, and progress is reported once per filled buffer.
    /// </summary>
    private const int Sha256BufferSizeBytes = 1048576;

    public bool IsGameInstalled()
    {
        return File.Exists(Path.Combine(LauncherPaths.GameDirectory, GameExecutableFileName));
    }

    /// <summary>
    /// Returns null for a missing file, a JSON null, a blank version or any read or parse error, so
    /// every failure reads as nothing installed.
    /// </summary>
    public InstalledGameState? ReadState()
    {
        try
        {
            if (!File.Exists(LauncherPaths.StateFilePath))
            {
                return null;
            }

            InstalledGameState? state = JsonSerializer.Deserialize<InstalledGameState>(
                File.ReadAllText(LauncherPaths.StateFilePath));
            if (state == null || string.IsNullOrWhiteSpace(state.InstalledBuildVersion))
            {
                return null;
            }

            return state;
        }
        catch (Exception exc)
        {
            LogService.Warning("Failed to read the install state; treating the game as not installed: " + exc.Message);
            return null;
        }
    }

    /// <summary>
    /// Failures are only logged; if the file is not written, ReadState returns null on the next
    /// run.
    /// </summary>
    public void WriteState(InstalledGameState state)
    {
        try
        {
            JsonSerializerOptions options = new() { WriteIndented = true };
            File.WriteAllText(LauncherPaths.StateFilePath, JsonSerializer.Serialize(state, options));
        }
        catch (Exception exc)
        {
            LogService.Warning(
                "Failed to write the install state; the next run may re-download the current build: " + exc.Message);
        }
    }

    public void CleanupStaleArtifacts()
    {
        LogService.Info("Cleaning up stale install artifacts.");
        // Creating Downloads here lets PruneStaleDownloads list its files later without first
        // checking that the folder exists.
        Directory.CreateDirectory(LauncherPaths.RootDirectory);
        Directory.CreateDirectory(LauncherPaths.DownloadsDirectory);
        // Recovery must run before Game.old is deleted, and Game.old is deleted only when the game
        // folder is in place, or an interrupted swap whose restore failed would lose the only
        // remaining copy of the game.
        RecoverInterruptedSwap();
        if (Directory.Exists(LauncherPaths.GameDirectory))
        {
            DeleteDirectoryIfExists(LauncherPaths.OldGameDirectory);
        }

        // Staging is always discarded because ExtractAsync rebuilds it from scratch.
        DeleteDirectoryIfExists(LauncherPaths.StagingDirectory);
    }

    /// <summary>
    /// Acts only when the game folder is gone but the backup remains, which is the state a stop
    /// between the two moves in SwapStagingIntoGame leaves behind. If the move fails, the error is
    /// logged and the backup stays for the next run.
    /// </summary>
    private static void RecoverInterruptedSwap()
    {
        if (!Directory.Exists(LauncherPaths.GameDirectory) && Directory.Exists(LauncherPaths.OldGameDirectory))
        {
            LogService.Warning("Detected an interrupted install swap; restoring the previous game directory.");
            try
            {
                Directory.Move(LauncherPaths.OldGameDirectory, LauncherPaths.GameDirectory);
            }
            catch (Exception exc)
            {
                LogService.Error("Failed to restore the previous game directory: " + exc.Message);
            }
        }
    }

    /// <summary>
    /// Deletes every .partial and .zip file in Downloads except those of the current build,
    /// comparing names case-insensitively. For example, if the current file is "b.zip", then
    /// "b.zip" and "b.zip.partial" are kept and "a.zip.partial" is deleted.
    /// </summary>
    public void PruneStaleDownloads(string currentDownloadFileName)
    {
        string currentPartialFileName = currentDownloadFileName + ".partial";
        foreach (string partialFilePath in Directory.GetFiles(LauncherPaths.DownloadsDirectory, "*.partial"))
        {
            if (!string.Equals(Path.GetFileName(partialFilePath), currentPartialFileName, StringComparison.OrdinalIgnoreCase))
            {
                TryDeleteFile(partialFilePath);
            }
        }

        foreach (string zipFilePath in Directory.GetFiles(LauncherPaths.DownloadsDirectory, "*.zip"))
        {
            if (!string.Equals(Path.GetFileName(zipFilePath), currentDownloadFileName, StringComparison.OrdinalIgnoreCase))
            {
                TryDeleteFile(zipFilePath);
            }
        }
    }

    /// <summary>
    /// Runs the cheap size check first and hashes only when the size matches. The hash comparison
    /// ignores case because ComputeSha256 returns lowercase hex, while the manifest value may use
    /// either case.
    /// </summary>
    public async Task<bool> VerifyAsync(
        string filePath, long expectedSizeBytes, string expectedSha256, IProgress<double> progress)
    {
        LogService.Info("Verifying " + filePath + ".");
        FileInfo fileInfo = new(filePath);
        if (!fileInfo.Exists || fileInfo.Length != expectedSizeBytes)
        {
            LogService.Warning(
                $"Size mismatch: expected {expectedSizeBytes}, found {(fileInfo.Exists ? fileInfo.Length : 0)}. Deleting the file.");
            TryDeleteFile(filePath);
            return false;
        }

        // Hashing runs on a thread-pool thread so the caller is not blocked while the whole file
        // is read.
        string actualSha256 = await Task.Run(
            () => ComputeSha256(filePath, expectedSizeBytes, progress)).ConfigureAwait(false);
        if (!string.Equals(actualSha256, expectedSha256, StringComparison.OrdinalIgnoreCase))
        {
            LogService.Warning($"SHA-256 mismatch: expected {expectedSha256}, computed {actualSha256}. Deleting the file.");
            TryDeleteFile(filePath);
            return false;
        }

        LogService.Info("Verification passed.");
        return true;
    }

    /// <summary>
    /// Always starts from an empty staging folder, so files from an earlier partial extraction
    /// cannot mix into the new build.
    /// </summary>
    public async Task ExtractAsync(string zipPath, IProgress<double> progress)
    {
        LogService.Info($"Extracting {zipPath} to {LauncherPaths.StagingDirectory}.");
        DeleteDirectoryIfExists(LauncherPaths.StagingDirectory);
        Directory.CreateDirectory(LauncherPaths.StagingDirectory);
        await Task.Run(() => ExtractToStaging(zipPath, progress)).ConfigureAwait(false);
    }

    public void SwapStagingIntoGame()
    {
        LogService.Info("Swapping the staged build into the game directory.");
        // A Game.old without a game folder is the only copy left by a failed restore, so it is
        // kept until the new build is in place.
        if (Directory.Exists(LauncherPaths.GameDirectory))
        {
            DeleteDirectoryIfExists(LauncherPaths.OldGameDirectory);
            // The old build is renamed rather than deleted, so it stays recoverable until the new
            // build is in place.
            Directory.Move(LauncherPaths.GameDirectory, LauncherPaths.OldGameDirectory);
        }

        try
        {
            Directory.Move(LauncherPaths.StagingDirectory, LauncherPaths.GameDirectory);
        }
        catch (Exception exc)
        {
            LogService.Error("Swap failed; attempting rollback: " + exc.Message);
            try
            {
                // Restores the backup only if no game folder exists, so a game folder that did
                // appear is never replaced.
                if (!Directory.Exists(LauncherPaths.GameDirectory) && Directory.Exists(LauncherPaths.OldGameDirectory))
                {
                    Directory.Move(LauncherPaths.OldGameDirectory, LauncherPaths.GameDirectory);
                }
            }
            catch (Exception rollbackExc)
            {
                LogService.Error("Rollback also failed: " + rollbackExc.Message);
            }
            // The original swap error is rethrown whether or not the rollback succeeded.
            throw;
        }

        // If this delete fails, the failure is only logged, and CleanupStaleArtifacts removes the
        // backup on a later run once the game folder exists.
        DeleteDirectoryIfExists(LauncherPaths.OldGameDirectory);
    }

    private static void ExtractToStaging(string zipPath, IProgress<double> progress)
    {
        // The root is made a full path so the prefix check below compares normalized absolute
        // paths.
        string stagingRoot = Path.GetFullPath(LauncherPaths.StagingDirectory);
        using ZipArchive archive = ZipFile.OpenRead(zipPath);
        if (archive.Entries.Count == 0)
        {
            throw new InvalidOperationException("The downloaded zip contains no entries.");
        }

        // Uncompressed sizes are summed first so progress can be reported as a fraction of all
        // bytes to be written.
        long totalBytes = 0;
        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            totalBytes += entry.Length;
        }

        long extractedBytes = 0;
        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            string destinationPath = Path.GetFullPath(Path.Combine(stagingRoot, entry.FullName));
            // After ".." segments are resolved, each entry must start with the staging root plus a
            // separator. This rejects entries such as "../x", and the separator stops a sibling
            // folder such as "Game.staging2" from passing the check.
            if (!destinationPath.StartsWith(stagingRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Zip entry escapes the staging directory: " + entry.FullName);
            }

            // Entry names that end in a slash are directory entries and carry no file data.
            if (entry.FullName.EndsWith("/", StringComparison.Ordinal) ||
                entry.FullName.EndsWith("\\", StringComparison.Ordinal))
            {
                Directory.CreateDirectory(destinationPath);
            }
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(destinationPath) ?? stagingRoot);
                entry.ExtractToFile(destinationPath, overwrite: true);
            }

            extractedBytes += entry.Length;
            // If every entry is empty, totalBytes is zero, so progress jumps to 1.0 instead of
            // dividing by zero.
            progress.Report(totalBytes > 0 ? (double)extractedBytes / totalBytes : 1.0);
        }
    }

    /// <summary>
    /// Streams the file through SHA-256 and reports hashed bytes over the expected size.
    /// VerifyAsync has already matched the length, so the ratio ends at 1.0.
    /// </summary>
    private static string ComputeSha256(string filePath, long expectedSizeBytes, IProgress<double> progress)
    {
        using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using FileStream stream = new(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        byte[] buffer = new byte[Sha256BufferSizeBytes];
        long hashedBytes = 0;

        while (true)
        {
            int read = stream.Read(buffer, 0, buffer.Length);
            if (read == 0)
            {
                break;
            }

            hash.AppendData(buffer, 0, read);
            hashedBytes += read;
            progress.Report((double)hashedBytes / expectedSizeBytes);
        }

        // Convert.ToHexString produces uppercase hex, so the result is lowered here to 64
        // lowercase characters.
        return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
    }

    /// <summary>
    /// Both delete helpers log failures and swallow them, so a cleanup step never aborts a run.
    /// </summary>
    private static void DeleteDirectoryIfExists(string directoryPath)
    {
        try
        {
            if (Directory.Exists(directoryPath))
            {
                Directory.Delete(directoryPath, recursive: true);
            }
        }
        catch (Exception exc)
        {
            LogService.Warning("Failed to delete '" + directoryPath + "': " + exc.Message);
        }
    }

    private static void TryDeleteFile(string filePath)
    {
        try
        {
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
        }
        catch (Exception exc)
        {
            LogService.Warning("Failed to delete '" + filePath + "': " + exc.Message);
        }
    }
}
