/*
 * Payload of the DesktopUpdateAvailable push; Version stays empty when the server leaves it out.
 */
namespace Valnetix.Desktop.Services;

/// <summary>
/// Push-событие сервера о готовом обновлении.
/// </summary>
public sealed class DesktopUpdateAvailableEvent
{
    public string Version { get; set; } = "";

    public string? Notes { get; set; }

    public bool Mandatory { get; set; }

    public string? Url { get; set; }
}
