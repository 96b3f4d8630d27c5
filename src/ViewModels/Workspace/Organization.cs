namespace NorleRex.ViewModels.Workspace;

public class Organization
{
    public string Code { get; set; }
    public string Name { get; set; }
    /// <summary>
    /// The backend's id for the organisation, null until it is registered there.
    /// </summary>
    public string JoyId { get; set; }
}
