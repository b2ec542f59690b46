using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using ChronoCCGLauncher.Configuration;
using ChronoCCGLauncher.Services;
using Xunit;

namespace ChronoCCGLauncher.Tests;

/// <summary>
/// The error paths that the launcher jobs rest on.
/// </summary>
public sealed class LauncherErrorPathTests : LauncherTestBase
{
    [Fact]
    public async Task ManifestsMissingARequiredFieldOrNotJsonAreRejected()
    {
        ManifestClient manifestClient = new ManifestClient(Configuration);

        // This game manifest lacks several fields that PublishGame writes, sha256 among them, so
        // GetGameManifestAsync is expected to throw rather than return a half-filled manifest.
        WriteCdnFile(GameManifestKey, Encoding.UTF8.GetBytes(
            "{\"buildVersion\":\"1\",\"file\":\"a.zip\",\"sizeBytes\":5,\"gameExecutable\":\"ChronoCCG.exe\"}"));
        await Assert.ThrowsAsync<InvalidOperationException>(manifestClient.GetGameManifestAsync);

        // This launcher manifest has no sizeBytes, so it is expected to be rejected in the same
        // way.
        WriteCdnFile(LauncherManifestKey, Encoding.UTF8.GetBytes(
            "{\"launcherVersion\":\"2.0.0\",\"file\":\"setup.exe\",\"sha256\":\"ab\"}"));
        await Assert.ThrowsAsync<InvalidOperationException>(manifestClient.GetLauncherManifestAsync);

        WriteCdnFile(GameManifestKey, Encoding.UTF8.GetBytes("<html>not json</html>"));
        await Assert.ThrowsAsync<InvalidOperationException>(manifestClient.GetGameManifestAsync);
    }

    [Fact]
    public async Task VerifyRejectsAndDeletesAFileOfTheWrongSizeOrHash()
    {
        GameInstallService installService = new GameInstallService();
        string filePath = Path.Combine(TempRoot, "archive.zip");
        string helloSha256 = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("hello")));

        File.WriteAllText(filePath, "hello");
        // A size of 6 against the five-byte file must fail even though the hash matches, and the
        // file must be deleted so a bad download is not reused.
        Assert.False(await installService.VerifyAsync(filePath, 6, helloSha256, new Progress<double>()));
        Assert.False(File.Exists(filePath));

        // Right size, one changed letter: the hash check alone must now fail and delete the file.
        File.WriteAllText(filePath, "hellO");
        Assert.False(await installService.VerifyAsync(filePath, 5, helloSha256, new Progress<double>()));
        Assert.False(File.Exists(filePath));
    }

    [Fact]
    public async Task ExtractRejectsAnEntryThatEscapesStaging()
    {
        string zipPath = Path.Combine(TempRoot, "escape.zip");
        File.WriteAllBytes(zipPath, MakeZip(("../x", "escaped")));

        await Assert.ThrowsAsync<InvalidOperationException>(
            () => new GameInstallService().ExtractAsync(zipPath, new Progress<double>()));
        // Besides the exception, nothing may have been written one level above staging.
        Assert.False(File.Exists(Path.Combine(LauncherPaths.RootDirectory, "x")));
    }

    [Fact]
    public async Task APartialAlreadyAtTheExpectedSizeIsRestartedFromZero()
    {
        byte[] archive = PublishGame("2026.12.1");
        string partialPath = Path.Combine(TempRoot, "game.zip.partial");
        // An all-zero partial exactly as long as the archive leaves no range to resume. The
        // downloader is expected to log that it restarts, end with the real bytes, and not count
        // this as a failed attempt.
        File.WriteAllBytes(partialPath, new byte[archive.Length]);

        await new DownloadService().DownloadAsync(
            new ManifestClient(Configuration).BuildDownloadUrl("GameBuilds/2026.12.1/ChronoCCG-2026.12.1.zip"),
            partialPath, archive.Length, new Progress<DownloadProgress>());

        Assert.Equal(archive, File.ReadAllBytes(partialPath));
        string log = TodaysLog();
        Assert.Contains("treating it as corrupt and restarting", log);
        Assert.DoesNotContain("Download attempt 1 of 3 failed", log);
    }

    [Fact]
    public void LaunchRefusesAnExecutableThatIsNotInTheGameFolder()
    {
        Directory.CreateDirectory(LauncherPaths.GameDirectory);
        // A real file one level above the game folder proves that Launch refuses the ../ path
        // because of where it points, not merely because nothing exists there.
        File.WriteAllText(Path.Combine(LauncherPaths.RootDirectory, "ChronoCCG.exe"), "outside");

        Assert.Throws<FileNotFoundException>(() => new GameLaunchService().Launch("../ChronoCCG.exe"));
    }
}
