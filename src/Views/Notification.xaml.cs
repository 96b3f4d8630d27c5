using System.Windows;

namespace NorleRex.Views;

/// <summary>
/// The proactive notification: open the widget's panels, or close it.
/// </summary>
public partial class Notification : Window
{
    public event EventHandler<bool> DialogueClosed;
    public event EventHandler<bool> MainOpened;

    public Notification()
    {
        InitializeComponent();
    }

    private void Open_OnClick(object sender, RoutedEventArgs e) => MainOpened?.Invoke(this, true);

    private void Close_OnClick(object sender, RoutedEventArgs e) => DialogueClosed?.Invoke(this, false);
}
