/*
 * Stand-in for the site's two SignalR hubs. DesktopHub: each connection of a signed-in account
 * joins the account's group, which every push goes to; the first connection and the last
 * disconnection change what contacts see of its presence, and a connection is told of an update
 * while one is published. RoomHub: the signalling room of a call, where participants join by
 * slug, admitted by the owner token, a call token or an open room, and relay signals to each other.
 */
using System.Text.Json;
using Microsoft.AspNetCore.SignalR;

namespace Valnetix.Site;

public sealed class DesktopHub(SiteState state, IConfiguration config) : Hub
{
    private Account Me => (Account)Context.Items[typeof(Account)]!;

    public override async Task OnConnectedAsync()
    {
        // The middleware in StandInSite has refused unknown tokens already.
        var me = state.FindByToken(StandInSite.TokenOf(Context.GetHttpContext()!.Request))!;
        Context.Items[typeof(Account)] = me;
        await Groups.AddToGroupAsync(Context.ConnectionId, me.Id.ToString());
        bool first;
        lock (state.Gate)
            first = ++me.Connections == 1;
        if (first)
            await state.PushPresence(me);
        if (UpdateEndpoints.Newest(config) is { } update)
        {
            var url = $"{Context.GetHttpContext()!.Request.BaseUrl()}/api/desktop/update/{update.File.Name}";
            await Clients.Caller.SendAsync("DesktopUpdateAvailable", new { version = update.Version.ToString(), url });
        }
    }

    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        bool last;
        lock (state.Gate)
            last = --Me.Connections == 0;
        if (last)
            await state.PushPresence(Me);
    }

    public void Heartbeat() { }
}

public sealed class RoomHub(SiteState state) : Hub
{
    public sealed record JoinPayload(string? Slug, string? Name, string? OwnerToken, string? CallJoinToken);

    public async Task<object> Join(JoinPayload payload)
    {
        var room = state.FindRoom(payload.Slug) ?? throw new HubException("Комната не найдена или истекла.");
        var me = new Participant { Id = Context.ConnectionId, Name = string.IsNullOrWhiteSpace(payload.Name) ? "Участник" : payload.Name };
        List<Participant> others;
        lock (state.Gate)
        {
            var admitted = room.Open || payload.OwnerToken == room.OwnerToken ||
                           (payload.CallJoinToken is not null && room.CallTokens.Contains(payload.CallJoinToken));
            if (!admitted)
                return new { id = me.Id, admitted = false, mode = room.Kind, iceServers = Array.Empty<object>(), peers = Array.Empty<object>() };
            others = room.Participants.Values.ToList();
            room.Participants[me.Id] = me;
            state.RoomOfConnection[me.Id] = room;
        }

        await Clients.Clients(others.Select(p => p.Id)).SendAsync("peerJoined", new { id = me.Id, name = me.Name });
        return new
        {
            id = me.Id,
            admitted = true,
            mode = room.Kind,
            iceServers = Array.Empty<object>(),
            peers = others.Select(p => new { id = p.Id, name = p.Name }),
        };
    }

    /// <summary>Relays a signal to another participant of the same room.</summary>
    public Task Signal(string toId, JsonElement payload)
    {
        lock (state.Gate)
        {
            if (!state.RoomOfConnection.TryGetValue(Context.ConnectionId, out var room) || !room.Participants.ContainsKey(toId))
                return Task.CompletedTask;
        }

        return Clients.Client(toId).SendAsync("signal", Context.ConnectionId, payload);
    }

    public Task Leave() => LeaveRoom();

    public void SetMute(bool muted) => Update(p => p.Muted = muted);

    public void SetScreen(bool sharing) => Update(p => p.Screen = sharing);

    public override Task OnDisconnectedAsync(Exception? exception) => LeaveRoom();

    private void Update(Action<Participant> change)
    {
        lock (state.Gate)
        {
            if (state.RoomOfConnection.TryGetValue(Context.ConnectionId, out var room))
                change(room.Participants[Context.ConnectionId]);
        }
    }

    private Task LeaveRoom()
    {
        List<string> others;
        lock (state.Gate)
        {
            if (!state.RoomOfConnection.Remove(Context.ConnectionId, out var room))
                return Task.CompletedTask;
            room.Participants.Remove(Context.ConnectionId);
            others = room.Participants.Keys.ToList();
        }

        return Clients.Clients(others).SendAsync("peerLeft", Context.ConnectionId);
    }
}
