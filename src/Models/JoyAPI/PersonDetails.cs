namespace NorleRex.Models.JoyAPI;

/// <summary>
/// A person as the backend registers them; the members carry the backend's field names.
/// </summary>
public class PersonDetails
{
    public string email { get; set; }
    public string password { get; set; }
    public string password_confirmation { get; set; }
    public string given_name { get; set; }
    public string family_name { get; set; }
}
