/*
 * A modal dialog whose OK button sets DialogResult to true and so ends ShowDialog.
 */
using System.Windows;

namespace NorleRex.Views;

public partial class SessionExpiredDialog : Window
{
    public SessionExpiredDialog()
    {
        InitializeComponent();
    }

    private void Ok_OnClick(object sender, RoutedEventArgs e) => DialogResult = true;
}
