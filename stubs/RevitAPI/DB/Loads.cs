// Stand-in for Revit's API (Autodesk.Revit.DB.Structure loads: LoadBase, LineLoad, PointLoad, LoadCase, and the
// analytical-to-physical association): Revit is a host program and is not rebuilt here. Loads are plain elements that
// keep the host, the load case and the force vectors the model gives them.
using System.Collections.Generic;

namespace Autodesk.Revit.DB.Structure
{
    public abstract class LoadBase : Element
    {
        public ElementId HostElementId { get; set; } = ElementId.InvalidElementId;
        public ElementId LoadCaseId { get; set; } = ElementId.InvalidElementId;
    }

    public class LineLoad : LoadBase
    {
        public LineLoad() { }
        public XYZ ForceVector1 { get; set; } = XYZ.Zero;
        public XYZ ForceVector2 { get; set; } = XYZ.Zero;
        /// <summary>Stand-in: the line the load acts along, as the model gives it.</summary>
        public Curve Curve { get; set; }
        public Curve GetCurve() => Curve;
    }

    public class PointLoad : LoadBase
    {
        public PointLoad() { }
        public XYZ ForceVector { get; set; } = XYZ.Zero;
        public XYZ Point { get; set; } = XYZ.Zero;
    }

    public class LoadCase : Element
    {
        public LoadCase() { }
        /// <summary>The load case's nature as a category (dead, live, snow, ...).</summary>
        public ElementId SubcategoryId { get; set; } = ElementId.InvalidElementId;
    }

    /// <summary>Which physical element each analytical element stands for (Document.AnalyticalAssociations).</summary>
    public class AnalyticalToPhysicalAssociationManager
    {
        private readonly Document _doc;
        private AnalyticalToPhysicalAssociationManager(Document doc) { _doc = doc; }

        public static AnalyticalToPhysicalAssociationManager GetAnalyticalToPhysicalAssociationManager(Document doc) =>
            new AnalyticalToPhysicalAssociationManager(doc);

        public ElementId GetAssociatedElementId(ElementId elementId) =>
            _doc.AnalyticalAssociations.TryGetValue(elementId, out ElementId other) ? other : ElementId.InvalidElementId;

        public void AddAssociation(ElementId analyticalElementId, ElementId physicalElementId)
        {
            _doc.AnalyticalAssociations[analyticalElementId] = physicalElementId;
            _doc.AnalyticalAssociations[physicalElementId] = analyticalElementId;
        }
    }
}

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        /// <summary>Stand-in: analytical ↔ physical element pairs, both ways.</summary>
        internal readonly Dictionary<ElementId, ElementId> AnalyticalAssociations = new Dictionary<ElementId, ElementId>();
    }
}
