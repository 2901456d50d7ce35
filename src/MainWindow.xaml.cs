/*
 * The signed-in window: the contact list with presence and requests, own presence, chat with one
 * contact, outgoing and incoming calls, conferences in the browser, updates and log-out. Every
 * service comes from App.Services. Hub and tray events arrive off the UI thread and are marshalled
 * through the Dispatcher; they are subscribed once in StartSessionAsync and left when the window
 * really closes. Closing otherwise only hides it to the tray. One call at a time: a ringing
 * outgoing call, an answer being made or an open ActiveCallWindow blocks another.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using Valnetix.Desktop.Services;

namespace Valnetix.Desktop;

public partial class MainWindow : Window
{
    private List<ContactDto> _contacts = [];
    /// <summary>The contact whose chat is shown; set only while exactly one contact is selected.</summary>
    private Guid? _chatPeer;
    /// <summary>The outgoing one-to-one call while it rings, with the contact it calls.</summary>
    private (StartCallResult Call, ContactDto Contact)? _outgoing;
    /// <summary>Ringing incoming calls by CallId, each with its window and push payload.</summary>
    private readonly Dictionary<Guid, (IncomingCallWindow Window, IncomingCallEvent Call)> _incoming = new();
    /// <summary>The incoming call reserved by TryBeginAnswer until it completes or is cancelled.</summary>
    private Guid? _answering;
    private ActiveCallWindow? _activeCall;
    /// <summary>The calls behind the active window: one, or a leg per callee of a group call.</summary>
    private List<Guid> _activeCallIds = [];
    private bool _subscribed;
    /// <summary>Set while PresenceBox is filled from the site, so that filling it sends nothing.</summary>
    private bool _settingPresence;
    /// <summary>Set while the contact list is refilled, so that the passing selection changes keep the chat.</summary>
    private bool _reloadingContacts;
    private bool _loggingOut;

    public MainWindow()
    {
        InitializeComponent();
        Closed += (_, _) => Unsubscribe();
    }

    /// <summary>
    /// Connects the hub and loads contacts and presence; a failure shows in the status line and is
    /// rethrown, so the login window stays open with the error.
    /// </summary>
    public async Task StartSessionAsync()
    {
        var services = App.Services;
        NameText.Text = services.Session.DisplayName ?? "";
        EmailText.Text = services.Session.Email ?? "";
        Subscribe();
        try
        {
            SetStatus("Подключение…");
            await services.Hub.ConnectAsync();
            await LoadContactsAsync();
            var presence = await services.Api.GetPresenceAsync();
            ShowPresence(presence.Status);
            SetStatus("");
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message);
            throw;
        }
    }

    private void Subscribe()
    {
        if (_subscribed)
            return;
        _subscribed = true;
        var hub = App.Services.Hub;
        hub.IncomingCall += OnIncomingCall;
        hub.CallAccepted += OnCallAccepted;
        hub.CallCancelled += OnCallCancelled;
        hub.ContactChanged += OnContactChanged;
        hub.PresenceChanged += OnPresenceChanged;
        hub.UpdateAvailable += OnUpdateAvailable;
        hub.ChatMessage += OnChatMessage;
        App.Services.Tray.CheckUpdatesRequested += OnCheckUpdatesRequested;
    }

    private void Unsubscribe()
    {
        if (!_subscribed)
            return;
        _subscribed = false;
        var hub = App.Services.Hub;
        hub.IncomingCall -= OnIncomingCall;
        hub.CallAccepted -= OnCallAccepted;
        hub.CallCancelled -= OnCallCancelled;
        hub.ContactChanged -= OnContactChanged;
        hub.PresenceChanged -= OnPresenceChanged;
        hub.UpdateAvailable -= OnUpdateAvailable;
        hub.ChatMessage -= OnChatMessage;
        App.Services.Tray.CheckUpdatesRequested -= OnCheckUpdatesRequested;
    }

    private void OnContactChanged() => Dispatcher.InvokeAsync(() => Run(LoadContactsAsync));

    private void OnPresenceChanged(PresenceChangedEvent e) => Dispatcher.InvokeAsync(() => Run(LoadContactsAsync));

    private void OnUpdateAvailable(DesktopUpdateAvailableEvent e) => Dispatcher.InvokeAsync(() => CheckUpdatesAsync(trayAsked: false));

    private void OnCheckUpdatesRequested() => Dispatcher.InvokeAsync(() => CheckUpdatesAsync(trayAsked: true));

    /// <summary>Reloads contacts and requests, keeping the selected contacts selected.</summary>
    private async Task LoadContactsAsync()
    {
        var payload = await App.Services.Api.GetContactsAsync();
        var selected = SelectedContacts().Select(c => c.AccountId).ToHashSet();
        _contacts = payload.Contacts;
        _reloadingContacts = true;
        ContactsList.ItemsSource = _contacts;
        foreach (var c in _contacts.Where(c => selected.Contains(c.AccountId)))
            ContactsList.SelectedItems.Add(c);
        _reloadingContacts = false;
        ShowSelectedChat();
        ShowRequests(payload.Requests);
    }

    /// <summary>Pending requests, each with Accept and Reject when it is addressed to this account.</summary>
    private void ShowRequests(List<ContactRequestDto> requests)
    {
        RequestsPanel.Children.Clear();
        foreach (var r in requests)
        {
            var incoming = r.Direction == "incoming";
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            if (incoming)
            {
                var reject = new Button { Content = "Отклонить", Padding = new Thickness(6, 2, 6, 2), Margin = new Thickness(4, 0, 0, 0) };
                reject.Click += (_, _) => Run(async () => { await App.Services.Api.RejectRequestAsync(r.Id); await LoadContactsAsync(); });
                var accept = new Button { Content = "Принять", Padding = new Thickness(6, 2, 6, 2), Margin = new Thickness(4, 0, 0, 0) };
                accept.Click += (_, _) => Run(async () => { await App.Services.Api.AcceptRequestAsync(r.Id); await LoadContactsAsync(); });
                DockPanel.SetDock(reject, Dock.Right);
                DockPanel.SetDock(accept, Dock.Right);
                row.Children.Add(reject);
                row.Children.Add(accept);
            }

            row.Children.Add(new TextBlock
            {
                Text = incoming ? $"Запрос от {r.FromDisplayName} ({r.FromEmail})" : $"Запрос отправлен: {r.ToEmail}",
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
            });
            RequestsPanel.Children.Add(row);
        }
    }

    private List<ContactDto> SelectedContacts() => ContactsList.SelectedItems.Cast<ContactDto>().ToList();

    private void AddContact_Click(object sender, RoutedEventArgs e) => Run(async () =>
    {
        var email = AddEmailBox.Text.Trim();
        if (email.Length == 0)
            return;
        await App.Services.Api.RequestContactAsync(email);
        AddEmailBox.Clear();
        SetStatus($"Запрос отправлен: {email}");
        await LoadContactsAsync();
    });

    private void RemoveContact_Click(object sender, RoutedEventArgs e) => Run(async () =>
    {
        foreach (var c in SelectedContacts())
            await App.Services.Api.RemoveContactAsync(c.AccountId);
        await LoadContactsAsync();
    });

    private void ShowPresence(string status)
    {
        _settingPresence = true;
        PresenceBox.SelectedItem = PresenceBox.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == status);
        _settingPresence = false;
    }

    private void Presence_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_settingPresence || PresenceBox.SelectedItem is not ComboBoxItem { Tag: string status })
            return;
        Run(async () => ShowPresence((await App.Services.Api.SetPresenceAsync(status)).Status));
    }

    private void Contacts_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_reloadingContacts)
            ShowSelectedChat();
    }

    /// <summary>Opens the chat of the one selected contact; it stays as it is while that contact stays selected.</summary>
    private void ShowSelectedChat()
    {
        var selected = SelectedContacts();
        Guid? peer = selected.Count == 1 ? selected[0].AccountId : null;
        if (peer == _chatPeer)
            return;
        _chatPeer = peer;
        ChatList.Items.Clear();
        ChatTitle.Text = selected.Count == 1 ? selected[0].DisplayName : "Выберите контакт";
        if (peer is not { } id)
            return;
        Run(async () =>
        {
            var messages = await App.Services.Api.GetMessagesAsync(id);
            // The selection may have moved on while the messages were loading.
            if (_chatPeer != id)
                return;
            foreach (var m in messages)
                AppendMessage(m);
        });
    }

    private void AppendMessage(ChatMessageDto m)
    {
        var author = m.Mine ? "Вы" : _contacts.FirstOrDefault(c => c.AccountId == m.FromAccountId)?.DisplayName ?? "Контакт";
        ChatList.Items.Add($"{m.CreatedAt.ToLocalTime():HH:mm} {author}: {m.Body}");
        ChatList.ScrollIntoView(ChatList.Items[^1]);
    }

    private void Send_Click(object sender, RoutedEventArgs e) => Run(async () =>
    {
        var text = ChatBox.Text.Trim();
        if (_chatPeer is not { } peer || text.Length == 0)
            return;
        var message = await App.Services.Api.SendMessageAsync(peer, text);
        ChatBox.Clear();
        if (_chatPeer == peer)
            AppendMessage(message);
    });

    private void OnChatMessage(ChatMessageDto m) => Dispatcher.InvokeAsync(() =>
    {
        if (m.FromAccountId == _chatPeer)
        {
            AppendMessage(m);
            return;
        }

        var author = _contacts.FirstOrDefault(c => c.AccountId == m.FromAccountId)?.DisplayName ?? "Новое сообщение";
        App.Services.Tray.ShowBalloon(author, m.Body);
    });

    private bool CallUnderWay => _outgoing is not null || _answering is not null || _activeCall is not null;

    private void Call_Click(object sender, RoutedEventArgs e)
    {
        var selected = SelectedContacts();
        if (selected.Count == 0)
        {
            SetStatus("Выберите контакт.");
            return;
        }

        if (CallUnderWay)
        {
            SetStatus("Уже идёт другой звонок.");
            return;
        }

        // Disabled while the request runs, so a second click cannot place a second call.
        CallButton.IsEnabled = false;
        Run(async () =>
        {
            try
            {
                if (selected.Count == 1)
                {
                    // SoftphoneSession runs mesh rooms only.
                    var call = await App.Services.Api.StartCallAsync(selected[0].AccountId, "mesh");
                    _outgoing = (call, selected[0]);
                    RingingText.Text = $"Звоним: {selected[0].DisplayName}…";
                    RingingPanel.Visibility = Visibility.Visible;
                    return;
                }

                var group = await App.Services.Api.StartGroupCallAsync(selected.Select(c => c.AccountId).ToList(), "mesh");
                var names = group.Calls.Select(l => l.Callee?.DisplayName ?? "Участник")
                    .Concat(group.Offline.Select(o => (o.DisplayName ?? o.Email) + " · оффлайн"));
                OpenActiveCall("Групповой звонок", "", OwnerLink(group.MeetingUrl, group.ShareUrl, group.OwnerToken),
                    names, group.Calls.Select(l => l.CallId));
            }
            finally
            {
                CallButton.IsEnabled = true;
            }
        });
    }

    private void CancelCall_Click(object sender, RoutedEventArgs e)
    {
        if (_outgoing is not { } outgoing)
            return;
        EndRinging("Звонок отменён.");
        Run(() => App.Services.Api.CancelCallAsync(outgoing.Call.CallId));
    }

    private void EndRinging(string status)
    {
        _outgoing = null;
        RingingPanel.Visibility = Visibility.Collapsed;
        SetStatus(status);
    }

    private void OnCallAccepted(CallLifecycleEvent e) => Dispatcher.InvokeAsync(() =>
    {
        if (_outgoing is not { } outgoing || outgoing.Call.CallId != e.CallId)
            return;
        EndRinging("");
        var url = !string.IsNullOrWhiteSpace(e.MeetingUrl)
            ? e.MeetingUrl
            : OwnerLink(outgoing.Call.MeetingUrl, outgoing.Call.ShareUrl, outgoing.Call.OwnerToken);
        OpenActiveCall(outgoing.Contact.DisplayName, outgoing.Contact.Email, url, [outgoing.Contact.DisplayName], [e.CallId]);
    });

    private void OnCallCancelled(CallLifecycleEvent e) => Dispatcher.InvokeAsync(() =>
    {
        if (_outgoing is { } outgoing && outgoing.Call.CallId == e.CallId)
            EndRinging($"Звонок завершён: {ReasonText(e.Reason)}.");

        if (_incoming.Remove(e.CallId, out var incoming))
        {
            incoming.Window.ForceCloseSilent();
            if (e.Missed)
                App.Services.Tray.ShowBalloon("Пропущенный звонок", incoming.Call.Caller?.DisplayName ?? e.PeerDisplayName ?? "");
        }

        // A group call stays open while any of its legs is left.
        if (_activeCallIds.Remove(e.CallId) && _activeCallIds.Count == 0)
            _activeCall?.Close();
    });

    private static string ReasonText(string? reason) => reason switch
    {
        "declined" => "отклонён",
        "cancelled" => "отменён",
        "hangup" => "собеседник положил трубку",
        _ => "нет ответа",
    };

    /// <summary>The site's meeting link, else the share link with the owner token, as CreateRoomAsync composes it.</summary>
    private static string OwnerLink(string? meetingUrl, string? shareUrl, string? ownerToken) =>
        !string.IsNullOrWhiteSpace(meetingUrl)
            ? meetingUrl
            : shareUrl + "#owner=" + Uri.EscapeDataString(ownerToken ?? "");

    private void OnIncomingCall(IncomingCallEvent e) => Dispatcher.InvokeAsync(() =>
    {
        if (_incoming.ContainsKey(e.CallId))
            return;
        var window = new IncomingCallWindow(e);
        _incoming[e.CallId] = (window, e);
        window.Show();
    });

    /// <summary>Reserves the answer; false while another answer or an active call is under way.</summary>
    public bool TryBeginAnswer(Guid callId)
    {
        if (CallUnderWay)
            return false;
        _answering = callId;
        return true;
    }

    public void CompleteIncomingAnswer(Guid callId, string meetingUrl)
    {
        if (_answering == callId)
            _answering = null;
        var caller = _incoming.Remove(callId, out var incoming) ? incoming.Call.Caller : null;
        var name = string.IsNullOrWhiteSpace(caller?.DisplayName) ? "Контакт" : caller.DisplayName;
        OpenActiveCall(name, caller?.Email ?? "", meetingUrl, [name], [callId]);
    }

    public void CancelIncomingAnswer(Guid callId)
    {
        if (_answering == callId)
            _answering = null;
    }

    public void DismissIncoming(Guid callId) => _incoming.Remove(callId);

    /// <summary>
    /// Opens the call window and starts the softphone in it; when the softphone cannot start, the
    /// meeting opens in the browser instead. Closing the window hangs up every leg and disposes the
    /// session.
    /// </summary>
    private async void OpenActiveCall(string title, string subtitle, string meetingUrl, IEnumerable<string> peerNames, IEnumerable<Guid> callIds)
    {
        var session = new SoftphoneSession(Dispatcher);
        SoftphoneJoinInfo? join = null;
        try { join = SoftphoneJoinInfo.FromMeetingUrl(meetingUrl, App.Services.Session.DisplayName ?? "valnetix"); }
        catch { /* the link opens in the browser below */ }

        var window = new ActiveCallWindow(title, subtitle, isLan: true, TimeSpan.Zero, join?.ShareUrl ?? meetingUrl, peerNames.ToList(), session);
        var legs = callIds.ToList();
        _activeCall = window;
        _activeCallIds = legs;
        window.Closed += async (_, _) =>
        {
            if (_activeCall == window)
            {
                _activeCall = null;
                _activeCallIds = [];
            }

            foreach (var id in legs)
            {
                try { await App.Services.Api.HangupCallAsync(id); } catch { /* звонок мог уже завершиться */ }
            }

            await session.DisposeAsync();
        };
        window.Show();

        try
        {
            if (join is null)
                throw new InvalidOperationException("Неверная ссылка на комнату.");
            await session.StartAsync(join);
        }
        catch (Exception ex)
        {
            // Hung up or cancelled while connecting: the room has been left, so nothing opens.
            if (_activeCall != window)
                return;
            window.ShowStatus($"Звонок открыт в браузере ({ex.Message}).");
            try { OpenInBrowser(meetingUrl); }
            catch (Exception browserError) { window.ShowStatus($"Откройте вручную: {meetingUrl} ({browserError.Message})"); }
        }
    }

    private void Conference_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new ConferenceCreateWindow { Owner = this };
        if (dialog.ShowDialog() != true)
            return;
        var selected = SelectedContacts();
        Run(async () =>
        {
            var room = await App.Services.Api.CreateRoomAsync(dialog.RoomTitle, hours: dialog.Hours);
            if (dialog.CallSelectedContacts && selected.Count > 0)
            {
                var group = await App.Services.Api.StartGroupCallAsync(
                    selected.Select(c => c.AccountId).ToList(), room.Kind ?? "sfu", dialog.Hours, dialog.RoomTitle, roomSlug: room.Slug);
                if (group.Offline.Count > 0)
                    SetStatus("Не в сети: " + string.Join(", ", group.Offline.Select(o => o.DisplayName ?? o.Email)));
            }

            OpenInBrowser(room.MeetingUrl ?? room.ShareUrl ?? "");
        });
    }

    private void Join_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new JoinConferenceWindow { Owner = this };
        if (dialog.ShowDialog() != true)
            return;
        Run(async () =>
        {
            var room = await App.Services.Api.JoinRoomAsync(dialog.UrlOrSlug);
            OpenInBrowser(!string.IsNullOrWhiteSpace(room.MeetingUrl) ? room.MeetingUrl : room.ShareUrl ?? "");
        });
    }

    private static void OpenInBrowser(string url) =>
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

    /// <summary>
    /// Offers a newer version and installs it on Yes; the app then exits, since apply-update.cmd
    /// waits for the exe to end before it copies.
    /// </summary>
    private async Task CheckUpdatesAsync(bool trayAsked)
    {
        try
        {
            var update = await App.Services.Updates.CheckAsync();
            if (!update.Available)
            {
                if (trayAsked)
                    MessageBox.Show($"Установлена последняя версия ({update.CurrentVersion}).", "valnetix", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var text = $"Доступна версия {update.LatestVersion} (установлена {update.CurrentVersion}).\n\n{update.Notes}\n\nУстановить сейчас?";
            if (MessageBox.Show(text, "Обновление valnetix", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            await App.Services.Updates.ApplyAsync(update, new Progress<string>(SetStatus));
            App.Services.Tray.RequestExit();
        }
        catch (Exception ex)
        {
            SetStatus("Обновление: " + ex.Message);
        }
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Closing hides to the tray; only log-out and the tray's Exit really close.
        if (!_loggingOut && !App.Services.Tray.ExitRequestedFlag)
        {
            e.Cancel = true;
            Hide();
            return;
        }

        base.OnClosing(e);
    }

    /// <summary>Closes the window for good, as log-out does, rather than hiding it to the tray.</summary>
    public void CloseForGood()
    {
        _loggingOut = true;
        Close();
    }

    private async void Logout_Click(object sender, RoutedEventArgs e)
    {
        try { await App.Services.Api.LogoutAsync(); } catch { /* сессия могла уже истечь */ }
        await App.Services.Hub.DisconnectAsync();
        App.Services.Session.Clear();
        new LoginWindow().Show();
        _loggingOut = true;
        Close();
    }

    /// <summary>Runs one action and shows a failure's message in the status line.</summary>
    private async void Run(Func<Task> action)
    {
        try { await action(); }
        catch (Exception ex) { SetStatus(ex.Message); }
    }

    private void SetStatus(string text) => StatusText.Text = text;
}
