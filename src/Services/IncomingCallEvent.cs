/*
 * Data shapes for the IncomingCall push. DesktopHubClient fills them from the JSON payload using
 * case-insensitive property names, and Caller stays null when the payload has no caller object.
 */
using System.Text.Json.Serialization;

namespace Valnetix.Desktop.Services;

/// <summary>
/// Payload sent by the server via SignalR <c>IncomingCall</c> event.
/// </summary>
public sealed class IncomingCallEvent
{
    public Guid CallId { get; set; }

    public string? ShareUrl { get; set; }

    public string? CallJoinToken { get; set; }

    public DateTimeOffset RingExpiresAt { get; set; }

    public CallerDto? Caller { get; set; }
}

public sealed class CallerDto
{
    public Guid AccountId { get; set; }
    public string DisplayName { get; set; } = "";
    public string Email { get; set; } = "";
}
