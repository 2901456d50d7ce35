/*
 * Shows a topmost ringing card for one incoming call and settles it by accepting, declining or a
 * silent close from outside. Accepting reserves the call with the open MainWindow through
 * TryBeginAnswer and asks the server to accept. It then hands the meeting link to
 * CompleteIncomingAnswer. Any failure releases the reservation with CancelIncomingAnswer and shows
 * the message so the user can retry. Declining notifies the server, ignores its errors, then calls
 * DismissIncoming. In preview mode both buttons just close the window without any server or
 * MainWindow call.
 */
using System.Windows;
using Valnetix.Desktop.Services;

namespace Valnetix.Desktop;

public partial class IncomingCallWindow : Window
{
    private readonly IncomingCallEvent _call;
    private readonly bool _preview;
    /// <summary>
    /// True while a button's request is in flight; reset only when accepting fails, so the user can
    /// try again.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set once the call is settled; after that both buttons and ForceCloseSilent do nothing.
    /// </summary>
    private bool _resolved;
    public Guid CallId => _call.CallId;

    /// <summary>
    /// Started on Loaded and disposed on Closed, and each action stops it earlier, so it rings only
    /// while the call is still undecided.
    /// </summary>
    private readonly RingtonePlayer _ringtone = new();

    public IncomingCallWindow(IncomingCallEvent call, bool preview = false)
    {
        InitializeComponent();
        _call = call;
        _preview = preview;

        // A blank name falls back to a placeholder, and a null Caller yields an empty email.
        var name = string.IsNullOrWhiteSpace(call.Caller?.DisplayName) ? "Контакт" : call.Caller.DisplayName;
        var email = call.Caller?.Email ?? "";

        CallerName.Text = name;
        CallerEmail.Text = email;
        AvatarText.Text = MakeInitials(name, email);

        SizeToContent = SizeToContent.Height; // подогнать высоту карточки под текст
        ContentRendered += (_, _) => HugContent();

        Loaded += (_, _) =>
        {
            _ringtone.Start();
        };

        Closed += (_, _) => _ringtone.Dispose();
    }

    // SizeToContent с WindowStyle=None и AllowsTransparency на WPF ненадёжен — меряем сами.
    private void HugContent()
    {
        RootCard.UpdateLayout();
        // Measuring with the window width and unlimited height makes DesiredSize the card's
        // natural height.
        RootCard.Measure(new Size(Width, double.PositiveInfinity));
        var h = RootCard.DesiredSize.Height;
        // A height of 1 or less means no usable measurement yet, so the current size is kept.
        if (h <= 1) return;
        // Switching to Manual first keeps the explicit Height from being overridden by content
        // sizing.
        SizeToContent = SizeToContent.Manual;
        Height = h;
    }

    private async void Accept_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || _resolved) return;
        _busy = true;
        AcceptBtn.IsEnabled = false;
        DeclineBtn.IsEnabled = false;
        _ringtone.Stop();

        if (_preview)
        {
            _resolved = true;
            Close();
            return;
        }

        ErrorText.Text = "";
        ErrorText.Visibility = Visibility.Collapsed;
        try
        {
            var main = System.Windows.Application.Current.Windows
                .OfType<MainWindow>()
                .FirstOrDefault();
            if (main is null)
                throw new InvalidOperationException("Окно приложения не найдено.");

            // Fails when MainWindow is already answering another call, so two accepted calls can't
            // overlap.
            if (!main.TryBeginAnswer(_call.CallId))
                throw new InvalidOperationException("Уже идёт другой звонок.");

            var meetingUrl = (await App.Services.Api.AcceptCallAsync(_call.CallId)).MeetingUrl;
            // На сервере без комнат MeetingUrl пуст — ссылку собираем сами из ShareUrl и токена звонка.
            if (string.IsNullOrWhiteSpace(meetingUrl) && !string.IsNullOrWhiteSpace(_call.ShareUrl) && !string.IsNullOrWhiteSpace(_call.CallJoinToken))
                meetingUrl = _call.ShareUrl + "#call=" + Uri.EscapeDataString(_call.CallJoinToken);
            if (string.IsNullOrWhiteSpace(meetingUrl))
                throw new InvalidOperationException("Нет ссылки на комнату.");

            // Marked settled before the handoff so a later ForceCloseSilent returns early.
            _resolved = true;
            main.CompleteIncomingAnswer(_call.CallId, meetingUrl);
            Close();
        }
        catch (Exception ex)
        {
            _busy = false;
            AcceptBtn.IsEnabled = true;
            DeclineBtn.IsEnabled = true;
            // Releases the reservation from TryBeginAnswer; the window stays open with both
            // buttons enabled for a retry.
            System.Windows.Application.Current.Windows.OfType<MainWindow>().FirstOrDefault()?.CancelIncomingAnswer(_call.CallId);
            ErrorText.Text = ex.Message;
            ErrorText.Visibility = Visibility.Visible;
        }
    }

    private async void Decline_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || _resolved) return;
        _busy = true;
        AcceptBtn.IsEnabled = false;
        DeclineBtn.IsEnabled = false;
        _ringtone.Stop();

        if (_preview)
        {
            _resolved = true;
            Close();
            return;
        }

        try { await App.Services.Api.DeclineCallAsync(_call.CallId); } catch { /* звонок мог уже завершиться */ }
        // The call counts as settled even when the server request failed, so declining always
        // closes the window.
        _resolved = true;
        System.Windows.Application.Current.Windows.OfType<MainWindow>().FirstOrDefault()?.DismissIncoming(_call.CallId);
        Close();
    }

    /// <summary>
    /// Closes without any server request; it does nothing if the call is already settled, and
    /// tolerates a Close already under way.
    /// </summary>
    public void ForceCloseSilent()
    {
        if (_resolved) return;
        _resolved = true;
        _ringtone.Stop();
        try { Close(); } catch { /* уже закрывается */ }
    }

    /// <summary>
    /// Uses the name, or the email when the name is blank, split on spaces, dots, @, dashes and
    /// underscores: "sam-kit" gives "SK", a single part "x" gives "X", and no parts gives "?".
    /// </summary>
    private static string MakeInitials(string name, string email)
    {
        var src = string.IsNullOrWhiteSpace(name) ? email : name;
        var parts = src.Split(new[] { ' ', '.', '@', '-', '_' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return "?";
        if (parts.Length == 1) return parts[0][..Math.Min(2, parts[0].Length)].ToUpperInvariant();
        return $"{char.ToUpperInvariant(parts[0][0])}{char.ToUpperInvariant(parts[1][0])}";
    }
}
