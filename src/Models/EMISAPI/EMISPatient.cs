/*
 * Extends Patient with one integer identifier, DBId, alongside the inherited members.
 */
namespace NorleRex.Models.EMISAPI
{
    internal class EMISPatient : Patient
    {
        public int DBId { get; set; }
    }
}
