/*
 * Keeps one SignalR connection to the server's desktop hub, signed in with the stored session
 * token, and turns named server pushes into typed events the UI subscribes to. ConnectAsync tears
 * down any earlier connection, builds a new one, registers every handler, starts it and then
 * launches a background heartbeat. DisconnectAsync and DisposeAsync undo this in reverse order.
 * The hub and the heartbeat's cancellation source are the state both paths replace.
 */
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;

namespace Valnetix.Desktop.Services;

/// <summary>
/// SignalR-клиент к /hubs/desktop. Поддерживает автопереподключение,
/// heartbeat каждые ~25 секунд, регистрацию обработчиков push-событий.
/// </summary>
public sealed class DesktopHubClient : IAsyncDisposable
{
    private readonly AppConfig _config;
    private readonly SessionStore _session;

    private HubConnection? _hub;
    private CancellationTokenSource? _heartbeatCts;

    /// <summary>Входящий вызов (звонят этому ПК).</summary>
    public event Action<IncomingCallEvent>? IncomingCall;

    /// <summary>Собеседник ответил — можно открывать встречу.</summary>
    public event Action<CallLifecycleEvent>? CallAccepted;

    /// <summary>Отменён звонок или истёк таймаут после ringTimeout.</summary>
    public event Action<CallLifecycleEvent>? CallCancelled;

    /// <summary>Новый контакт, принятие запроса и т. п. — обновить список контактов.</summary>
    public event Action? ContactChanged;

    public event Action<PresenceChangedEvent>? PresenceChanged;

    public event Action<DesktopUpdateAvailableEvent>? UpdateAvailable;

    public event Action<ChatMessageDto>? ChatMessage;

    public DesktopHubClient(AppConfig config, SessionStore session)
    {
        _config = config;
        _session = session;
    }

    public bool IsConnected => _hub?.State == HubConnectionState.Connected;

    public async Task ConnectAsync()
    {
        // Dropping any earlier connection first means repeated calls never leave two hubs or two
        // heartbeat loops running.
        await DisconnectAsync();

        if (string.IsNullOrWhiteSpace(_session.Token))
        {
            throw new InvalidOperationException("Нужен вход.");
        }

        // Trimming keeps a base URL that ends in '/' from producing a double slash before
        // hubs/desktop.
        var baseUrl = _config.SiteBaseUrl.TrimEnd('/');
        var hubUrl = $"{baseUrl}/hubs/desktop";

        _hub = new HubConnectionBuilder()
            .WithUrl(hubUrl, opts =>
            {
                // The provider rereads the token each time it is asked, but the header below
                // copies the token once, when the connection is built.
                opts.AccessTokenProvider = () => Task.FromResult<string?>(_session.Token);
                opts.Headers[DesktopHeaders.Token] = _session.Token!;
            })
            .WithAutomaticReconnect()
            .Build();

        // Handlers are registered before StartAsync so no push that arrives right after connecting
        // is missed. Each one deserializes the raw JSON with case-insensitive names and drops
        // payloads that come out null.
        _hub.On<JsonElement>("IncomingCall", payload =>
        {
            var evt = payload.Deserialize<IncomingCallEvent>(JsonOpts());
            if (evt != null) IncomingCall?.Invoke(evt);
        });

        _hub.On<JsonElement>("CallAccepted", payload =>
        {
            var evt = payload.Deserialize<CallLifecycleEvent>(JsonOpts());
            if (evt != null) CallAccepted?.Invoke(evt);
        });

        _hub.On<JsonElement>("CallCancelled", payload =>
        {
            var evt = payload.Deserialize<CallLifecycleEvent>(JsonOpts());
            if (evt != null) CallCancelled?.Invoke(evt);
        });

        // Both contact pushes ignore their payload and raise the same parameterless event.
        _hub.On<JsonElement>("ContactRequest", _ => ContactChanged?.Invoke());
        _hub.On<JsonElement>("ContactAccepted", _ => ContactChanged?.Invoke());

        _hub.On<JsonElement>("PresenceChanged", payload =>
        {
            var evt = payload.Deserialize<PresenceChangedEvent>(JsonOpts());
            if (evt != null) PresenceChanged?.Invoke(evt);
        });

        _hub.On<JsonElement>("DesktopUpdateAvailable", payload =>
        {
            var evt = payload.Deserialize<DesktopUpdateAvailableEvent>(JsonOpts());
            if (evt != null) UpdateAvailable?.Invoke(evt);
        });

        _hub.On<JsonElement>("DesktopChatMessage", payload =>
        {
            var evt = payload.Deserialize<ChatMessageDto>(JsonOpts());
            if (evt != null) ChatMessage?.Invoke(evt);
        });

        await _hub.StartAsync();

        _heartbeatCts = new CancellationTokenSource();
        // Started without awaiting; it stops only when DisconnectAsync cancels the token.
        _ = HeartbeatLoopAsync(_heartbeatCts.Token);
    }

    public async Task DisconnectAsync()
    {
        if (_heartbeatCts is not null)
        {
            // Cancelling the heartbeat before disposing the hub stops the loop from invoking on a
            // hub that is being torn down.
            await _heartbeatCts.CancelAsync();
            _heartbeatCts.Dispose();
            _heartbeatCts = null;
        }

        if (_hub is not null)
        {
            try { await _hub.DisposeAsync(); } catch { /* ignore */ }
            _hub = null;
        }
    }

    private async Task HeartbeatLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Heartbeats are sent only while connected; during automatic reconnection the loop
                // just waits for the next 25-second tick.
                if (_hub?.State == HubConnectionState.Connected)
                {
                    await _hub.InvokeAsync("Heartbeat", ct);
                }
            }
            catch
            {
                // Сервер/сеть моргнули — авто-переподключение подхватит.
            }

            // Cancellation during the wait ends the loop at once instead of after the full delay.
            try { await Task.Delay(TimeSpan.FromSeconds(25), ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    private static JsonSerializerOptions JsonOpts() =>
        new() { PropertyNameCaseInsensitive = true };

    public async ValueTask DisposeAsync()
    {
        await DisconnectAsync();
    }
}
