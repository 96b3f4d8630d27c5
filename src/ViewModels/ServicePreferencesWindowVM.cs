using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;

namespace NorleRex.ViewModels;

public class ServicePreferencesWindowVM
{
    public ServicePreferencesWindowVM()
    {
        HideCommand = new RelayCommand(() => OnServicePreferanceHideRequested?.Invoke());
    }

    /// <summary>
    /// Set by the widget: closes the service preferences and opens the details window.
    /// </summary>
    public Action OnServicePreferanceHideRequested { get; set; }

    public ICommand HideCommand { get; }
}
