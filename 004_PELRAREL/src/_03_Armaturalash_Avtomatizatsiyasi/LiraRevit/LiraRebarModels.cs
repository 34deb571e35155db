/*
 * Data types passed between LIRA results, design and application. LiraRow holds one results-table
 * row with coordinates, forces and steel areas. LiraHostDemand ties rows to one Revit element and
 * carries a proposal object. The proposal's runtime type (column, beam, mesh or wall) decides
 * which LiraApply path applies it. LiraUnmatched records a LIRA element together with the reason
 * text it carries.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.Balka;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.Devor.Models;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.Fundament.Armaturalash;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.Kolonna;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.LiraRevit
{
    /// <summary>LIRA натижалари жадвалининг бир қатори.</summary>
    public sealed class LiraRow
    {
        public int Line;
        public LiraEntity Entity;
        public int SectionIndex;
        public string ElementId = string.Empty;

        /// <summary>
        /// NaN means "not given"; the coordinate fields default to NaN too, so HasLine and HasPoint
        /// can tell which geometry a row carries.
        /// </summary>
        public double PositionRatio = double.NaN;

        /// <summary>
        /// Needs all four plan coordinates; the Z values are not checked.
        /// </summary>
        public bool HasLine
        {
            get { return !double.IsNaN(StartX) && !double.IsNaN(StartY) && !double.IsNaN(EndX) && !double.IsNaN(EndY); }
        }

        public bool HasPoint
        {
            get { return !double.IsNaN(X) && !double.IsNaN(Y); }
        }

        public double X = double.NaN, Y = double.NaN, Z = double.NaN;
        public double StartX = double.NaN, StartY = double.NaN, StartZ = double.NaN;
        public double EndX = double.NaN, EndY = double.NaN, EndZ = double.NaN;

        public double Mx = double.NaN, My = double.NaN;
        public string Combination = string.Empty;

        public double AU1, AU2, AU3, AU4;

        /// <summary>
        /// LiraModelReinforcement fills these as pairs: AS1/AS2 for one direction and AS3/AS4 for
        /// the other.
        /// </summary>
        public double AS1, AS2, AS3, AS4, ASW1, ASW2;

        public double PunchingDemand;

        public double AsXTop, AsXBottom, AsYTop, AsYBottom;

        public double AsVerticalExterior, AsVerticalInterior, AsHorizontalExterior, AsHorizontalInterior;
    }

    /// <summary>Revit элементига боғланган LIRA қаторлари ва арматура таклифи.</summary>
    public sealed class LiraHostDemand
    {
        public LiraEntity Entity;
        public Element Host;
        /// <summary>
        /// Typed as object; LiraRevitCommand.Override tests it against the proposal classes, and a
        /// null proposal keeps the demand out of application.
        /// </summary>
        public object Proposal;
        public bool Ok;
        public List<LiraRow> Rows = new List<LiraRow>();
        public HashSet<string> LiraIds = new HashSet<string>();
        /// <summary>
        /// Keyed by row instance; LiraRow does not override Equals, so two rows with equal values
        /// are still separate keys.
        /// </summary>
        public Dictionary<LiraRow, double> BeamRatio = new Dictionary<LiraRow, double>();
        public string DemandText = string.Empty;
        public string ProposalText = string.Empty;
        public string Status = string.Empty;
        /// <summary>
        /// Defaults to true; only selected demands that have a proposal are passed on to
        /// RunModules.
        /// </summary>
        public bool Selected = true;
    }

    public sealed class LiraUnmatched
    {
        public LiraEntity Entity;
        public string ElementId;
        public string Reason;
    }

    /// <summary>Колонна таклифи.</summary>
    public sealed class LiraColumnProposal
    {
        public double CornerDiameterMm;
        public double SideDiameterMm;
        public int SideCountX;
        public int SideCountY;
    }

    /// <summary>Балка таклифи.</summary>
    public sealed class LiraBeamProposal
    {
        public int BottomCount;
        public double BottomDiameterMm;
        public int TopCount;
        public double TopDiameterMm;
        public bool SupportBars;
        public int SupportCount;
        public double SupportDiameterMm;
        public double SupportStepMm;
        public double MiddleStepMm;
    }

    /// <summary>Плита/фундамент таклифи.</summary>
    public sealed class LiraMeshProposal
    {
        public double BottomXDiameterMm, BottomXStepMm;
        public double BottomYDiameterMm, BottomYStepMm;
        public double TopXDiameterMm, TopXStepMm;
        public double TopYDiameterMm, TopYStepMm;
        /// <summary>
        /// LiraModelReinforcement sets this when either top diameter is positive.
        /// </summary>
        public bool TopNeeded;
    }

    /// <summary>Девор таклифи.</summary>
    public sealed class LiraWallProposal
    {
        public double VerticalDiameterMm, VerticalStepMm;
        public double HorizontalDiameterMm, HorizontalStepMm;
    }
}
