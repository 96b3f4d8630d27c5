using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using JoyApi;
using Microsoft.Extensions.Logging.Abstractions;
using NorleRex.Services;

namespace NorleRex.Tests;

internal static class Helpers
{
    /// <summary>
    /// Settings and tokens go to a folder of the test run's own.
    /// </summary>
    [ModuleInitializer]
    internal static void UseOwnDataFolder() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("norlerex").FullName);

    /// <summary>
    /// Checks every 50 ms, at most seconds × 20 times, so the default of 10 gives up to 200 waits.
    /// The condition is checked once more after the loop, so one that turns true during the last
    /// delay still returns true.
    /// </summary>
    internal static async Task<bool> Eventually(Func<bool> condition, int seconds = 10)
    {
        for (var i = 0; i < seconds * 20 && !condition(); i++) await Task.Delay(50);
        return condition();
    }

    internal static string WriteJson(string json)
    {
        var path = Path.GetTempFileName();
        File.WriteAllText(path, json);
        return path;
    }

    internal static string FreeAddress()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return $"http://127.0.0.1:{port}/";
    }

    /// <summary>
    /// The tests depend on these values: p1 has exactly one insight, p2 has an empty list, and the
    /// saved services come in the order s1 then s2.
    /// </summary>
    internal const string BackendData = """
        {
          "insights": { "p1": { "insights": [ { "title": "Due a review", "detail": "Last seen a year ago." } ] }, "p2": { "insights": [] } },
          "saved_services": [ { "id": "s1", "name": "Falls Service" }, { "id": "s2", "name": "Social Prescribing" } ]
        }
        """;

    internal static (JoyApiStandIn standIn, JoyApiService joy) StartBackend()
    {
        var address = FreeAddress();
        var standIn = new JoyApiStandIn(address, WriteJson(BackendData));
        standIn.Start();
        return (standIn, new JoyApiService(NullLogger<JoyApiService>.Instance, new Uri(address)));
    }

    /// <summary>
    /// The $$ raw string uses double braces for interpolation, so single braces stay literal JSON.
    /// A null patientId writes "Patient": null (no open patient), and a null error writes "Error":
    /// null. For example, SystmOneData("p1") gives user u1, organisation X1, patient p1 and no
    /// error.
    /// </summary>
    internal static string SystmOneData(string patientId, string error = null) => $$"""
        {
          "User": { "Identifier": "u1", "FirstName": "Ada", "LastName": "Lovelace" },
          "Organization": { "Code": "X1", "Name": "Example Surgery" },
          "Patient": {{(patientId == null ? "null" : $$"""{ "Identifier": "{{patientId}}", "FirstName": "Alan" }""")}},
          "Error": {{(error == null ? "null" : $"\"{error}\"")}}
        }
        """;
}
