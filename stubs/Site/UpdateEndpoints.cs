/*
 * Stand-in for the site's update feed: the newest valnetix-desktop-<version>.zip in the Updates
 * folder (a setting, ./updates by default) is offered with its SHA-256 and served for download.
 */
using System.Security.Cryptography;

namespace Valnetix.Site;

public static class UpdateEndpoints
{
    private const string Prefix = "valnetix-desktop-";

    public static void Map(WebApplication app)
    {
        app.MapGet("/api/desktop/update", (HttpRequest http, IConfiguration config) =>
        {
            if (Newest(config) is not { } update)
                return Results.Json(new { available = false });
            using var stream = update.File.OpenRead();
            return Results.Json(new
            {
                available = true,
                version = update.Version.ToString(),
                url = $"{http.BaseUrl()}/api/desktop/update/{update.File.Name}",
                sha256 = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant(),
                notes = $"valnetix {update.Version}",
                mandatory = false,
            });
        });

        app.MapGet("/api/desktop/update/{file}", (string file, IConfiguration config) =>
            Newest(config) is { } update && update.File.Name == file
                ? Results.File(update.File.FullName, "application/zip", file)
                : Results.NotFound());
    }

    /// <summary>The zip with the highest version in the updates folder, or null when there is none.</summary>
    public static (FileInfo File, Version Version)? Newest(IConfiguration config)
    {
        var dir = new DirectoryInfo(config["Updates"] ?? "updates");
        if (!dir.Exists)
            return null;
        (FileInfo File, Version Version)? newest = null;
        foreach (var file in dir.GetFiles(Prefix + "*.zip"))
        {
            if (Version.TryParse(Path.GetFileNameWithoutExtension(file.Name)[Prefix.Length..], out var version) &&
                (newest is null || version > newest.Value.Version))
                newest = (file, version);
        }

        return newest;
    }
}
