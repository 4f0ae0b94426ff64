/*
 * Holds the located game and Steam paths plus an x64 flag; IsFound is true only when GamePath is
 * non-blank.
 */
namespace GardaNo.Models;

public sealed record GameInstallation(
    string? GamePath,
    string? SteamPath,
    bool IsX64)
{
    public bool IsFound => !string.IsNullOrWhiteSpace(GamePath);
}
