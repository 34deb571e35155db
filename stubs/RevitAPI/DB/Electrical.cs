// Stand-in for Revit's API (Autodesk.Revit.DB.Electrical: ElectricalSystem, ElectricalSystemType, CableTray, Conduit):
// Revit is a host program and is not rebuilt here. A circuit keeps its panel, its elements, its values and the path it
// was given; its length is the path's length (or the model's value).
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.Electrical
{
    public enum ElectricalSystemType { UndefinedSystemType = 0, Data = 1, PowerCircuit = 2, PowerBalanced = 3, PowerUnBalanced = 4, Telephone = 5, Security = 6, FireAlarm = 7, NurseCall = 8, Controls = 9, Communication = 10 }

    public enum ElectricalCircuitPathMode { FarthestDevice = 0, AllDevices = 1, Custom = 2 }

    public class ElectricalSystem : MEPSystem
    {
        private List<XYZ> _path = new List<XYZ>();
        private double? _length;

        public ElectricalSystem() { }

        public ElectricalSystemType SystemType { get; set; } = ElectricalSystemType.PowerCircuit;
        public string PanelName => BaseEquipment?.get_Parameter(BuiltInParameter.RBS_ELEC_PANEL_NAME).AsString() ?? "";
        public string LoadName { get; set; } = "";
        public string CircuitNumber { get; set; } = "";
        public int PolesNumber { get; set; } = 1;
        public double Rating { get; set; }
        public double Voltage { get; set; }
        public ElectricalCircuitPathMode CircuitPathMode { get; set; } = ElectricalCircuitPathMode.FarthestDevice;

        /// <summary>The path's length when one is set, else the model's value.</summary>
        public double Length
        {
            get
            {
                if (_path.Count > 1) { double l = 0; for (int i = 1; i < _path.Count; i++) l += _path[i - 1].DistanceTo(_path[i]); return l; }
                return _length ?? 0;
            }
            set => _length = value;
        }

        public IList<XYZ> GetCircuitPath() => _path.ToList();

        /// <summary>Revit wants at least two points, no two in a row the same.</summary>
        public bool IsCircuitPathValid(IList<XYZ> pathNodes)
        {
            if (pathNodes == null || pathNodes.Count < 2) return false;
            for (int i = 1; i < pathNodes.Count; i++) if (pathNodes[i - 1].IsAlmostEqualTo(pathNodes[i])) return false;
            return true;
        }

        public void SetCircuitPath(IList<XYZ> pathNodes)
        {
            if (!IsCircuitPathValid(pathNodes)) throw new Autodesk.Revit.Exceptions.ArgumentException("The circuit path is not valid.");
            List<XYZ> old = _path;
            Document?.RecordUndo(() => _path = old);
            _path = pathNodes.ToList();
            CircuitPathMode = ElectricalCircuitPathMode.Custom;
            Touch(false);
        }

        /// <summary>A new circuit of the given elements; it has no panel until SelectPanel.</summary>
        public static ElectricalSystem Create(Document document, IList<ElementId> electricalComponents, ElectricalSystemType electricalSystemType)
        {
            var es = document.AddElement(new ElectricalSystem { SystemType = electricalSystemType });
            foreach (ElementId id in electricalComponents) es.AddMember(document.GetElement(id));
            return es;
        }

        /// <summary>Puts the circuit on the panel; it takes the panel's next free circuit number.</summary>
        public void SelectPanel(FamilyInstance panel)
        {
            BaseEquipment = panel;
            int n = Document.Elements.OfType<ElectricalSystem>().Count(s => s != this && s.BaseEquipment == panel) + 1;
            CircuitNumber = n.ToString();
            Touch(false);
        }

        public bool AddToCircuit(ElementSet components)
        {
            foreach (Element e in components) AddMember(e);
            return true;
        }
    }

    public abstract class CableTrayConduitBase : MEPCurve
    {
        internal override Domain ConnectorDomain => Domain.DomainCableTrayConduit;
    }

    public class CableTray : CableTrayConduitBase { public CableTray() { } }

    public class Conduit : CableTrayConduitBase
    {
        public Conduit() { }
        internal override BuiltInParameter DiameterParameter => BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM;
    }
}
