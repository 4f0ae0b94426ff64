/*
 * Mutable launcher options; display mode and resolution defaults are stored as display text, while
 * skip intro, auto-minimize and direct connect start enabled.
 */
namespace GardaNo.Models;

public sealed class LauncherSettings
{
    public string? ManualGamePath { get; set; }
    public string DisplayMode { get; set; } = "无边框窗口";
    public string Resolution { get; set; } = "默认（由游戏内决定）";
    public bool EnableConsole { get; set; }
    public bool SkipIntro { get; set; } = true;
    public bool AutoMinimizeOnLaunch { get; set; } = true;
    public bool AutoOpenCollection { get; set; }

    public bool DirectConnect { get; set; } = true;
    public string CustomArguments { get; set; } = string.Empty;
}
