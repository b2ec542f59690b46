using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CdnStandIn;
using ChronoCCGLauncher.Configuration;
using ChronoCCGLauncher.Services;
using Microsoft.AspNetCore.Builder;
using Xunit;

// LauncherPaths and LogService are static and read the process environment, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ChronoCCGLauncher.Tests;

/// <summary>
/// Gives each test its own launcher root (XDG_DATA_HOME), temp folder (TMPDIR), log and a CDN
/// stand-in serving a folder that the test fills.
/// </summary>
public abstract class LauncherTestBase : IDisposable
{
    protected const string GameManifestKey = "GameBuilds/Current/latest.json";
    protected const string LauncherManifestKey = "Launcher/Current/latest.json";
    protected const string GameExecutableFileName = "ChronoCCG.exe";

    /// <summary>
    /// Read once, before any test points TMPDIR at a folder that a later test no longer has.
    /// </summary>
    private static readonly string SystemTempPath = Path.GetTempPath();

    private readonly WebApplication cdn;
    protected readonly string TempRoot;
    protected readonly string CdnFolder;
    protected readonly LauncherConfiguration Configuration;

    protected LauncherTestBase()
    {
        TempRoot = Directory.CreateDirectory(Path.Combine(SystemTempPath, "chronoccg-tests-" + Guid.NewGuid().ToString("N"))).FullName;
        // The folder must exist: GetFolderPath gives "" for one that does not.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(TempRoot, "data")).FullName);
        Environment.SetEnvironmentVariable("TMPDIR", Directory.CreateDirectory(Path.Combine(TempRoot, "tmp")).FullName);
        CdnFolder = Directory.CreateDirectory(Path.Combine(TempRoot, "cdn")).FullName;
        cdn = CdnServer.Start(CdnFolder, "http://127.0.0.1:0");
        Configuration = new LauncherConfiguration { CdnBaseUrl = cdn.Urls.First() };
        LogService.Initialize();
    }

    public void Dispose()
    {
        cdn.DisposeAsync().AsTask().GetAwaiter().GetResult();
        Directory.Delete(TempRoot, recursive: true);
    }

    protected static string TodaysLog() =>
        File.ReadAllText(Path.Combine(LauncherPaths.LogsDirectory, $"launcher-{DateTime.Now:yyyyMMdd}.log"));

    protected void WriteCdnFile(string key, byte[] content)
    {
        string path = Path.Combine(CdnFolder, key);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, content);
    }

    /// <summary>
    /// Publishes a build whose game is a shell script that writes its arguments to launched.txt in
    /// its working folder.
    /// </summary>
    protected byte[] PublishGame(string buildVersion)
    {
        string file = $"GameBuilds/{buildVersion}/ChronoCCG-{buildVersion}.zip";
        byte[] archive = MakeZip((GameExecutableFileName, "#!/bin/sh\necho \"$@\" > launched.txt\n"));
        WriteCdnFile(file, archive);
        WriteCdnFile(GameManifestKey, JsonSerializer.SerializeToUtf8Bytes(new
        {
            buildVersion,
            buildNumber = 2,
            displayVersion = buildVersion,
            file,
            sizeBytes = archive.LongLength,
            sha256 = Convert.ToHexString(SHA256.HashData(archive)),
            gameExecutable = GameExecutableFileName,
            uploadedAtUtc = "2026-12-01T00:00:00Z"
        }));
        return archive;
    }

    protected byte[] PublishLauncher(string launcherVersion)
    {
        string file = $"Launcher/{launcherVersion}/ChronoCCGLauncherSetup.exe";
        byte[] installer = RandomNumberGenerator.GetBytes(4096);
        WriteCdnFile(file, installer);
        WriteCdnFile(LauncherManifestKey, JsonSerializer.SerializeToUtf8Bytes(new
        {
            launcherVersion,
            file,
            sizeBytes = installer.LongLength,
            sha256 = Convert.ToHexString(SHA256.HashData(installer)),
            uploadedAtUtc = "2026-12-01T00:00:00Z"
        }));
        return installer;
    }

    /// <summary>
    /// Every entry gets unix mode 755, so an extracted script can be started.
    /// </summary>
    protected static byte[] MakeZip(params (string Name, string Content)[] entries)
    {
        using MemoryStream buffer = new MemoryStream();
        using (ZipArchive archive = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach ((string name, string content) in entries)
            {
                ZipArchiveEntry entry = archive.CreateEntry(name);
                entry.ExternalAttributes = Convert.ToInt32("755", 8) << 16;
                using StreamWriter writer = new StreamWriter(entry.Open(), new UTF8Encoding(false));
                writer.Write(content);
            }
        }

        return buffer.ToArray();
    }
}
