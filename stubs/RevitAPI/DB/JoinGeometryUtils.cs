// Stand-in for Revit's API (Autodesk.Revit.DB.JoinGeometryUtils): Revit is a host program and is not rebuilt here.
// The document keeps its geometry joins as pairs with the element that cuts; a rolled-back transaction undoes them.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Autodesk.Revit.DB
{
    public static class JoinGeometryUtils
    {
        private sealed class Join { public long A, B, Cutting; }

        private static readonly ConditionalWeakTable<Document, List<Join>> Joins = new ConditionalWeakTable<Document, List<Join>>();

        private static List<Join> Of(Document doc) => Joins.GetOrCreateValue(doc);

        private static Join Find(Document doc, Element a, Element b) =>
            Of(doc).FirstOrDefault(j => (j.A == a.Id.Value && j.B == b.Id.Value) || (j.A == b.Id.Value && j.B == a.Id.Value));

        private static Join Require(Document doc, Element a, Element b) =>
            Find(doc, a, b) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The elements are not joined.");

        public static ICollection<ElementId> GetJoinedElements(Document document, Element element) =>
            Of(document).Where(j => j.A == element.Id.Value || j.B == element.Id.Value)
                .Select(j => new ElementId(j.A == element.Id.Value ? j.B : j.A))
                .Where(id => document.GetElement(id) != null).ToList();

        public static bool AreElementsJoined(Document document, Element firstElement, Element secondElement) =>
            Find(document, firstElement, secondElement) != null;

        /// <summary>The first element cuts the second, until the order is switched.</summary>
        public static void JoinGeometry(Document document, Element firstElement, Element secondElement)
        {
            if (firstElement.Id == secondElement.Id || Find(document, firstElement, secondElement) != null)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The elements cannot be joined.");
            var join = new Join { A = firstElement.Id.Value, B = secondElement.Id.Value, Cutting = firstElement.Id.Value };
            Of(document).Add(join);
            document.RecordUndo(() => Of(document).Remove(join));
            firstElement.Touch(true);
            secondElement.Touch(true);
        }

        public static void UnjoinGeometry(Document document, Element firstElement, Element secondElement)
        {
            Join join = Require(document, firstElement, secondElement);
            Of(document).Remove(join);
            document.RecordUndo(() => Of(document).Add(join));
            firstElement.Touch(true);
            secondElement.Touch(true);
        }

        public static bool IsCuttingElementInJoin(Document document, Element firstElement, Element secondElement) =>
            Require(document, firstElement, secondElement).Cutting == firstElement.Id.Value;

        public static void SwitchJoinOrder(Document document, Element firstElement, Element secondElement)
        {
            Join join = Require(document, firstElement, secondElement);
            long old = join.Cutting;
            join.Cutting = old == join.A ? join.B : join.A;
            document.RecordUndo(() => join.Cutting = old);
            firstElement.Touch(true);
            secondElement.Touch(true);
        }
    }
}
