using System.Diagnostics;
using System.IO;
using GardaNo.Models;

namespace GardaNo.Services;

public static class GameLauncher
{
    public const string ServerAddress = "203.0.113.10";
    public const string CollectionUrl = "https://steamcommunity.com/sharedfiles/filedetails/?id=3562943550";
    public const string WebsiteUrl = "https://launcher-site.example";
    public const string SupportUrl = "https://forum.launcher-site.example";
    public const string QqGroupUrl = "https://qm.qq.com/cgi-bin/qm/qr?k=YOUR_GROUP_KEY&jump_from=webapi&authKey=YOUR_AUTH_KEY";

    public static async Task LaunchAsync(GameInstallation installation, LauncherSettings settings)
    {
        var arguments = BuildArguments(settings);
        // A null SteamPath leaves steamExe null, which sends launching to the URL fallback below.
        var steamExe = installation.SteamPath is null ? null : Path.Combine(installation.SteamPath, "steam.exe");

        // Process.Start runs on the thread pool so the caller is not blocked while the shell
        // starts Steam.
        await Task.Run(() =>
        {
            if (steamExe is not null && File.Exists(steamExe))
            {
                // Unlike OpenUrl, exceptions from Process.Start here are not caught; they fault
                // the returned task.
                Process.Start(new ProcessStartInfo
                {
                    FileName = steamExe,
                    Arguments = $"-applaunch 4000 {arguments}",
                    UseShellExecute = true
                });
            }
            else
            {
                // Fallback has no Steam executable path to pass, so append the escaped options to the Steam URL itself.
                var steamUrl = "steam://rungameid/4000//" + Uri.EscapeDataString(arguments);
                OpenUrl(steamUrl);
            }
        });
    }

    /// <summary>
    /// Starts LaunchAsync without awaiting it, so the caller gets neither completion nor any
    /// exception from the launch.
    /// </summary>
    public static void Launch(GameInstallation installation, LauncherSettings settings) => _ = LaunchAsync(installation, settings);

    public static void OpenCollection() => OpenUrl(CollectionUrl);

    public static void ValidateFiles() => OpenUrl("steam://validate/4000");

    public static void OpenUrl(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            SettingsService.Log($"打开 URL 异常 ({url}): {ex.Message}");
        }
    }

    /// <summary>
    /// Builds the arguments in a fixed order: display mode, size, intro and console flags, -high,
    /// custom arguments, then +connect. For example, fullscreen mode, Resolution "1920 x 1080",
    /// SkipIntro and DirectConnect give "-fullscreen -w 1920 -h 1080 -novid -high +connect"
    /// followed by ServerAddress.
    /// </summary>
    private static string BuildArguments(LauncherSettings settings)
    {
        var parts = new List<string>();
        // Keywords are tested in order, so a mode containing the keyword mapped to -fullscreen
        // yields only that flag, even if it also contains the others; the borderless keyword adds
        // both -windowed and -noborder.
        if (settings.DisplayMode.Contains("全屏"))
            parts.Add("-fullscreen");
        else if (settings.DisplayMode.Contains("窗口化") && !settings.DisplayMode.Contains("无边框"))
            parts.Add("-windowed");
        else if (settings.DisplayMode.Contains("无边框"))
            parts.AddRange(["-windowed", "-noborder"]);

        // Blank resolution text, or text containing either default-style keyword, adds no -w/-h
        // flags.
        if (!string.IsNullOrWhiteSpace(settings.Resolution) && !settings.Resolution.Contains("默认") && !settings.Resolution.Contains("决定"))
        {
            if (settings.Resolution.Contains("跟随") || settings.Resolution.Contains("原生") || settings.Resolution.Contains("屏幕"))
            {
                // Follow-screen keywords use the physical screen size; a non-positive width or
                // height from the lookup adds nothing.
                var (physW, physH) = WindowAppearance.GetPhysicalScreenResolution();
                if (physW > 0 && physH > 0)
                    parts.AddRange(["-w", physW.ToString(), "-h", physH.ToString()]);
            }
            else
            {
                // Splits on ×, lowercase x, * or space and drops empty pieces, so "1920 × 1080"
                // becomes ["1920", "1080"]. An uppercase X is not a separator, so "1920X1080"
                // stays one piece and adds no size.
                var pieces = settings.Resolution.Split(['×', 'x', '*', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                if (pieces.Length >= 2 && int.TryParse(pieces[0], out var width) && int.TryParse(pieces[1], out var height))
                    parts.AddRange(["-w", width.ToString(), "-h", height.ToString()]);
            }
        }

        if (settings.SkipIntro) parts.Add("-novid");
        if (settings.EnableConsole) parts.Add("-console");

        // -high is added unless the custom arguments already contain that text anywhere, so it is
        // not passed twice.
        if (!parts.Contains("-high") && (string.IsNullOrWhiteSpace(settings.CustomArguments) ||
                                          !settings.CustomArguments.Contains("-high")))
            parts.Add("-high");

        // Custom arguments go in as one trimmed piece, unsplit, after the built-in flags.
        if (!string.IsNullOrWhiteSpace(settings.CustomArguments)) parts.Add(settings.CustomArguments.Trim());
        // Direct connect appends +connect with the fixed ServerAddress as the last option.
        if (settings.DirectConnect) parts.AddRange(["+connect", ServerAddress]);

        return string.Join(' ', parts);
    }
}
