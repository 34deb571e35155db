/*
 * Holds the main beam reinforcement options and keeps them between sessions. Save copies the
 * options into the nested State class, with lengths in millimetres and Revit elements by name, and
 * writes it as XML under the user's application data folder; Load reads that XML back, bounds
 * several values, and resolves names to elements in the given document. LapLength and
 * StaggerDistance derive splice lengths from the splice options and a bar type. Clone gives a
 * shallow copy, so bar types and the manual splice object are shared with the original.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using PelraRel.Core;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.Balka;

public partial class BalkaSettings
{
    /// <summary>
    /// Set only through SetManualSplices and never written to the XML state.
    /// </summary>
    private BalkaManualSplices _manualSplices;

    public int TopCount { get; set; } = 3;
    public RebarBarType TopBarType { get; set; }
    public int BottomCount { get; set; } = 3;
    public RebarBarType BottomBarType { get; set; }
    public bool EndHooks { get; set; } = true;
    public double EndHookLength { get; set; } = 300d / 304.8;
    public bool EndPlates { get; set; }

    public bool SupportBars { get; set; }
    public int SupportBarCount { get; set; } = 2;
    public RebarBarType SupportBarType { get; set; }
    public double SupportBarRatio { get; set; } = 1d / 3d;
    public double SupportBarEndRatio { get; set; } = 0.25;

    /// <summary>
    /// Default stock length 11700 mm, in feet.
    /// </summary>
    public double StockLength { get; set; } = 11700d / 304.8;
    public BalkaSpliceType SpliceType { get; set; }
    public double LapFactor { get; set; } = 40d;
    public BalkaLapMode LapMode { get; set; }
    public int ConcreteClass { get; set; }
    /// <summary>
    /// Only this value, not ConcreteClass, is passed to the norm calculations; it is not saved or
    /// loaded, so a loaded instance starts at 25.
    /// </summary>
    public int ResolvedConcreteClass { get; set; } = 25;

    public bool CreateDocumentation { get; set; } = true;
    public bool HorizontalSections { get; set; } = true;

    public BalkaManualSplices ManualSplices => _manualSplices;

    public void SetManualSplices(BalkaManualSplices value)
    {
        _manualSplices = value;
    }

    /// <summary>
    /// MemberwiseClone copies fields one by one, so both objects refer to the same element and
    /// manual splice objects.
    /// </summary>
    public BalkaSettings Clone()
    {
        return (BalkaSettings)MemberwiseClone();
    }

    /// <summary>
    /// Returns a lap length in feet, or 0 when splices are not laps.
    /// </summary>
    public double LapLength(RebarBarType barType)
    {
        if (SpliceType != BalkaSpliceType.Lap) return 0;
        // Norm mode delegates to RebarNormsRevit with the resolved concrete class.
        if (LapMode == BalkaLapMode.Norm)
            return RebarNormsRevit.LapLengthFt(barType, ResolvedConcreteClass);
        // barType must be non-null on this path. For a 20 mm bar with factor 40 the lap is 800 mm;
        // a 5 mm bar gives 200 mm, raised to the 250 mm minimum.
        double d = barType.BarNominalDiameter;
        return Math.Max(LapFactor * d, 250d / 304.8);
    }

    /// <summary>
    /// Distance between staggered splices in feet, 0 when staggering is off.
    /// </summary>
    public double StaggerDistance(RebarBarType barType)
    {
        if (!Stagger) return 0;
        double d = barType.BarNominalDiameter;
        // Non-lap splices: a 20 mm bar gives max(700, 500) = 700 mm, a 12 mm bar gives max(420,
        // 500) = 500 mm.
        if (SpliceType != BalkaSpliceType.Lap)
            return Math.Max(35 * d, 500d / 304.8);
        // For laps the offset is one and a half lap lengths, so an 800 mm lap gives 1200 mm.
        return 1.5 * LapLength(barType);
    }

    /// <summary>
    /// Fixed per-user location shared by every document.
    /// </summary>
    private static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelraRel", "BalkaRebarState.xml");

    /// <summary>
    /// Any exception, from building the state, creating the folder or writing, is swallowed, so a
    /// failed save leaves no trace and no error.
    /// </summary>
    public void Save()
    {
        try
        {
            // Lengths are converted to millimetres and elements reduced to their names, because
            // element references cannot be stored across documents.
            var state = new State
            {
                TopCount = TopCount,
                TopBarType = Name(TopBarType),
                BottomCount = BottomCount,
                BottomBarType = Name(BottomBarType),
                EndHooks = EndHooks,
                EndHookLengthMm = EndHookLength * 304.8,
                EndPlates = EndPlates,
                SupportBars = SupportBars,
                SupportBarCount = SupportBarCount,
                SupportBarType = Name(SupportBarType),
                SupportBarRatio = SupportBarRatio,
                StockLengthMm = StockLength * 304.8,
                SpliceType = SpliceType.ToString(),
                LapFactor = LapFactor,
                Stagger = Stagger,
                LapMode = LapMode.ToString(),
                ConcreteClass = ConcreteClass,
                SideBars = SideBars,
                SideBarType = Name(SideBarType),
                SideBarLevels = SideBarLevels,
                Shpilkas = Shpilkas,
                ShpilkaBarType = Name(ShpilkaBarType),
                ShpilkaEveryNth = ShpilkaEveryNth,
                ShpilkaShape = Name(ShpilkaShape),
                SpanBars = SpanBars,
                SpanBarCount = SpanBarCount,
                SpanBarType = Name(SpanBarType),
                SpanBarCutRatio = SpanBarCutRatio,
                CreateStirrups = CreateStirrups,
                StirrupBarType = Name(StirrupBarType),
                StirrupHookType = Name(StirrupHookType),
                StirrupShape = Name(StirrupShape),
                StirrupRule = StirrupRule.ToString(),
                StirrupAuto = StirrupAuto,
                StirrupZoneLengthMm = StirrupZoneLength * 304.8,
                StirrupSupportStepMm = StirrupSupportStep * 304.8,
                StirrupMiddleStepMm = StirrupMiddleStep * 304.8,
                StirrupFirstOffsetMm = StirrupFirstOffset * 304.8,
                StirrupsInJoints = StirrupsInJoints,
                DoubleStirrups = DoubleStirrups,
                CreateDocumentation = CreateDocumentation,
                HorizontalSections = HorizontalSections,
                WeightNote = WeightNote,
                WeightNoteCount = WeightNoteCount,
                Anchors = Anchors,
                AnchorBarType = Name(AnchorBarType),
                AnchorStepMm = AnchorStep * 304.8,
                AnchorFace = AnchorFace.ToString(),
                AnchorProjectionMm = AnchorProjection * 304.8,
                AnchorEmbedmentMm = AnchorEmbedment * 304.8,
                AnchorLegFactor = AnchorLegFactor,
                AnchorRows = AnchorRows
            };
            // Creates the PelraRel folder if it does not yet exist.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            var serializer = new XmlSerializer(typeof(State));
            // File.Create truncates an existing file, so each save replaces the previous one.
            using (var stream = File.Create(FilePath))
            {
                serializer.Serialize(stream, state);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Never returns null: a missing file, unreadable XML or any exception gives a fresh instance
    /// with defaults.
    /// </summary>
    public static BalkaSettings Load(Document doc)
    {
        var s = new BalkaSettings();
        try
        {
            // First run: no saved state, so defaults are returned.
            if (!File.Exists(FilePath)) return s;
            var serializer = new XmlSerializer(typeof(State));
            State st;
            using (var stream = File.OpenRead(FilePath))
            {
                st = serializer.Deserialize(stream) as State;
            }
            // Properties that State lacks, such as the covers and ResolvedConcreteClass, keep the
            // defaults of the new instance.
            if (st == null) return s;

            s.TopCount = st.TopCount;
            // Names are resolved against doc; a name not found there, or an empty one, leaves the
            // bar type null.
            s.TopBarType = Find<RebarBarType>(doc, st.TopBarType);
            s.BottomCount = st.BottomCount;
            s.BottomBarType = Find<RebarBarType>(doc, st.BottomBarType);
            s.EndHooks = st.EndHooks;
            s.EndHookLength = st.EndHookLengthMm / 304.8;
            s.EndPlates = st.EndPlates;
            s.SupportBars = st.SupportBars;
            s.SupportBarCount = st.SupportBarCount;
            s.SupportBarType = Find<RebarBarType>(doc, st.SupportBarType);
            // Zero or negative stored ratios, and the same for lap factor and cut ratio below,
            // fall back to their defaults.
            s.SupportBarRatio = st.SupportBarRatio > 0 ? st.SupportBarRatio : 1d / 3d;
            s.StockLength = st.StockLengthMm / 304.8;
            // An unknown enum name gives the enum's default member rather than failing.
            s.SpliceType = Enum.TryParse(st.SpliceType, out BalkaSpliceType splice) ? splice : default(BalkaSpliceType);
            s.LapFactor = st.LapFactor > 0 ? st.LapFactor : 40d;
            s.Stagger = st.Stagger;
            // Only the exact text "Factor" selects factor mode; any other value, including an
            // empty one, selects norm mode.
            s.LapMode = st.LapMode == "Factor" ? BalkaLapMode.Factor : BalkaLapMode.Norm;
            s.ConcreteClass = st.ConcreteClass;
            s.SideBars = st.SideBars;
            s.SideBarType = Find<RebarBarType>(doc, st.SideBarType);
            s.SideBarLevels = Math.Max(0, st.SideBarLevels);
            s.Shpilkas = st.Shpilkas;
            s.ShpilkaBarType = Find<RebarBarType>(doc, st.ShpilkaBarType);
            s.ShpilkaEveryNth = Math.Max(1, st.ShpilkaEveryNth);
            s.ShpilkaShape = Find<RebarShape>(doc, st.ShpilkaShape);
            s.SpanBars = st.SpanBars;
            s.SpanBarCount = Math.Max(1, st.SpanBarCount);
            s.SpanBarType = Find<RebarBarType>(doc, st.SpanBarType);
            s.SpanBarCutRatio = st.SpanBarCutRatio > 0 ? st.SpanBarCutRatio : 0.1;
            s.CreateStirrups = st.CreateStirrups;
            s.StirrupBarType = Find<RebarBarType>(doc, st.StirrupBarType);
            s.StirrupHookType = Find<RebarHookType>(doc, st.StirrupHookType);
            s.StirrupShape = Find<RebarShape>(doc, st.StirrupShape);
            // Likewise only "Normal" selects the normal rule; anything else is seismic.
            s.StirrupRule = st.StirrupRule == "Normal" ? BalkaStirrupRule.Normal : BalkaStirrupRule.Seismic;
            s.StirrupAuto = st.StirrupAuto;
            s.StirrupZoneLength = st.StirrupZoneLengthMm / 304.8;
            s.StirrupSupportStep = st.StirrupSupportStepMm / 304.8;
            s.StirrupMiddleStep = st.StirrupMiddleStepMm / 304.8;
            s.StirrupFirstOffset = st.StirrupFirstOffsetMm / 304.8;
            s.StirrupsInJoints = st.StirrupsInJoints;
            s.DoubleStirrups = st.DoubleStirrups;
            s.CreateDocumentation = st.CreateDocumentation;
            s.HorizontalSections = st.HorizontalSections;
            s.WeightNote = st.WeightNote;
            // Clamped to the range 1 to 999.
            s.WeightNoteCount = Math.Max(1, Math.Min(999, st.WeightNoteCount));
            s.Anchors = st.Anchors;
            s.AnchorBarType = Find<RebarBarType>(doc, st.AnchorBarType);
            // Steps under 50 mm are treated as unset and replaced by 400 mm.
            s.AnchorStep = (st.AnchorStepMm >= 50 ? st.AnchorStepMm : 400d) / 304.8;
            s.AnchorFace = Enum.TryParse(st.AnchorFace, out BalkaAnchorFace face) ? face : default(BalkaAnchorFace);
            s.AnchorProjection = (st.AnchorProjectionMm > 0 ? st.AnchorProjectionMm : 500d) / 304.8;
            s.AnchorEmbedment = Math.Max(0, st.AnchorEmbedmentMm) / 304.8;
            s.AnchorLegFactor = st.AnchorLegFactor >= 0 ? st.AnchorLegFactor : 10d;
            // Only 2 is kept; every other stored value becomes 1 row.
            s.AnchorRows = st.AnchorRows == 2 ? 2 : 1;
        }
        catch
        {
            // Discards any values already copied before the failure, so a partly read file never
            // yields mixed settings.
            return new BalkaSettings();
        }
        return s;
    }

    /// <summary>
    /// A null element is saved as an empty name, which Find turns back into null.
    /// </summary>
    private static string Name(Element e)
    {
        return e == null ? string.Empty : e.Name;
    }

    /// <summary>
    /// Finds the first element of type T in doc whose name matches ignoring case; with duplicate
    /// names the collector's first match wins.
    /// </summary>
    private static T Find<T>(Document doc, string name) where T : Element
    {
        // Without a document or a name there is nothing to resolve, so the setting stays unset.
        if (doc == null || string.IsNullOrWhiteSpace(name)) return null;
        return new FilteredElementCollector(doc)
            .OfClass(typeof(T))
            .Cast<T>()
            .FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// XML shape of the saved settings, read and written by XmlSerializer, which needs the public
    /// parameterless constructor and public read-write properties. Lengths are in millimetres,
    /// elements are stored by name, and enums as text.
    /// </summary>
    [Serializable]
    public class State
    {
        /// <summary>
        /// The initialisers act as defaults for elements missing from an older or hand-edited file,
        /// since the serializer only sets properties it finds.
        /// </summary>
        public int TopCount { get; set; } = 3;
        public string TopBarType { get; set; } = string.Empty;
        public int BottomCount { get; set; } = 3;
        public string BottomBarType { get; set; } = string.Empty;
        public bool EndHooks { get; set; } = true;
        public double EndHookLengthMm { get; set; } = 300d;
        public bool EndPlates { get; set; }
        public bool SupportBars { get; set; }
        public int SupportBarCount { get; set; } = 2;
        public string SupportBarType { get; set; } = string.Empty;
        public double SupportBarRatio { get; set; } = 1d / 3d;
        public double StockLengthMm { get; set; } = 11700d;
        public string SpliceType { get; set; } = "Lap";
        public double LapFactor { get; set; } = 40d;
        public bool Stagger { get; set; } = true;
        public string LapMode { get; set; } = "Norm";
        public int ConcreteClass { get; set; }
        public bool SideBars { get; set; } = true;
        public string SideBarType { get; set; } = string.Empty;
        public int SideBarLevels { get; set; }
        public bool Shpilkas { get; set; } = true;
        public string ShpilkaBarType { get; set; } = string.Empty;
        public int ShpilkaEveryNth { get; set; } = 2;
        public string ShpilkaShape { get; set; } = string.Empty;
        public bool SpanBars { get; set; }
        public int SpanBarCount { get; set; } = 2;
        public string SpanBarType { get; set; } = string.Empty;
        public double SpanBarCutRatio { get; set; } = 0.1;
        public bool CreateStirrups { get; set; } = true;
        public string StirrupBarType { get; set; } = string.Empty;
        public string StirrupHookType { get; set; } = string.Empty;
        public string StirrupShape { get; set; } = string.Empty;
        public string StirrupRule { get; set; } = "Seismic";
        public bool StirrupAuto { get; set; } = true;
        public double StirrupZoneLengthMm { get; set; } = 900d;
        public double StirrupSupportStepMm { get; set; } = 150d;
        public double StirrupMiddleStepMm { get; set; } = 300d;
        public double StirrupFirstOffsetMm { get; set; } = 50d;
        public bool StirrupsInJoints { get; set; }
        public bool DoubleStirrups { get; set; }
        public bool CreateDocumentation { get; set; } = true;
        public bool HorizontalSections { get; set; } = true;
        public bool WeightNote { get; set; }
        public int WeightNoteCount { get; set; } = 1;
        public bool Anchors { get; set; }
        public string AnchorBarType { get; set; } = string.Empty;
        public double AnchorStepMm { get; set; } = 400d;
        public string AnchorFace { get; set; } = "Top";
        public double AnchorProjectionMm { get; set; } = 500d;
        public double AnchorEmbedmentMm { get; set; }
        public double AnchorLegFactor { get; set; } = 10d;
        public int AnchorRows { get; set; } = 1;
    }
}
