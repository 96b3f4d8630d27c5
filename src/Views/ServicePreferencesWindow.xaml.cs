/*
 * The service preferences window; its constructor only loads the XAML.
 */
using System.Windows;

namespace NorleRex.Views;

public partial class ServicePreferencesWindow : Window
{
    public ServicePreferencesWindow()
    {
        InitializeComponent();
    }
}
