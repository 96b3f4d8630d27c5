/*
 * Extends Organization with location and location-type fields, each identified by a GUID string
 * and a reference-id string, plus a type description.
 */
using NorleRex.ViewModels.Workspace;

namespace NorleRex.Models.EMISAPI
{
    internal class EMISOrganization:Organization
    {
        public string LocationGUID { get; set;}
        public string LocationRefId { get; set; }
        public string LocationTypeGUID { get; set; }
        public string LocationTypeRefId { get; set; }
        public string LocationTypeDescription { get; set; }
    }
}
