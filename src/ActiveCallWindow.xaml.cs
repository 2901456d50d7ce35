/*
 * Shows one call in progress: title, subtitle, a LAN badge, a running duration, the share link,
 * the participants and the softphone's status, with toggles for the microphone, the sound, noise
 * suppression and screen sharing. With a SoftphoneSession the toggles drive it and its events
 * feed the window; without one, as in App's preview modes, they only change their own look.
 * Hang up closes the window; hanging up on the site and disposing the session are MainWindow's,
 * on Closed.
 */
using System.Windows;
using System.Windows.Threading;
using Valnetix.Desktop.Services;

namespace Valnetix.Desktop;

public partial class ActiveCallWindow : Window
{
    private readonly SoftphoneSession? _session;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private TimeSpan _duration;

    public ActiveCallWindow(
        string title,
        string subtitle,
        bool isLan,
        TimeSpan duration,
        string shareUrl,
        IReadOnlyList<string>? peerNames = null,
        SoftphoneSession? session = null)
    {
        InitializeComponent();
        _session = session;
        _duration = duration;

        Title = title;
        TitleText.Text = title;
        SubtitleText.Text = subtitle;
        SubtitleText.Visibility = string.IsNullOrEmpty(subtitle) ? Visibility.Collapsed : Visibility.Visible;
        LanBadge.Visibility = isLan ? Visibility.Visible : Visibility.Collapsed;
        ShareBox.Text = shareUrl;
        PeersList.ItemsSource = peerNames ?? [];
        DurationText.Text = FormatDuration(_duration);

        _timer.Tick += (_, _) =>
        {
            _duration += _timer.Interval;
            DurationText.Text = FormatDuration(_duration);
        };
        _timer.Start();

        if (_session is not null)
        {
            _session.StatusChanged += ShowStatus;
            _session.PeersChanged += OnPeersChanged;
            _session.Ended += Close;
        }

        Closed += (_, _) =>
        {
            _timer.Stop();
            if (_session is null)
                return;
            _session.StatusChanged -= ShowStatus;
            _session.PeersChanged -= OnPeersChanged;
            _session.Ended -= Close;
        };
    }

    /// <summary>mm:ss, and h:mm:ss from one hour on: 87 s gives 01:27.</summary>
    private static string FormatDuration(TimeSpan t) =>
        t.TotalHours >= 1 ? $"{(int)t.TotalHours}:{t:mm\\:ss}" : t.ToString(@"mm\:ss");

    public void ShowStatus(string text) => StatusText.Text = text;

    private void OnPeersChanged(IReadOnlyList<string> names) => PeersList.ItemsSource = names;

    private void Copy_Click(object sender, RoutedEventArgs e) => Clipboard.SetText(ShareBox.Text);

    private async void Mic_Click(object sender, RoutedEventArgs e)
    {
        var muted = MicToggle.IsChecked == true;
        MicToggle.Content = muted ? "Микрофон выкл" : "Микрофон";
        if (_session is null)
            return;
        try { await _session.SetMutedAsync(muted); }
        catch (Exception ex) { ShowStatus(ex.Message); }
    }

    private void Sound_Click(object sender, RoutedEventArgs e)
    {
        var deafened = SoundToggle.IsChecked == true;
        SoundToggle.Content = deafened ? "Звук выкл" : "Звук";
        _session?.SetDeafened(deafened);
    }

    private void Noise_Click(object sender, RoutedEventArgs e)
    {
        var enabled = NoiseToggle.IsChecked == true;
        NoiseToggle.Content = enabled ? "Шумодав вкл" : "Шумодав";
        _session?.SetNoiseSuppression(enabled);
    }

    private async void Screen_Click(object sender, RoutedEventArgs e)
    {
        var sharing = ScreenToggle.IsChecked == true;
        ScreenToggle.Content = sharing ? "Экран вкл" : "Экран";
        if (_session is null)
            return;
        try { await _session.SetScreenSharingAsync(sharing); }
        catch (Exception ex) { ShowStatus(ex.Message); }
    }

    private void Hangup_Click(object sender, RoutedEventArgs e) => Close();
}
