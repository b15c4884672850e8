/*
 * These tests push LiteAppSettings through LiteSettingsStore.Save and Load and check that bad
 * values are normalized. The tests expect several fallbacks: a blank JSON path becomes
 * fieldboss_share.json beside the test binary, non-finite positions become 80, scale lands between
 * 0.65 and 2.4, and NaN scale becomes 1.0. xUnit builds a new instance for each test, so each test
 * gets its own temp config folder from the constructor, and Dispose removes it.
 */
using System;
using System.IO;
using Xunit;

namespace renveren.Tests;

// LiteSettingsStore keeps config.json under the roaming app-data folder, which on Linux is
// XDG_CONFIG_HOME when that folder exists; each test points it at a fresh temp folder.
public class LiteSettingsStoreTests : IDisposable
{
    private readonly string _configHome =
        Path.Combine(Path.GetTempPath(), "bralevex-tests-" + Guid.NewGuid().ToString("N"));

    public LiteSettingsStoreTests()
    {
        Directory.CreateDirectory(_configHome);
        // This variable is process-wide; the store finds config.json through it, which keeps every
        // test away from the real user config.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _configHome);
    }

    public void Dispose()
    {
        // A recursive delete also removes the config subfolder and config.json that the store
        // created.
        Directory.Delete(_configHome, true);
    }

    /// <summary>
    /// This is the path the tests expect whenever JsonPath is blank or absent.
    /// </summary>
    private static string DefaultJsonPath =>
        Path.Combine(AppContext.BaseDirectory, "fieldboss_share.json");

    [Fact]
    public void SaveThenLoadKeepsTheSettings()
    {
        LiteSettingsStore.Save(new LiteAppSettings
        {
            UseServerShare = true,
            ShareCode = "ABC123",
            JsonPath = "/data/share.json",
            OverlayLeft = 300.5,
            OverlayTop = -40,
            OverlayScale = 1.5
        });

        // Fails early if the XDG redirect did not take effect.
        Assert.StartsWith(_configHome, LiteSettingsStore.ConfigPath);
        Assert.True(File.Exists(LiteSettingsStore.ConfigPath));

        var loaded = LiteSettingsStore.Load();

        Assert.True(loaded.UseServerShare);
        Assert.Equal("ABC123", loaded.ShareCode);
        Assert.Equal("/data/share.json", loaded.JsonPath);
        Assert.Equal(300.5, loaded.OverlayLeft);
        Assert.Equal(-40, loaded.OverlayTop);
        Assert.Equal(1.5, loaded.OverlayScale);
    }

    [Theory]
    [InlineData(3.0, 2.4)]
    [InlineData(0.5, 0.65)]
    [InlineData(double.NaN, 1.0)]
    public void SaveNormalizesBlankPathNonFinitePositionAndScale(double scale, double expectedScale)
    {
        var settings = new LiteAppSettings
        {
            JsonPath = "  ",
            OverlayLeft = double.NaN,
            OverlayTop = double.PositiveInfinity,
            OverlayScale = scale
        };

        LiteSettingsStore.Save(settings);
        var loaded = LiteSettingsStore.Load();

        Assert.Equal(DefaultJsonPath, loaded.JsonPath);
        Assert.Equal(80, loaded.OverlayLeft);
        Assert.Equal(80, loaded.OverlayTop);
        Assert.Equal(expectedScale, loaded.OverlayScale);
        // Save must normalize the caller's object in place as well as the file it writes.
        Assert.Equal(expectedScale, settings.OverlayScale);
    }

    [Fact]
    public void LoadNormalizesAHandWrittenFile()
    {
        Directory.CreateDirectory(LiteSettingsStore.ConfigDir);
        // The keys are camelCase and most fields are missing; the missing ones must get defaults,
        // and 9 must be capped to 2.4 on load.
        File.WriteAllText(LiteSettingsStore.ConfigPath, "{ \"shareCode\": \"XY\", \"overlayScale\": 9 }");

        var loaded = LiteSettingsStore.Load();

        Assert.Equal("XY", loaded.ShareCode);
        Assert.Equal(2.4, loaded.OverlayScale);
        Assert.Equal(DefaultJsonPath, loaded.JsonPath);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{ not json")]
    [InlineData("null")]
    public void MissingOrBrokenFileGivesDefaults(string? content)
    {
        // The null case leaves no file at all.
        if (content != null)
        {
            Directory.CreateDirectory(LiteSettingsStore.ConfigDir);
            File.WriteAllText(LiteSettingsStore.ConfigPath, content);
        }

        var loaded = LiteSettingsStore.Load();

        Assert.False(loaded.UseServerShare);
        Assert.Equal("", loaded.ShareCode);
        Assert.Equal(DefaultJsonPath, loaded.JsonPath);
        Assert.Equal(80, loaded.OverlayLeft);
        Assert.Equal(80, loaded.OverlayTop);
        Assert.Equal(1.0, loaded.OverlayScale);
    }
}
