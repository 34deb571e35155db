/*
 * Resolves the host element of a rebar, rebar container or rebar-in-system element through its
 * host id. Any other element class, a null element, a null or invalid host id, or an id the
 * document cannot resolve gives null.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.ArmaturaKakTelo.Services
{
    public class RebarHostService
    {
        private readonly Document _doc;

        public RebarHostService(
            Document doc)
        {
            _doc = doc;
        }

        public Element GetHost(
            Element element)
        {
            if (element == null)
            {
                return null;
            }

            // The casts are tried in order and the first match returns, so only one host lookup is
            // made per element.
            Rebar rebar =
                element as Rebar;

            if (rebar != null)
            {
                return GetElement(
                    rebar.GetHostId());
            }

            RebarContainer container =
                element as RebarContainer;

            if (container != null)
            {
                return GetElement(
                    container.GetHostId());
            }

            RebarInSystem inSystem =
                element as RebarInSystem;

            if (inSystem != null)
            {
                return GetElement(
                    inSystem.GetHostId());
            }

            return null;
        }

        private Element GetElement(
            ElementId id)
        {
            // InvalidElementId stands for an element without a host, so these ids return null
            // without a document lookup.
            if (
                id == null ||
                id == ElementId.InvalidElementId)
            {
                return null;
            }

            return _doc.GetElement(id);
        }
    }
}
