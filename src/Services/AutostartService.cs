/*
 * Turns start-with-Windows on or off by keeping or removing one string value under the current
 * user's Run key. That value is the quoted path of the running executable. Enabling and the
 * refresh entry point both go through RefreshPath, which rewrites the value with the present path
 * each time.
 */
using System.Diagnostics;
using Microsoft.Win32;

namespace Valnetix.Desktop.Services;

/// <summary>Автозапуск приложения при входе в Windows (ключ Run текущего пользователя).</summary>
public static class AutostartService
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "valnetix-desktop";

    public static bool IsEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: false);
        // Counts as enabled only when the value exists and is a string, whatever path it holds.
        return key?.GetValue(ValueName) is string;
    }

    public static void SetEnabled(bool enabled)
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true)
                        ?? Registry.CurrentUser.CreateSubKey(RunKey);
        if (enabled)
        {
            RefreshPath(key);
            return;
        }

        key.DeleteValue(ValueName, throwOnMissingValue: false);
    }

    public static void EnsureEnabledAndRefreshPath()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true)
                        ?? Registry.CurrentUser.CreateSubKey(RunKey);
        RefreshPath(key);
    }

    private static void RefreshPath(RegistryKey key)
    {
        var exePath = Environment.ProcessPath
                      ?? Process.GetCurrentProcess().MainModule?.FileName;
        // When no executable path can be found nothing is written, so enabling can leave autostart
        // off without any error.
        if (string.IsNullOrWhiteSpace(exePath)) return;

        key.SetValue(ValueName, "\"" + exePath + "\"");
    }
}
