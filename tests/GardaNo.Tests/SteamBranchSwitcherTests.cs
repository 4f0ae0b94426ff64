/*
 * Checks the x86-64 branch switch against a temporary Steam folder. The BetaKey is written into
 * the UserConfig block of appmanifest_4000.acf, a backup of the earlier manifest is kept, and
 * Steam is started again with -silent. A manifest without braces is left untouched with no backup.
 * An installation without a game path is refused.
 */
using System.Text.RegularExpressions;
using GardaNo.Models;
using GardaNo.Services;

namespace GardaNo.Tests;

public class SteamBranchSwitcherTests
{
    [Fact]
    public async Task SwitchWritesTheBetaKeyKeepsABackupAndRestartsSteam()
    {
        using var steam = new SteamFolder();

        var result = await SteamBranchSwitcher.SwitchToX64Async(GmodLocator.Locate(steam.GamePath));

        Assert.True(result.Success, result.Message);
        var manifest = File.ReadAllText(steam.ManifestPath);
        // The key goes at the end of the existing UserConfig block, with two tabs between name and
        // value, and no second UserConfig block may appear.
        Assert.EndsWith("\"BetaKey\"\t\t\"x86-64\"\n\t}\n}\n", manifest);
        Assert.Single(Regex.Matches(manifest, "UserConfig"));
        // The backup must hold the manifest exactly as it was before the edit.
        Assert.Equal(SteamFolder.ManifestWithoutBetaKey, File.ReadAllText(steam.ManifestPath + ".velrara-backup"));
        Assert.Equal(["-silent"], steam.WaitForStarts());
        // The folder has no bin/win64/gmod.exe, so the locator must also be reading the new
        // BetaKey to report x64 here.
        Assert.True(GmodLocator.Locate(steam.GamePath).IsX64);
    }

    /// <summary>
    /// An empty BetaKey value is replaced in place. A manifest without UserConfig gets a new block
    /// added after its last entry, before the final closing brace.
    /// </summary>
    [Theory]
    [InlineData("\"AppState\"\n{\n\t\"UserConfig\"\n\t{\n\t\t\"BetaKey\"\t\t\"\"\n\t}\n}\n",
        "\"AppState\"\n{\n\t\"UserConfig\"\n\t{\n\t\t\"BetaKey\"\t\t\"x86-64\"\n\t}\n}\n")]
    [InlineData("\"AppState\"\n{\n\t\"appid\"\t\t\"4000\"\n}\n",
        "\"AppState\"\n{\n\t\"appid\"\t\t\"4000\"\n\t\"UserConfig\"\n\t{\n\t\t\"BetaKey\"\t\t\"x86-64\"\n\t}\n}\n")]
    public async Task SwitchReplacesAnExistingBetaKeyOrAddsAUserConfig(string manifest, string expected)
    {
        using var steam = new SteamFolder(manifest);

        var result = await SteamBranchSwitcher.SwitchToX64Async(GmodLocator.Locate(steam.GamePath));

        Assert.True(result.Success, result.Message);
        Assert.Equal(expected, File.ReadAllText(steam.ManifestPath));
        steam.WaitForStarts(); // the restarted stand-in writes into the folder before it is removed
    }

    [Fact]
    public async Task SwitchFailsWithoutTouchingAManifestThatHasNoBraces()
    {
        using var steam = new SteamFolder("\"AppState\"");

        var result = await SteamBranchSwitcher.SwitchToX64Async(GmodLocator.Locate(steam.GamePath));

        Assert.False(result.Success);
        Assert.Contains("清单格式无效", result.Message);
        Assert.Equal("\"AppState\"", File.ReadAllText(steam.ManifestPath));
        // No backup may be left when the manifest is rejected.
        Assert.False(File.Exists(steam.ManifestPath + ".velrara-backup"));
    }

    [Fact]
    public async Task SwitchRefusesWhenNoGameIsLocated()
    {
        // Without a game path there is no manifest to edit, so the switch must fail with the
        // not-located message.
        var result = await SteamBranchSwitcher.SwitchToX64Async(new GameInstallation(null, null, false));

        Assert.False(result.Success);
        Assert.Equal("尚未定位 Garry's Mod。", result.Message);
    }
}
