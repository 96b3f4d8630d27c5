/*
 * A window bound to the SystemSettingsVM singleton, which the container passes in.
 */
using System.Windows;
using NorleRex.ViewModels;

namespace NorleRex.Views;

public partial class SystemSettings : Window
{
    public SystemSettings(SystemSettingsVM viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
