/*
 * Checks the site for a newer desktop build and installs it. CheckAsync fetches the update
 * manifest and compares its version with the running assembly's. ApplyAsync takes the resulting
 * UpdateCheckResult, downloads the zip, checks its hash if one was given and extracts it. It then
 * writes and launches a cmd script that copies the new files over the install folder and starts
 * the app again. ApplyAsync does not close the app; the script copies nothing while a process with
 * the executable's name is running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Valnetix.Desktop.Services;

/// <summary>Проверка и установка обновлений с сайта.</summary>
public sealed class AppUpdateService : IDisposable
{
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    private readonly AppConfig _config;
    private readonly HttpClient _http;

    public AppUpdateService(AppConfig config)
    {
        _config = config;
        _http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
    }

    public static string CurrentVersion
    {
        get
        {
            var v = Assembly.GetExecutingAssembly().GetName().Version;
            return v is not null ? $"{v.Major}.{v.Minor}.{v.Build}" : "0.0.0";
        }
    }

    public async Task<UpdateCheckResult> CheckAsync(CancellationToken ct = default)
    {
        var baseUrl = _config.SiteBaseUrl.TrimEnd('/');
        // _http has no base address, so the full URL is built here; a failure status throws
        // HttpRequestException.
        using var res = await _http.GetAsync(baseUrl + "/api/desktop/update", ct);
        res.EnsureSuccessStatusCode();
        var payload = await res.Content.ReadFromJsonAsync<UpdateManifest>(JsonOpts, ct)
                      ?? new UpdateManifest();
        if (!payload.Available || string.IsNullOrWhiteSpace(payload.Version) || string.IsNullOrWhiteSpace(payload.Url))
            return UpdateCheckResult.None(CurrentVersion);

        // Only a strictly newer manifest version counts, so an equal or older one reports no
        // update.
        var cmp = CompareSemVer(payload.Version!, CurrentVersion);
        if (cmp <= 0)
            return UpdateCheckResult.None(CurrentVersion);

        return new UpdateCheckResult(
            CurrentVersion: CurrentVersion,
            LatestVersion: payload.Version!,
            Url: payload.Url!,
            Sha256: payload.Sha256,
            Notes: payload.Notes,
            Mandatory: payload.Mandatory,
            Available: true);
    }

    public async Task ApplyAsync(UpdateCheckResult update, IProgress<string>? progress = null, CancellationToken ct = default)
    {
        if (!update.Available)
            throw new InvalidOperationException("Обновление недоступно.");

        var root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "valnetix-desktop",
            "updates");
        Directory.CreateDirectory(root);
        var zipPath = Path.Combine(root, $"valnetix-desktop-{update.LatestVersion}.zip");
        var extractDir = Path.Combine(root, $"pending-{update.LatestVersion}");

        progress?.Report("Скачивание…");
        await DownloadAsync(update.Url, zipPath, ct);

        // A missing hash skips verification. Sha256FileAsync gives lowercase hex, and the
        // comparison ignores case, so the manifest may use either case.
        if (!string.IsNullOrWhiteSpace(update.Sha256))
        {
            progress?.Report("Проверка…");
            var actual = await Sha256FileAsync(zipPath, ct);
            if (!actual.Equals(update.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Контрольная сумма не совпала. Обновление отменено.");
        }

        progress?.Report("Распаковка…");
        // A leftover folder from an earlier attempt is removed because extraction without
        // overwrite fails on existing files.
        if (Directory.Exists(extractDir))
            Directory.Delete(extractDir, recursive: true);
        ZipFile.ExtractToDirectory(zipPath, extractDir);

        var sourceDir = extractDir;
        // If the archive holds a single top-level folder, its contents are copied instead of the
        // folder itself.
        var entries = Directory.GetFileSystemEntries(extractDir);
        if (entries.Length == 1 && Directory.Exists(entries[0]))
            sourceDir = entries[0];

        var appDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var exeName = "Valnetix.Desktop.exe";
        var script = Path.Combine(root, "apply-update.cmd");
        var logFile = Path.Combine(root, "apply-update.log");
        var targetExe = Path.Combine(appDir, exeName);

        var lines = new System.Text.StringBuilder();
        lines.AppendLine("@echo off");
        // cmd reads the lines after this one as UTF-8, so paths keep every character.
        lines.AppendLine("chcp 65001 >nul");
        lines.AppendLine("setlocal");
        lines.AppendLine($"echo apply %DATE% %TIME%>>\"{EscapeCmdPath(logFile)}\"");
        lines.AppendLine("timeout /t 2 /nobreak >nul");
        lines.AppendLine(":wait");
        // find sets errorlevel 0 when the process is listed, so "if not errorlevel 1" loops every
        // second until the app has exited.
        lines.AppendLine($"tasklist /FI \"IMAGENAME eq {exeName}\" | find /I \"{exeName}\" >nul");
        lines.AppendLine("if not errorlevel 1 (");
        lines.AppendLine("  timeout /t 1 /nobreak >nul");
        lines.AppendLine("  goto wait");
        lines.AppendLine(")");
        // /E copies subfolders, /Y overwrites without asking, /I treats the target as a folder,
        // and output goes to the log.
        lines.AppendLine($"xcopy /E /Y /Q /I \"{EscapeCmdPath(sourceDir)}\\*\" \"{EscapeCmdPath(appDir)}\\\" >>\"{EscapeCmdPath(logFile)}\" 2>&1");
        lines.AppendLine($"start \"\" \"{EscapeCmdPath(targetExe)}\"");
        lines.AppendLine("endlocal");

        // Written without a byte-order mark, which cmd would read as part of the first command.
        await File.WriteAllTextAsync(script, lines.ToString(), new System.Text.UTF8Encoding(false), ct);

        progress?.Report("Перезапуск…");
        Process.Start(new ProcessStartInfo
        {
            FileName = script,
            UseShellExecute = true,
            WorkingDirectory = root,
            WindowStyle = ProcessWindowStyle.Hidden,
        });
    }

    private async Task DownloadAsync(string url, string dest, CancellationToken ct)
    {
        // The download streams straight into the file instead of being buffered in memory.
        using var res = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        res.EnsureSuccessStatusCode();
        await using var input = await res.Content.ReadAsStreamAsync(ct);
        await using var output = File.Create(dest);
        await input.CopyToAsync(output, ct);
    }

    private static async Task<string> Sha256FileAsync(string path, CancellationToken ct)
    {
        await using var stream = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(stream, ct);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Compares numeric parts in order, reading only the leading digits of each part and padding
    /// missing parts with 0. For example, "1.10.0-beta" gives [1,10,0,0], which beats "1.9" at 10
    /// &gt; 9, and "1.2" equals "1.2.0".
    /// </summary>
    public static int CompareSemVer(string a, string b)
    {
        static int[] Parts(string v) =>
            v.Split(new[] { '.', '-' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(static part =>
                {
                    var digits = new string(part.TakeWhile(char.IsDigit).ToArray());
                    return int.TryParse(digits, out var n) ? n : 0;
                })
                .ToArray();

        var pa = Parts(a);
        var pb = Parts(b);
        var n = Math.Max(pa.Length, pb.Length);
        for (var i = 0; i < n; i++)
        {
            var x = i < pa.Length ? pa[i] : 0;
            var y = i < pb.Length ? pb[i] : 0;
            if (x != y)
                return x.CompareTo(y);
        }

        return 0;
    }

    /// <summary>Экранирование спецсимволов в путях .cmd: в кавычках особый только %.</summary>
    internal static string EscapeCmdPath(string path) =>
        path.Replace("%", "%%");

    public void Dispose() => _http.Dispose();
}
