/*
 * Extends User with two string identifiers: a GUID and a RefId.
 */
namespace NorleRex.Models.EMISAPI
{
    internal class EMISUser : User
    {
        public string GUID { get; set; }
        public string RefId { get; set; }
    }
}
