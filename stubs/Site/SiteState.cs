/*
 * Stand-in for the site: all of its state, in memory, behind one lock. Accounts are made by their
 * first sign-in, tokens live until log-out or a restart, and rooms, calls and hub connections are
 * kept only while the process runs. Push sends an event to every desktop hub connection of an
 * account, each of which joins a group named by the account id.
 */
using System.Security.Cryptography;
using Microsoft.AspNetCore.SignalR;

namespace Valnetix.Site;

public sealed class Account
{
    public Guid Id { get; } = Guid.NewGuid();
    public required string Email { get; init; }
    public required string DisplayName { get; init; }
    public required string Password { get; init; }
    /// <summary>The status the account chose: online, away, dnd or invisible.</summary>
    public string Presence { get; set; } = "online";
    public HashSet<Guid> Contacts { get; } = new();
    public int Connections { get; set; }

    /// <summary>What the account's contacts see: offline while no desktop is connected or when invisible.</summary>
    public string VisibleStatus => Connections > 0 && Presence != "invisible" ? Presence : "offline";

    public object ToDto() => new { id = Id, email = Email, displayName = DisplayName };
}

public sealed class ContactRequest
{
    public Guid Id { get; } = Guid.NewGuid();
    public required Account From { get; init; }
    public required Account To { get; init; }
    public string Status { get; set; } = "pending";
}

public sealed record ChatMessage(Guid Id, Guid FromAccountId, Guid ToAccountId, string Body, DateTimeOffset CreatedAt);

/// <summary>A browser sign-in waiting for the verification page's answer.</summary>
public sealed class DeviceLogin
{
    public required string DeviceCode { get; init; }
    public required string UserCode { get; init; }
    public required DateTimeOffset ExpiresAt { get; init; }
    public string Status { get; set; } = "pending";
    public string? Token { get; set; }
    public Account? Account { get; set; }
}

public sealed class Room
{
    public string Id { get; } = Guid.NewGuid().ToString("N");
    public required string Slug { get; init; }
    public required string Title { get; init; }
    public required string Kind { get; init; }
    public required string OwnerToken { get; init; }
    public required Guid OwnerAccountId { get; init; }
    public required DateTimeOffset ExpiresAt { get; init; }
    /// <summary>Rooms from api/rooms admit anyone with the link; call rooms want an owner or call token.</summary>
    public bool Open { get; init; }
    public HashSet<string> CallTokens { get; } = new();
    /// <summary>Room hub participants by connection id.</summary>
    public Dictionary<string, Participant> Participants { get; } = new();
}

public sealed class Participant
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public bool Muted { get; set; }
    public bool Screen { get; set; }
}

public sealed class Call
{
    public Guid Id { get; } = Guid.NewGuid();
    public required Account Caller { get; init; }
    public required Account Callee { get; init; }
    public required Room Room { get; init; }
    public required string JoinToken { get; init; }
    public required DateTimeOffset RingExpiresAt { get; init; }
    /// <summary>ringing, accepted or ended.</summary>
    public string Status { get; set; } = "ringing";
}

public sealed class SiteState(IHubContext<DesktopHub> desktopHub)
{
    public object Gate { get; } = new();
    public Dictionary<string, Account> AccountsByEmail { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, Account> Tokens { get; } = new();
    public Dictionary<string, DeviceLogin> DeviceLogins { get; } = new();
    public List<ContactRequest> Requests { get; } = new();
    public List<ChatMessage> Messages { get; } = new();
    public Dictionary<string, Room> Rooms { get; } = new();
    public Dictionary<Guid, Call> Calls { get; } = new();
    /// <summary>The room of each room hub connection.</summary>
    public Dictionary<string, Room> RoomOfConnection { get; } = new();

    public Account? FindAccount(Guid id) => AccountsByEmail.Values.FirstOrDefault(a => a.Id == id);

    /// <summary>The account behind a session token, or null for an unknown one.</summary>
    public Account? FindByToken(string? token)
    {
        if (string.IsNullOrWhiteSpace(token))
            return null;
        lock (Gate)
            return Tokens.GetValueOrDefault(token);
    }

    /// <summary>The account of an email, made on its first sign-in; null when the password differs.</summary>
    public Account? SignIn(string email, string password)
    {
        lock (Gate)
        {
            if (!AccountsByEmail.TryGetValue(email, out var account))
            {
                account = new Account { Email = email, DisplayName = email.Split('@')[0], Password = password };
                AccountsByEmail[email] = account;
            }

            return account.Password == password ? account : null;
        }
    }

    public string IssueToken(Account account)
    {
        var token = NewToken();
        lock (Gate)
            Tokens[token] = account;
        return token;
    }

    public static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    public Room CreateRoom(string? title, string? kind, int hours, Account owner, bool open)
    {
        var room = new Room
        {
            Slug = NewToken()[..10],
            Title = string.IsNullOrWhiteSpace(title) ? "Комната" : title,
            Kind = string.IsNullOrWhiteSpace(kind) ? "sfu" : kind,
            OwnerToken = NewToken(),
            OwnerAccountId = owner.Id,
            ExpiresAt = DateTimeOffset.UtcNow.AddHours(hours > 0 ? hours : 4),
            Open = open,
        };
        lock (Gate)
            Rooms[room.Slug] = room;
        return room;
    }

    /// <summary>A room that exists and has not expired.</summary>
    public Room? FindRoom(string? slug)
    {
        lock (Gate)
            return slug is not null && Rooms.TryGetValue(slug, out var room) && room.ExpiresAt > DateTimeOffset.UtcNow ? room : null;
    }

    public Task Push(Guid accountId, string method, object payload) =>
        desktopHub.Clients.Group(accountId.ToString()).SendAsync(method, payload);

    /// <summary>Tells the account's contacts what they now see of it.</summary>
    public Task PushPresence(Account account)
    {
        List<Guid> contacts;
        object evt;
        lock (Gate)
        {
            contacts = account.Contacts.ToList();
            evt = new { accountId = account.Id, online = account.VisibleStatus != "offline", status = account.VisibleStatus };
        }

        return Task.WhenAll(contacts.Select(c => Push(c, "PresenceChanged", evt)));
    }
}
