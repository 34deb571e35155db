// Stand-in for Revit's API (Autodesk.Revit.DB MEP base: MEPCurve, MEPCurveType, Connector, ConnectorManager, ConnectorSet,
// MEPSystem, MEPSystemType, MechanicalFitting, MEPSize, Segment, InsulationLiningBase, BasePoint): Revit is a host program
// and is not rebuilt here. A curve's two end connectors sit at its curve's ends; connections are the ones made with
// ConnectTo (or given by the model); a system holds the elements it was given.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Electrical;

namespace Autodesk.Revit.DB
{
    public enum Domain { Undefined = 0, DomainHvac = 1, DomainPiping = 2, DomainElectrical = 3, DomainCableTrayConduit = 4 }

    [Flags]
    public enum ConnectorType { Invalid = 0, End = 1, Curve = 2, Physical = 3, Reference = 4, NodeReference = 8, Logical = 16, MasterSurface = 32, Family = 64, EndSurface = 128, BlankEnd = 256 }

    public enum ConnectorProfileType { Invalid = -1, Round = 0, Rectangular = 1, Oval = 2 }

    public enum PartType
    {
        Undefined = 0, Normal = 1, DuctMounted = 2, JunctionBox = 3, AttachesTo = 4, BreaksInto = 5, Elbow = 6, Tee = 7,
        Transition = 8, Cross = 9, Cap = 10, TapPerpendicular = 11, TapAdjustable = 12, Offset = 13, Union = 14,
        PanelBoard = 15, Transformer = 16, SwitchBoard = 17, OtherPanel = 18, EquipmentSwitch = 19, Switch = 20
    }

    public enum MEPSystemClassification
    {
        UndefinedSystemClassification = 0, SupplyAir = 1, ReturnAir = 2, ExhaustAir = 3, SupplyHydronic = 7, ReturnHydronic = 8,
        DomesticHotWater = 9, DomesticColdWater = 10, Sanitary = 11, Vent = 12, Storm = 13, FireProtectWet = 19,
        FireProtectDry = 20, FireProtectPreaction = 21, FireProtectOther = 22, OtherPipe = 23, PowerCircuit = 6,
        OtherAir = 24, Global = 25, Fitting = 26
    }

    public class Connector : APIObject
    {
        internal readonly List<Connector> Links = new List<Connector>();

        /// <summary>Stand-in: a connector of <paramref name="owner"/> at <paramref name="origin"/>.</summary>
        public Connector(Element owner, XYZ origin, Domain domain = Domain.Undefined)
        {
            Owner = owner; Origin = origin; Domain = domain;
        }

        public Element Owner { get; }
        public XYZ Origin { get; set; }
        public Domain Domain { get; set; }
        public ConnectorType ConnectorType { get; set; } = ConnectorType.End;
        public ConnectorProfileType Shape { get; set; } = ConnectorProfileType.Round;
        public double Radius { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public double Flow { get; set; }
        public int Id { get; set; }
        public ElectricalSystemType ElectricalSystemType { get; set; } = ElectricalSystemType.UndefinedSystemType;
        public ConnectorManager ConnectorManager => (Owner as MEPCurve)?.ConnectorManager ?? (Owner as FamilyInstance)?.MEPModel?.ConnectorManager;
        public MEPSystem MEPSystem => Owner?.Document?.Elements.OfType<MEPSystem>().FirstOrDefault(s => s.Holds(Owner));
        public bool IsConnected => Links.Count > 0;
        public ConnectorSet AllRefs => new ConnectorSet(Links);
        public bool IsConnectedTo(Connector other) => Links.Contains(other);

        public void ConnectTo(Connector other)
        {
            if (other == null || other == this || Links.Contains(other)) return;
            Links.Add(other);
            other.Links.Add(this);
        }

        public void DisconnectFrom(Connector other)
        {
            Links.Remove(other);
            other?.Links.Remove(this);
        }
    }

    public class ConnectorSet : APIObject, IEnumerable<Connector>
    {
        private readonly List<Connector> _items;
        public ConnectorSet() { _items = new List<Connector>(); }
        internal ConnectorSet(IEnumerable<Connector> items) { _items = items.ToList(); }
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public void Insert(Connector c) { if (!_items.Contains(c)) _items.Add(c); }
        public bool Contains(Connector c) => _items.Contains(c);
        public IEnumerator<Connector> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }

    public class ConnectorManager : APIObject
    {
        private readonly Func<IList<Connector>> _connectors;
        internal ConnectorManager(Element owner, Func<IList<Connector>> connectors) { Owner = owner; _connectors = connectors; }
        public Element Owner { get; }
        public ConnectorSet Connectors => new ConnectorSet(_connectors());
        public ConnectorSet UnusedConnectors => new ConnectorSet(_connectors().Where(c => !c.IsConnected));
        public Connector Lookup(int index) => _connectors().FirstOrDefault(c => c.Id == index);
    }

    /// <summary>A pipe, duct, cable tray or conduit: a curve with a connector at each end.</summary>
    public class MEPCurve : HostObject
    {
        private Connector[] _ends;
        internal virtual Domain ConnectorDomain => Domain.Undefined;
        internal virtual BuiltInParameter DiameterParameter => BuiltInParameter.RBS_CURVE_DIAMETER_PARAM;

        public MEPCurve() { }

        /// <summary>The two end connectors, kept at the curve's ends as it moves.</summary>
        public ConnectorManager ConnectorManager => new ConnectorManager(this, () =>
        {
            Curve c = (Location as LocationCurve)?.Curve;
            if (_ends == null)
            {
                _ends = new[] { new Connector(this, c?.GetEndPoint(0), ConnectorDomain) { Id = 0 }, new Connector(this, c?.GetEndPoint(1), ConnectorDomain) { Id = 1 } };
            }
            if (c != null) { _ends[0].Origin = c.GetEndPoint(0); _ends[1].Origin = c.GetEndPoint(1); }
            foreach (Connector e in _ends)
            {
                // The profile here comes from Width alone: zero or less gives Round, any positive
                // width gives Rectangular, and Oval never appears; Revit takes the shape from the
                // curve's type.
                bool round = Width <= 0;
                e.Shape = round ? ConnectorProfileType.Round : ConnectorProfileType.Rectangular;
                e.Radius = Diameter / 2; e.Width = Width; e.Height = Height;
            }
            return _ends;
        });

        public MEPSystem MEPSystem => Document?.Elements.OfType<MEPSystem>().FirstOrDefault(s => s.Holds(this));

        public Level ReferenceLevel
        {
            get => Document?.GetElement(LevelId) as Level;
            set => LevelId = value?.Id ?? ElementId.InvalidElementId;
        }

        public double Diameter { get => Num(DiameterParameter); set => get_Parameter(DiameterParameter).Set(value); }
        public double Width { get => Num(BuiltInParameter.RBS_CURVE_WIDTH_PARAM); set => get_Parameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM).Set(value); }
        public double Height { get => Num(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM); set => get_Parameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM).Set(value); }

        private double Num(BuiltInParameter bip) { Parameter p = get_Parameter(bip); return p.HasValue ? p.AsDouble() : 0; }

        /// <summary>Stand-in: the end connector nearest the point.</summary>
        internal Connector EndAt(XYZ p) => ConnectorManager.Connectors.OrderBy(c => c.Origin == null ? double.MaxValue : c.Origin.DistanceTo(p)).First();
    }

    public class MEPCurveType : ElementType
    {
        public MEPCurveType() { }
        public ConnectorProfileType Shape { get; set; } = ConnectorProfileType.Round;
    }

    /// <summary>A system: the elements it was given (a model's or a creation call's) and the equipment it starts from.</summary>
    public class MEPSystem : Element
    {
        internal readonly List<ElementId> Members = new List<ElementId>();

        public MEPSystem() { }

        public FamilyInstance BaseEquipment { get; set; }
        /// <summary>
        /// Always true in this stub, unlike Revit, where a system can report that it is not valid.
        /// </summary>
        public bool IsValid => true;

        public ElementSet Elements
        {
            get
            {
                var set = new ElementSet();
                foreach (ElementId id in Members) { Element e = Document?.GetElement(id); if (e != null) set.Insert(e); }
                return set;
            }
        }

        /// <summary>Stand-in: puts the element into this system (the model's or a creation call's grouping).</summary>
        public void AddMember(Element e) { if (e != null && !Members.Contains(e.Id)) { Members.Add(e.Id); Touch(false); } }

        internal bool Holds(Element e) => e != null && Members.Contains(e.Id);

        public ConnectorManager ConnectorManager => new ConnectorManager(this, () => new List<Connector>());
    }

    public class MEPSystemType : ElementType
    {
        public MEPSystemType() { }
        public MEPSystemClassification SystemClassification { get; set; }
        public Color LineColor { get; set; } = new Color(0, 0, 0);
        public string Abbreviation { get; set; } = "";
    }

    public class MechanicalFitting : MEPModel
    {
        public MechanicalFitting() { }
        public PartType PartType { get; set; } = PartType.Normal;
    }

    public class MEPSize
    {
        public MEPSize(double nominalDiameter, double innerDiameter, double outerDiameter, bool usedInSizeLists, bool usedInSizing)
        {
            NominalDiameter = nominalDiameter; InnerDiameter = innerDiameter; OuterDiameter = outerDiameter;
            UsedInSizeLists = usedInSizeLists; UsedInSizing = usedInSizing;
        }
        public double NominalDiameter { get; }
        public double InnerDiameter { get; }
        public double OuterDiameter { get; }
        public bool UsedInSizeLists { get; }
        public bool UsedInSizing { get; }
    }

    public class Segment : ElementType
    {
        private readonly List<MEPSize> _sizes = new List<MEPSize>();
        public Segment() { }
        public double Roughness { get; set; }
        public ElementId MaterialId { get; set; } = ElementId.InvalidElementId;
        public ICollection<MEPSize> GetSizes() => _sizes.OrderBy(s => s.NominalDiameter).ToList();
        public void AddSize(MEPSize size) { _sizes.RemoveAll(s => Math.Abs(s.NominalDiameter - size.NominalDiameter) < 1e-9); _sizes.Add(size); }
    }

    /// <summary>Insulation or lining on a host (pipe, duct, fitting).</summary>
    public class InsulationLiningBase : Element
    {
        public InsulationLiningBase() { }
        public ElementId HostElementId { get; set; } = ElementId.InvalidElementId;
        public double Thickness { get; set; }

        public static ICollection<ElementId> GetInsulationIds(Document document, ElementId hostId) =>
            document.Elements.OfType<InsulationLiningBase>().Where(i => i.HostElementId == hostId && !i.IsLining).Select(i => i.Id).ToList();

        public static ICollection<ElementId> GetLiningIds(Document document, ElementId hostId) =>
            document.Elements.OfType<InsulationLiningBase>().Where(i => i.HostElementId == hostId && i.IsLining).Select(i => i.Id).ToList();

        internal virtual bool IsLining => false;
    }

    public class BasePoint : Element
    {
        public BasePoint() { }
        public bool IsShared { get; set; }
        public XYZ Position { get; set; } = XYZ.Zero;
        private XYZ _shared;
        /// <summary>The point in shared coordinates; the model gives it, else it is the internal position.</summary>
        public XYZ SharedPosition { get => _shared ?? Position; set => _shared = value; }

        /// <summary>
        /// With no matching point among the elements, this and GetSurveyPoint return a new
        /// BasePoint that is not in the document, unlike a Revit project, which always has both
        /// points.
        /// </summary>
        public static BasePoint GetProjectBasePoint(Document doc) =>
            doc.Elements.OfType<BasePoint>().FirstOrDefault(b => !b.IsShared) ?? new BasePoint();

        public static BasePoint GetSurveyPoint(Document doc) =>
            doc.Elements.OfType<BasePoint>().FirstOrDefault(b => b.IsShared) ?? new BasePoint { IsShared = true };
    }
}
