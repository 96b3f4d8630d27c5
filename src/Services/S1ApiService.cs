/*
 * Polls the SystmOne client's loopback socket in an endless loop that Start sets off: each pass
 * opens and drops a connection to learn whether SystmOne answers, and while it does, asks for the
 * login and then the patient once each refresh time is due. Each request opens its own connection
 * and exchanges one SystmOneMessage through RequestAsync, which sets readiness and reports error
 * answers. The loop and the request methods share the current user, organisation and patient, the
 * two state flags and the last error text, and they raise their events only when what those events
 * report has changed.
 */
using System.IO;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;
using NorleRex.Constants;
using NorleRex.Constants.SystmOne;
using NorleRex.Models;
using NorleRex.ViewModels.Workspace;

namespace NorleRex.Services;

/// <summary>
/// The SystmOne connection: asks the SystmOne client, over its loopback socket, who is logged in and
/// which patient is open, and raises events when that or the connection's state changes.
/// </summary>
public class S1ApiService(ILogger<S1ApiService> logger) : IApiService
{
    public VelraTix.SharedLibrary.ClinicalSystem ClinicalSystem => VelraTix.SharedLibrary.ClinicalSystem.SystmOne;
    public User CurrentUser { get; private set; }
    public Organization CurrentOrganization { get; private set; }
    public Patient CurrentPatient { get; private set; }
    public bool IsActive { get; private set; }
    public bool IsReady { get; private set; }

    public event EventHandler StateChanged;
    public event EventHandler LoginChanged;
    public event EventHandler<ServiceErrorEventArgs> ServiceError;

    /// <summary>
    /// Cleared by any answer without an error; a failed connection leaves it as it is.
    /// </summary>
    private string _lastError;

    /// <summary>
    /// Runs in the background on the caller's context, so the events reach the window's handlers on its own thread.
    /// </summary>
    public void Start() => _ = RunAsync();

    private async Task RunAsync()
    {
        // MinValue makes both refreshes due on the first pass, and again after SystmOne stops
        // answering.
        var nextLogin = DateTime.MinValue;
        var nextPatient = DateTime.MinValue;
        while (true)
        {
            var active = await AnswersAsync();
            if (!active) nextLogin = nextPatient = DateTime.MinValue;
            // Readiness is kept only while active: when SystmOne goes away both flags drop, and
            // when it comes back readiness waits for a successful request.
            SetState(active, active && IsReady);
            var ok = true;
            if (active && DateTime.UtcNow >= nextLogin)
            {
                ok = await UpdateLoginAsync();
                if (ok) nextLogin = DateTime.UtcNow.AddMilliseconds(S1ApiServiceSettings.LoginDetais_UpdatePeriod_Milliseconds);
            }
            // A failed login request skips the patient request in this pass, and the login stays
            // due because nextLogin was not moved.
            if (ok && active && DateTime.UtcNow >= nextPatient)
            {
                ok = await UpdatePatientAsync();
                if (ok) nextPatient = DateTime.UtcNow.AddMilliseconds(S1ApiServiceSettings.PatientDetais_UpdatePeriod_Milliseconds);
            }
            // After any failure the loop waits Delays.SystmOneErrorDelay instead of the usual
            // process check delay.
            await Task.Delay(ok ? TimeSpan.FromMilliseconds(Delays.SystmOne_ProcessCheck_Delay_MilliSeconds) : Delays.SystmOneErrorDelay);
        }
    }

    private async Task<bool> UpdateLoginAsync()
    {
        var answer = await RequestAsync(SystmOneMessage.LoginRequest);
        if (answer == null) return false;
        // Only the user identifier and organisation code are compared, so other changed fields of
        // the same login are not copied in.
        if (answer.User?.Identifier != CurrentUser?.Identifier || answer.Organization?.Code != CurrentOrganization?.Code)
        {
            CurrentUser = answer.User;
            CurrentOrganization = answer.Organization;
            // Another login starts with no patient, so that the login is reported first and the patient read again.
            CurrentPatient = null;
            LoginChanged?.Invoke(this, EventArgs.Empty);
        }
        return true;
    }

    private async Task<bool> UpdatePatientAsync()
    {
        var answer = await RequestAsync(SystmOneMessage.PatientRequest);
        if (answer == null) return false;
        // Patients are compared by identifier, and handlers hear of a patient change through
        // LoginChanged as well.
        if (answer.Patient?.Identifier != CurrentPatient?.Identifier)
        {
            CurrentPatient = answer.Patient;
            LoginChanged?.Invoke(this, EventArgs.Empty);
        }
        return true;
    }

    /// <summary>
    /// Sends one request; null when SystmOne does not answer or answers with an error, which leaves
    /// the service not ready.
    /// </summary>
    private async Task<SystmOneMessage> RequestAsync(string request)
    {
        SystmOneMessage answer;
        try
        {
            // Only reading the answer is bound by this timeout; connecting and writing are not.
            using var timeout = new CancellationTokenSource(Delays.SystmOne_ReceiveTimeout_MilliSeconds);
            using var client = await ConnectAsync();
            await using var stream = client.GetStream();
            using var reader = new StreamReader(stream);
            await using var writer = new StreamWriter(stream);
            await new SystmOneMessage { Request = request }.WriteAsync(writer);
            // The end of the stream becomes an IOException, so the catch below handles a closed
            // connection like any other failure.
            answer = await SystmOneMessage.ReadAsync(reader, timeout.Token) ?? throw new IOException("SystmOne closed the connection");
        }
        catch (Exception e)
        {
            logger.LogWarning("SystmOne request {request} failed: {error}", request, e.Message);
            // IsActive is kept as it is, because only the loop's connection check changes it.
            SetState(IsActive, false);
            return null;
        }
        if (answer.Error != null)
        {
            logger.LogError("SystmOne answered {request} with an error: {error}", request, answer.Error);
            SetState(IsActive, false);
            // A lasting error is reported once, until SystmOne answers without one.
            if (answer.Error != _lastError) ServiceError?.Invoke(this, new ServiceErrorEventArgs("SystmOne error", answer.Error));
            _lastError = answer.Error;
            return null;
        }
        _lastError = null;
        SetState(IsActive, true);
        return answer;
    }

    private async Task<bool> AnswersAsync()
    {
        try
        {
            // Connecting is enough; nothing is sent and the client is disposed at once.
            using var client = await ConnectAsync();
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    private static async Task<TcpClient> ConnectAsync()
    {
        var client = new TcpClient { ReceiveBufferSize = SystmOneSocketConstants.BufferSize };
        try
        {
            await client.ConnectAsync(SystmOneSocketConstants.IPAddress, SystmOneSocketConstants.Port);
            return client;
        }
        catch
        {
            // On a failed connect the caller never receives the client, so it is disposed here; on
            // success the caller's using disposes it.
            client.Dispose();
            throw;
        }
    }

    private void SetState(bool active, bool ready)
    {
        // Setting the same pair again raises nothing, so the loop can call this on every pass.
        if (active == IsActive && ready == IsReady) return;
        IsActive = active;
        IsReady = ready;
        StateChanged?.Invoke(this, EventArgs.Empty);
    }
}
