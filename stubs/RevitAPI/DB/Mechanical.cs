// Stand-in for Revit's API (Autodesk.Revit.DB.Mechanical: Duct, DuctType, FlexDuct, MechanicalSystem, MechanicalSystemType,
// Space, DuctInsulation): Revit is a host program and is not rebuilt here. Ducts are MEP curves; a space is a spatial
// element whose volume is its box (or the model's values).
using System.Linq;

namespace Autodesk.Revit.DB.Mechanical
{
    public enum DuctSystemType { UndefinedSystemType = 0, SupplyAir = 1, ReturnAir = 2, ExhaustAir = 3, OtherAir = 4 }

    public class Duct : MEPCurve
    {
        public Duct() { }
        internal override Domain ConnectorDomain => Domain.DomainHvac;
        public DuctType DuctType { get => Document?.GetElement(GetTypeId()) as DuctType; set => ChangeTypeId(value?.Id); }

        public static Duct Create(Document document, ElementId systemTypeId, ElementId ductTypeId, ElementId levelId, XYZ startPoint, XYZ endPoint)
        {
            var d = new Duct { Location = new LocationCurve(Line.CreateBound(startPoint, endPoint)), LevelId = levelId ?? ElementId.InvalidElementId };
            d.InitTypeId(ductTypeId);
            document.AddElement(d);
            d.get_Parameter(BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM).Set(systemTypeId ?? ElementId.InvalidElementId);
            return d;
        }
    }

    public class DuctType : MEPCurveType { public DuctType() { } }

    public class FlexDuct : MEPCurve
    {
        public FlexDuct() { }
        internal override Domain ConnectorDomain => Domain.DomainHvac;
        public FlexDuctType FlexDuctType => Document?.GetElement(GetTypeId()) as FlexDuctType;
        public System.Collections.Generic.IList<XYZ> Points { get; set; } = new System.Collections.Generic.List<XYZ>();
    }

    public class FlexDuctType : MEPCurveType { public FlexDuctType() { } }

    public class MechanicalSystem : MEPSystem
    {
        public MechanicalSystem() { }
        public DuctSystemType SystemType { get; set; }

        /// <summary>The ducts, fittings and terminals of the system.</summary>
        public ElementSet DuctNetwork => Elements;
    }

    public class MechanicalSystemType : MEPSystemType { public MechanicalSystemType() { } }

    public class Space : SpatialElement
    {
        public Space() { }
        public double Volume { get; set; }
        public double UnboundedHeight { get; set; }
        public double DesignHeatingLoad { get; set; }
        public double DesignSupplyAirflow { get; set; }
        public double DesignExhaustAirflow { get; set; }

        /// <summary>
        /// Tests only the bounding box here, so a point inside the box but outside the space counts
        /// as inside; Revit tests the space's actual volume.
        /// </summary>
        public bool IsPointInSpace(XYZ point)
        {
            BoundingBoxXYZ bb = get_BoundingBox(null);
            return bb != null && new Outline(bb.Min, bb.Max).Contains(point, 1e-9);
        }
    }

    public class DuctInsulationType : ElementType { public DuctInsulationType() { } }

    public class DuctInsulation : InsulationLiningBase
    {
        public DuctInsulation() { }

        public static DuctInsulation Create(Document document, ElementId ductOrContentElementId, ElementId ductInsulationTypeId, double thickness)
        {
            var i = new DuctInsulation { HostElementId = ductOrContentElementId, Thickness = thickness };
            i.InitTypeId(ductInsulationTypeId);
            return document.AddElement(i);
        }
    }
}
