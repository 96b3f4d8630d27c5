/*
 * Tests JoyApiService against a JoyApiStandIn that each test starts on its own free port and
 * disposes when the test ends. Together they cover registering organisations and people, signing
 * in by token or password, loading saved services and insights from BackendData, tracking events,
 * the AuthFailed event, and the null results given when nothing is listening.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.IdentityModel.JsonWebTokens;
using NorleRex.Models;
using NorleRex.Models.JoyAPI;
using NorleRex.Services;
using Xunit;
using static NorleRex.Tests.Helpers;
using ClinicalSystem = VelraTix.SharedLibrary.ClinicalSystem;

namespace NorleRex.Tests;

public class JoyApiServiceTests
{
    [Fact]
    public async Task AnUnknownPersonIsRegisteredWithTokenUnderOneOrganisation()
    {
        var (standIn, joy) = StartBackend();
        using var _ = standIn;
        var org = await joy.RegisterOrganization("Example Surgery", "X1");
        Assert.NotNull(org);
        // Registering the same name and code a second time returns the same organisation value as
        // the first.
        Assert.Equal(org, await joy.RegisterOrganization("Example Surgery", "X1"));

        Assert.Null(await joy.FindPerson(ClinicalSystem.SystmOne, org, "u1"));
        // The person has no password here, so the service answers with a token. The token's email
        // claim carries the email given in PersonDetails, and token sign-in succeeds for that
        // person afterwards.
        var token = await joy.RegisterPersonWithToken(new PersonDetails { email = "ada@example.org", given_name = "Ada" },
            ClinicalSystem.SystmOne, org, "u1");

        Assert.Equal("ada@example.org", new JsonWebToken(token).GetClaim("email").Value);
        Assert.NotNull(await joy.FindPerson(ClinicalSystem.SystmOne, org, "u1"));
        Assert.NotNull(await joy.SignInWithToken(ClinicalSystem.SystmOne, org, "u1"));
    }

    [Fact]
    public async Task APersonWithAPasswordSignsInOnlyWithIt()
    {
        var (standIn, joy) = StartBackend();
        using var _ = standIn;
        var org = await joy.RegisterOrganization("Example Surgery", "X1");
        var details = new PersonDetails { email = "ada@example.org", password = "secret", password_confirmation = "secret" };
        Assert.NotNull(await joy.RegisterPerson(details, ClinicalSystem.SystmOne, org, "u1"));

        // Once the person has a password, token sign-in gives null, and only the matching password
        // gives a result.
        Assert.Null(await joy.SignInWithToken(ClinicalSystem.SystmOne, org, "u1"));
        Assert.Null(await joy.SignIn(ClinicalSystem.SystmOne, org, "u1", "wrong"));
        Assert.NotNull(await joy.SignIn(ClinicalSystem.SystmOne, org, "u1", "secret"));
    }

    [Fact]
    public async Task ASignedInUserGetsServicesInsightsAndSendsEvents()
    {
        var (standIn, joy) = StartBackend();
        using var _ = standIn;
        var org = await joy.RegisterOrganization("Example Surgery", "X1");
        joy.AuthToken = await joy.RegisterPersonWithToken(new PersonDetails { email = "ada@example.org" }, ClinicalSystem.SystmOne, org, "u1");

        await joy.LoadSavedServices();
        // The names come back in BackendData's order, so the comparison also checks the order.
        Assert.Equal(["Falls Service", "Social Prescribing"], joy.CurrentSavedServices.Select(s => s.Name));
        await joy.GetInsights(new Patient { Identifier = "p1" });
        Assert.Equal("Due a review", Assert.Single(joy.CurrentInsights.Insights).Title);
        // An identifier that BackendData lacks leaves CurrentInsights null, not holding p1's
        // earlier result.
        await joy.GetInsights(new Patient { Identifier = "unknown" });
        Assert.Null(joy.CurrentInsights);

        await joy.TrackEvent(new JcuAmplitudeItem("jcu_patient_changed", "SystmOne"));
        Assert.Equal("jcu_patient_changed", (string)Assert.Single(standIn.Events)["event_type"]);
    }

    [Fact]
    public async Task ARejectedTokenRaisesAuthFailedAndNoTokenMakesNoCall()
    {
        var (standIn, joy) = StartBackend();
        using var _ = standIn;
        var failures = 0;
        joy.AuthFailed += (_, _) => failures++;

        await joy.LoadSavedServices();
        Assert.Empty(standIn.Requests);

        joy.AuthToken = "not.issued.";
        await joy.LoadSavedServices();
        Assert.Null(joy.CurrentSavedServices);
        Assert.Equal(1, failures);

        // A failed password sign-in returns null without raising AuthFailed, so the count stays at
        // 1.
        Assert.Null(await joy.SignIn(ClinicalSystem.SystmOne, "no-org", "u1", "wrong"));
        Assert.Equal(1, failures);
    }

    [Fact]
    public async Task AnUnreachableBackendGivesNull()
    {
        // Nothing listens on this address, so the call cannot connect, and RegisterOrganization
        // returns null instead of throwing.
        var joy = new JoyApiService(NullLogger<JoyApiService>.Instance, new Uri(FreeAddress()));
        Assert.Null(await joy.RegisterOrganization("Example Surgery", "X1"));
    }
}
