/*
 * Types describing an update check: UpdateManifest holds the fields of a published version, all
 * optional, and UpdateCheckResult is the outcome the app reports.
 */
namespace Valnetix.Desktop.Services;

/// <summary>Результат проверки обновления.</summary>
public sealed record UpdateCheckResult(
    string CurrentVersion,
    string LatestVersion,
    string Url,
    string? Sha256,
    string? Notes,
    bool Mandatory,
    bool Available)
{
    /// <summary>
    /// Means no update: the latest version equals the current one and Available is false.
    /// </summary>
    public static UpdateCheckResult None(string current) =>
        new(current, current, "", null, null, false, false);
}

/// <summary>Метаданные опубликованной версии.</summary>
internal sealed class UpdateManifest
{
    public bool Available { get; set; }
    public string? Version { get; set; }
    public string? Url { get; set; }
    public string? Sha256 { get; set; }
    public string? Notes { get; set; }
    public bool Mandatory { get; set; }
}
