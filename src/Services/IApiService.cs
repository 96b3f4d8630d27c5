using NorleRex.Models;
using NorleRex.ViewModels.Workspace;

namespace NorleRex.Services;

/// <summary>
/// The connection to the clinical system: who is logged in, where, and which patient is open.
/// </summary>
public interface IApiService
{
    VelraTix.SharedLibrary.ClinicalSystem ClinicalSystem { get; }
    User CurrentUser { get; }
    Organization CurrentOrganization { get; }
    Patient CurrentPatient { get; }
    bool IsActive { get; }
    bool IsReady { get; }
    event EventHandler StateChanged;
    event EventHandler LoginChanged;
    event EventHandler<ServiceErrorEventArgs> ServiceError;
    void Start();
}

public class ServiceErrorEventArgs(string title, string message) : EventArgs
{
    public string title { get; } = title;
    public string message { get; } = message;
}

public class ApiServiceManager(S1ApiService s1ApiService)
{
    public IApiService CurrentService { get; } = s1ApiService;
}
