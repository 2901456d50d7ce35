/*
 * Stand-in for the site's rooms and calls. A room lives at <site>/r/<slug> until it expires; a
 * call makes a room of its own (or joins the group's) and rings the callee's desktops with
 * IncomingCall. Accept, decline, cancel and hang-up tell the other side with CallAccepted or
 * CallCancelled, and a call still ringing at ringExpiresAt is cancelled to both as missed.
 */
namespace Valnetix.Site;

public static class CallEndpoints
{
    private static readonly TimeSpan RingTime = TimeSpan.FromSeconds(45);

    public sealed record RoomRequest(string? Title, string? Kind, int Hours);
    public sealed record JoinRequest(string? UrlOrSlug);
    public sealed record CallRequest(Guid ContactAccountId, string? Kind, int Hours);
    public sealed record GroupCallRequest(List<Guid>? ContactAccountIds, string? Kind, int Hours, string? Title, string? RoomSlug);

    public static void Map(WebApplication app, RouteGroupBuilder signedIn)
    {
        app.MapGet("/r/{slug}", (string slug, SiteState state) =>
            state.FindRoom(slug) is { } room
                ? StandInSite.Page(room.Title, $"<h1>{System.Net.WebUtility.HtmlEncode(room.Title)}</h1><p>Комната {room.Slug}</p>")
                : Results.NotFound());

        signedIn.MapPost("/rooms", (RoomRequest req, HttpContext ctx, SiteState state) =>
        {
            var room = state.CreateRoom(req.Title, req.Kind, req.Hours, ctx.Me(), open: true);
            return Results.Json(new { id = room.Id, title = room.Title, kind = room.Kind, slug = room.Slug, shareUrl = ShareUrl(ctx, room), ownerToken = room.OwnerToken });
        });

        signedIn.MapPost("/desktop/rooms/join", (JoinRequest req, HttpContext ctx, SiteState state) =>
        {
            // A link gives its last path segment, without the fragment or query; a bare slug stays.
            var text = (req.UrlOrSlug ?? "").Trim();
            var slug = Uri.TryCreate(text, UriKind.Absolute, out var uri) ? uri.AbsolutePath.TrimEnd('/').Split('/')[^1] : text;
            var room = state.FindRoom(slug);
            if (room is null)
                return StandInSite.Error(404, "Комната не найдена или истекла.");
            var owner = room.OwnerAccountId == ctx.Me().Id;
            var shareUrl = ShareUrl(ctx, room);
            return Results.Json(new
            {
                slug = room.Slug,
                title = room.Title,
                shareUrl,
                role = owner ? "owner" : "guest",
                meetingUrl = owner ? OwnerLink(shareUrl, room) : shareUrl,
            });
        });

        signedIn.MapPost("/calls", async (CallRequest req, HttpContext ctx, SiteState state) =>
        {
            var me = ctx.Me();
            Account? callee;
            lock (state.Gate)
                callee = state.FindAccount(req.ContactAccountId);
            if (callee is null)
                return StandInSite.Error(404, "Контакт не найден.");
            if (callee.Connections == 0)
                return StandInSite.Error(409, "Контакт не в сети.");
            var room = state.CreateRoom($"{me.DisplayName} — {callee.DisplayName}", req.Kind, req.Hours, me, open: false);
            var call = await RingAsync(ctx, state, me, callee, room);
            var shareUrl = ShareUrl(ctx, room);
            return Results.Json(new { callId = call.Id, status = call.Status, slug = room.Slug, shareUrl, ownerToken = room.OwnerToken, meetingUrl = OwnerLink(shareUrl, room) });
        });

        signedIn.MapPost("/calls/group", async (GroupCallRequest req, HttpContext ctx, SiteState state) =>
        {
            var me = ctx.Me();
            var room = req.RoomSlug is null ? state.CreateRoom(req.Title, req.Kind, req.Hours, me, open: false) : state.FindRoom(req.RoomSlug);
            if (room is null)
                return StandInSite.Error(404, "Комната не найдена или истекла.");
            List<Account> callees;
            lock (state.Gate)
                callees = (req.ContactAccountIds ?? []).Distinct().Select(state.FindAccount).OfType<Account>().ToList();
            var calls = new List<object>();
            var offline = new List<object>();
            foreach (var callee in callees)
            {
                var peer = new { accountId = callee.Id, displayName = callee.DisplayName, email = callee.Email };
                if (callee.Connections == 0)
                {
                    offline.Add(peer);
                    continue;
                }

                var call = await RingAsync(ctx, state, me, callee, room);
                calls.Add(new { callId = call.Id, status = call.Status, ringExpiresAt = call.RingExpiresAt, callee = peer });
            }

            var shareUrl = ShareUrl(ctx, room);
            return Results.Json(new { roomId = room.Id, slug = room.Slug, shareUrl, ownerToken = room.OwnerToken, meetingUrl = OwnerLink(shareUrl, room), calls, offline });
        });

        signedIn.MapPost("/calls/{id:guid}/accept", async (Guid id, HttpContext ctx, SiteState state) =>
        {
            var (call, error) = Settle(state, id, ctx.Me(), byCaller: false, from: "ringing", to: "accepted");
            if (call is null)
                return error!;
            var shareUrl = ShareUrl(ctx, call.Room);
            await state.Push(call.Caller.Id, "CallAccepted", new { callId = call.Id, meetingUrl = OwnerLink(shareUrl, call.Room), ownerToken = call.Room.OwnerToken });
            return Results.Json(new { callId = call.Id, meetingUrl = shareUrl + "#call=" + Uri.EscapeDataString(call.JoinToken), callJoinToken = call.JoinToken });
        });

        signedIn.MapPost("/calls/{id:guid}/decline", (Guid id, HttpContext ctx, SiteState state) =>
            EndAsync(state, id, ctx.Me(), byCaller: false, "declined", missed: false));

        signedIn.MapPost("/calls/{id:guid}/cancel", (Guid id, HttpContext ctx, SiteState state) =>
            EndAsync(state, id, ctx.Me(), byCaller: true, "cancelled", missed: true));

        signedIn.MapPost("/calls/{id:guid}/hangup", (Guid id, HttpContext ctx, SiteState state) =>
            EndAsync(state, id, ctx.Me(), byCaller: null, "hangup", missed: false));
    }

    private static string ShareUrl(HttpContext ctx, Room room) => $"{ctx.Request.BaseUrl()}/r/{room.Slug}";

    private static string OwnerLink(string shareUrl, Room room) => shareUrl + "#owner=" + Uri.EscapeDataString(room.OwnerToken);

    /// <summary>Makes a ringing call into the room, rings the callee and cancels it as missed when nobody answers.</summary>
    private static async Task<Call> RingAsync(HttpContext ctx, SiteState state, Account caller, Account callee, Room room)
    {
        var call = new Call { Caller = caller, Callee = callee, Room = room, JoinToken = SiteState.NewToken(), RingExpiresAt = DateTimeOffset.UtcNow + RingTime };
        lock (state.Gate)
        {
            state.Calls[call.Id] = call;
            room.CallTokens.Add(call.JoinToken);
        }

        await state.Push(callee.Id, "IncomingCall", new
        {
            callId = call.Id,
            shareUrl = ShareUrl(ctx, room),
            callJoinToken = call.JoinToken,
            ringExpiresAt = call.RingExpiresAt,
            caller = new { accountId = caller.Id, displayName = caller.DisplayName, email = caller.Email },
        });
        _ = MissAfterRingAsync(state, call);
        return call;
    }

    private static async Task MissAfterRingAsync(SiteState state, Call call)
    {
        await Task.Delay(RingTime);
        lock (state.Gate)
        {
            if (call.Status != "ringing")
                return;
            call.Status = "ended";
        }

        await Cancelled(state, call, toCaller: true, "missed", missed: true);
        await Cancelled(state, call, toCaller: false, "missed", missed: true);
    }

    /// <summary>
    /// Moves a call of this account from one status to another: the callee's side (byCaller false),
    /// the caller's (true) or either (null); 404 for a call that is not there, 409 for a wrong status.
    /// </summary>
    private static (Call? Call, IResult? Error) Settle(SiteState state, Guid id, Account me, bool? byCaller, string? from, string to)
    {
        lock (state.Gate)
        {
            var party = state.Calls.TryGetValue(id, out var call) && byCaller switch
            {
                true => call.Caller == me,
                false => call.Callee == me,
                null => call.Caller == me || call.Callee == me,
            };
            if (!party)
                return (null, StandInSite.Error(404, "Звонок не найден."));
            if (call!.Status == "ended" || (from is not null && call.Status != from))
                return (null, StandInSite.Error(409, "Звонок уже завершён или принят."));
            call.Status = to;
            return (call, null);
        }
    }

    private static async Task<IResult> EndAsync(SiteState state, Guid id, Account me, bool? byCaller, string reason, bool missed)
    {
        var (call, error) = Settle(state, id, me, byCaller, from: reason == "hangup" ? null : "ringing", to: "ended");
        if (call is null)
            return error!;
        await Cancelled(state, call, toCaller: call.Callee == me, reason, missed);
        return Results.Json(new { ok = true });
    }

    /// <summary>CallCancelled to one side, naming the other side as the peer.</summary>
    private static Task Cancelled(SiteState state, Call call, bool toCaller, string reason, bool missed)
    {
        var (to, peer) = toCaller ? (call.Caller, call.Callee) : (call.Callee, call.Caller);
        return state.Push(to.Id, "CallCancelled", new
        {
            callId = call.Id,
            reason,
            at = DateTimeOffset.UtcNow,
            peerAccountId = peer.Id,
            peerDisplayName = peer.DisplayName,
            missed,
        });
    }
}
