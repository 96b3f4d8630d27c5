using System.Windows;

namespace NorleRex.Views;

/// <summary>
/// The proactive alert for the open patient: DialogueClosed says whether to show the insights.
/// </summary>
public partial class SpecificNudge : Window
{
    public event EventHandler<bool> DialogueClosed;

    public SpecificNudge()
    {
        InitializeComponent();
    }

    public string FirstName
    {
        get => FirstNameRun.Text;
        set => FirstNameRun.Text = value;
    }

    private void Show_OnClick(object sender, RoutedEventArgs e) => DialogueClosed?.Invoke(this, true);

    private void Ignore_OnClick(object sender, RoutedEventArgs e) => DialogueClosed?.Invoke(this, false);
}
