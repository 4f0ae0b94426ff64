/*
 * Checks the Steam command line that the launcher builds. Each test makes a temporary Steam
 * folder, locates the game in it and launches, then reads the arguments that the copied steam.exe
 * recorded. The expected lines fix the order: -applaunch 4000, display options, -novid -high,
 * custom arguments, then +connect.
 */
using GardaNo.Models;
using GardaNo.Services;

namespace GardaNo.Tests;

public class GameLauncherTests
{
    [Fact]
    public async Task LaunchStartsSteamWithTheDefaultOptions()
    {
        using var steam = new SteamFolder();

        await GameLauncher.LaunchAsync(GmodLocator.Locate(steam.GamePath), new LauncherSettings());

        // Default settings are expected to give borderless windowed mode with no size, no intro
        // video, high priority and a direct connect.
        Assert.Equal(["-applaunch 4000 -windowed -noborder -novid -high +connect 203.0.113.10"], steam.WaitForStarts());
    }

    /// <summary>
    /// A resolution adds -w and -h only when it holds two numbers, with either '*' or '×' between
    /// them; the default and approximate labels add none. Custom arguments are trimmed, and a
    /// custom '-high' is not repeated: ' -dxlevel 95 ' becomes a trailing '-dxlevel 95'.
    /// </summary>
    [Theory]
    [InlineData("全屏", "默认（由游戏内决定）", "", "-fullscreen -novid -high")]
    [InlineData("窗口化", "1920 * 1080", "", "-windowed -w 1920 -h 1080 -novid -high")]
    [InlineData("无边框窗口", "大约 1080p", "", "-windowed -noborder -novid -high")]
    [InlineData("全屏", "1600×900", "-high", "-fullscreen -w 1600 -h 900 -novid -high")]
    [InlineData("全屏", "默认（由游戏内决定）", " -dxlevel 95 ", "-fullscreen -novid -high -dxlevel 95")]
    public async Task OptionsFollowDisplayModeResolutionAndCustomArguments(
        string displayMode, string resolution, string customArguments, string expected)
    {
        using var steam = new SteamFolder();
        var settings = new LauncherSettings { DisplayMode = displayMode, Resolution = resolution, CustomArguments = customArguments };

        await GameLauncher.LaunchAsync(GmodLocator.Locate(steam.GamePath), settings);

        Assert.Equal([$"-applaunch 4000 {expected} +connect 203.0.113.10"], steam.WaitForStarts());
    }
}
