/*
 * Gathers every on-disk location the launcher uses. The game, its staging and backup folders,
 * downloads, logs and the state file all sit under one per-user local application data folder,
 * while self-update files go to the temp directory. Each property rebuilds its path every time it
 * is read.
 */
using System;
using System.IO;

namespace ChronoCCGLauncher.Configuration;

public static class LauncherPaths
{
    public static string RootDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ChronoCCG");

    public static string GameDirectory => Path.Combine(RootDirectory, "Game");

    public static string StagingDirectory => Path.Combine(RootDirectory, "Game.staging");

    public static string OldGameDirectory => Path.Combine(RootDirectory, "Game.old");

    public static string DownloadsDirectory => Path.Combine(RootDirectory, "Downloads");

    public static string LogsDirectory => Path.Combine(RootDirectory, "Logs");

    public static string StateFilePath => Path.Combine(RootDirectory, "launcher-state.json");

    public static string SelfUpdateDirectory => Path.Combine(Path.GetTempPath(), "ChronoCCGLauncherUpdate");
}
