using CommunityToolkit.Mvvm.ComponentModel;
using NorleRex.Models;
using VelraTix.Core.Models.JoyAPI;

namespace NorleRex.ViewModels;

/// <summary>
/// A details window page for one saved service and the current patient.
/// </summary>
public abstract class ListingPageVM : ObservableObject, IPageViewModel
{
    private Listing _listing;
    private Patient _patient;

    public Listing Listing
    {
        get => _listing;
        set => SetProperty(ref _listing, value);
    }

    public Patient Patient
    {
        get => _patient;
        set => SetProperty(ref _patient, value);
    }
}

public class ReferralsVM : ListingPageVM
{
}

public class SignpostingVM : ListingPageVM
{
}
