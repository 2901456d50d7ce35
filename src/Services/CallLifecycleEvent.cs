/*
 * Shared payload for the CallAccepted and CallCancelled pushes. DesktopHubClient deserializes both
 * into it case-insensitively, so fields the server leaves out stay null, false or default.
 */
namespace Valnetix.Desktop.Services;

public sealed class CallLifecycleEvent
{
    public Guid CallId { get; set; }
    public string? MeetingUrl { get; set; }
    public string? OwnerToken { get; set; }
    public string? Reason { get; set; }
    public DateTimeOffset? At { get; set; }

    /// <summary>Собеседник исходящего звонка (для локальной журнал-записи).</summary>
    public Guid? PeerAccountId { get; set; }

    public string? PeerDisplayName { get; set; }

    /// <summary>Пропущенный входящий или короткий исходящий без ответа.</summary>
    public bool Missed { get; set; }
}
