using System.IO;
using System.Text.Json;
using NorleRex.Models;
using NorleRex.ViewModels.Workspace;

namespace NorleRex.Services;

/// <summary>
/// The one message format between S1ApiService and the SystmOne client's integration socket: one JSON
/// line each way. A request names what it asks for; the answer holds it, or SystmOne's error text.
/// </summary>
public class SystmOneMessage
{
    public const string LoginRequest = "login", PatientRequest = "patient";

    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    public string Request { get; set; }
    public User User { get; set; }
    public Organization Organization { get; set; }
    public Patient Patient { get; set; }
    public string Error { get; set; }

    public static SystmOneMessage Parse(string json) => JsonSerializer.Deserialize<SystmOneMessage>(json, Options);

    public async Task WriteAsync(StreamWriter writer)
    {
        await writer.WriteLineAsync(JsonSerializer.Serialize(this, Options));
        await writer.FlushAsync();
    }

    public static async Task<SystmOneMessage> ReadAsync(StreamReader reader, CancellationToken cancellationToken = default)
    {
        var line = await reader.ReadLineAsync(cancellationToken);
        return line == null ? null : Parse(line);
    }
}
