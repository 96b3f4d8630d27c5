extern alias SystmOneClient;
using Microsoft.Extensions.Logging.Abstractions;
using NorleRex.Constants;
using NorleRex.Services;
using SystmOneClient::SystmOne;
using Xunit;
using static NorleRex.Tests.Helpers;

namespace NorleRex.Tests;

/// <summary>
/// Every test that runs the SystmOne stand-in shares its one port, so they run one at a time.
/// </summary>
[CollectionDefinition("SystmOne")]
public class SystmOneCollection;

[Collection("SystmOne")]
public class S1ApiServiceTests
{
    [Fact]
    public async Task FollowsLoginThenPatientAndStopsBeingActiveWithSystmOne()
    {
        var data = WriteJson(SystmOneData("p1"));
        var standIn = new SystmOneStandIn(data);
        standIn.Start();
        var service = new S1ApiService(NullLogger<S1ApiService>.Instance);
        var seen = new List<string>();
        var stateChanges = 0;
        // Each LoginChanged adds one entry of the form user/organisation/patient, with an empty
        // part where that value is null.
        service.LoginChanged += (_, _) => seen.Add($"{service.CurrentUser?.Identifier}/{service.CurrentOrganization?.Code}/{service.CurrentPatient?.Identifier}");
        service.StateChanged += (_, _) => stateChanges++;
        service.Start();

        Assert.True(await Eventually(() => seen.Count == 2));
        Assert.True(service.IsActive && service.IsReady);
        // Login comes first, with the user and organisation but no patient. A second event then
        // adds patient p1.
        Assert.Equal(["u1/X1/", "u1/X1/p1"], seen);

        File.WriteAllText(data, SystmOneData("p2"));
        Assert.True(await Eventually(() => seen.Count == 3));
        Assert.Equal("u1/X1/p2", seen[2]);

        var changesBefore = stateChanges;
        standIn.Dispose();
        Assert.True(await Eventually(() => !service.IsActive));
        Assert.False(service.IsReady);
        Assert.True(stateChanges > changesBefore);

        // Another user, with the patient still open: the login is reported first, without the patient.
        File.WriteAllText(data, SystmOneData("p2").Replace("\"u1\"", "\"u2\""));
        using var restarted = new SystmOneStandIn(data);
        restarted.Start();
        Assert.True(await Eventually(() => seen.Count == 5));
        Assert.Equal(["u2/X1/", "u2/X1/p2"], seen[3..]);
    }

    [Fact]
    public async Task AnErrorAnswerIsReportedWithSystmOnesText()
    {
        using var standIn = new SystmOneStandIn(WriteJson(SystmOneData("p1", "Smartcard removed")));
        standIn.Start();
        var service = new S1ApiService(NullLogger<S1ApiService>.Instance);
        ServiceErrorEventArgs error = null;
        var errors = 0;
        service.ServiceError += (_, args) => { error = args; errors++; };
        service.Start();

        Assert.True(await Eventually(() => error != null));
        // A lasting error is reported once, not again on each retry.
        await Task.Delay(Delays.SystmOneErrorDelay + TimeSpan.FromSeconds(2));
        // errors counts every ServiceError raised, and the wait above covers at least one retry.
        Assert.Equal(1, errors);
        Assert.Equal("Smartcard removed", error.message);
        // SystmOne still answers, so the service stays active. Because the answer carries an
        // error, it is not ready and has no current user.
        Assert.True(service.IsActive);
        Assert.False(service.IsReady);
        Assert.Null(service.CurrentUser);
    }
}
