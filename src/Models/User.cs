/*
 * The clinical system's user: identifier, names and email address.
 */
namespace NorleRex.Models;

public class User
{
    public string Identifier { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string Email { get; set; }
}
