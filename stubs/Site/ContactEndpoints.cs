/*
 * Stand-in for the site's contacts and chat: the contact list with what each contact shows of its
 * presence, contact requests (the other side gets ContactRequest or ContactAccepted), and messages
 * between contacts (the recipient gets DesktopChatMessage).
 */
namespace Valnetix.Site;

public static class ContactEndpoints
{
    public sealed record EmailRequest(string? Email);
    public sealed record MessageRequest(Guid ToAccountId, string? Body);

    private static readonly Dictionary<string, string> PresenceLabels = new()
    {
        ["online"] = "в сети",
        ["away"] = "отошёл",
        ["dnd"] = "не беспокоить",
        ["offline"] = "не в сети",
    };

    public static void Map(RouteGroupBuilder signedIn)
    {
        signedIn.MapGet("/contacts", (HttpContext ctx, SiteState state) =>
        {
            var me = ctx.Me();
            lock (state.Gate)
            {
                var contacts = me.Contacts.Select(id => state.FindAccount(id)!).OrderBy(c => c.DisplayName).Select(c => new
                {
                    accountId = c.Id,
                    email = c.Email,
                    displayName = c.DisplayName,
                    online = c.VisibleStatus != "offline",
                    presence = c.VisibleStatus,
                    presenceLabel = PresenceLabels[c.VisibleStatus],
                }).ToList();
                var requests = state.Requests.Where(r => r.Status == "pending" && (r.From == me || r.To == me)).Select(r => new
                {
                    id = r.Id,
                    fromAccountId = r.From.Id,
                    toAccountId = r.To.Id,
                    direction = r.To == me ? "incoming" : "outgoing",
                    status = r.Status,
                    fromEmail = r.From.Email,
                    fromDisplayName = r.From.DisplayName,
                    toEmail = r.To.Email,
                    toDisplayName = r.To.DisplayName,
                }).ToList();
                return Results.Json(new { contacts, requests, myPresence = me.Presence });
            }
        });

        signedIn.MapPost("/contacts/request", async (EmailRequest req, HttpContext ctx, SiteState state) =>
        {
            var me = ctx.Me();
            ContactRequest request;
            lock (state.Gate)
            {
                if (req.Email is null || !state.AccountsByEmail.TryGetValue(req.Email.Trim(), out var to))
                    return StandInSite.Error(404, "Пользователь с таким email не найден.");
                if (to == me || me.Contacts.Contains(to.Id))
                    return StandInSite.Error(400, to == me ? "Нельзя добавить себя." : "Уже в контактах.");
                request = new ContactRequest { From = me, To = to };
                state.Requests.Add(request);
            }

            await state.Push(request.To.Id, "ContactRequest", new { id = request.Id, fromAccountId = me.Id });
            return Results.Json(new { ok = true, id = request.Id });
        });

        signedIn.MapPost("/contacts/{requestId:guid}/accept", async (Guid requestId, HttpContext ctx, SiteState state) =>
        {
            var request = Settle(requestId, ctx.Me(), state, "accepted");
            if (request is null)
                return StandInSite.Error(404, "Запрос не найден.");
            await state.Push(request.From.Id, "ContactAccepted", new { id = request.Id, accountId = request.To.Id });
            return Results.Json(new { ok = true });
        });

        signedIn.MapPost("/contacts/{requestId:guid}/reject", (Guid requestId, HttpContext ctx, SiteState state) =>
            Settle(requestId, ctx.Me(), state, "rejected") is null
                ? StandInSite.Error(404, "Запрос не найден.")
                : Results.Json(new { ok = true }));

        signedIn.MapPost("/contacts/{accountId:guid}/remove", (Guid accountId, HttpContext ctx, SiteState state) =>
        {
            var me = ctx.Me();
            lock (state.Gate)
            {
                if (!me.Contacts.Remove(accountId))
                    return StandInSite.Error(404, "Контакт не найден.");
                state.FindAccount(accountId)?.Contacts.Remove(me.Id);
            }

            return Results.Json(new { ok = true });
        });

        signedIn.MapGet("/desktop/messages/{peerAccountId:guid}", (Guid peerAccountId, HttpContext ctx, SiteState state) =>
        {
            var me = ctx.Me();
            lock (state.Gate)
            {
                var messages = state.Messages
                    .Where(m => (m.FromAccountId == me.Id && m.ToAccountId == peerAccountId) || (m.FromAccountId == peerAccountId && m.ToAccountId == me.Id))
                    .Select(m => MessageDto(m, mine: m.FromAccountId == me.Id))
                    .ToList();
                return Results.Json(new { messages });
            }
        });

        signedIn.MapPost("/desktop/messages", async (MessageRequest req, HttpContext ctx, SiteState state) =>
        {
            var me = ctx.Me();
            if (string.IsNullOrWhiteSpace(req.Body))
                return StandInSite.Error(400, "Пустое сообщение.");
            var message = new ChatMessage(Guid.NewGuid(), me.Id, req.ToAccountId, req.Body.Trim(), DateTimeOffset.UtcNow);
            lock (state.Gate)
            {
                if (!me.Contacts.Contains(req.ToAccountId))
                    return StandInSite.Error(400, "Писать можно только контактам.");
                state.Messages.Add(message);
            }

            await state.Push(req.ToAccountId, "DesktopChatMessage", MessageDto(message, mine: false));
            return Results.Json(MessageDto(message, mine: true));
        });
    }

    /// <summary>Marks a pending request addressed to this account; accepting makes the two contacts.</summary>
    private static ContactRequest? Settle(Guid requestId, Account me, SiteState state, string status)
    {
        lock (state.Gate)
        {
            var request = state.Requests.FirstOrDefault(r => r.Id == requestId && r.To == me && r.Status == "pending");
            if (request is null)
                return null;
            request.Status = status;
            if (status == "accepted")
            {
                request.From.Contacts.Add(me.Id);
                me.Contacts.Add(request.From.Id);
            }

            return request;
        }
    }

    private static object MessageDto(ChatMessage m, bool mine) => new
    {
        id = m.Id,
        fromAccountId = m.FromAccountId,
        toAccountId = m.ToAccountId,
        body = m.Body,
        createdAt = m.CreatedAt,
        mine,
    };
}
