/*
 * The active call: SoftphoneSession started from the meeting links on a UI thread, as MainWindow
 * starts it, on the stand-in site, with a stand-in sound card for each side. Each microphone
 * carries a tone of its own, and what each speaker played is measured at those tones.
 */
using System.Windows.Threading;
using NAudio.Wave;
using Valnetix.Desktop.Services;
using Xunit;

namespace Valnetix.Desktop.Tests;

[Collection("site")]
public sealed class SoftphoneTests(SiteFixture site)
{
    private const int SampleRate = 48000;
    /// <summary>The level every tone is sent at, relative to full scale.</summary>
    private const double Sent = 0.25;

    [Fact]
    public async Task Call_EachSideHearsTheOther_AndMutingSilencesTheCaller()
    {
        await using var a = await site.SignInAsync("a", connect: true);
        await using var b = await site.SignInAsync("b", connect: true);
        var (aLink, bLink, _) = await CallAsync(a, b);
        await using Phone aPhone = new(440), bPhone = new(660);

        await Task.WhenAll(aPhone.StartAsync(a, aLink), bPhone.StartAsync(b, bLink));
        await UntilAsync(() => bPhone.Level(440) > Sent / 2 && aPhone.Level(660) > Sent / 2);

        await aPhone.Call.SetMutedAsync(true);
        await UntilAsync(() => bPhone.Level(440) < 0.01);
    }

    [Fact]
    public async Task GroupCall_ThirdParticipantHearsBothOthers_EachAtItsLevel()
    {
        await using var a = await site.SignInAsync("a", connect: true);
        await using var b = await site.SignInAsync("b", connect: true);
        await using var c = await site.SignInAsync("c", connect: true);
        var (aLink, bLink, call) = await CallAsync(a, b);
        await SiteFixture.MakeContactsAsync(a, c);
        await using Phone aPhone = new(440), bPhone = new(660), cPhone = new(0);
        IReadOnlyList<string> cPeers = [];
        cPhone.Call.PeersChanged += peers => cPeers = peers;
        await Task.WhenAll(aPhone.StartAsync(a, aLink), bPhone.StartAsync(b, bLink));

        var ringing = Events.NextAsync<IncomingCallEvent>(h => c.Hub.IncomingCall += h);
        await a.Api.StartGroupCallAsync([c.Id], "mesh", roomSlug: call.Slug);
        var answer = await c.Api.AcceptCallAsync((await ringing).CallId);
        await cPhone.StartAsync(c, answer.MeetingUrl!);

        static bool Near(double level) => level > Sent * 0.7 && level < Sent * 1.3;
        await UntilAsync(() => Near(cPhone.Level(440)) && Near(cPhone.Level(660)));
        Assert.Equal(new[] { a.Session.DisplayName, b.Session.DisplayName }.Order(), cPeers);
    }

    /// <summary>a calls b and b accepts: the meeting links of both, as MainWindow and IncomingCallWindow get them.</summary>
    private static async Task<(string Caller, string Callee, StartCallResult Call)> CallAsync(User a, User b)
    {
        await SiteFixture.MakeContactsAsync(a, b);
        var ringing = Events.NextAsync<IncomingCallEvent>(h => b.Hub.IncomingCall += h);
        var accepted = Events.NextAsync<CallLifecycleEvent>(h => a.Hub.CallAccepted += h);
        var call = await a.Api.StartCallAsync(b.Id, "mesh");
        var answer = await b.Api.AcceptCallAsync((await ringing).CallId);
        return ((await accepted).MeetingUrl!, answer.MeetingUrl!, call);
    }

    /// <summary>Waits until the condition holds, or fails after a timeout.</summary>
    private static async Task UntilAsync(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "The condition did not hold in time.");
            await Task.Delay(50);
        }
    }

    /// <summary>One participant's computer: a UI thread, a sound card whose microphone hears a tone, and the softphone.</summary>
    private sealed class Phone : IAsyncDisposable
    {
        private readonly Dispatcher _ui = new();
        private readonly SoundCard _card;

        public Phone(double frequency)
        {
            _card = new SoundCard { Microphone = i => (short)(Sent * short.MaxValue * Math.Sin(2 * Math.PI * frequency * i / SampleRate)) };
            Call = new SoftphoneSession(_ui);
        }

        public SoftphoneSession Call { get; }

        /// <summary>Starts the call on the UI thread with this card's devices, as MainWindow.OpenActiveCall does.</summary>
        public Task StartAsync(User user, string meetingLink)
        {
            var started = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _ui.BeginInvoke(async () =>
            {
                SoundCard.Current.Value = _card;
                try
                {
                    await Call.StartAsync(SoftphoneJoinInfo.FromMeetingUrl(meetingLink, user.Session.DisplayName!));
                    started.SetResult();
                }
                catch (Exception ex)
                {
                    started.SetException(ex);
                }
            });
            return started.Task;
        }

        /// <summary>
        /// The amplitude at the frequency in the last 100 ms the speaker played, relative to full
        /// scale (Goertzel); the tones here make whole cycles in that time.
        /// </summary>
        public double Level(double frequency)
        {
            var samples = _card.LastPlayed(SampleRate / 10);
            var coefficient = 2 * Math.Cos(2 * Math.PI * frequency / SampleRate);
            double previous = 0, beforePrevious = 0;
            foreach (var sample in samples)
                (previous, beforePrevious) = (sample / 32768.0 + coefficient * previous - beforePrevious, previous);
            var power = previous * previous + beforePrevious * beforePrevious - coefficient * previous * beforePrevious;
            return 2 * Math.Sqrt(Math.Max(power, 0)) / Math.Max(samples.Length, 1);
        }

        public ValueTask DisposeAsync() => Call.DisposeAsync();
    }
}
