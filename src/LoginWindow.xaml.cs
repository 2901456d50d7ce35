/*
 * Runs the sign-in window's two login paths: a direct email/password call to the API, and a
 * browser flow that asks the API for a code, opens the verification page and polls until the login
 * is authorized, refused or times out. Both paths end in EnterMainAsync, which hands off to
 * MainWindow and closes this window. One CancellationTokenSource field is shared by starting,
 * cancelling and closing, so only one polling loop is live at a time. SetBusy locks the inputs for
 * the length of each attempt.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using Valnetix.Desktop.Services;

namespace Valnetix.Desktop;

public partial class LoginWindow : Window
{
    /// <summary>
    /// Token source for the current browser login. It is replaced on every start and cancelled by
    /// the Cancel button and when the window closes.
    /// </summary>
    private CancellationTokenSource? _webLoginCts;
    private const double DefaultHeight = 700;
    /// <summary>
    /// Height used while CodePanel is shown. DefaultHeight restores the 700 declared in the XAML.
    /// </summary>
    private const double CodeFlowHeight = 860;

    public LoginWindow()
    {
        InitializeComponent();
        FooterVersionText.Text = $"valnetix · Windows · v{AppUpdateService.CurrentVersion}";
        ApplyBrandLogo();

        App.Services.Theme.Changed += OnThemeChanged;
        Loaded += (_, _) => EmailBox.Focus();
        // Unsubscribing here stops the theme service from holding a reference to this window after
        // it closes. Cancelling stops any polling loop still waiting.
        Closed += (_, _) =>
        {
            App.Services.Theme.Changed -= OnThemeChanged;
            _webLoginCts?.Cancel();
            _webLoginCts?.Dispose();
        };
    }

    /// <summary>
    /// Dispatcher.Invoke makes the logo update run on the UI thread even if the theme event is
    /// raised from another thread.
    /// </summary>
    private void OnThemeChanged() => Dispatcher.Invoke(ApplyBrandLogo);

    private void ApplyBrandLogo()
    {
        var fileName = App.Services.Theme.IsDark ? "logo-on-dark.png" : "logo.png";
        var path = Path.Combine(AppContext.BaseDirectory, "Assets", fileName);
        // If the dark variant is missing, the plain logo is used instead.
        if (!File.Exists(path))
            path = Path.Combine(AppContext.BaseDirectory, "Assets", "logo.png");
        BrandLogo.Source = new System.Windows.Media.Imaging.BitmapImage(
            new Uri(path, UriKind.Absolute));
    }

    private void Root_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
            DragMove();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        // Hiding rather than closing keeps the app alive in the tray, and the Closed handlers do
        // not run.
        Hide();
        App.Services.Tray.ShowBalloon("valnetix", "Приложение в трее. Откройте из меню, чтобы войти.");
    }

    private void CancelWeb_Click(object sender, RoutedEventArgs e)
    {
        // Cancelling makes the pending delay or poll in WebLogin_Click throw
        // OperationCanceledException, and that method's own catch then writes its status text.
        _webLoginCts?.Cancel();
        CodePanel.Visibility = Visibility.Collapsed;
        Height = DefaultHeight;
        SetBusy(false);
        StatusText.Text = "";
        CodeValue.Text = "";
    }

    private async void Login_Click(object sender, RoutedEventArgs e)
    {
        ClearError();
        SetBusy(true);
        try
        {
            // The email is trimmed but the password is sent as typed. Any exception, API or
            // otherwise, shows its message.
            await App.Services.Api.LoginAsync(EmailBox.Text.Trim(), PasswordBox.Password);
            await EnterMainAsync();
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void WebLogin_Click(object sender, RoutedEventArgs e)
    {
        ClearError();
        // A previous flow is cancelled first, and its loop exits through its cancellation catch.
        _webLoginCts?.Cancel();
        _webLoginCts?.Dispose();
        _webLoginCts = new CancellationTokenSource();
        var ct = _webLoginCts.Token;

        SetBusy(true);
        CodePanel.Visibility = Visibility.Visible;
        Height = CodeFlowHeight;
        StatusText.Text = "Открываем браузер…";

        try
        {
            var start = await App.Services.Api.StartWebLoginAsync(ct);
            CodeValue.Text = start.UserCode;
            StatusText.Text = "Подтвердите вход на сайте. Это окно дождётся ответа.";

            // Failing to launch a browser is not fatal. The URI is shown for manual opening and
            // polling continues.
            try
            {
                Process.Start(new ProcessStartInfo(start.VerificationUri)
                {
                    UseShellExecute = true,
                });
            }
            catch
            {
                StatusText.Text = $"Откройте вручную:\n{start.VerificationUri}";
            }

            // Server values are clamped. For example, ExpiresIn 1800 with Interval 10 gives a 900
            // s deadline polled every 5 s.
            var deadline = DateTimeOffset.UtcNow.AddSeconds(Math.Clamp(start.ExpiresIn, 60, 900));
            var interval = Math.Clamp(start.Interval, 1, 5);

            while (DateTimeOffset.UtcNow < deadline)
            {
                ct.ThrowIfCancellationRequested();
                // The delay comes before each poll, so the first poll happens one interval after
                // the start.
                await Task.Delay(TimeSpan.FromSeconds(interval), ct);

                var poll = await App.Services.Api.PollWebLoginAsync(start.DeviceCode, ct);
                if (poll.Status == "pending")
                    continue;

                // An authorized status without a token or account falls through to the 403 below,
                // as does any status other than pending.
                if (poll.Status == "authorized" && !string.IsNullOrWhiteSpace(poll.Token)
                    && poll.Account != null)
                {
                    App.Services.Session.Save(
                        poll.Token,
                        poll.Account.Id,
                        poll.Account.Email,
                        poll.Account.DisplayName);
                    StatusText.Text = "Готово";
                    await EnterMainAsync();
                    return;
                }

                throw new ApiException(poll.Error ?? "Вход не подтверждён.", 403);
            }

            // Reached only when the deadline passes while every poll returned pending.
            throw new ApiException("Время подтверждения истекло. Попробуйте снова.", 410);
        }
        catch (OperationCanceledException)
        {
            StatusText.Text = "Ожидание отменено.";
        }
        catch (Exception ex)
        {
            CodePanel.Visibility = Visibility.Collapsed;
            Height = DefaultHeight;
            ShowError(ex.Message);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// CancelWebButton stays enabled, so a browser wait can still be abandoned.
    /// </summary>
    private void SetBusy(bool busy)
    {
        LoginButton.IsEnabled = !busy;
        WebLoginButton.IsEnabled = !busy;
        EmailBox.IsEnabled = !busy;
        PasswordBox.IsEnabled = !busy;
    }

    private void ClearError()
    {
        ErrorText.Text = "";
        ErrorPanel.Visibility = Visibility.Collapsed;
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorPanel.Visibility = Visibility.Visible;
    }

    private async Task EnterMainAsync()
    {
        // If StartSessionAsync throws, the main window is closed for good, Close is skipped and the
        // caller's catch shows the error while this window stays open.
        AutostartService.EnsureEnabledAndRefreshPath();
        App.Services.Tray.RebuildMenu();
        var main = new MainWindow();
        main.Show();
        try
        {
            await main.StartSessionAsync();
        }
        catch
        {
            main.CloseForGood();
            throw;
        }
        Close();
    }
}
