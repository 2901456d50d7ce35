/*
 * Call and room jobs: a call rung, accepted, declined and cancelled through DesktopHubClient's
 * events, a group call with an offline contact, rooms created and joined, and how a meeting link
 * becomes the softphone's join data.
 */
using Valnetix.Desktop.Services;
using Xunit;

namespace Valnetix.Desktop.Tests;

/// <summary>
/// Places calls and rooms between accounts signed in through the shared site fixture, and checks
/// both the REST answers and the hub events that reach the other side. Accounts that must receive
/// pushes sign in with connect: true. Every wait on a hub event starts before the call that causes
/// it, so an event that arrives early is still seen. The last test needs no site and only parses
/// meeting links.
/// </summary>
[Collection("site")]
public sealed class CallTests(SiteFixture site)
{
    [Fact]
    public async Task Call_RingsCallee_AcceptReachesCaller_WithJoinableLinks()
    {
        await using var a = await site.SignInAsync("a", connect: true);
        await using var b = await site.SignInAsync("b", connect: true);
        await SiteFixture.MakeContactsAsync(a, b);

        // The wait starts before a places the call, so the ring pushed while StartCallAsync runs
        // is not missed.
        var ringing = Events.NextAsync<IncomingCallEvent>(h => b.Hub.IncomingCall += h);
        var call = await a.Api.StartCallAsync(b.Id, "mesh");
        var incoming = await ringing;
        // The ring must match the caller's answer in call id and share link, name a as caller, and
        // carry a call join token for b.
        Assert.Equal(call.CallId, incoming.CallId);
        Assert.Equal(call.ShareUrl, incoming.ShareUrl);
        Assert.False(string.IsNullOrWhiteSpace(incoming.CallJoinToken));
        Assert.Equal(a.Id, incoming.Caller!.AccountId);

        var accepted = Events.NextAsync<CallLifecycleEvent>(h => a.Hub.CallAccepted += h);
        var answer = await b.Api.AcceptCallAsync(incoming.CallId);
        var atCaller = await accepted;
        Assert.Equal(call.CallId, atCaller.CallId);

        // The caller's link comes from the CallAccepted event and must hold the owner token. The
        // callee's link comes from its own accept answer and must hold the token it was rung with
        // and the call's slug.
        var callerJoin = SoftphoneJoinInfo.FromMeetingUrl(atCaller.MeetingUrl!, "a");
        Assert.Equal(call.OwnerToken, callerJoin.OwnerToken);
        var calleeJoin = SoftphoneJoinInfo.FromMeetingUrl(answer.MeetingUrl!, "b");
        Assert.Equal(incoming.CallJoinToken, calleeJoin.CallJoinToken);
        Assert.Equal(call.Slug, calleeJoin.Slug);
    }

    [Fact]
    public async Task Call_DeclineAndCancel_RaiseCallCancelled()
    {
        await using var a = await site.SignInAsync("a", connect: true);
        await using var b = await site.SignInAsync("b", connect: true);
        await SiteFixture.MakeContactsAsync(a, b);

        // Both outcomes raise CallCancelled and differ in their fields: a decline reaches the
        // caller with reason declined and b as peer, while a cancel reaches the callee marked
        // missed.
        var declined = Events.NextAsync<CallLifecycleEvent>(h => a.Hub.CallCancelled += h);
        var first = await a.Api.StartCallAsync(b.Id, "mesh");
        await b.Api.DeclineCallAsync(first.CallId);
        var atCaller = await declined;
        Assert.Equal("declined", atCaller.Reason);
        Assert.Equal(b.Id, atCaller.PeerAccountId);

        var cancelled = Events.NextAsync<CallLifecycleEvent>(h => b.Hub.CallCancelled += h);
        var second = await a.Api.StartCallAsync(b.Id, "mesh");
        await a.Api.CancelCallAsync(second.CallId);
        var atCallee = await cancelled;
        Assert.Equal(second.CallId, atCallee.CallId);
        Assert.True(atCallee.Missed);

        var again = await Assert.ThrowsAsync<ApiException>(() => a.Api.CancelCallAsync(second.CallId));
        Assert.Equal(409, again.StatusCode);
    }

    [Fact]
    public async Task GroupCall_ListsOfflineContact_AndRingsTheConnectedOne()
    {
        await using var a = await site.SignInAsync("a", connect: true);
        await using var online = await site.SignInAsync("on", connect: true);
        // off never connects, so the group call must list it under Offline and place exactly one
        // call, to on.
        await using var offline = await site.SignInAsync("off");
        await SiteFixture.MakeContactsAsync(a, online);
        await SiteFixture.MakeContactsAsync(a, offline);

        var ringing = Events.NextAsync<IncomingCallEvent>(h => online.Hub.IncomingCall += h);
        var group = await a.Api.StartGroupCallAsync([online.Id, offline.Id], "mesh");

        Assert.Equal(online.Id, Assert.Single(group.Calls).Callee!.AccountId);
        Assert.Equal(offline.Id, Assert.Single(group.Offline).AccountId);
        Assert.Equal(group.ShareUrl, (await ringing).ShareUrl);
    }

    [Fact]
    public async Task Rooms_CreateComposesMeetingUrl_JoinByLinkAndBySlug()
    {
        await using var a = await site.SignInAsync("a");
        await using var b = await site.SignInAsync("b");

        // The meeting link is the share link plus an escaped owner fragment: a share link ending
        // in /r/xyz with token q+1 gives one ending in /r/xyz#owner=q%2B1.
        var room = await a.Api.CreateRoomAsync("Планёрка", hours: 2);
        Assert.Equal(room.ShareUrl + "#owner=" + Uri.EscapeDataString(room.OwnerToken!), room.MeetingUrl);

        var byLink = await b.Api.JoinRoomAsync(room.ShareUrl!);
        var bySlug = await b.Api.JoinRoomAsync(room.Slug!);
        Assert.Equal(room.Slug, byLink.Slug);
        Assert.Equal(room.ShareUrl, bySlug.ShareUrl);
        Assert.Equal("Планёрка", bySlug.Title);

        var missing = await Assert.ThrowsAsync<ApiException>(() => b.Api.JoinRoomAsync("no-such-room"));
        Assert.Equal(404, missing.StatusCode);
    }

    [Fact]
    public void SoftphoneJoinInfo_ReadsTokensSlugAndHubFromMeetingLink()
    {
        // FromMeetingUrl must trim the spaces, drop the trailing slash and take the slug from the
        // last segment. It must also unescape owner and call (a%2Bb%3D gives a+b=, c%20d gives c
        // d) and not fail on the bare x.
        var join = SoftphoneJoinInfo.FromMeetingUrl(" https://site.example/r/abc/#owner=a%2Bb%3D&call=c%20d&x ", "Анна");

        Assert.Equal("https://site.example/r/abc", join.ShareUrl);
        Assert.Equal("abc", join.Slug);
        Assert.Equal("a+b=", join.OwnerToken);
        Assert.Equal("c d", join.CallJoinToken);
        Assert.Equal("Анна", join.DisplayName);
        Assert.Null(SoftphoneJoinInfo.FromMeetingUrl("https://site.example/r/abc", "x").OwnerToken);
        Assert.Equal("https://site.example/r/hubs/room", SoftphoneJoinInfo.HubUrlFromShare(join.ShareUrl));
    }
}
