/*
 * Reads the site base address from appsettings.json in the application folder. It falls back to
 * the built-in default when the file is missing, unreadable or malformed, or when its SiteBaseUrl
 * is blank.
 */
using System;
using System.IO;
using System.Text.Json;

namespace Valnetix.Desktop.Services;

/// <summary>Настройки берём из appsettings.json рядом с exe (или зашиты по умолчанию).</summary>
public sealed class AppConfig
{
    public string SiteBaseUrl { get; init; } = "https://valnetix.example";

    public static AppConfig Load()
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
            if (File.Exists(path))
            {
                var cfg = JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(path), new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                });
                // A file holding only other keys keeps the default SiteBaseUrl through the
                // initializer, which still passes this check.
                if (cfg is not null && !string.IsNullOrWhiteSpace(cfg.SiteBaseUrl))
                    return cfg;
            }
        }
        catch
        {
            // ignore
        }

        return new AppConfig();
    }
}
