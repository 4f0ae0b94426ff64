/*
 * Finds the Garry's Mod install folder, the Steam folder that owns it and whether a 64-bit build
 * is present. It reads the Windows registry, Steam's libraryfolders.vdf and the app manifest.
 * Locate tries a manual path first, then walks every Steam path from GetSteamPaths and every
 * library from GetLibraries, looking for steamapps\common\GarrysMod. HasX64Build checks for 64-bit
 * binaries and falls back to IsX64BranchSelected, which reads the BetaKey from the manifest that
 * FindAppManifestPath locates. No state is kept, so each call re-reads the registry and files.
 */
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using GardaNo.Models;

namespace GardaNo.Services;

public static partial class GmodLocator
{
    private const string GameFolderName = "GarrysMod";

    /// <summary>
    /// A manual path is used only when the folder exists; otherwise the automatic search runs. When
    /// nothing is found, the result has a null game path but still carries the first Steam path, if
    /// any.
    /// </summary>
    public static GameInstallation Locate(string? manualGamePath = null)
    {
        if (!string.IsNullOrWhiteSpace(manualGamePath) && Directory.Exists(manualGamePath))
        {
            // Walks up from the game folder to the nearest ancestor holding steam.exe, which finds
            // the owner only for games inside the Steam folder itself; games in other library
            // folders fall back to the first detected Steam path.
            var steamPath = FindSteamParent(manualGamePath) ?? GetSteamPaths().FirstOrDefault();
            return new GameInstallation(manualGamePath, steamPath, HasX64Build(manualGamePath));
        }

        // The first existing candidate wins, in Steam-path order and then library order.
        foreach (var steamPath in GetSteamPaths())
        {
            foreach (var library in GetLibraries(steamPath))
            {
                var candidate = Path.Combine(library, "steamapps", "common", GameFolderName);
                if (Directory.Exists(candidate))
                    return new GameInstallation(candidate, steamPath, HasX64Build(candidate));
            }
        }

        return new GameInstallation(null, GetSteamPaths().FirstOrDefault(), false);
    }

    private static string? FindSteamParent(string gamePath)
    {
        // The loop ends at the drive root, whose Parent is null.
        for (var directory = new DirectoryInfo(gamePath); directory is not null; directory = directory.Parent)
        {
            if (File.Exists(Path.Combine(directory.FullName, "steam.exe")))
                return directory.FullName;
        }

        return null;
    }

    public static bool HasX64Build(string? gamePath)
    {
        if (string.IsNullOrWhiteSpace(gamePath) || !Directory.Exists(gamePath))
            return false;

        // Any one of these 64-bit binaries counts as an x64 build; only when none exist does the
        // manifest branch decide.
        var candidates = new[]
        {
            Path.Combine(gamePath, "bin", "win64", "gmod.exe"),
            Path.Combine(gamePath, "bin", "win64", "client.dll"),
            Path.Combine(gamePath, "bin", "win64", "lua_shared.dll"),
            Path.Combine(gamePath, "garrysmod", "bin", "win64", "client.dll")
        };

        if (candidates.Any(File.Exists))
            return true;

        return IsX64BranchSelected(gamePath);
    }

    public static string? FindAppManifestPath(string? gamePath)
    {
        if (!string.IsNullOrWhiteSpace(gamePath))
        {
            try
            {
                // A game folder at <library>\steamapps\common\GarrysMod sits two levels below
                // <library>\steamapps, where the manifest lives. GetFullPath can throw on
                // malformed manual input, and the catch swallows that.
                var candidate = Path.GetFullPath(Path.Combine(gamePath, "..", "..", "appmanifest_4000.acf"));
                if (File.Exists(candidate))
                    return candidate;
            }
            catch
            {
                // ignore invalid manual path
            }
        }

        // Otherwise the first library holding the manifest is used, which may belong to a
        // different install than gamePath.
        foreach (var steamPath in GetSteamPaths())
        {
            foreach (var library in GetLibraries(steamPath))
            {
                var candidate = Path.Combine(library, "steamapps", "appmanifest_4000.acf");
                if (File.Exists(candidate))
                    return candidate;
            }
        }

        return null;
    }

    public static bool IsX64BranchSelected(string? gamePath)
    {
        try
        {
            var manifestPath = FindAppManifestPath(gamePath);
            if (manifestPath is null || !File.Exists(manifestPath))
                return false;

            var content = File.ReadAllText(manifestPath);
            // Captures the quoted value after the BetaKey key in the ACF text, for example x86-64
            // from "BetaKey" "x86-64"; a missing key counts as not 64-bit.
            var match = Regex.Match(content, "\"BetaKey\"\\s*\"(?<value>[^\"]*)\"", RegexOptions.IgnoreCase);
            if (match.Success)
            {
                var value = match.Groups["value"].Value.Trim();
                // These are case-insensitive substring matches, so any key containing "dev" also
                // counts as 64-bit.
                if (value.Contains("x86-64", StringComparison.OrdinalIgnoreCase) ||
                    value.Contains("chromium", StringComparison.OrdinalIgnoreCase) ||
                    value.Contains("prerelease", StringComparison.OrdinalIgnoreCase) ||
                    value.Contains("dev", StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }
        catch
        {
            // Read or parse failures report false rather than throwing.
            return false;
        }
    }

    /// <summary>
    /// Collects candidate Steam folders from three registry values and the two Program Files
    /// folders. The set compares case-insensitively, so a registry value like "c:/program files
    /// (x86)/steam", once its slashes become backslashes, merges with the Program Files (x86)
    /// entry. Only existing folders are returned, and that filter runs when the caller enumerates.
    /// </summary>
    private static IEnumerable<string> GetSteamPaths()
    {
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        AddRegistryPath(paths, Registry.CurrentUser, @"Software\Valve\Steam", "SteamPath");
        AddRegistryPath(paths, Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Valve\Steam", "InstallPath");
        AddRegistryPath(paths, Registry.LocalMachine, @"SOFTWARE\Valve\Steam", "InstallPath");

        var programX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        if (!string.IsNullOrEmpty(programX86)) paths.Add(Path.Combine(programX86, "Steam"));
        if (!string.IsNullOrEmpty(programFiles)) paths.Add(Path.Combine(programFiles, "Steam"));

        return paths.Where(Directory.Exists);
    }

    private static void AddRegistryPath(HashSet<string> paths, RegistryKey root, string keyPath, string valueName)
    {
        try
        {
            using var key = root.OpenSubKey(keyPath);
            if (key?.GetValue(valueName) is string value && !string.IsNullOrWhiteSpace(value))
                paths.Add(value.Replace('/', '\\'));
        }
        catch
        {
            // ignore registry errors
        }
    }

    private static IEnumerable<string> GetLibraries(string steamPath)
    {
        // The Steam folder itself is always a library, even when the VDF is missing or unreadable.
        HashSet<string> libraries = new(StringComparer.OrdinalIgnoreCase) { steamPath };
        var vdfPath = Path.Combine(steamPath, "steamapps", "libraryfolders.vdf");
        if (!File.Exists(vdfPath)) return libraries;

        try
        {
            var text = File.ReadAllText(vdfPath);
            foreach (Match match in LibraryPathRegex().Matches(text))
            {
                // The VDF escapes backslashes, so D:\\SteamLibrary becomes D:\SteamLibrary; paths
                // that no longer exist are skipped.
                var path = match.Groups[1].Value.Replace("\\\\", "\\");
                if (Directory.Exists(path)) libraries.Add(path);
            }
        }
        catch
        {
            // Keep the default Steam library if VDF is malformed.
        }

        return libraries;
    }

    /// <summary>
    /// Matches each "path" "&lt;value&gt;" pair in the VDF and captures the value.
    /// </summary>
    [GeneratedRegex("\\\"path\\\"\\s+\\\"([^\\\"]+)\\\"", RegexOptions.IgnoreCase)]
    private static partial Regex LibraryPathRegex();
}
