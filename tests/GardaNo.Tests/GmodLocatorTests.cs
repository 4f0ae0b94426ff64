/*
 * Checks that locating from a manual game path also yields the Steam root that holds steamapps,
 * and sets IsX64 exactly when bin/win64/gmod.exe exists.
 */
using GardaNo.Services;

namespace GardaNo.Tests;

public class GmodLocatorTests
{
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void ManualPathFindsGameSteamAndX64FromWin64Binaries(bool hasWin64Build)
    {
        using var steam = new SteamFolder();
        if (hasWin64Build)
        {
            Directory.CreateDirectory(Path.Combine(steam.GamePath, "bin", "win64"));
            // An empty file is enough, since only the file's presence is expected to count.
            File.WriteAllText(Path.Combine(steam.GamePath, "bin", "win64", "gmod.exe"), "");
        }

        var installation = GmodLocator.Locate(steam.GamePath);

        Assert.True(installation.IsFound);
        Assert.Equal(steam.GamePath, installation.GamePath);
        Assert.Equal(steam.Root, installation.SteamPath);
        Assert.Equal(hasWin64Build, installation.IsX64);
    }
}
