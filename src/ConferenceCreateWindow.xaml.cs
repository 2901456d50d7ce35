/*
 * Modal dialog that collects a conference title, a duration in hours and whether to call selected
 * contacts; the caller should read the three properties only after DialogResult is true.
 */
using System.Windows;
using System.Windows.Controls;

namespace Valnetix.Desktop;

public partial class ConferenceCreateWindow : Window
{
    public bool CallSelectedContacts { get; private set; }
    public string RoomTitle { get; private set; } = "Конференция";
    /// <summary>
    /// 4 matches the item at SelectedIndex 2, so a cancelled dialog reports the same duration the
    /// combo box shows by default.
    /// </summary>
    public int Hours { get; private set; } = 4;

    public ConferenceCreateWindow()
    {
        InitializeComponent();
        TitleBox.SelectAll();
        TitleBox.Focus();
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        RoomTitle = string.IsNullOrWhiteSpace(TitleBox.Text) ? "Конференция" : TitleBox.Text.Trim();
        Hours = 4;
        // XAML Tag values are strings, so they are parsed: the last item's Tag "24" gives Hours
        // 24, while no selection or an unparsable tag keeps 4.
        if (HoursBox.SelectedItem is ComboBoxItem item && item.Tag is string tag &&
            int.TryParse(tag, out var parsed))
            Hours = parsed;
        CallSelectedContacts = CallSelectedBox.IsChecked == true;
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
