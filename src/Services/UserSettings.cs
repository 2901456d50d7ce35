/*
 * Persists the theme preference as a small JSON file, settings.json, in a valnetix-desktop folder under
 * local application data. The constructor creates the folder and loads the file straight away, and
 * Save rewrites the whole file. The theme is stored as lowercase text and read back through
 * ParseTheme, so unknown, blank or malformed values fall back to System.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valnetix.Desktop.Services;

public sealed class UserSettings
{
    private readonly string _path;
    /// <summary>
    /// Camel case writes the key as "theme", and case-insensitive reading still accepts "Theme".
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    public ThemePreference Theme { get; set; } = ThemePreference.System;

    public UserSettings()
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "valnetix-desktop");
        Directory.CreateDirectory(dir);
        _path = Path.Combine(dir, "settings.json");
        Load();
    }

    public void Save()
    {
        // For example, Dark is saved as a theme value of "dark".
        var blob = new Blob(Theme.ToString().ToLowerInvariant());
        var json = JsonSerializer.Serialize(blob, JsonOpts);
        // Write errors are not caught here and propagate to the caller.
        File.WriteAllText(_path, json + "\n");
    }

    private void Load()
    {
        try
        {
            if (!File.Exists(_path))
                return;

            var text = File.ReadAllText(_path);
            var s = JsonSerializer.Deserialize<Blob>(text, JsonOpts);
            // A null result or an empty value keeps the default, System.
            if (s is null || string.IsNullOrWhiteSpace(s.Theme))
                return;
            Theme = ParseTheme(s.Theme);
        }
        catch
        {
            // An unreadable file or invalid JSON resets the theme to System.
            Theme = ThemePreference.System;
        }
    }

    /// <summary>
    /// Trims and lowercases first, so " Dark " gives Dark; null or any other text gives System.
    /// </summary>
    public static ThemePreference ParseTheme(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        "light" => ThemePreference.Light,
        "dark" => ThemePreference.Dark,
        _ => ThemePreference.System
    };

    private sealed record Blob(string Theme);
}
