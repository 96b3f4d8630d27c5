/*
 * A patient from the clinical system: identifier and name only.
 */
namespace NorleRex.Models;

public class Patient
{
    public string Identifier { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
}
