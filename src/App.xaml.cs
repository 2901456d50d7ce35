/*
 * Starts the client: outside the preview modes it takes the single-instance lock first and exits
 * if another copy holds it. It then builds the shared AppServices and wires the tray icon's theme,
 * open and exit actions. Finally it opens a preview call window, resumes a saved session or shows
 * login. The static Services property is set once in OnStartup and read by every window
 * afterwards. Tray and single-instance events are routed through the Dispatcher before touching
 * windows. Exit goes through ExitAppAsync, which limits how long the hub disconnect may take
 * before Shutdown; OnExit then disposes services and releases the instance lock.
 */
using System.Threading;
using System.Windows;
using Valnetix.Desktop.Services;

namespace Valnetix.Desktop;

public partial class App : Application
{
    /// <summary>
    /// Set by the first exit request so repeated tray Exit clicks don't start a second disconnect
    /// and Shutdown.
    /// </summary>
    private bool _exiting;
    /// <summary>
    /// Held for the app's lifetime and disposed in OnExit; stays null in preview mode.
    /// </summary>
    private SingleInstance? _singleInstance;

    /// <summary>
    /// Assigned in OnStartup only after the instance check, so it is still null when startup
    /// returned early, which is why OnExit uses Services?.
    /// </summary>
    public static AppServices Services { get; private set; } = default!;

    protected override void OnStartup(StartupEventArgs e)
    {
        // Preview-режимы открывают только окно звонка — это независимый dev-запуск,
        // он не должен схлопываться о уже запущенный экземпляр. Обычному запуску
        // мьютекс нужен: иначе второе окно входа и лишние фоновые соединения.
        bool preview = e.Args.Any(a =>
            string.Equals(a, "--preview-call", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(a, "--preview-active-call", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(a, "--preview-group-call", StringComparison.OrdinalIgnoreCase));
        if (!preview)
        {
            _singleInstance = SingleInstance.TryAcquire();
            if (_singleInstance is null)
            {
                // Another copy owns the lock; with ShutdownMode OnExplicitShutdown the process
                // ends only through an explicit Shutdown like this one.
                Shutdown();
                return;
            }

            // Повторный запуск клиента — показываем уже открытое окно через UI-диспетчер.
            _singleInstance.Activated += () =>
                Dispatcher.BeginInvoke(ShowMainOrLogin);
        }

        base.OnStartup(e);

        // Must exist before any handler below can fire, since they all read Services.
        Services = AppServices.Create();
        Services.Theme.Initialize();

        // Иконка трея: темизация + правки темы из её меню.
        Services.Tray.BindTheme(
            () => Services.Theme.Preference,
            pref =>
            {
                Services.Theme.SetPreference(pref);
                // The menu reflects the current choice, so it is rebuilt after the preference
                // changes.
                Services.Tray.RebuildMenu();
            });
        // Тема могла смениться извне — перестраиваем меню трея.
        Services.Theme.Changed += () => Dispatcher.Invoke(Services.Tray.RebuildMenu);

        Services.Tray.OpenRequested += () => Dispatcher.Invoke(ShowMainOrLogin);
        // InvokeAsync runs the async exit on the UI thread without blocking the tray's callback.
        Services.Tray.ExitRequested += () => Dispatcher.InvokeAsync(ExitAppAsync);

        if (e.Args.Any(a => string.Equals(a, "--preview-call", StringComparison.OrdinalIgnoreCase)))
        {
            ShowIncomingCallPreview();
            return;
        }

        if (e.Args.Any(a => string.Equals(a, "--preview-active-call", StringComparison.OrdinalIgnoreCase)))
        {
            ShowActiveCallPreview();
            return;
        }

        if (e.Args.Any(a => string.Equals(a, "--preview-group-call", StringComparison.OrdinalIgnoreCase)))
        {
            ShowGroupCallPreview();
            return;
        }

        // The task is not awaited, so OnStartup returns while the saved session is checked with a
        // heartbeat before a window is chosen.
        if (Services.Session.HasSession)
            _ = ResumeSavedSessionAsync();
        else
            new LoginWindow().Show();
    }

    private async Task ResumeSavedSessionAsync()
    {
        try
        {
            await Services.Api.HeartbeatAsync();
            // Autostart is refreshed only after the server accepted the saved session.
            AutostartService.EnsureEnabledAndRefreshPath();
            Services.Tray.RebuildMenu();
        }
        catch (ApiException ex) when (ex.StatusCode == 401)
        {
            // A 401 means the saved session was rejected; clearing it makes the next launch go
            // straight to login.
            Services.Session.Clear();
            await Dispatcher.InvokeAsync(() => new LoginWindow().Show());
            return;
        }
        catch
        {
            // Сеть/сервер временно недоступны — всё равно показываем основное окно.
        }

        // Reached on success and on any failure other than 401; window creation goes through the
        // dispatcher so it always happens on the UI thread.
        await Dispatcher.InvokeAsync(() =>
        {
            var main = new MainWindow();
            main.Show();
            main.StartSessionAsync();
        });
    }

    private static void ShowIncomingCallPreview()
    {
        var win = new IncomingCallWindow(new IncomingCallEvent
        {
            CallId = Guid.NewGuid(),
            RingExpiresAt = DateTimeOffset.UtcNow.AddMinutes(1),
            Caller = new CallerDto
            {
                AccountId = Guid.NewGuid(),
                DisplayName = "Алексей Тестов",
                Email = "alexey@mail.example",
            },
        }, preview: true);

        // No main window exists in preview mode and shutdown is explicit, so closing the preview
        // window must end the app itself.
        win.Closed += (_, _) => Current.Shutdown();
        win.Show();
    }

    private static void ShowActiveCallPreview()
    {
        var win = new ActiveCallWindow(
            "Алексей Тестов",
            "alexey@mail.example",
            isLan: true,
            duration: TimeSpan.FromSeconds(87),
            shareUrl: "https://rooms.example/r/demo-share");

        win.Closed += (_, _) => Current.Shutdown();
        win.Show();
    }

    private static void ShowGroupCallPreview()
    {
        var win = new ActiveCallWindow(
            "Групповой звонок",
            "",
            isLan: true,
            duration: TimeSpan.FromSeconds(125),
            shareUrl: "https://rooms.example/r/demo-group",
            peerNames: new[] { "Алексей Тестов", "Мария Иванова", "Игорь · оффлайн" });

        win.Closed += (_, _) => Current.Shutdown();
        win.Show();
    }

    private void ShowMainOrLogin()
    {
        // Тот самый «один экземпляр»: иначе каждый вызов трея оставлял ещё одно основное
        // окно с собственным SignalR-подключением.
        foreach (Window w in Windows)
        {
            // Only main and login windows count; call windows and dialogs are skipped, and the
            // first match is restored and reused.
            if (w.GetType() != typeof(MainWindow) && w.GetType() != typeof(LoginWindow))
                continue;
            if (!w.IsVisible)
                w.Show();
            if (w.WindowState == WindowState.Minimized)
                w.WindowState = WindowState.Normal;
            BringToFront(w);
            return;
        }

        // No such window is open, so the saved session decides which one to create; a main window
        // starts its session as on resume.
        if (Services.Session.HasSession)
        {
            var main = new MainWindow();
            main.Show();
            _ = main.StartSessionAsync();
            BringToFront(main);
            return;
        }

        var login = new LoginWindow();
        login.Show();
        BringToFront(login);
    }

    // Нужны оба вызова: Activate выводит окно из тихого состояния, а Topmost — поверх
    // того, что сейчас перед ним (иначе оно открывается где-то за активным приложением).
    private static void BringToFront(Window w)
    {
        w.Activate();
        // Turning Topmost on and straight off raises the window without leaving it pinned above
        // other apps.
        w.Topmost = true;
        w.Topmost = false;
        w.Focus();
    }

    private async Task ExitAppAsync()
    {
        if (_exiting) return;
        _exiting = true;

        try
        {
            // The hub disconnect gets at most three seconds; WaitAsync stops waiting on timeout,
            // and the finally block calls Shutdown either way.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            try
            {
                await Services.Hub.DisconnectAsync().WaitAsync(cts.Token);
            }
            catch
            {
                // Таймаут или OperationCanceled — всё равно завершаемся.
            }
        }
        finally
        {
            Shutdown();
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Each dispose is guarded separately so a failure in one still lets the instance lock be
        // released and base.OnExit run.
        try { Services?.Dispose(); }
        catch { }
        try { _singleInstance?.Dispose(); }
        catch { }
        base.OnExit(e);
    }
}
