/*
 * Moves the installed game onto Steam's x86-64 beta branch by editing the game's app manifest
 * while Steam is closed. SwitchToX64Async first checks that the game was located, that no gmod
 * process is running, and that both the manifest and steam.exe exist. It then shuts Steam down,
 * waits for it to exit, and backs up the manifest. Next it rewrites the BetaKey through SetBetaKey
 * and starts Steam again. SetBetaKey edits the manifest text directly and uses FindMatchingBrace
 * to locate the end of the UserConfig block. Expected failures come back as a BranchSwitchResult
 * carrying a user-facing message, and exceptions inside the main try block are turned into results
 * as well.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using GardaNo.Models;

namespace GardaNo.Services;

public static class SteamBranchSwitcher
{
    public static async Task<BranchSwitchResult> SwitchToX64Async(GameInstallation installation)
    {
        if (!installation.IsFound || installation.GamePath is null)
        {
            return new BranchSwitchResult(false, "尚未定位 Garry's Mod。");
        }

        // GetProcessesByName matches names without the .exe extension, so this catches gmod.exe.
        if (Process.GetProcessesByName("gmod").Length > 0)
        {
            return new BranchSwitchResult(false, "请先退出正在运行的 Garry's Mod，然后重试。");
        }

        string? manifestPath = GmodLocator.FindAppManifestPath(installation.GamePath);
        if (manifestPath is null || !File.Exists(manifestPath))
        {
            return new BranchSwitchResult(
                false,
                "未找到 appmanifest_4000.acf，无法自动切换分支。请确认游戏已通过 Steam 正常安装。");
        }

        string? steamExe = installation.SteamPath is null
            ? null
            : Path.Combine(installation.SteamPath, "steam.exe");
        if (steamExe is null || !File.Exists(steamExe))
        {
            return new BranchSwitchResult(false, "未找到 steam.exe，无法自动重启 Steam。");
        }

        try
        {
            // Steam is shut down only if it is running; otherwise the manifest is edited at once.
            if (Process.GetProcessesByName("steam").Length > 0)
            {
                Process.Start(new ProcessStartInfo(steamExe, "-shutdown") { UseShellExecute = true });

                // Polls every 500 ms for up to 25 seconds, roughly 50 checks, stopping early once
                // no steam process remains.
                DateTime deadline = DateTime.UtcNow.AddSeconds(25);
                while (DateTime.UtcNow < deadline && Process.GetProcessesByName("steam").Length > 0)
                {
                    await Task.Delay(500);
                }

                // Rechecks after the loop, so a timeout returns before the manifest is read or
                // changed.
                if (Process.GetProcessesByName("steam").Length > 0)
                {
                    return new BranchSwitchResult(false, "Steam 未能自动退出，请手动关闭 Steam 后重试。");
                }
            }

            string manifest = await File.ReadAllTextAsync(manifestPath);
            string updated = SetBetaKey(manifest, "x86-64");

            // The backup is overwritten on every run, so it holds the manifest as it was just
            // before the latest switch.
            string backupPath = manifestPath + ".velrara-backup";
            File.Copy(manifestPath, backupPath, overwrite: true);
            // UTF8Encoding(false) writes the manifest without a byte order mark.
            await File.WriteAllTextAsync(
                manifestPath,
                updated,
                new UTF8Encoding(false));

            SettingsService.Log($"已备份并写入 Steam BetaKey=x86-64：{manifestPath}");

            // Steam is launched here even if it was not running when the switch began.
            Process.Start(new ProcessStartInfo(steamExe, "-silent") { UseShellExecute = true });
            return new BranchSwitchResult(true, "已切换到 x86-64 分支并重新启动 Steam。请等待 Steam 下载更新完成。");
        }
        catch (UnauthorizedAccessException)
        {
            // Covers access denial on read, backup or write; anything else, including
            // InvalidDataException from SetBetaKey, is logged and returned by the next handler.
            return new BranchSwitchResult(false, "没有权限修改 Steam 清单。请关闭 Steam，并以管理员身份运行启动器后重试。");
        }
        catch (Exception ex)
        {
            SettingsService.Log($"自动切换 x86-64 失败：{ex.Message}");
            return new BranchSwitchResult(false, $"自动切换失败：{ex.Message}");
        }
    }

    /// <summary>
    /// Tries three cases in order: replace an existing BetaKey line, insert one into the UserConfig
    /// block, or append a new UserConfig block. For example, "BetaKey" "public" becomes "BetaKey"
    /// followed by two tabs and "x86-64". The match ignores case, but the replacement always writes
    /// "BetaKey".
    /// </summary>
    internal static string SetBetaKey(string manifest, string betaKey)
    {
        Regex lineRegex = new(
            "\"BetaKey\"\\s*\"[^\"]*\"",
            RegexOptions.IgnoreCase);
        if (lineRegex.IsMatch(manifest))
        {
            // The count of 1 replaces only the first BetaKey pair found.
            return lineRegex.Replace(manifest, $"\"BetaKey\"\t\t\"{betaKey}\"", 1);
        }

        Match userConfig = Regex.Match(
            manifest,
            "\"UserConfig\"\\s*\\{",
            RegexOptions.IgnoreCase);
        if (userConfig.Success)
        {
            // The pattern ends at the opening brace, so searching from the match start finds that
            // same brace.
            int open = manifest.IndexOf('{', userConfig.Index);
            int close = FindMatchingBrace(manifest, open);
            // A result of -1 for an unbalanced block fails this test and falls through to the
            // append case.
            if (close > open)
            {
                // Inserted just before the closing brace; the trailing newline and tab keep that
                // brace on its own indented line.
                string insertion = $"\t\t\"BetaKey\"\t\t\"{betaKey}\"{Environment.NewLine}\t";
                return manifest.Insert(close, insertion);
            }
        }

        // Appends the new block before the last closing brace in the text.
        int lastBrace = manifest.LastIndexOf('}');
        if (lastBrace < 0)
        {
            throw new InvalidDataException("Steam 清单格式无效。");
        }

        string fallback =
            $"\t\"UserConfig\"{Environment.NewLine}\t{{{Environment.NewLine}\t\t\"BetaKey\"\t\t\"{betaKey}\"{Environment.NewLine}\t}}{Environment.NewLine}";
        return manifest.Insert(lastBrace, fallback);
    }

    /// <summary>
    /// Walks forward from openBrace, counting depth and ignoring braces inside quoted strings, and
    /// returns the index of the brace that brings depth back to zero, or -1. For example, in { "a"
    /// { } } starting at 0, depth goes 1, 2, 1, 0, so the final brace's index is returned.
    /// </summary>
    private static int FindMatchingBrace(string text, int openBrace)
    {
        int depth = 0;
        bool inString = false;

        for (int i = openBrace; i < text.Length; i++)
        {
            char ch = text[i];
            // A quote preceded by a backslash is treated as escaped and does not toggle the string
            // state.
            if (ch == '"' && (i == 0 || text[i - 1] != '\\'))
            {
                inString = !inString;
            }

            if (inString)
            {
                continue;
            }

            if (ch == '{')
            {
                depth++;
            }
            else if (ch == '}')
            {
                depth--;
                if (depth == 0)
                {
                    return i;
                }
            }
        }

        return -1;
    }
}
