/*
 * Maps the launcher update manifest JSON. SelfUpdateService compares LauncherVersion with the
 * running version by exact string equality.
 */
using System.Text.Json.Serialization;

namespace ChronoCCGLauncher.Models;

public sealed class LauncherUpdateManifest
{
    [JsonPropertyName("launcherVersion")]
    public string LauncherVersion { get; set; } = string.Empty;

    [JsonPropertyName("file")]
    public string File { get; set; } = string.Empty;

    [JsonPropertyName("sizeBytes")]
    public long SizeBytes { get; set; }

    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = string.Empty;

    [JsonPropertyName("uploadedAtUtc")]
    public string UploadedAtUtc { get; set; } = string.Empty;
}
