/*
 * Checks the patch-tool service. The tool must be extracted from the embedded resource into the
 * local application data folder, byte for byte equal to the built GModPatchTool.exe. The patch
 * hint must depend on whether the game is found and on x64.
 */
using System.Reflection;
using GardaNo.Models;
using GardaNo.Services;

namespace GardaNo.Tests;

public class GmodPatchToolServiceTests
{
    [Fact]
    public void FindToolPathExtractsTheEmbeddedToolAndStatusReadsItReady()
    {
        // The test assembly's build configuration picks the matching output folder of the built
        // tool, so both sides of the comparison come from the same configuration.
        var configuration = GetType().Assembly.GetCustomAttribute<AssemblyConfigurationAttribute>()!.Configuration;
        var built = SteamFolder.RepoFile("stubs", "GModPatchTool", "bin", configuration, "net48", "GModPatchTool.exe");
        var target = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GardaNo", "Tools", "GModPatchTool.exe");
        // Deleting the file first forces FindToolPath to extract it, rather than reuse an existing
        // copy.
        if (File.Exists(target)) File.Delete(target);

        Assert.Equal(target, GmodPatchToolService.FindToolPath());
        Assert.Equal(File.ReadAllBytes(built), File.ReadAllBytes(target));
        Assert.StartsWith("已就绪 · 20260723", GmodPatchToolService.GetStatusText());
    }

    [Theory]
    [InlineData(null, false, "请先定位 Garry's Mod")]
    [InlineData("/games/GarrysMod", false, "建议先切换到 x86-64")]
    [InlineData("/games/GarrysMod", true, "建议执行一次视频修复")]
    public void PatchHintFollowsWhetherTheGameIsFoundAndOnX64(string? gamePath, bool isX64, string expected)
    {
        // Only GamePath and IsX64 are varied; the Steam path stays null.
        Assert.StartsWith(expected, GmodPatchToolService.GetPatchHint(new GameInstallation(gamePath, null, isX64)));
    }
}
