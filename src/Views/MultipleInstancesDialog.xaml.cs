/*
 * A dialog whose OK button only closes it and leaves DialogResult unset.
 */
using System.Windows;

namespace NorleRex.Views;

public partial class MultipleInstancesDialog : Window
{
    public MultipleInstancesDialog()
    {
        InitializeComponent();
    }

    private void Ok_OnClick(object sender, RoutedEventArgs e) => Close();
}
