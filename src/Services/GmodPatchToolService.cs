/*
 * Locates, reports on and starts the bundled GModPatchTool executable, and opens its folder.
 * FindToolPath is the shared entry. It first calls EnsureExtracted to copy the embedded resource
 * out of the assembly, then falls back to a fixed list of files beside the app or in the working
 * directory. IsAvailable, GetStatusText, Launch and OpenToolFolder each call FindToolPath, so each
 * of them may write the extracted file again. Launch reports back through LaunchResult values and
 * logs failures through SettingsService.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using GardaNo.Models;

namespace GardaNo.Services;

/// <summary>
/// 启动内置的 GMOD 视频播放修复工具（GModPatchTool，单文件 exe）。
/// 工具本体随启动器以构建时嵌入的资源发布，运行时首次启动时会解压到
/// %LOCALAPPDATA%\GardaNo\Tools\GModPatchTool.exe，后续直接复用，避免重复写盘。
/// </summary>
public static class GmodPatchToolService
{
    /// <summary>
    /// 嵌入资源名称，构建时请确保资源名与之匹配。
    /// </summary>
    private const string EmbeddedResourceName = "GardaNo.Tools.GModPatchTool.exe";

    /// <summary>运行时解压目录（用户本地数据，无需管理员权限即可写入）。</summary>
    private static readonly string RuntimeToolDir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GardaNo", "Tools");

    /// <summary>面向用户展示的工具名称，方便日志与错误提示阅读。</summary>
    public static readonly string ToolDisplayName = "GMOD 视频播放修复（GModPatchTool）";

    /// <summary>面向用户展示的工具版本号。</summary>
    public static readonly string ToolVersion = "20260723";

    /// <summary>打开教程说明视频。</summary>
    public const string HelpUrl = "https://www.bilibili.com/video/BV1EtkgBAEuX";

    /// <summary>打开修复工具页面。</summary>
    public const string ToolPageUrl = "https://solsticegamestudios.com/fixmedia/";

    /// <summary>
    /// 首次启动时把嵌入资源释放到运行时目录，并返回最终工具路径；已存在且大小一致则直接复用。
    /// </summary>
    private static string? EnsureExtracted()
    {
        try
        {
            // The extracted file always uses the ASCII file name, not the resource name.
            var target = Path.Combine(RuntimeToolDir, BundledFileNameAscii);
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(EmbeddedResourceName);
            // A missing resource returns null without logging, which leaves FindToolPath to try
            // the local fallbacks.
            if (stream is null)
            {
                return null;
            }

            // Only the length is compared: an existing file of the same size is reused even if its
            // bytes differ, and any size mismatch overwrites it.
            var expectedLength = stream.Length;
            if (File.Exists(target) && new FileInfo(target).Length == expectedLength)
                return target;

            Directory.CreateDirectory(RuntimeToolDir);
            // File.Create truncates an older copy, and the using block closes the file before it
            // is logged and returned.
            using (var output = File.Create(target))
                stream.CopyTo(output);

            SettingsService.Log($"已解压视频修复工具到 {target}（{expectedLength} 字节）");
            return target;
        }
        catch (Exception ex)
        {
            // Any failure while extracting, such as a write error, is logged and yields null.
            SettingsService.Log("解压视频修复工具失败：" + ex.Message);
            return null;
        }
    }

    /// <summary>返回工具完整路径；优先使用嵌入资源，回退到本地兼容路径。</summary>
    public static string? FindToolPath()
    {
        // Runs the extraction check on every call.
        var extracted = EnsureExtracted();
        if (extracted is not null && File.Exists(extracted))
            return extracted;

        // Fallbacks in priority order: a Tools subfolder, then the folder itself, first under the
        // app base directory and then under the current directory, and finally
        // DevMachineOriginalPath.
        var local = new[]
        {
            Path.Combine(AppContext.BaseDirectory, "Tools", BundledFileNameAscii),
            Path.Combine(AppContext.BaseDirectory, BundledFileNameAscii),
            Path.Combine(Environment.CurrentDirectory, "Tools", BundledFileNameAscii),
            Path.Combine(Environment.CurrentDirectory, BundledFileNameAscii),
            DevMachineOriginalPath
        };
        return local.FirstOrDefault(p => !string.IsNullOrWhiteSpace(p) && File.Exists(p));
    }

    /// <summary>工具文件名（仅 ASCII）。</summary>
    private const string BundledFileNameAscii = "GModPatchTool.exe";

    /// <summary>
    /// This is the last fallback in FindToolPath, and the not-found message from Launch also lists
    /// it.
    /// </summary>
    private const string DevMachineOriginalPath =
        @"D:\gmodpatch\gmodpatchtool_0723\target\release\GMOD修补工具（20260723版）.exe";

    /// <summary>
    /// Each read runs FindToolPath, including the extraction check.
    /// </summary>
    public static bool IsAvailable => FindToolPath() is not null;

    public static string GetStatusText()
    {
        var toolPath = FindToolPath();
        if (toolPath is null)
            return "未找到视频修复工具，请重新安装启动器";

        var fileInfo = new FileInfo(toolPath);
        // Size uses integer division, so a 5.9 MB file shows as 5 and a file under 1 MB shows as
        // 0.
        return $"已就绪 · {ToolVersion} · {fileInfo.Length / 1024 / 1024} MB";
    }

    public static LaunchResult Launch(string? extraArgs = null, bool runAsAdmin = false)
    {
        var toolPath = FindToolPath();
        if (toolPath is null)
        {
            // The message lists only some of the places FindToolPath tries.
            var message = "未找到 GMOD 视频修复工具（嵌入资源缺失）。\n\n" +
                          "已尝试：\n" +
                          $"• 嵌入资源 {EmbeddedResourceName}\n" +
                          $"• {Path.Combine(AppContext.BaseDirectory, "Tools", BundledFileNameAscii)}\n" +
                          $"• {DevMachineOriginalPath}\n\n" +
                          "请确认启动器为完整发布版本，或手动将工具放入 Tools 目录。";
            SettingsService.Log("视频修复工具启动失败：" + message);
            return new LaunchResult(false, message, null);
        }

        // A running gmod process is only logged; the tool still starts.
        if (Process.GetProcessesByName("gmod").Length > 0)
            SettingsService.Log("视频修复工具启动时检测到 Garry's Mod 正在运行");

        try
        {
            // Shell execution is required for the runas verb, which requests elevation; a null
            // verb starts the tool normally. The working directory is the tool's own folder.
            Process.Start(new ProcessStartInfo
            {
                FileName = toolPath,
                Arguments = extraArgs ?? string.Empty,
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(toolPath) ?? AppContext.BaseDirectory,
                Verb = runAsAdmin ? "runas" : null
            });

            SettingsService.Log($"已启动视频修复工具：{toolPath} {extraArgs}");
            return new LaunchResult(true, $"已启动 {ToolDisplayName}。请按工具提示完成 CEF 视频补丁。", toolPath);
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            return new LaunchResult(false, "已取消管理员授权。", toolPath);
        }
        catch (Exception ex)
        {
            SettingsService.Log("视频修复工具启动失败：" + ex.Message);
            return new LaunchResult(false, "启动失败：" + ex.Message, toolPath);
        }
    }

    public static void OpenToolFolder()
    {
        var toolPath = FindToolPath();
        // When no tool is found, the folder shown is the extraction directory, created if needed
        // so Explorer has a folder to open.
        var folder = toolPath is not null ? Path.GetDirectoryName(toolPath) : RuntimeToolDir;
        if (!Directory.Exists(folder))
            Directory.CreateDirectory(folder!);

        // The folder is quoted so a path with spaces reaches Explorer as one argument.
        Process.Start(new ProcessStartInfo("explorer.exe", $"\"{folder}\"") { UseShellExecute = true });
    }

    public static string GetPatchHint(GameInstallation installation)
    {
        // Checks run in order: a missing game first, then a non-x64 install, then the general
        // recommendation.
        if (!installation.IsFound)
            return "请先定位 Garry's Mod";

        if (!installation.IsX64)
            return "建议先切换到 x86-64，再执行视频修复（补丁对 x86-64 更完整）";

        return "建议执行一次视频修复，可修复游戏内 HTML/视频黑屏、无声、CEF 崩溃等问题";
    }

    /// <summary>
    /// ToolPath is null only when no tool was found.
    /// </summary>
    public sealed record LaunchResult(bool Success, string Message, string? ToolPath);
}
