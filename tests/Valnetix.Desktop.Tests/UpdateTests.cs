/*
 * Update jobs: CheckAsync against the site's update feed, the version rule it rests on, and
 * ApplyAsync refusing a download whose checksum differs or writing the restart script.
 */
using System.ComponentModel;
using System.IO.Compression;
using System.Security.Cryptography;
using Valnetix.Desktop.Services;
using Xunit;

namespace Valnetix.Desktop.Tests;

[Collection("site")]
public sealed class UpdateTests(SiteFixture site) : IDisposable
{
    /// <summary>
    /// Writes valnetix-desktop-&lt;version&gt;.zip, holding one empty entry, into the folder the
    /// site's update feed reads.
    /// </summary>
    private string Publish(string version)
    {
        var path = Path.Combine(site.UpdatesDir, $"valnetix-desktop-{version}.zip");
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            zip.CreateEntry("Valnetix.Desktop.exe");
        return path;
    }

    /// <summary>
    /// xUnit builds this class anew for each test and disposes it afterwards, so no zip from one
    /// test shows up in the next.
    /// </summary>
    public void Dispose()
    {
        foreach (var file in Directory.GetFiles(site.UpdatesDir))
            File.Delete(file);
    }

    [Fact]
    public async Task Check_ReportsNewerZipWithChecksum_AndIgnoresOlder()
    {
        using var updates = new AppUpdateService(site.Config);
        var older = Publish("0.9.9");
        // An older zip alone gives no update.
        Assert.False((await updates.CheckAsync()).Available);

        var newer = Publish("1.10.0");
        var update = await updates.CheckAsync();

        Assert.True(update.Available);
        Assert.Equal("1.10.0", update.LatestVersion);
        Assert.Equal(AppUpdateService.CurrentVersion, update.CurrentVersion);
        // The checksum is the lowercase hex SHA-256 of the zip's bytes.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(newer))).ToLowerInvariant(), update.Sha256);
        // Checking removes no zip from the folder.
        Assert.True(File.Exists(older));
    }

    /// <summary>
    /// Only the sign is checked. "1.10.0" beats "1.9.9" because 10 &gt; 9, where an ordinal string
    /// compare would rank it lower; a missing part counts as 0; "1.2.0-beta" loses to "1.2.1" on 0
    /// &lt; 1.
    /// </summary>
    [Theory]
    [InlineData("1.10.0", "1.9.9", 1)]
    [InlineData("1.2", "1.2.0", 0)]
    [InlineData("1.2.0-beta", "1.2.1", -1)]
    public void CompareSemVer_ComparesNumericParts(string a, string b, int expected) =>
        Assert.Equal(expected, Math.Sign(AppUpdateService.CompareSemVer(a, b)));

    [Fact]
    public async Task Apply_RefusesDownloadWhoseChecksumDiffers()
    {
        using var updates = new AppUpdateService(site.Config);
        Publish("2.0.0");
        // A checksum of the same length but a different value, so only the comparison fails.
        var update = await updates.CheckAsync() with { Sha256 = new string('0', 64) };

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => updates.ApplyAsync(update));
        // Russian for "the checksum did not match; the update was cancelled."
        Assert.Equal("Контрольная сумма не совпала. Обновление отменено.", ex.Message);
    }

    [Fact]
    public async Task Apply_WritesRestartScriptThatKeepsNonAsciiPaths()
    {
        using var updates = new AppUpdateService(site.Config);
        Publish("2.0.0");
        var update = await updates.CheckAsync();

        // There is no cmd.exe here, so starting the written script fails.
        try { await updates.ApplyAsync(update); }
        catch (Win32Exception) { }

        // This path runs through the Cyrillic folder from SiteFixture, so the check below fails if
        // the script mangles non-ASCII paths.
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "valnetix-desktop", "updates");
        var script = await File.ReadAllTextAsync(Path.Combine(root, "apply-update.cmd"));
        // The unpacked update waits in a folder named after its version.
        Assert.Contains(Path.Combine(root, "pending-2.0.0"), script);
    }
}
