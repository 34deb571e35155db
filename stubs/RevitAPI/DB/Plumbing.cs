// Stand-in for Revit's API (Autodesk.Revit.DB.Plumbing: Pipe, PipeType, PipeSegment, FlexPipe, PipingSystem,
// PipingSystemType, PipeInsulation): Revit is a host program and is not rebuilt here. Pipes are MEP curves.
namespace Autodesk.Revit.DB.Plumbing
{
    public enum PipeSystemType { UndefinedSystemType = 0, SupplyHydronic = 1, ReturnHydronic = 2, DomesticHotWater = 3, DomesticColdWater = 4, Sanitary = 5, OtherPipe = 6 }

    public class Pipe : MEPCurve
    {
        public Pipe() { }
        internal override Domain ConnectorDomain => Domain.DomainPiping;
        internal override BuiltInParameter DiameterParameter => BuiltInParameter.RBS_PIPE_DIAMETER_PARAM;
        public PipeType PipeType { get => Document?.GetElement(GetTypeId()) as PipeType; set => ChangeTypeId(value?.Id); }

        public PipeSegment PipeSegment
        {
            get => Document?.GetElement(get_Parameter(BuiltInParameter.RBS_PIPE_SEGMENT_PARAM).AsElementId()) as PipeSegment;
        }

        public static Pipe Create(Document document, ElementId systemTypeId, ElementId pipeTypeId, ElementId levelId, XYZ startPoint, XYZ endPoint)
        {
            // Null system, type or level ids become the invalid id, and no id or end point is
            // checked; Revit throws on null arguments, on ids that are not piping system or pipe
            // types, and on pipes that are too short.
            var p = new Pipe { Location = new LocationCurve(Line.CreateBound(startPoint, endPoint)), LevelId = levelId ?? ElementId.InvalidElementId };
            p.InitTypeId(pipeTypeId);
            document.AddElement(p);
            p.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM).Set(systemTypeId ?? ElementId.InvalidElementId);
            return p;
        }
    }

    public class PipeType : MEPCurveType { public PipeType() { } }

    public class PipeSegment : Segment { public PipeSegment() { } }

    public class FlexPipe : MEPCurve
    {
        public FlexPipe() { }
        public System.Collections.Generic.IList<XYZ> Points { get; set; } = new System.Collections.Generic.List<XYZ>();
        internal override Domain ConnectorDomain => Domain.DomainPiping;
        internal override BuiltInParameter DiameterParameter => BuiltInParameter.RBS_PIPE_DIAMETER_PARAM;
    }

    public class PipingSystem : MEPSystem
    {
        public PipingSystem() { }
        public PipeSystemType SystemType { get; set; }
        public ElementSet PipingNetwork => Elements;
    }

    public class PipingSystemType : MEPSystemType { public PipingSystemType() { } }

    public class PipeInsulationType : ElementType { public PipeInsulationType() { } }

    public class PipeInsulation : InsulationLiningBase
    {
        public PipeInsulation() { }

        public static PipeInsulation Create(Document document, ElementId pipeOrContentElementId, ElementId pipeInsulationTypeId, double thickness)
        {
            var i = new PipeInsulation { HostElementId = pipeOrContentElementId, Thickness = thickness };
            i.InitTypeId(pipeInsulationTypeId);
            return document.AddElement(i);
        }
    }
}
