/*
 * Persists launcher settings as indented JSON and appends timestamped lines to a log, both in a
 * GardaNo folder under local application data.
 */
using System.IO;
using System.Text.Json;
using GardaNo.Models;

namespace GardaNo.Services;

public static class SettingsService
{
    private static readonly string DataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GardaNo");
    private static readonly string SettingsPath = Path.Combine(DataFolder, "settings.json");
    public static readonly string LogPath = Path.Combine(DataFolder, "launcher.log");

    public static LauncherSettings Load()
    {
        try
        {
            // A missing, unreadable or invalid file, or JSON that deserializes to null, yields
            // default settings, so a corrupt file does not stop loading.
            if (!File.Exists(SettingsPath)) return new LauncherSettings();
            return JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(SettingsPath)) ?? new LauncherSettings();
        }
        catch
        {
            return new LauncherSettings();
        }
    }

    public static void Save(LauncherSettings settings)
    {
        // Unlike Load and Log, Save lets write errors reach the caller, and it writes the log line
        // only after the file is saved.
        Directory.CreateDirectory(DataFolder);
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
        Log("设置已保存");
    }

    public static void Log(string message)
    {
        try
        {
            Directory.CreateDirectory(DataFolder);
            // Each line is prefixed with the local time in yyyy-MM-dd HH:mm:ss form.
            File.AppendAllText(LogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}");
        }
        catch
        {
            // Logging must never stop launching or validation.
        }
    }

    public static string ReadLog()
    {
        try
        {
            // Returns a placeholder text when no log exists and an error text on failure, so
            // callers always get a string.
            return File.Exists(LogPath) ? File.ReadAllText(LogPath) : "暂时没有日志。";
        }
        catch (Exception ex)
        {
            return "读取日志失败：" + ex.Message;
        }
    }
}
