using System.Windows;

namespace NorleRex.Views;

/// <summary>
/// Shows the details window's current page, the saved services and the signed-in user.
/// </summary>
public partial class DetailsWindow : Window
{
    public DetailsWindow()
    {
        InitializeComponent();
    }
}
