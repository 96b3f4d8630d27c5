/*
 * Asks for a password, greets the user by first name and can show or hide an invalid-password
 * line; OK sets DialogResult to true.
 */
using System.Windows;

namespace NorleRex.Views;

public partial class LoginDialog : Window
{
    public LoginDialog()
    {
        InitializeComponent();
    }

    public string FirstName
    {
        get => FirstNameRun.Text;
        set => FirstNameRun.Text = value;
    }

    public bool PasswordInvalid
    {
        get => InvalidText.Visibility == Visibility.Visible;
        set => InvalidText.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
    }

    public string Password => PasswordBox.Password;

    private void Ok_OnClick(object sender, RoutedEventArgs e) => DialogResult = true;
}
