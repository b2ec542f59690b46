/*
 * Appends timestamped lines to one log file per local calendar day and keeps the ten newest files
 * by name. Initialize must run first. Until it succeeds, or after it fails, _logFilePath is empty
 * and every write is silently dropped. A lock serializes appends from concurrent callers.
 */
using System;
using System.IO;
using System.Linq;
using ChronoCCGLauncher.Configuration;

namespace ChronoCCGLauncher.Services;

public static class LogService
{
    private const int LogFilesToKeep = 10;

    private const string LogFileSearchPattern = "launcher-*.log";

    private static readonly object WriteLock = new();

    private static string _logFilePath = string.Empty;

    public static void Initialize()
    {
        try
        {
            Directory.CreateDirectory(LauncherPaths.LogsDirectory);
            // The yyyyMMdd part of the name makes descending string order match newest-first order
            // for PruneOldLogFiles.
            _logFilePath = Path.Combine(LauncherPaths.LogsDirectory, $"launcher-{DateTime.Now:yyyyMMdd}.log");
            PruneOldLogFiles();
            Info($"Launcher v{LauncherVersion.Full} ({LauncherVersion.AppBuildEnvironment}) starting.");
        }
        catch (Exception)
        {
            _logFilePath = string.Empty;
        }
    }

    public static void Info(string message)
    {
        Write("INFO", message);
    }

    public static void Warning(string message)
    {
        Write("WARN", message);
    }

    public static void Error(string message)
    {
        Write("ERROR", message);
    }

    private static void Write(string level, string message)
    {
        if (string.IsNullOrEmpty(_logFilePath))
        {
            return;
        }

        lock (WriteLock)
        {
            try
            {
                File.AppendAllText(_logFilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}");
            }
            catch (IOException)
            {
                // Logging must never throw.
            }
        }
    }

    private static void PruneOldLogFiles()
    {
        try
        {
            string[] logFilePaths = Directory.GetFiles(LauncherPaths.LogsDirectory, LogFileSearchPattern);
            // Files are sorted newest first by name and the first ten are skipped, so with 12
            // matching files the two oldest-dated ones are deleted.
            foreach (string staleLogFilePath in logFilePaths.OrderByDescending(filePath => filePath).Skip(LogFilesToKeep))
            {
                File.Delete(staleLogFilePath);
            }
        }
        catch (Exception exc)
        {
            // The failure is caught here so it does not reach the catch in Initialize, which would
            // turn logging off.
            Write("WARN", "Failed to prune old log files: " + exc.Message);
        }
    }
}
