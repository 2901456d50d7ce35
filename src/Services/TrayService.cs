/*
 * Owns the Windows Forms tray icon and its context menu, turning clicks into events for the host
 * to handle. The whole menu is rebuilt whenever its displayed state may change. Theme check marks
 * come from the getter passed to BindTheme, and the autostart label comes from AutostartService.
 * Theme items call the bound setter, and exit sets a flag the host can read. Until BindTheme is
 * called, System is shown as checked and theme clicks do nothing.
 */
using System.IO;
using SystemDrawing = System.Drawing;
using Forms = System.Windows.Forms;

namespace Valnetix.Desktop.Services;

public sealed class TrayService : IDisposable
{
    private readonly Forms.NotifyIcon _icon;
    /// <summary>
    /// Set only when the icon is loaded from file; the stock fallback icon is not owned and is
    /// never disposed here.
    /// </summary>
    private SystemDrawing.Icon? _ownedIcon;
    /// <summary>
    /// Set by the Exit item or RequestExit and never cleared.
    /// </summary>
    private bool _exitRequested;
    private Func<ThemePreference>? _getTheme;
    private Action<ThemePreference>? _setTheme;

    public event Action? OpenRequested;
    public event Action? ExitRequested;
    public event Action? ToggleAutostartRequested;
    public event Action? CheckUpdatesRequested;

    public TrayService()
    {
        _icon = new Forms.NotifyIcon
        {
            Text = "valnetix",
            Visible = true,
            Icon = LoadAppIcon()
        };
        _icon.DoubleClick += (_, _) => OpenRequested?.Invoke();
        RebuildMenu();
    }

    public void BindTheme(
        Func<ThemePreference> getTheme,
        Action<ThemePreference> setTheme)
    {
        _getTheme = getTheme;
        _setTheme = setTheme;
        // Rebuilds so the check marks reflect the bound preference; later theme changes show only
        // after another RebuildMenu call.
        RebuildMenu();
    }

    public void RebuildMenu()
    {
        var menu = new Forms.ContextMenuStrip();

        menu.Items.Add("Открыть", null, (_, _) => OpenRequested?.Invoke());
        menu.Items.Add("Проверить обновления", null, (_, _) => CheckUpdatesRequested?.Invoke());
        var themeMenu = new Forms.ToolStripMenuItem("Тема");
        // An unbound getter shows System as the current choice.
        var pref = _getTheme?.Invoke() ?? ThemePreference.System;
        themeMenu.DropDownItems.Add(ThemeItem("Как в системе", ThemePreference.System, pref));
        themeMenu.DropDownItems.Add(ThemeItem("Светлая", ThemePreference.Light, pref));
        themeMenu.DropDownItems.Add(ThemeItem("Тёмная", ThemePreference.Dark, pref));
        menu.Items.Add(themeMenu);

        var auto = new Forms.ToolStripMenuItem(
            AutostartService.IsEnabled() ? "Автозапуск: вкл" : "Автозапуск: выкл");
        auto.Click += (_, _) =>
        {
            // Reads the current state, flips it and rebuilds so the label matches, then notifies
            // listeners.
            AutostartService.SetEnabled(!AutostartService.IsEnabled());
            RebuildMenu();
            ToggleAutostartRequested?.Invoke();
        };
        menu.Items.Add(auto);
        menu.Items.Add(new Forms.ToolStripSeparator());
        menu.Items.Add("Выйти", null, (_, _) =>
        {
            _exitRequested = true;
            ExitRequested?.Invoke();
        });

        // The new menu is attached before the old one is disposed, so the icon never references a
        // disposed menu.
        var old = _icon.ContextMenuStrip;
        _icon.ContextMenuStrip = menu;
        old?.Dispose();
    }

    private Forms.ToolStripMenuItem ThemeItem(
        string label,
        ThemePreference value,
        ThemePreference current)
    {
        var item = new Forms.ToolStripMenuItem(label)
        {
            Checked = current == value,
            CheckOnClick = false
        };
        item.Click += (_, _) => _setTheme?.Invoke(value);
        return item;
    }

    public void ShowBalloon(string title, string text)
    {
        _icon.BalloonTipTitle = title;
        _icon.BalloonTipText = text;
        // The timeout is given in milliseconds.
        _icon.ShowBalloonTip(8000);
    }

    public bool ExitRequestedFlag => _exitRequested;

    public void RequestExit()
    {
        _exitRequested = true;
        ExitRequested?.Invoke();
    }

    private SystemDrawing.Icon LoadAppIcon()
    {
        try
        {
            var ico = Path.Combine(AppContext.BaseDirectory, "Assets", "app.ico");
            if (File.Exists(ico))
            {
                _ownedIcon = new SystemDrawing.Icon(ico);
                return _ownedIcon;
            }
        }
        catch
        {
        }

        // A missing file or any load error falls back to the stock application icon.
        return SystemDrawing.SystemIcons.Application;
    }

    public void Dispose()
    {
        // The icon is hidden before disposal so it leaves the tray.
        _icon.Visible = false;
        _icon.Dispose();
        _ownedIcon?.Dispose();
    }
}
