// Stand-in for the maker's VelraTix.Core: models, enums, event arguments and the error reporter.
using Rollbar;

namespace VelraTix.Core.Models
{
    public class SnomedCode
    {
    }
}

namespace VelraTix.Core.Models.JoyAPI
{
    /// <summary>
    /// A saved service, as the backend lists it.
    /// </summary>
    public class Listing
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
    }
}

namespace VelraTix.Core.Enums
{
    public enum SystemSettingsSize { Small, Medium, Skinny }

    public enum SystemSettingsAppearance { Standard, Skinny }

    /// <summary>
    /// Each name keys one dictionary of Resources/SystemSettingsColour.xaml.
    /// </summary>
    public enum SystemSettingsColour { Blue, Green, Purple }

    public enum WindowOpenPosition { Center }

    public enum CollapsedState { Opened, Closed }
}

namespace VelraTix.Core.EventArguments
{
    public class SessionChangeEventArgs : EventArgs
    {
    }
}

namespace VelraTix.Core.Providers
{
    /// <summary>
    /// Hands errors on to the Rollbar package.
    /// </summary>
    public class RollbarProvider
    {
        public static RollbarProvider Instance { get; } = new();

        public void Error(string message) => RollbarLocator.RollbarInstance.Error(message);
    }
}
