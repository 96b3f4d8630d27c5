namespace NorleRex.Models.JoyAPI;

/// <summary>
/// An analytics event, posted to the backend with the backend's field names.
/// </summary>
public class JcuAmplitudeItem(string eventType, string clinicalSystem)
{
    public string event_type { get; } = eventType;
    public string clinical_system { get; } = clinicalSystem;
}
