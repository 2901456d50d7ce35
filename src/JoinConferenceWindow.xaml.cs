/*
 * Modal dialog that takes a room link or code; OK stays open on empty input and otherwise exposes
 * the trimmed text as UrlOrSlug with DialogResult true.
 */
using System.Windows;

namespace Valnetix.Desktop;

public partial class JoinConferenceWindow : Window
{
    public string UrlOrSlug { get; private set; } = "";

    public JoinConferenceWindow()
    {
        InitializeComponent();
        UrlBox.Focus();
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Null text becomes empty and trimming comes before the check, so whitespace-only input is
        // rejected.
        UrlOrSlug = UrlBox.Text?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(UrlOrSlug))
        {
            MessageBox.Show("Вставьте ссылку или код комнаты.", "valnetix", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
