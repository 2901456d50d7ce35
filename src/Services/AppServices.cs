/*
 * Builds the process-wide services once and exposes them as read-only properties. The constructor
 * is private, so Create is the only way to get an instance. ApiClient and DesktopHubClient receive
 * the same SessionStore instance.
 */
using System;

namespace Valnetix.Desktop.Services;

/// <summary>Общие сервисы приложения на время жизни процесса.</summary>
public sealed class AppServices : IDisposable
{
    public AppConfig Config { get; }
    public UserSettings Settings { get; }
    public ThemeService Theme { get; }
    public SessionStore Session { get; }
    public ApiClient Api { get; }
    public DesktopHubClient Hub { get; }
    public AppUpdateService Updates { get; }
    public TrayService Tray { get; }

    private AppServices(
        AppConfig config,
        UserSettings settings,
        ThemeService theme,
        SessionStore session,
        ApiClient api,
        DesktopHubClient hub,
        AppUpdateService updates,
        TrayService tray)
    {
        Config = config;
        Settings = settings;
        Theme = theme;
        Session = session;
        Api = api;
        Hub = hub;
        Updates = updates;
        Tray = tray;
    }

    public static AppServices Create()
    {
        // Config is loaded first because ApiClient, DesktopHubClient and AppUpdateService take it
        // in their constructors, and settings exist before ThemeService, which is built from them.
        var config = AppConfig.Load();
        var settings = new UserSettings();
        var theme = new ThemeService(settings);
        var session = new SessionStore();
        var api = new ApiClient(config, session);
        var hub = new DesktopHubClient(config, session);
        var updates = new AppUpdateService(config);
        var tray = new TrayService();
        return new AppServices(config, settings, theme, session, api, hub, updates, tray);
    }

    public void Dispose()
    {
        Theme.Dispose();
        Tray.Dispose();
        Hub.DisposeAsync();
        Api.Dispose();
        Updates.Dispose();
    }
}
