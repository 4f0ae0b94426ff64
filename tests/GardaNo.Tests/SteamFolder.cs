namespace GardaNo.Tests;

/// <summary>
/// A temporary Steam folder around a copy of the stand-in steam.exe, laid out as Steam lays it:
/// steamapps/appmanifest_4000.acf beside steamapps/common/GarrysMod.
/// </summary>
internal sealed class SteamFolder : IDisposable
{
    public const string ManifestWithoutBetaKey =
        "\"AppState\"\n{\n\t\"appid\"\t\t\"4000\"\n\t\"UserConfig\"\n\t{\n\t\t\"language\"\t\t\"schinese\"\n\t}\n}\n";

    public string Root { get; } = Directory.CreateTempSubdirectory("gardano-steam-").FullName;
    public string GamePath => Path.Combine(Root, "steamapps", "common", "GarrysMod");
    public string ManifestPath => Path.Combine(Root, "steamapps", "appmanifest_4000.acf");

    public SteamFolder(string manifest = ManifestWithoutBetaKey)
    {
        Directory.CreateDirectory(GamePath);
        File.WriteAllText(ManifestPath, manifest);
        File.Copy(RepoFile("stubs", "steam", "steam.exe"), Path.Combine(Root, "steam.exe"));
    }

    /// <summary>
    /// A file of this repository, found by walking up from the test output folder.
    /// </summary>
    public static string RepoFile(params string[] parts)
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(directory.FullName, "stubs")))
            directory = directory.Parent ?? throw new DirectoryNotFoundException("stubs");
        return Path.Combine([directory.FullName, .. parts]);
    }

    /// <summary>
    /// The lines the stand-in recorded, once it has recorded the given number of starts; waits five
    /// seconds at most.
    /// </summary>
    public string[] WaitForStarts(int count = 1)
    {
        var log = Path.Combine(Root, "steam-args.log");
        for (var i = 0; i < 100; i++)
        {
            if (File.Exists(log) && File.ReadAllLines(log) is { } lines && lines.Length >= count)
                return lines;
            Thread.Sleep(50);
        }

        return File.Exists(log) ? File.ReadAllLines(log) : [];
    }

    public void Dispose() => Directory.Delete(Root, recursive: true);
}
