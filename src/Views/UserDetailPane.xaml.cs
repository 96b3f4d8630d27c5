using System.Windows.Controls;

namespace NorleRex.Views;

/// <summary>
/// The signed-in user and organisation, with the log out button.
/// </summary>
public partial class UserDetailPane : UserControl
{
    public UserDetailPane()
    {
        InitializeComponent();
    }
}
