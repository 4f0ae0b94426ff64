/*
 * Hosts the launcher window. Settings are loaded once into a field that also serves as the data
 * context, and the located installation is kept in a second field that the button handlers pass to
 * the launcher, branch-switcher and patch-tool services. RefreshGame rebuilds that installation
 * from the manual path and rewrites the status texts. It runs at startup, after a folder is picked
 * and after a branch switch. Settings are saved on close, after a folder is picked and before each
 * launch.
 */
using System.ComponentModel;
using System.Windows;
using Microsoft.Win32;
using GardaNo.Models;
using GardaNo.Services;

namespace GardaNo;

public partial class MainWindow : Window
{
    private readonly LauncherSettings _settings = SettingsService.Load();
    /// <summary>
    /// Starts as an installation with no paths that is not x64. The constructor replaces it through
    /// RefreshGame before any handler can run.
    /// </summary>
    private GameInstallation _installation = new(null, null, false);

    public MainWindow()
    {
        InitializeComponent();
        // XAML bindings resolve against this settings object, so edits in the window change
        // _settings directly, and the next save writes them.
        DataContext = _settings;
        RefreshGame();
    }

    /// <summary>
    /// Locates the game again and shows its path, branch and the video-fix status.
    /// </summary>
    private void RefreshGame()
    {
        // The manual path from settings, possibly unset, is the only input. The result replaces
        // the installation that every handler below uses.
        _installation = GmodLocator.Locate(_settings.ManualGamePath);
        GamePathText.Text = _installation.IsFound ? "游戏目录：" + _installation.GamePath : "未找到 Garry's Mod，请手动选择游戏目录";
        X64Text.Text = _installation.IsX64 ? "当前分支：x86-64" : "当前分支：32 位";
        PatchStatusText.Text = GmodPatchToolService.GetStatusText();
        PatchHintText.Text = GmodPatchToolService.GetPatchHint(_installation);
        // The patch button follows only the tool's availability, not whether the game was found;
        // the hint text above covers that case.
        PatchButton.IsEnabled = GmodPatchToolService.IsAvailable;
    }

    private void Window_SourceInitialized(object? sender, EventArgs e) => WindowAppearance.ApplyRoundedCorners(this);

    /// <summary>
    /// Passes true only when minimized, so restoring the window passes false.
    /// </summary>
    private void Window_StateChanged(object? sender, EventArgs e) =>
        WindowAppearance.OptimizeBackgroundResources(WindowState == WindowState.Minimized);

    private void Window_Closing(object? sender, CancelEventArgs e) => SettingsService.Save(_settings);

    private void ChooseGameFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "选择 GarrysMod 游戏目录" };
        // Cancelling leaves the stored path and the located installation unchanged.
        if (dialog.ShowDialog(this) != true) return;

        _settings.ManualGamePath = dialog.FolderName;
        // Saved right away rather than waiting for Window_Closing.
        SettingsService.Save(_settings);
        RefreshGame();
    }

    private void Launch_Click(object sender, RoutedEventArgs e)
    {
        // Saving before launching keeps the stored options equal to those the game is started
        // with.
        SettingsService.Save(_settings);
        GameLauncher.Launch(_installation, _settings);
        if (_settings.AutoOpenCollection) GameLauncher.OpenCollection();
        // Setting WindowState here also raises StateChanged, so Window_StateChanged runs for this
        // minimize too.
        if (_settings.AutoMinimizeOnLaunch) WindowState = WindowState.Minimized;
    }

    private void ValidateFiles_Click(object sender, RoutedEventArgs e) => GameLauncher.ValidateFiles();

    /// <summary>
    /// An async void method, as an event handler must be. RefreshGame waits until the switch task
    /// finishes, so the branch label reads the edited manifest.
    /// </summary>
    private async void SwitchToX64_Click(object sender, RoutedEventArgs e)
    {
        var result = await SteamBranchSwitcher.SwitchToX64Async(_installation);
        MessageBox.Show(this, result.Message, "切换到 x86-64");
        RefreshGame();
    }

    /// <summary>
    /// Runs as administrator, since the game folder is usually under Program Files.
    /// </summary>
    private void Patch_Click(object sender, RoutedEventArgs e)
    {
        var result = GmodPatchToolService.Launch(runAsAdmin: true);
        MessageBox.Show(this, result.Message, GmodPatchToolService.ToolDisplayName);
    }

    private void OpenToolFolder_Click(object sender, RoutedEventArgs e) => GmodPatchToolService.OpenToolFolder();

    private void HelpVideo_Click(object sender, RoutedEventArgs e) => GameLauncher.OpenUrl(GmodPatchToolService.HelpUrl);

    private void ToolPage_Click(object sender, RoutedEventArgs e) => GameLauncher.OpenUrl(GmodPatchToolService.ToolPageUrl);

    private void Collection_Click(object sender, RoutedEventArgs e) => GameLauncher.OpenCollection();

    private void Website_Click(object sender, RoutedEventArgs e) => GameLauncher.OpenUrl(GameLauncher.WebsiteUrl);

    private void Support_Click(object sender, RoutedEventArgs e) => GameLauncher.OpenUrl(GameLauncher.SupportUrl);

    private void QqGroup_Click(object sender, RoutedEventArgs e) => GameLauncher.OpenUrl(GameLauncher.QqGroupUrl);

    private void ShowLog_Click(object sender, RoutedEventArgs e)
    {
        // Reads the whole log again on each click, then scrolls so the newest lines at the end are
        // visible.
        LogBox.Text = SettingsService.ReadLog();
        LogBox.ScrollToEnd();
    }
}
