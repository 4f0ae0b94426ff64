/*
 * Checks that every launch option survives a save followed by a load, and that each save appends
 * one line to the log.
 */
using GardaNo.Models;
using GardaNo.Services;

namespace GardaNo.Tests;

public class SettingsServiceTests
{
    [Fact]
    public void SaveThenLoadKeepsTheLaunchOptions()
    {
        var settings = new LauncherSettings
        {
            ManualGamePath = "/games/GarrysMod",
            DisplayMode = "全屏",
            Resolution = "1920×1080",
            EnableConsole = true,
            SkipIntro = false,
            AutoMinimizeOnLaunch = false,
            AutoOpenCollection = true,
            DirectConnect = false,
            CustomArguments = "-dxlevel 95"
        };

        SettingsService.Save(settings);

        // With strict: true, the check also fails if either object has members the other lacks, so
        // each property must round-trip.
        Assert.Equivalent(settings, SettingsService.Load(), strict: true);
    }

    [Fact]
    public void ReadLogReturnsTheLineThatSaveLogged()
    {
        // Counts lines ending in the save message. Counting before and after keeps the test
        // independent of earlier saves in the shared log.
        static int SavedLines() => SettingsService.ReadLog().Split('\n').Count(line => line.EndsWith("] 设置已保存"));
        var before = SavedLines();

        SettingsService.Save(new LauncherSettings());

        Assert.Equal(before + 1, SavedLines());
    }
}
