/*
 * Applies a light or dark color dictionary to the WPF application's resources, chosen from a
 * preference that is either fixed or follows the Windows app theme. SetPreference saves the choice
 * through UserSettings and then applies it. Initialize applies the current preference without
 * raising Changed and subscribes once to system preference changes. While the preference is
 * System, those changes re-apply the theme, but only when the resolved darkness actually differs.
 * Dispose removes the subscription.
 */
using Microsoft.Win32;
using System.Windows;

namespace Valnetix.Desktop.Services;

public enum ThemePreference
{
    System,
    Light,
    Dark
}

public sealed class ThemeService : IDisposable
{
    private readonly UserSettings _settings;
    /// <summary>
    /// The dictionary this service inserted last, so a later Apply removes exactly that instance
    /// instead of guessing by position.
    /// </summary>
    private ResourceDictionary? _currentColors;
    private bool _watching;

    public ThemeService(UserSettings settings)
    {
        _settings = settings;
        Preference = settings.Theme;
    }

    public ThemePreference Preference { get; private set; }
    public bool IsDark { get; private set; }

    public event Action? Changed;

    public void Initialize()
    {
        Apply(raise: false);
        // Repeated Initialize calls re-apply the theme but subscribe only once.
        if (_watching)
            return;

        SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
        _watching = true;
    }

    public void SetPreference(ThemePreference preference)
    {
        Preference = preference;
        _settings.Theme = preference;
        _settings.Save();
        Apply();
    }

    public void Apply(bool raise = true)
    {
        // IsDark is updated even when there is no Application to apply it to.
        IsDark = ResolveIsDark(Preference);
        var app = Application.Current;
        if (app is null)
            return;

        var uri = new Uri(IsDark ? "Themes/Dark.xaml" : "Themes/Light.xaml", UriKind.Relative);
        var colors = new ResourceDictionary { Source = uri };

        // On the first call nothing is tracked, so whatever sits at index 0 is dropped and
        // replaced rather than stacked on; later calls remove only the tracked instance.
        if (_currentColors is not null)
            app.Resources.MergedDictionaries.Remove(_currentColors);
        else if (app.Resources.MergedDictionaries.Count > 0)
            app.Resources.MergedDictionaries.RemoveAt(0);

        app.Resources.MergedDictionaries.Insert(0, colors);
        _currentColors = colors;

        if (raise)
            Changed?.Invoke();
    }

    public static bool ResolveIsDark(ThemePreference preference) => preference switch
    {
        ThemePreference.Light => false,
        ThemePreference.Dark => true,
        _ => IsSystemDark()
    };

    public static bool IsSystemDark()
    {
        try
        {
            // AppsUseLightTheme: 1 = light, 0 = dark
            var value = Registry.GetValue(
                @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize",
                "AppsUseLightTheme",
                1);
            // A missing value reads as the default 1, so light; a non-int value also counts as
            // light. Only an int 0 means dark.
            return value is int i && i == 0;
        }
        catch
        {
            // If the registry read fails, the result is dark.
            return true;
        }
    }

    private void OnUserPreferenceChanged(object? sender, UserPreferenceChangedEventArgs e)
    {
        // Fixed Light or Dark preferences ignore system changes.
        if (Preference != ThemePreference.System)
            return;

        if (e.Category != UserPreferenceCategory.General &&
            e.Category != UserPreferenceCategory.Color)
            return;

        var app = Application.Current;
        if (app is null)
            return;

        // The event may arrive off the UI thread, so resource changes are marshalled to the
        // dispatcher, which blocks until they finish.
        app.Dispatcher.Invoke(() =>
        {
            var nowDark = IsSystemDark();
            // Skipping here avoids a needless dictionary swap and a spurious Changed event.
            if (nowDark == IsDark)
                return;
            Apply();
        });
    }

    public void Dispose()
    {
        if (!_watching)
            return;
        SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
        _watching = false;
    }
}
