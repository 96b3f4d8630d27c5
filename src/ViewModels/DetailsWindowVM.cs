/*
 * Holds the state the details window binds to and swaps its current page, resolving each page view
 * model from the service provider. The insights page comes first, and the Refer and Signpost
 * commands move to the referrals or signposting page with the chosen listing. Whenever the page or
 * the patient changes, the patient is copied into a listing page, and an insights page is told to
 * refresh.
 */
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using NorleRex.Models;
using NorleRex.Services;
using NorleRex.ViewModels.Workspace;
using VelraTix.Core.Models.JoyAPI;

namespace NorleRex.ViewModels;

/// <summary>
/// The details window: who is signed in, the open patient, the saved services and the page shown.
/// </summary>
public class DetailsWindowVM : ObservableObject
{
    private readonly IServiceProvider _serviceProvider;
    private readonly JoyApiService _joy;
    private IPageViewModel _currentPage;
    private Organization _organization;
    private Patient _patient;
    private User _user;

    public DetailsWindowVM(IServiceProvider serviceProvider, JoyApiService joy)
    {
        _serviceProvider = serviceProvider;
        _joy = joy;
        ReferCommand = new RelayCommand<Listing>(NavigateToReferrals);
        SignpostCommand = new RelayCommand<Listing>(NavigateToSignposting);
        NavigateToLogoutCommand = new RelayCommand(Logout);
        // This runs last because it uses _serviceProvider, which must already be set.
        ChangeRootViewModel(typeof(InsightsVM));
    }

    public Organization Organization
    {
        get => _organization;
        set => SetProperty(ref _organization, value);
    }

    public User User
    {
        get => _user;
        set => SetProperty(ref _user, value);
    }

    public Patient Patient
    {
        get => _patient;
        set
        {
            // SetProperty returns false when given the same Patient object, so setting it again
            // neither updates the page nor refreshes insights.
            if (!SetProperty(ref _patient, value)) return;
            if (CurrentPage is ListingPageVM page) page.Patient = value;
            (CurrentPage as InsightsVM)?.RefreshInsights();
        }
    }

    public string AutoToken { get; set; }

    public IPageViewModel CurrentPage
    {
        get => _currentPage;
        private set => SetProperty(ref _currentPage, value);
    }

    /// <summary>
    /// This reads JoyApiService on every access and is null until LoadSavedServices succeeds.
    /// </summary>
    public List<Listing> SavedServices => _joy.CurrentSavedServices;

    public ICommand ReferCommand { get; }
    public ICommand SignpostCommand { get; }
    public ICommand NavigateToLogoutCommand { get; }

    public void ChangeRootViewModel(Type viewModelType)
    {
        // The page view models are registered as transient, so each call makes a new page and
        // drops the previous page's listing.
        CurrentPage = (IPageViewModel)_serviceProvider.GetRequiredService(viewModelType);
        if (CurrentPage is ListingPageVM page) page.Patient = Patient;
        (CurrentPage as InsightsVM)?.RefreshInsights();
    }

    public void NavigateToReferrals(Listing listing) => NavigateToListing(typeof(ReferralsVM), listing);

    public void NavigateToSignposting(Listing listing) => NavigateToListing(typeof(SignpostingVM), listing);

    private void NavigateToListing(Type viewModelType, Listing listing)
    {
        // On the same page type the instance is kept and only the listing is replaced; the cast
        // holds because both types passed here derive from ListingPageVM.
        if (CurrentPage?.GetType() != viewModelType) ChangeRootViewModel(viewModelType);
        ((ListingPageVM)CurrentPage).Listing = listing;
    }

    private void Logout()
    {
        // The stored token is deleted first, then the in-memory copies are cleared, so no later
        // backend call sends the old token.
        _serviceProvider.GetRequiredService<MainWindow>().DeleteAuthToken();
        _joy.AuthToken = null;
        AutoToken = null;
    }
}
