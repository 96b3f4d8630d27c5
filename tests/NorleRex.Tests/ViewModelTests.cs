extern alias SystmOneClient;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using NorleRex.Models;
using NorleRex.Models.JoyAPI;
using NorleRex.Services;
using NorleRex.ViewModels;
using SystmOneClient::SystmOne;
using VelraTix.Core.Enums;
using VelraTix.Core.Models.JoyAPI;
using VelraTix.Data.Settings;
using Xunit;
using static NorleRex.Tests.Helpers;
using ClinicalSystem = VelraTix.SharedLibrary.ClinicalSystem;

namespace NorleRex.Tests;

[Collection("SystmOne")]
public class ViewModelTests
{
    /// <summary>
    /// The services and view models the details window needs, registered as the start registers them.
    /// </summary>
    private static ServiceProvider Provider(JoyApiService joy)
    {
        // The services are singletons, so every view model resolved from one provider shares the
        // same S1ApiService, ApiServiceManager and JoyApiService. The view models are transient,
        // so each resolve gives a new one.
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton<S1ApiService>();
        services.AddSingleton<ApiServiceManager>();
        services.AddSingleton(joy);
        services.AddTransient<DetailsWindowVM>();
        services.AddTransient<InsightsVM>();
        services.AddTransient<ReferralsVM>();
        services.AddTransient<SignpostingVM>();
        return services.BuildServiceProvider();
    }

    /// <summary>
    /// The port was free a moment before and nothing is started on it, so every backend call from
    /// this service fails to connect.
    /// </summary>
    private static JoyApiService Unreachable() => new(NullLogger<JoyApiService>.Instance, new Uri(FreeAddress()));

    /// <summary>
    /// Three cases. p1 with the backend up has one insight in BackendData. p2 has an empty list.
    /// With the backend stopped, loading fails.
    /// </summary>
    [Theory]
    [InlineData("p1", true, nameof(InsightsVM.ShowInsights))]
    [InlineData("p2", true, nameof(InsightsVM.ShowNoInsightsText))]
    [InlineData("p1", false, nameof(InsightsVM.ShowErrorLoadingInsightsText))]
    public async Task TheInsightsPageShowsWhatTheBackendHasForTheOpenPatient(string patientId, bool backendUp, string shown)
    {
        var systmOneFile = WriteJson(SystmOneData(patientId));
        using var systmOne = new SystmOneStandIn(systmOneFile);
        systmOne.Start();
        var (backend, joy) = StartBackend();
        using var _ = backend;
        var org = await joy.RegisterOrganization("Example Surgery", "X1");
        joy.AuthToken = await joy.RegisterPersonWithToken(new PersonDetails(), ClinicalSystem.SystmOne, org, "u1");
        // The backend is stopped only after the token is obtained, so the failure comes when the
        // insights load, not at sign-in.
        if (!backendUp) backend.Dispose();
        var provider = Provider(joy);
        var api = provider.GetRequiredService<ApiServiceManager>().CurrentService;
        api.Start();
        Assert.True(await Eventually(() => api.CurrentPatient != null));

        var details = provider.GetRequiredService<DetailsWindowVM>();
        var page = Assert.IsType<InsightsVM>(details.CurrentPage);
        var loaded = false;
        // loaded becomes true only when IsLoading is raised and has turned false. A page that
        // never loaded therefore cannot pass on its initial flags.
        page.PropertyChanged += (_, args) => loaded |= args.PropertyName == nameof(InsightsVM.IsLoading) && !page.IsLoading;
        details.Patient = api.CurrentPatient;

        var states = new Dictionary<string, Func<bool>>
        {
            [nameof(InsightsVM.ShowInsights)] = () => page.ShowInsights,
            [nameof(InsightsVM.ShowNoInsightsText)] = () => page.ShowNoInsightsText,
            [nameof(InsightsVM.ShowErrorLoadingInsightsText)] = () => page.ShowErrorLoadingInsightsText
        };
        Assert.True(await Eventually(() => loaded && !page.IsLoading && states[shown]()));
        // Exactly one of the three flags is true, and it is the one the case expects.
        Assert.Equal([shown], states.Where(s => s.Value()).Select(s => s.Key));
        // A null CurrentInsights counts as 0. Only p1 with the backend up has one insight.
        Assert.Equal(patientId == "p1" && backendUp ? 1 : 0, page.CurrentInsights?.Count ?? 0);

        // Details opened after the patient is closed show none of the last patient's insights.
        File.WriteAllText(systmOneFile, SystmOneData(null));
        Assert.True(await Eventually(() => api.CurrentPatient == null));
        var closed = Assert.IsType<InsightsVM>(provider.GetRequiredService<DetailsWindowVM>().CurrentPage);
        Assert.True(await Eventually(() => closed.ShowErrorLoadingInsightsText && closed.CurrentInsights == null));
    }

    [Fact]
    public void ClosingTheInfoBoxIsRememberedWhenTheSettingsAreReadAgain()
    {
        // UserDataSettings is static and backed by one file, so the test first sets a known
        // starting value.
        UserDataSettings.ShowInsightsInfoBox = true;
        var provider = Provider(Unreachable());
        var page = Assert.IsType<InsightsVM>(provider.GetRequiredService<DetailsWindowVM>().CurrentPage);
        Assert.True(page.ShowInsightsBox);

        page.CloseInsightsBoxCommand.Execute(null);
        // Load re-reads the file, so the false value must have been saved by the command, not only
        // held in memory.
        UserDataSettings.Load();

        Assert.False(page.ShowInsightsBox);
        Assert.False(UserDataSettings.ShowInsightsInfoBox);
        // A newly resolved page reads the same setting, so it starts with the box hidden.
        Assert.False(provider.GetRequiredService<InsightsVM>().ShowInsightsBox);
    }

    [Fact]
    public void AReferralOrSignpostingPageShowsItsServiceForThePatient()
    {
        var details = Provider(Unreachable()).GetRequiredService<DetailsWindowVM>();
        var patient = new Patient { Identifier = "p1" };
        var listing = new Listing { Id = "s1", Name = "Falls Service" };
        // The patient is set before navigating, and each page takes it from the details view
        // model.
        details.Patient = patient;

        // As the widget opens the details window on a referral.
        details.ChangeRootViewModel(typeof(ReferralsVM));
        details.NavigateToReferrals(listing);
        var referral = Assert.IsType<ReferralsVM>(details.CurrentPage);
        Assert.Same(listing, referral.Listing);
        Assert.Same(patient, referral.Patient);

        // As the window's signpost action does.
        details.SignpostCommand.Execute(listing);
        var signposting = Assert.IsType<SignpostingVM>(details.CurrentPage);
        Assert.Same(listing, signposting.Listing);
        var next = new Patient { Identifier = "p2" };
        details.Patient = next;
        // Changing the patient after navigating reaches the page that is already open.
        Assert.Same(next, signposting.Patient);
    }

    [Fact]
    public void AChangedSizeColourOrAppearanceIsSavedAndAnnounced()
    {
        var settings = new SystemSettingsVM();
        var announced = new List<string>();
        settings.SystemSettingsSizeChanged += () => announced.Add("size");
        settings.SystemSettingsColourChanged += () => announced.Add("colour");
        settings.SystemSettingsAppearanceChanged += () => announced.Add("appearance");

        settings.SelectedSize = SystemSettingsSize.Medium;
        settings.SelectedColour = SystemSettingsColour.Green;
        settings.SelectedAppearance = SystemSettingsAppearance.Skinny;
        // Setting Medium a second time announces nothing, so each change appears once in
        // announced.
        settings.SelectedSize = SystemSettingsSize.Medium;

        Assert.Equal(["size", "colour", "appearance"], announced);
        // Load re-reads the settings file, so these values must have been saved when each property
        // was set.
        SystemSettingsData.Load();
        Assert.Equal(SystemSettingsSize.Medium, SystemSettingsData.WidgetSize);
        Assert.Equal(SystemSettingsColour.Green, SystemSettingsData.WidgetColour);
        Assert.Equal(SystemSettingsAppearance.Skinny, SystemSettingsData.WidgetAppearance);
    }
}
