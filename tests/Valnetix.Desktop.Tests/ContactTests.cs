/*
 * Contact jobs: requests accepted, rejected and removed as both accounts see them, presence seen by
 * a contact, and chat read back by both sides and pushed to the recipient.
 */
using Valnetix.Desktop.Services;
using Xunit;

namespace Valnetix.Desktop.Tests;

/// <summary>
/// Checks contacts, presence and chat from both sides, through each account's REST reads and, for
/// accounts signed in with connect: true, their hub events. Tests that start from two contacts set
/// them up with MakeContactsAsync, and each wait on a hub event starts before the call that
/// triggers it.
/// </summary>
[Collection("site")]
public sealed class ContactTests(SiteFixture site)
{
    [Fact]
    public async Task Contacts_RequestAcceptRejectRemove_SeenFromBothAccounts()
    {
        await using var a = await site.SignInAsync("a", connect: true);
        await using var b = await site.SignInAsync("b");
        await using var c = await site.SignInAsync("c");

        // a's request must be the only request each side sees, outgoing for a and incoming for b.
        await a.Api.RequestContactAsync(b.Session.Email!);
        Assert.Equal("outgoing", Assert.Single((await a.Api.GetContactsAsync()).Requests).Direction);
        var incoming = Assert.Single((await b.Api.GetContactsAsync()).Requests);
        Assert.Equal("incoming", incoming.Direction);

        // ContactChanged passes no value, so the handler is wrapped to feed null into the wait.
        // Awaiting it makes sure b's accept has reached a before a's list is read.
        var accepted = Events.NextAsync<object?>(h => a.Hub.ContactChanged += () => h(null));
        await b.Api.AcceptRequestAsync(incoming.Id);
        await accepted;
        Assert.Equal(b.Id, Assert.Single((await a.Api.GetContactsAsync()).Contacts).AccountId);
        Assert.Equal(a.Id, Assert.Single((await b.Api.GetContactsAsync()).Contacts).AccountId);

        await c.Api.RequestContactAsync(b.Session.Email!);
        // After b rejects c's request, c has neither a request nor a contact left.
        var fromC = (await b.Api.GetContactsAsync()).Requests.Single();
        await b.Api.RejectRequestAsync(fromC.Id);
        Assert.Empty((await c.Api.GetContactsAsync()).Requests);
        Assert.Empty((await c.Api.GetContactsAsync()).Contacts);

        // Removal from one side empties both lists.
        await a.Api.RemoveContactAsync(b.Id);
        Assert.Empty((await a.Api.GetContactsAsync()).Contacts);
        Assert.Empty((await b.Api.GetContactsAsync()).Contacts);

        // The site's error text reaches the caller as the exception's message.
        var unknown = await Assert.ThrowsAsync<ApiException>(() => a.Api.RequestContactAsync("nobody@test.example"));
        Assert.Equal(404, unknown.StatusCode);
        Assert.Equal("Пользователь с таким email не найден.", unknown.Message);
    }

    [Fact]
    public async Task Presence_AwaySeenByContact_AndUnknownStatusRefused()
    {
        await using var a = await site.SignInAsync("a", connect: true);
        await using var b = await site.SignInAsync("b", connect: true);
        await SiteFixture.MakeContactsAsync(a, b);

        var changed = Events.NextAsync<PresenceChangedEvent>(h => b.Hub.PresenceChanged += h);
        // a's own answer reports away and that a is connected, b is pushed away, and b's list
        // shows a as away but still online.
        var mine = await a.Api.SetPresenceAsync("away");
        Assert.Equal("away", mine.Status);
        Assert.True(mine.Connected);
        Assert.Equal("away", (await changed).Status);
        var seen = Assert.Single((await b.Api.GetContactsAsync()).Contacts);
        Assert.Equal("away", seen.Presence);
        Assert.True(seen.Online);

        // Invisible makes a show as offline to b while a stays connected.
        await a.Api.SetPresenceAsync("invisible");
        Assert.False(Assert.Single((await b.Api.GetContactsAsync()).Contacts).Online);

        var ex = await Assert.ThrowsAsync<ApiException>(() => a.Api.SetPresenceAsync("sleeping"));
        Assert.Equal(400, ex.StatusCode);
    }

    [Fact]
    public async Task Chat_SentMessageReadByBoth_AndPushedToRecipient()
    {
        // Only b connects, as only the recipient needs the push. The sender's copy is marked mine,
        // and each side reads the one message with mine set only for its author.
        await using var a = await site.SignInAsync("a");
        await using var b = await site.SignInAsync("b", connect: true);
        await SiteFixture.MakeContactsAsync(a, b);

        var pushed = Events.NextAsync<ChatMessageDto>(h => b.Hub.ChatMessage += h);
        var sent = await a.Api.SendMessageAsync(b.Id, "Привет");

        Assert.True(sent.Mine);
        var atB = await pushed;
        Assert.Equal(sent.Id, atB.Id);
        Assert.Equal(a.Id, atB.FromAccountId);
        Assert.True(Assert.Single(await a.Api.GetMessagesAsync(b.Id)).Mine);
        var read = Assert.Single(await b.Api.GetMessagesAsync(a.Id));
        Assert.Equal("Привет", read.Body);
        Assert.False(read.Mine);
    }
}
