using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;

namespace FreeExeLock;

public static class Theme
{
    private const string SettingsFile = "ui-settings.json";
    private static readonly Dictionary<string, Dictionary<string, string>> Palettes = new()
    {
        ["light"] = new() { ["Background"] = "#F6F7F9", ["Sidebar"] = "#FFFFFF", ["Foreground"] = "#1F2328", ["Muted"] = "#656D76", ["Accent"] = "#2563EB",
            ["AccentSoft"] = "#E6EEFD", ["Stroke"] = "#D0D7DE", ["Good"] = "#1A7F37", ["Danger"] = "#CF222E" },
        ["dark"] = new() { ["Background"] = "#16181D", ["Sidebar"] = "#1E2128", ["Foreground"] = "#E6E8EB", ["Muted"] = "#9AA1AB", ["Accent"] = "#6EA0FF",
            ["AccentSoft"] = "#22304A", ["Stroke"] = "#363B45", ["Good"] = "#3FB950", ["Danger"] = "#F85149" }
    };

    public static string Current { get; private set; } = "light";

    public static void Apply(string theme)
    {
        Current = theme == "dark" ? "dark" : "light";
        foreach (var (key, color) in Palettes[Current])
            Application.Current.Resources[key] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
    }

    public static Brush Brush(string key) => (Brush)Application.Current.Resources[key];

    public static string LoadPreference(string dataDirectory, string fallback)
    {
        try
        {
            var theme = JsonSerializer.Deserialize<Preference>(File.ReadAllBytes(Path.Combine(dataDirectory, SettingsFile)))?.Theme;
            return theme is "light" or "dark" ? theme : fallback;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return fallback; }
    }

    public static void SavePreference(string dataDirectory)
    {
        Directory.CreateDirectory(dataDirectory);
        File.WriteAllBytes(Path.Combine(dataDirectory, SettingsFile), JsonSerializer.SerializeToUtf8Bytes(new Preference(Current)));
    }

    private sealed record Preference(string Theme);
}
