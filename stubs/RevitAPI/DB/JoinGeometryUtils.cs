// Stand-in for Revit's API (Autodesk.Revit.DB.JoinGeometryUtils): Revit is a host program and is not rebuilt here.
// The document keeps the joined pairs; the geometry itself is not cut.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public static class JoinGeometryUtils
    {
        public static bool AreElementsJoined(Document document, Element firstElement, Element secondElement) =>
            document.Joins.Contains(Key(firstElement.Id, secondElement.Id));

        public static void JoinGeometry(Document document, Element firstElement, Element secondElement)
        {
            if (firstElement.Id == secondElement.Id) throw new Autodesk.Revit.Exceptions.ArgumentException("An element cannot be joined to itself.");
            if (!document.Joins.Add(Key(firstElement.Id, secondElement.Id)))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The elements are already joined.");
        }

        public static void UnjoinGeometry(Document document, Element firstElement, Element secondElement)
        {
            if (!document.Joins.Remove(Key(firstElement.Id, secondElement.Id)))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The elements are not joined.");
        }

        public static ICollection<ElementId> GetJoinedElements(Document document, Element element) =>
            document.Joins.Where(k => k.Item1 == element.Id.Value || k.Item2 == element.Id.Value)
                .Select(k => new ElementId(k.Item1 == element.Id.Value ? k.Item2 : k.Item1)).ToList();

        private static (long, long) Key(ElementId a, ElementId b) => a.Value < b.Value ? (a.Value, b.Value) : (b.Value, a.Value);
    }

    public partial class Document
    {
        internal readonly HashSet<(long, long)> Joins = new HashSet<(long, long)>();
    }
}
