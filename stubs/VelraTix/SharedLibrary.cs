// Stand-in for the maker's VelraTix.SharedLibrary: the clinical system names and the main window's
// interface, as the widget uses them.
using VelraTix.Core.Models;
using VelraTix.Core.Models.JoyAPI;

namespace VelraTix.SharedLibrary
{
    public enum ClinicalSystem
    {
        EMIS,
        SystmOne,
        JCU
    }
}

namespace VelraTix.SharedLibrary.Interface
{
    public interface IMainWindow
    {
        List<Listing> GetCurrentSavedServices();
        void OpenReferral(object listing, string type, bool open_details_window = true);
        void CloseMicrophoneTransitionAnimation();
        List<SnomedCode> GetSnomedCodes(string listingId);
        SharedLibrary.ClinicalSystem ClinicalSystem { get; }
    }
}
