/*
 * Finds reinforcement attached to a given host element. Each of the three queries scans all
 * non-type elements of one class in the whole document and keeps those whose host id equals the
 * host's id. Its cost therefore follows the document's count of that class, not the host's size. A
 * null host returns an empty list without any query.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using System.Collections.Generic;
using System.Linq;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.ArmaturaKakTelo.Services
{
    public class RebarCollectorService
    {
        private readonly Document _doc;

        public RebarCollectorService(Document doc)
        {
            _doc = doc;
        }

        /// <summary>
        /// Only elements whose own host id matches are returned, so reinforcement hosted by another
        /// element that is attached to this host is not included.
        /// </summary>
        public IList<Rebar> GetRebarsInHost(Element host)
        {
            if (host == null)
            {
                return new List<Rebar>();
            }

            // The filter uses ElementId equality against host.Id, so host must stay non-null here;
            // the guard above ensures that.
            return new FilteredElementCollector(_doc)
                .OfClass(typeof(Rebar))
                .WhereElementIsNotElementType()
                .Cast<Rebar>()
                .Where(x => x.GetHostId() == host.Id)
                .ToList();
        }

        public IList<RebarContainer> GetContainersInHost(Element host)
        {
            if (host == null)
            {
                return new List<RebarContainer>();
            }

            return new FilteredElementCollector(_doc)
                .OfClass(typeof(RebarContainer))
                .WhereElementIsNotElementType()
                .Cast<RebarContainer>()
                .Where(x => x.GetHostId() == host.Id)
                .ToList();
        }

        public IList<RebarInSystem> GetRebarInSystemInHost(Element host)
        {
            if (host == null)
            {
                return new List<RebarInSystem>();
            }

            return new FilteredElementCollector(_doc)
                .OfClass(typeof(RebarInSystem))
                .WhereElementIsNotElementType()
                .Cast<RebarInSystem>()
                .Where(x => x.GetHostId() == host.Id)
                .ToList();
        }
    }
}
