/*
 * Wraps the desktop's HTTP calls to the site. Each public method builds a relative path and an
 * optional anonymous JSON body and passes them to SendAsync. It then hands the response to
 * ReadRequiredAsync, ReadAsync or EnsureOkAsync, which turn it into a typed result or an
 * ApiException. The shared SessionStore supplies the device id sent when a login starts and the
 * token that SendAsync attaches to authenticated requests. Authenticated calls throw before any
 * network traffic until a token is stored, and LoginAsync is the only method here that saves one.
 * The classes after ApiClient are the JSON shapes of the responses.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Valnetix.Desktop.Services;

public sealed class ApiClient : IDisposable
{
    /// <summary>
    /// Case-insensitive matching lets camelCase server fields such as "token" fill the PascalCase
    /// properties of the response classes.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    private readonly HttpClient _http;
    private readonly SessionStore _session;

    public ApiClient(AppConfig config, SessionStore session)
    {
        _session = session;
        // The base address is forced to end in exactly one slash because relative paths like
        // "api/contacts" replace the last segment of a base that lacks one, so a site under a
        // sub-path would lose that segment. The 30-second timeout covers every call through this
        // client.
        _http = new HttpClient
        {
            BaseAddress = new Uri(config.SiteBaseUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(30),
        };
    }

    public void Dispose() => _http.Dispose();

    /// <summary>
    /// The body is read before the status check so a server-supplied error text can go into the
    /// ApiException. A success is accepted only with a non-blank token and an account.
    /// </summary>
    public async Task<LoginResult> LoginAsync(string email, string password, CancellationToken ct = default)
    {
        var res = await SendAsync(HttpMethod.Post, "api/desktop/login", new
        {
            email,
            password,
            deviceId = _session.DeviceId,
        }, auth: false, ct);
        var body = await ReadAsync<LoginResult>(res, ct);
        if (!res.IsSuccessStatusCode)
            throw new ApiException(body?.Error ?? $"Ошибка входа ({(int)res.StatusCode})", (int)res.StatusCode);
        if (string.IsNullOrWhiteSpace(body?.Token) || body.Account is null)
            throw new ApiException("Пустой ответ сервера.", (int)res.StatusCode);
        // Saving comes after both checks, so a rejected or empty reply never reaches the session
        // store.
        _session.Save(body.Token, body.Account.Id, body.Account.Email, body.Account.DisplayName);
        return body;
    }

    /// <summary>Вход без пароля — подтверждение через браузер (device flow).</summary>
    public async Task<WebLoginStart> StartWebLoginAsync(CancellationToken ct = default)
    {
        // Sent without a token because it starts a login; a failure status or a null body becomes
        // an ApiException in ReadRequiredAsync.
        var res = await SendAsync(HttpMethod.Post, "api/desktop/auth/start", new { deviceId = _session.DeviceId }, auth: false, ct);
        return await ReadRequiredAsync<WebLoginStart>(res, ct);
    }

    /// <summary>
    /// Maps one poll response to a status instead of throwing for the expected states: 202 always
    /// reports "pending", and 403 and 410 are returned as results; any other failure throws. Unlike
    /// LoginAsync it saves nothing, so the returned Token and Account are left to the caller.
    /// </summary>
    public async Task<WebLoginPoll> PollWebLoginAsync(string deviceCode, CancellationToken ct = default)
    {
        var res = await SendAsync(HttpMethod.Post, "api/desktop/auth/poll", new { deviceCode }, auth: false, ct);
        // An empty or non-JSON body yields a fresh object: a bare 202 starts with Status
        // "pending", while a bare 403 starts with Status null so the mapping below can fill it.
        var body = await ReadAsync<WebLoginPoll>(res, ct) ?? new WebLoginPoll { Status = res.IsSuccessStatusCode ? "pending" : null };
        if (res.StatusCode == System.Net.HttpStatusCode.Accepted)
            body.Status = "pending";
        if (!res.IsSuccessStatusCode &&
            res.StatusCode is not System.Net.HttpStatusCode.Accepted &&
            (int)res.StatusCode is not 403 and not 410)
        {
            throw new ApiException(body.Error ?? $"Ошибка ({(int)res.StatusCode})", (int)res.StatusCode);
        }

        // A status sent by the server wins. For example, 410 with body {"error":"x"} skips the
        // throw, has no Status, and returns Status "expired" with Error "x".
        if ((int)res.StatusCode is 403 or 410 && body.Status is null)
        {
            body.Status = res.StatusCode == System.Net.HttpStatusCode.Forbidden ? "denied" : "expired";
        }

        return body;
    }

    /// <summary>
    /// Requires a stored token like every authenticated call, but the response status is not
    /// inspected, so only a missing token, transport failures or the timeout raise.
    /// </summary>
    public Task LogoutAsync(CancellationToken ct = default) =>
        SendAsync(HttpMethod.Post, "api/desktop/logout", null, auth: true, ct);

    public async Task HeartbeatAsync(CancellationToken ct = default)
    {
        var res = await SendAsync(HttpMethod.Post, "api/desktop/heartbeat", null, auth: true, ct);
        // Only the status matters here; a failure throws with the server's error text when it sent
        // one.
        await EnsureOkAsync(res, ct);
    }

    public async Task<ContactsPayload> GetContactsAsync(CancellationToken ct = default)
    {
        var res = await SendAsync(HttpMethod.Get, "api/contacts", null, auth: true, ct);
        return await ReadRequiredAsync<ContactsPayload>(res, ct);
    }

    public async Task<PresencePayload> GetPresenceAsync(CancellationToken ct = default)
    {
        var res = await SendAsync(HttpMethod.Get, "api/desktop/presence", null, auth: true, ct);
        return await ReadRequiredAsync<PresencePayload>(res, ct);
    }

    public async Task<PresencePayload> SetPresenceAsync(string status, CancellationToken ct = default)
    {
        // PUT to the same path that GetPresenceAsync reads; the presence the server returns after
        // the change is handed back.
        var res = await SendAsync(HttpMethod.Put, "api/desktop/presence", new { status }, auth: true, ct);
        return await ReadRequiredAsync<PresencePayload>(res, ct);
    }

    public async Task RequestContactAsync(string email, CancellationToken ct = default)
    {
        // The request, accept, reject and remove calls share this shape: an authenticated POST
        // with no result, where a failure status becomes an ApiException through EnsureOkAsync.
        var res = await SendAsync(HttpMethod.Post, "api/contacts/request", new { email }, auth: true, ct);
        await EnsureOkAsync(res, ct);
    }

    public async Task AcceptRequestAsync(Guid requestId, CancellationToken ct = default)
    {
        // The D format writes the Guid as hyphenated hex groups without braces, which is the form
        // placed in the path.
        var res = await SendAsync(HttpMethod.Post, $"api/contacts/{requestId:D}/accept", null, auth: true, ct);
        await EnsureOkAsync(res, ct);
    }

    public async Task RejectRequestAsync(Guid requestId, CancellationToken ct = default)
    {
        var res = await SendAsync(HttpMethod.Post, $"api/contacts/{requestId:D}/reject", null, auth: true, ct);
        await EnsureOkAsync(res, ct);
    }

    public async Task RemoveContactAsync(Guid accountId, CancellationToken ct = default)
    {
        var res = await SendAsync(HttpMethod.Post, $"api/contacts/{accountId:D}/remove", null, auth: true, ct);
        await EnsureOkAsync(res, ct);
    }

    public async Task<IReadOnlyList<ChatMessageDto>> GetMessagesAsync(Guid peerAccountId, CancellationToken ct = default)
    {
        var res = await SendAsync(HttpMethod.Get, $"api/desktop/messages/{peerAccountId:D}", null, auth: true, ct);
        var payload = await ReadRequiredAsync<ChatMessagesPayload>(res, ct);
        // An explicit JSON null for messages overrides the property initializer, so an empty list
        // is returned in that case.
        return payload.Messages ?? [];
    }

    public async Task<ChatMessageDto> SendMessageAsync(Guid toAccountId, string body, CancellationToken ct = default)
    {
        var res = await SendAsync(HttpMethod.Post, "api/desktop/messages", new
        {
            toAccountId,
            body,
        }, auth: true, ct);
        return await ReadRequiredAsync<ChatMessageDto>(res, ct);
    }

    public async Task<StartCallResult> StartCallAsync(
        Guid contactAccountId,
        string kind = "sfu",
        CancellationToken ct = default)
    {
        // The call length is fixed at 1 here, while StartGroupCallAsync and CreateRoomAsync let
        // the caller choose it (defaults 1 and 4).
        var res = await SendAsync(HttpMethod.Post, "api/calls", new
        {
            contactAccountId,
            kind,
            hours = 1,
        }, auth: true, ct);
        return await ReadRequiredAsync<StartCallResult>(res, ct);
    }

    public async Task<StartGroupCallResult> StartGroupCallAsync(
        IReadOnlyList<Guid> contactAccountIds,
        string kind = "sfu",
        int hours = 1,
        string? title = null,
        string? roomSlug = null,
        CancellationToken ct = default)
    {
        // A null title or roomSlug is still sent, as a JSON null field.
        var res = await SendAsync(HttpMethod.Post, "api/calls/group", new
        {
            contactAccountIds,
            kind,
            hours,
            title,
            roomSlug,
        }, auth: true, ct);
        return await ReadRequiredAsync<StartGroupCallResult>(res, ct);
    }

    public async Task<CreateRoomResult> CreateRoomAsync(
        string? title = null,
        string kind = "sfu",
        int hours = 4,
        CancellationToken ct = default)
    {
        var res = await SendAsync(HttpMethod.Post, "api/rooms", new
        {
            title,
            kind,
            hours,
        }, auth: true, ct);
        var room = await ReadRequiredAsync<CreateRoomResult>(res, ct);
        // When the server omits MeetingUrl, one is built from the share link plus an owner
        // fragment. For example, ShareUrl ".../r/abc" with OwnerToken "t+1" gives
        // ".../r/abc#owner=t%2B1". Without both a share link and a token, MeetingUrl stays as
        // received.
        if (string.IsNullOrWhiteSpace(room.MeetingUrl) && !string.IsNullOrWhiteSpace(room.ShareUrl) &&
            !string.IsNullOrWhiteSpace(room.OwnerToken))
        {
            room.MeetingUrl = room.ShareUrl + "#owner=" + Uri.EscapeDataString(room.OwnerToken!);
        }

        return room;
    }

    public async Task<JoinRoomResult> JoinRoomAsync(string urlOrSlug, CancellationToken ct = default)
    {
        // The text is sent unchanged, whether it is a full link or a bare slug.
        var res = await SendAsync(HttpMethod.Post, "api/desktop/rooms/join", new { urlOrSlug }, auth: true, ct);
        return await ReadRequiredAsync<JoinRoomResult>(res, ct);
    }

    public async Task<AcceptCallResult> AcceptCallAsync(Guid callId, CancellationToken ct = default)
    {
        // Unlike decline, cancel and hangup, accepting returns data: the meeting URL and a join
        // token for the call.
        var res = await SendAsync(HttpMethod.Post, $"api/calls/{callId:D}/accept", null, auth: true, ct);
        return await ReadRequiredAsync<AcceptCallResult>(res, ct);
    }

    public async Task DeclineCallAsync(Guid callId, CancellationToken ct = default)
    {
        var res = await SendAsync(HttpMethod.Post, $"api/calls/{callId:D}/decline", null, auth: true, ct);
        await EnsureOkAsync(res, ct);
    }

    public async Task CancelCallAsync(Guid callId, CancellationToken ct = default)
    {
        var res = await SendAsync(HttpMethod.Post, $"api/calls/{callId:D}/cancel", null, auth: true, ct);
        await EnsureOkAsync(res, ct);
    }

    public async Task HangupCallAsync(Guid callId, CancellationToken ct = default)
    {
        var res = await SendAsync(HttpMethod.Post, $"api/calls/{callId:D}/hangup", null, auth: true, ct);
        await EnsureOkAsync(res, ct);
    }

    /// <summary>
    /// For authenticated calls this requires a non-blank token, and without one it throws
    /// ApiException with status 401 before touching the network. The token then goes both into a
    /// Bearer Authorization header and under the DesktopHeaders.Token header name. A null body
    /// sends no content. The response comes back unread, and error statuses do not throw here, so
    /// each caller chooses how to read it.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(
        HttpMethod method,
        string path,
        object? body,
        bool auth,
        CancellationToken ct)
    {
        using var req = new HttpRequestMessage(method, path);
        if (auth)
        {
            if (string.IsNullOrWhiteSpace(_session.Token))
                throw new ApiException("Нужен вход.", 401);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _session.Token);
            // TryAddWithoutValidation skips header-format checks, so the token is added exactly as
            // stored.
            req.Headers.TryAddWithoutValidation(DesktopHeaders.Token, _session.Token);
        }

        if (body is not null)
            req.Content = JsonContent.Create(body);

        return await _http.SendAsync(req, ct);
    }

    /// <summary>The body as T, or null when it is empty or no JSON, so that callers report the status.</summary>
    private static async Task<T?> ReadAsync<T>(HttpResponseMessage res, CancellationToken ct)
    {
        // Only JsonException is caught, which covers an empty body; read failures and cancellation
        // still propagate. For reference types the default returned is null.
        try
        {
            return await JsonSerializer.DeserializeAsync<T>(await res.Content.ReadAsStreamAsync(ct), JsonOpts, ct);
        }
        catch (JsonException)
        {
            return default;
        }
    }

    /// <summary>
    /// The whole body is read as text first so the same string can be parsed either as an error or
    /// as T. A failure status always throws ApiException, with the server's error text if it parses
    /// and a generic message with the status code otherwise. On success, a JSON null throws
    /// ApiException, while malformed JSON throws JsonException from the deserializer.
    /// </summary>
    private static async Task<T> ReadRequiredAsync<T>(HttpResponseMessage res, CancellationToken ct)
    {
        var json = await res.Content.ReadAsStringAsync(ct);
        if (!res.IsSuccessStatusCode)
        {
            string? err = null;
            try
            {
                err = JsonSerializer.Deserialize<ErrorBody>(json, JsonOpts)?.Error;
            }
            catch
            {
                // ignore parse errors
            }

            throw new ApiException(err ?? $"Ошибка ({(int)res.StatusCode})", (int)res.StatusCode);
        }

        var body = JsonSerializer.Deserialize<T>(json, JsonOpts);
        if (body is null)
            throw new ApiException("Пустой ответ сервера.", (int)res.StatusCode);
        return body;
    }

    private static async Task EnsureOkAsync(HttpResponseMessage res, CancellationToken ct)
    {
        // A successful response body is never read.
        if (res.IsSuccessStatusCode)
            return;
        var body = await ReadAsync<ErrorBody>(res, ct);
        throw new ApiException(body?.Error ?? $"Ошибка ({(int)res.StatusCode})", (int)res.StatusCode);
    }
}

public sealed class ApiException(string message, int statusCode) : Exception(message)
{
    /// <summary>
    /// The HTTP status of the failed response, or 401 when SendAsync found no stored token.
    /// </summary>
    public int StatusCode { get; } = statusCode;
}

/// <summary>
/// Used only to pull the error field out of failure bodies.
/// </summary>
public sealed class ErrorBody : IApiError
{
    public string? Error { get; set; }
}

public sealed class LoginResult : IApiError
{
    public bool Ok { get; set; }
    public string? Token { get; set; }
    public string? DeviceId { get; set; }
    public AccountDto? Account { get; set; }
    public string? Error { get; set; }
}

/// <summary>
/// The initializers stand when the server omits a field: Interval 2, ExpiresIn 600, and empty
/// strings for the codes and URI.
/// </summary>
public sealed class WebLoginStart : IApiError
{
    public string DeviceCode { get; set; } = "";
    public string UserCode { get; set; } = "";
    public string VerificationUri { get; set; } = "";
    public int Interval { get; set; } = 2;
    public int ExpiresIn { get; set; } = 600;
    public string? Error { get; set; }
}

public sealed class WebLoginPoll : IApiError
{
    /// <summary>
    /// Null unless the server sends it or PollWebLoginAsync fills it; the values that method
    /// assigns itself are "pending", "denied" and "expired".
    /// </summary>
    public string? Status { get; set; }
    public string? Token { get; set; }
    public AccountDto? Account { get; set; }
    public string? Error { get; set; }
}

public sealed class AccountDto
{
    public Guid Id { get; set; }
    public string Email { get; set; } = "";
    public string DisplayName { get; set; } = "";
}

public sealed class ContactsPayload
{
    public List<ContactDto> Contacts { get; set; } = [];
    public List<ContactRequestDto> Requests { get; set; } = [];
    public string? MyPresence { get; set; }
}

/// <summary>
/// When presence fields are absent, the defaults describe an offline contact.
/// </summary>
public sealed class ContactDto
{
    public Guid AccountId { get; set; }
    public string Email { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public bool Online { get; set; }
    public string Presence { get; set; } = "offline";
    public string PresenceLabel { get; set; } = "не в сети";
}

public sealed class PresencePayload : IApiError
{
    public string Status { get; set; } = "online";
    public string? VisibleStatus { get; set; }
    public bool Connected { get; set; }
    public string? Error { get; set; }
}

public sealed class PresenceChangedEvent
{
    public Guid AccountId { get; set; }
    public bool Online { get; set; }
    public string Status { get; set; } = "offline";
}

public sealed class ContactRequestDto
{
    public Guid Id { get; set; }
    public Guid FromAccountId { get; set; }
    public Guid ToAccountId { get; set; }
    public string Direction { get; set; } = "";
    public string Status { get; set; } = "";
    public string FromEmail { get; set; } = "";
    public string FromDisplayName { get; set; } = "";
    public string ToEmail { get; set; } = "";
    public string ToDisplayName { get; set; } = "";
}

public sealed class ChatMessagesPayload
{
    public List<ChatMessageDto> Messages { get; set; } = [];
}

public sealed class ChatMessageDto
{
    public Guid Id { get; set; }
    public Guid FromAccountId { get; set; }
    public Guid ToAccountId { get; set; }
    public string Body { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; }
    public bool Mine { get; set; }
}

public sealed class StartCallResult : IApiError
{
    public Guid CallId { get; set; }
    public string? Status { get; set; }
    public string? Slug { get; set; }
    public string? ShareUrl { get; set; }
    public string? OwnerToken { get; set; }
    public string? MeetingUrl { get; set; }
    public string? Error { get; set; }
}

public sealed class StartGroupCallResult : IApiError
{
    public string? RoomId { get; set; }
    public string? Slug { get; set; }
    public string? ShareUrl { get; set; }
    public string? OwnerToken { get; set; }
    public string? MeetingUrl { get; set; }
    public List<GroupCallLegDto> Calls { get; set; } = [];
    public List<GroupCallPeerDto> Offline { get; set; } = [];
    public string? Error { get; set; }
}

public sealed class GroupCallLegDto
{
    public Guid CallId { get; set; }
    public string? Status { get; set; }
    public DateTimeOffset? RingExpiresAt { get; set; }
    public GroupCallPeerDto? Callee { get; set; }
}

public sealed class GroupCallPeerDto
{
    public Guid AccountId { get; set; }
    public string? DisplayName { get; set; }
    public string? Email { get; set; }
}

public sealed class CreateRoomResult : IApiError
{
    public string? Id { get; set; }
    public string? Title { get; set; }
    public string? Kind { get; set; }
    public string? Slug { get; set; }
    public string? ShareUrl { get; set; }
    public string? OwnerToken { get; set; }
    /// <summary>
    /// CreateRoomAsync may fill this from ShareUrl and OwnerToken when the server leaves it empty.
    /// </summary>
    public string? MeetingUrl { get; set; }
    public string? Error { get; set; }
}

public sealed class JoinRoomResult : IApiError
{
    public string? Slug { get; set; }
    public string? Title { get; set; }
    public string? ShareUrl { get; set; }
    public string? Role { get; set; }
    public string? MeetingUrl { get; set; }
    public string? Error { get; set; }
}

public sealed class AcceptCallResult : IApiError
{
    public Guid CallId { get; set; }
    public string? MeetingUrl { get; set; }
    public string? CallJoinToken { get; set; }
    public string? Error { get; set; }
}
