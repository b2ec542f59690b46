/*
 * Starts the installed game and detects whether it is already running by process name. Launch
 * reduces the manifest's executable to a bare file name and resolves it inside the game folder, so
 * a value that contains directories still runs only from there. It passes a fixed command-line
 * flag to the game.
 */
using System.Diagnostics;
using System.IO;
using ChronoCCGLauncher.Configuration;

namespace ChronoCCGLauncher.Services;

public sealed class GameLaunchService
{
    public const string GameProcessName = "ChronoCCG";

    private const string LauncherChannelArgument = "-ChronoLauncher";

    public static bool IsGameRunning()
    {
        return Process.GetProcessesByName(GameProcessName).Length > 0;
    }

    public void Launch(string gameExecutable)
    {
        string executableFileName = Path.GetFileName(gameExecutable);
        string gameExecutablePath = Path.Combine(LauncherPaths.GameDirectory, executableFileName);
        LogService.Info("Launching " + gameExecutablePath + ".");

        if (!File.Exists(gameExecutablePath))
        {
            throw new FileNotFoundException("Game executable not found: " + gameExecutablePath);
        }

        Process.Start(new ProcessStartInfo
        {
            FileName = gameExecutablePath,
            Arguments = LauncherChannelArgument,
            WorkingDirectory = LauncherPaths.GameDirectory,
            UseShellExecute = false
        });
    }
}
