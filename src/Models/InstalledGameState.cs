/*
 * Persisted record of the installed build. ReadState treats a blank InstalledBuildVersion as
 * nothing installed.
 */
using System.Text.Json.Serialization;

namespace ChronoCCGLauncher.Models;

public sealed class InstalledGameState
{
    [JsonPropertyName("installedBuildVersion")]
    public string InstalledBuildVersion { get; set; } = string.Empty;

    [JsonPropertyName("installedDisplayVersion")]
    public string InstalledDisplayVersion { get; set; } = string.Empty;
}
