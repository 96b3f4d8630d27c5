/*
 * Wraps each backend endpoint in a method that builds its path or JSON body and sends it through
 * SendAsync. SendAsync attaches the bearer token when asked, logs failures and returns the parsed
 * JSON, or null. Registration and sign-in calls go without a token and return the backend's id or
 * token string; the caller must put a token in AuthToken before the insights, saved-services and
 * event calls, which otherwise return without sending anything. Insights and saved services are
 * stored in properties instead of being returned, and a failed fetch leaves them null.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NorleRex.Models;
using NorleRex.Models.JoyAPI;
using VelraTix.Core.Models.JoyAPI;

namespace NorleRex.Services;

/// <summary>
/// The backend's HTTP client. A call that fails, or finds the backend unreachable, gives null and is
/// logged. Calls that need the user's token are not made without one; a token the backend rejects
/// raises AuthFailed.
/// </summary>
public class JoyApiService(ILogger<JoyApiService> logger, Uri baseAddress)
{
    /// <summary>
    /// The paths below have no leading slash, so each is resolved against BaseAddress; if the base
    /// lacks a trailing slash, its last segment is dropped in that resolution.
    /// </summary>
    private readonly HttpClient _http = new() { BaseAddress = baseAddress };

    /// <summary>
    /// SendAsync reads this once per call, and while it is null or empty every token call returns
    /// null without sending a request.
    /// </summary>
    public string AuthToken { get; set; }
    public event EventHandler AuthFailed;

    /// <summary>
    /// This is null until GetInsights succeeds, and a later failed fetch sets it back to null.
    /// </summary>
    public PatientInsights CurrentInsights { get; private set; }
    public List<Listing> CurrentSavedServices { get; private set; }

    /// <summary>
    /// Returns the organisation's id, or null when the call fails or the answer has no id field.
    /// </summary>
    public async Task<string> RegisterOrganization(string name, string code) =>
        (string)(await SendAsync(HttpMethod.Post, "organizations", new { name, code }, false))?["id"];

    /// <summary>
    /// Null arguments are escaped as empty strings, so the query stays well formed; the enum goes
    /// in by its name.
    /// </summary>
    public async Task<string> FindPerson(VelraTix.SharedLibrary.ClinicalSystem system, string organisationId, string identifier) =>
        (string)(await SendAsync(HttpMethod.Get,
            $"people?system={system}&organization_id={Uri.EscapeDataString(organisationId ?? "")}&identifier={Uri.EscapeDataString(identifier ?? "")}",
            null, false))?["id"];

    /// <summary>
    /// The person's details are nested under a person key, next to the clinical-system identity;
    /// the token from the answer is returned.
    /// </summary>
    public Task<string> RegisterPerson(PersonDetails details, VelraTix.SharedLibrary.ClinicalSystem system, string organisationId, string identifier) =>
        TokenAsync("people", new { person = details, system = system.ToString(), organization_id = organisationId, identifier });

    /// <summary>
    /// Registers a person without a password, to be signed in on the clinical system's word.
    /// </summary>
    public Task<string> RegisterPersonWithToken(PersonDetails details, VelraTix.SharedLibrary.ClinicalSystem system, string organisationId, string identifier) =>
        RegisterPerson(new PersonDetails { email = details.email, given_name = details.given_name, family_name = details.family_name },
            system, organisationId, identifier);

    public Task<string> SignIn(VelraTix.SharedLibrary.ClinicalSystem system, string organisationId, string identifier, string password) =>
        TokenAsync("sign_in", new { system = system.ToString(), organization_id = organisationId, identifier, password });

    public Task<string> SignInWithToken(VelraTix.SharedLibrary.ClinicalSystem system, string organisationId, string identifier) =>
        TokenAsync("sign_in_with_token", new { system = system.ToString(), organization_id = organisationId, identifier });

    /// <summary>
    /// The patient must not be null; an identifier of null becomes the bare path insights/.
    /// </summary>
    public async Task GetInsights(Patient patient) =>
        CurrentInsights = (await SendAsync(HttpMethod.Get, $"insights/{Uri.EscapeDataString(patient.Identifier ?? "")}", null, true))
            ?.ToObject<PatientInsights>();

    public async Task LoadSavedServices() =>
        CurrentSavedServices = (await SendAsync(HttpMethod.Get, "saved_services", null, true))?.ToObject<List<Listing>>();

    /// <summary>
    /// The result is discarded, so a failed event is only logged.
    /// </summary>
    public Task TrackEvent(JcuAmplitudeItem item) => SendAsync(HttpMethod.Post, "events", item, true);

    private async Task<string> TokenAsync(string path, object body) =>
        (string)(await SendAsync(HttpMethod.Post, path, body, false))?["token"];

    /// <summary>
    /// Returns the parsed body of a successful answer, or null on any failure, so every caller can
    /// test a single value.
    /// </summary>
    private async Task<JToken> SendAsync(HttpMethod method, string path, object body, bool withToken)
    {
        // The token is copied once, so the check and the header use the same value even if
        // AuthToken changes during the await.
        var token = AuthToken;
        // This returns before the try, so a missing token is neither logged nor reported through
        // AuthFailed.
        if (withToken && string.IsNullOrEmpty(token)) return null;
        try
        {
            using var request = new HttpRequestMessage(method, path);
            if (body != null)
                request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            if (withToken)
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var response = await _http.SendAsync(request);
            if (!response.IsSuccessStatusCode)
            {
                logger.LogWarning("Backend call {method} {path} failed: {status}", method, path, response.StatusCode);
                // Only a 401 on a token call raises AuthFailed; a 401 from sign-in means wrong
                // credentials and just gives null.
                if (withToken && response.StatusCode == HttpStatusCode.Unauthorized)
                    AuthFailed?.Invoke(this, EventArgs.Empty);
                return null;
            }
            var text = await response.Content.ReadAsStringAsync();
            // An empty success body becomes an empty JObject, so reading a field from it gives
            // null; JSON that is not valid throws here and ends in the catch below as null.
            return string.IsNullOrEmpty(text) ? new JObject() : JToken.Parse(text);
        }
        catch (Exception e)
        {
            // Only the exception message is logged, without its stack trace.
            logger.LogError("Backend call {method} {path} failed: {error}", method, path, e.Message);
            return null;
        }
    }
}
