/*
 * Holds the launcher's compiled-in version parts. Full joins major, minor and build with dots, for
 * example "1.0.30".
 */
namespace ChronoCCGLauncher.Configuration;

public static class LauncherVersion
{
    public const string AppMajorVersion = "1";
    public const string AppMinorVersion = "0";
    public const string AppBuildNumber = "30";
    public const string AppBuildEnvironment = "Live";

    public static string Full => AppMajorVersion + "." + AppMinorVersion + "." + AppBuildNumber;
}
