/*
 * Collects an email, which can be prefilled through Email, and a password; OK sets DialogResult to
 * true, which ends ShowDialog.
 */
using System.Windows;

namespace NorleRex.Views;

public partial class RegisterDialog : Window
{
    public RegisterDialog()
    {
        InitializeComponent();
    }

    public string Email
    {
        get => EmailBox.Text;
        set => EmailBox.Text = value;
    }

    public string FirstName
    {
        get => FirstNameRun.Text;
        set => FirstNameRun.Text = value;
    }

    public string Password => PasswordBox.Password;

    private void Ok_OnClick(object sender, RoutedEventArgs e) => DialogResult = true;
}
