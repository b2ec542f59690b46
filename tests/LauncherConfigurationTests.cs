/*
 * Checks that the launcher configuration is read from the appsettings.json beside the test
 * binaries, by overwriting that file between Load calls and checking what each call returns or
 * throws.
 */
using System;
using System.IO;
using ChronoCCGLauncher.Configuration;
using Xunit;

namespace ChronoCCGLauncher.Tests;

public sealed class LauncherConfigurationTests
{
    [Fact]
    public void LoadReadsTheShippedCdnUrlAndRejectsOneThatIsNotHttp()
    {
        string settingsPath = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        string shipped = File.ReadAllText(settingsPath);
        try
        {
            Assert.Equal("http://localhost:8080", LauncherConfiguration.Load().CdnBaseUrl);

            File.WriteAllText(settingsPath, "{ \"CdnBaseUrl\": \"https://cdn.example.test/\" }");
            Assert.Equal("https://cdn.example.test", LauncherConfiguration.Load().CdnBaseUrl);

            File.WriteAllText(settingsPath, "{ \"CdnBaseUrl\": \"ftp://cdn.example.test\" }");
            Assert.Throws<InvalidOperationException>(() => LauncherConfiguration.Load());
        }
        finally
        {
            // The finally puts the shipped file back, so a failed assertion cannot leave later
            // tests reading overwritten settings.
            File.WriteAllText(settingsPath, shipped);
        }
    }
}
