// Stand-in for Revit's API (Autodesk.Revit.DB annotation: TextNote, IndependentTag, Dimension, DetailCurve and their
// types): Revit is a host program and is not rebuilt here. Annotations are elements owned by their view; they keep the
// text, position, references and type they are given, and take a small box around their point.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Imitates Revit's annotation classes. Text notes, tags, dimensions, curves and filled regions
    /// are built by static Create or Make methods, which check the view or type they are given, set
    /// the fields and add the element to the document. Afterwards each element keeps only the text,
    /// points, references and type it was given. ComputeBox derives a box from the element's point,
    /// text length or dimension line, scaled by the owning view's scale, with 100 used when there
    /// is no view.
    /// </summary>
    public enum HorizontalTextAlignment { Left = 0, Center = 1, Right = 2 }
    public enum VerticalTextAlignment { Top = 0, Middle = 1, Bottom = 2 }
    public enum TagOrientation { Horizontal = 0, Vertical = 1, AnyModelDirection = 2 }
    public enum TagMode { TM_ADDBY_CATEGORY = 0, TM_ADDBY_MULTICATEGORY = 1, TM_ADDBY_MATERIAL = 2 }
    public enum LeaderEndCondition { Attached = 0, Free = 1 }

    public enum ElementTypeGroup { TextNoteType = 0, LinearDimensionType = 1, AngularDimensionType = 2, WallType = 3, FloorType = 4, ViewTypeFloorPlan = 5, SpotElevationType = 6 }

    internal static class ElementTypeGroups
    {
        internal static bool Matches(ElementTypeGroup g, ElementType t)
        {
            switch (g)
            {
                case ElementTypeGroup.TextNoteType: return t is TextNoteType;
                case ElementTypeGroup.LinearDimensionType:
                case ElementTypeGroup.AngularDimensionType: return t is DimensionType;
                case ElementTypeGroup.WallType: return t is WallType;
                case ElementTypeGroup.FloorType: return t is FloorType;
                case ElementTypeGroup.SpotElevationType: return t is SpotDimensionType;
                default: return false;
            }
        }
    }

    /// <summary>An annotation: owned by its view, with a box of a few feet about its point unless the model gives one.</summary>
    public abstract class AnnotationElement : Element
    {
        internal static BoundingBoxXYZ BoxAround(XYZ p, double half) =>
            p == null ? null : new BoundingBoxXYZ { Min = p - new XYZ(half, half, 0), Max = p + new XYZ(half, half, 0) };
    }

    /// <summary>The text elements' shared limits: a text note is at least a character wide and at most 1 m on paper.</summary>
    public abstract class TextElement : AnnotationElement
    {
        public static double GetMinimumAllowedWidth(Document document, ElementId textTypeId) => 1.0 / 304.8;
        public static double GetMaximumAllowedWidth(Document document, ElementId textTypeId) => 1000.0 / 304.8;
    }

    public class TextNoteType : ElementType
    {
        public TextNoteType() { }
    }

    public class TextNoteOptions
    {
        public TextNoteOptions() { }
        public TextNoteOptions(ElementId typeId) { TypeId = typeId; }
        public ElementId TypeId { get; set; } = ElementId.InvalidElementId;
        public HorizontalTextAlignment HorizontalAlignment { get; set; } = HorizontalTextAlignment.Left;
        public VerticalTextAlignment VerticalAlignment { get; set; } = VerticalTextAlignment.Top;
        public double Rotation { get; set; }
        public bool KeepRotatedTextReadable { get; set; } = true;
    }

    public class TextNote : AnnotationElement
    {
        private string _text = "";
        public TextNote() { }

        public string Text
        {
            get => _text;
            set { string old = _text; Document?.RecordUndo(() => _text = old); _text = value ?? ""; Touch(false); }
        }

        public XYZ Coord
        {
            get => (Location as LocationPoint)?.Point;
            set { if (Location is LocationPoint lp) lp.Point = value; else Location = new LocationPoint(value); }
        }

        public double Width { get; set; }
        public HorizontalTextAlignment HorizontalAlignment { get; set; }
        public VerticalTextAlignment VerticalAlignment { get; set; }
        public TextNoteType TextNoteType => Document?.GetElement(GetTypeId()) as TextNoteType;
        /// <summary>
        /// These directions are fixed to the X and Y axes in this stub, and Create ignores the
        /// options' Rotation, whereas in Revit they follow the note's rotation.
        /// </summary>
        public XYZ BaseDirection => XYZ.BasisX;
        public XYZ UpDirection => XYZ.BasisY;
        private FormattedText _format = new FormattedText();
        public FormattedText GetFormattedText() => new FormattedText(_text).CopyFormat(_format);
        public void SetFormattedText(FormattedText text)
        {
            FormattedText old = _format;
            Document?.RecordUndo(() => _format = old);
            _format = new FormattedText().CopyFormat(text ?? new FormattedText());
            Text = text?.GetPlainText() ?? "";
        }

        private readonly List<Leader> _leaders = new List<Leader>();
        /// <summary>
        /// This stub ignores leaderType and starts every leader with its anchor, elbow and end on
        /// the note's point, whereas Revit adds a leader of the given type.
        /// </summary>
        public Leader AddLeader(TextNoteLeaderTypes leaderType)
        {
            var l = new Leader { Anchor = Coord, Elbow = Coord, End = Coord };
            _leaders.Add(l);
            return l;
        }
        public IList<Leader> GetLeaders() => _leaders.ToList();
        public int LeaderCount => _leaders.Count;

        public static TextNote Create(Document document, ElementId viewId, XYZ position, string text, ElementId typeId) =>
            Create(document, viewId, position, 0, text, new TextNoteOptions(typeId));

        public static TextNote Create(Document document, ElementId viewId, XYZ position, string text, TextNoteOptions options) =>
            Create(document, viewId, position, 0, text, options);

        public static TextNote Create(Document document, ElementId viewId, XYZ position, double width, string text, ElementId typeId) =>
            Create(document, viewId, position, width, text, new TextNoteOptions(typeId));

        public static TextNote Create(Document document, ElementId viewId, XYZ position, double width, string text, TextNoteOptions options)
        {
            if (!(document.GetElement(viewId) is View))
                throw new Autodesk.Revit.Exceptions.ArgumentException("viewId is not a view.");
            var note = new TextNote
            {
                OwnerViewId = viewId, _text = text ?? "", Width = width, Location = new LocationPoint(position),
                HorizontalAlignment = options?.HorizontalAlignment ?? HorizontalTextAlignment.Left,
                VerticalAlignment = options?.VerticalAlignment ?? VerticalTextAlignment.Top
            };
            note.InitTypeId(options?.TypeId);
            return document.AddElement(note);
        }

        internal override BoundingBoxXYZ ComputeBox(View view)
        {
            View v = view ?? Document?.GetElement(OwnerViewId) as View;
            double h = 2.5 / 304.8 * (v?.Scale ?? 100);
            double w = Math.Max(Width * (v?.Scale ?? 100), h * 0.7 * Math.Max(1, _text.Length));
            XYZ p = Coord;
            return p == null ? null : new BoundingBoxXYZ { Min = new XYZ(p.X, p.Y - h, p.Z), Max = new XYZ(p.X + w, p.Y, p.Z) };
        }
    }

    public enum TextNoteLeaderTypes { TNLT_STRAIGHT_L = 0, TNLT_STRAIGHT_R = 1, TNLT_ARC_L = 2, TNLT_ARC_R = 3 }

    public class Leader : APIObject
    {
        public XYZ Anchor { get; internal set; }
        public XYZ Elbow { get; set; }
        public XYZ End { get; set; }
    }

    public class FormattedText
    {
        private readonly string _text;
        public FormattedText() : this("") { }
        public FormattedText(string text) { _text = text ?? ""; }
        public string GetPlainText() => _text;

        // Stand-in: each format is kept for the whole text (All or None).
        private bool _bold, _italic, _underline, _allCaps;
        public FormatStatus GetBoldStatus() => _bold ? FormatStatus.All : FormatStatus.None;
        public FormatStatus GetItalicStatus() => _italic ? FormatStatus.All : FormatStatus.None;
        public FormatStatus GetUnderlineStatus() => _underline ? FormatStatus.All : FormatStatus.None;
        public FormatStatus GetAllCapsStatus() => _allCaps ? FormatStatus.All : FormatStatus.None;
        public void SetBoldStatus(bool isBold) => _bold = isBold;
        public void SetItalicStatus(bool isItalic) => _italic = isItalic;
        public void SetUnderlineStatus(bool isUnderlined) => _underline = isUnderlined;
        public void SetAllCapsStatus(bool isAllCaps) => _allCaps = isAllCaps;

        internal FormattedText CopyFormat(FormattedText from)
        {
            _bold = from._bold; _italic = from._italic; _underline = from._underline; _allCaps = from._allCaps;
            return this;
        }
    }

    public enum FormatStatus { None = 0, Mixed = 1, All = 2 }

    public class IndependentTag : AnnotationElement
    {
        private XYZ _head;
        private readonly List<Reference> _refs = new List<Reference>();
        public IndependentTag() { }

        public XYZ TagHeadPosition
        {
            get => _head;
            set { XYZ old = _head; Document?.RecordUndo(() => _head = old); _head = value; Touch(true); }
        }

        public bool HasLeader { get; set; }
        public TagOrientation TagOrientation { get; set; }
        public LeaderEndCondition LeaderEndCondition { get; set; } = LeaderEndCondition.Attached;
        /// <summary>
        /// Both are fixed at false in this stub, unlike Revit, where they report whether the tag is
        /// a multi-category or material tag.
        /// </summary>
        public bool IsMulticategoryTag => false;
        public bool IsMaterialTag => false;
        /// <summary>
        /// This stub joins the tagged elements' names, whereas Revit shows the text of the tag's
        /// label.
        /// </summary>
        public string TagText => string.Join(", ", GetTaggedLocalElements().Select(e => e.Name));

        public ISet<ElementId> GetTaggedLocalElementIds() => new HashSet<ElementId>(_refs.Select(r => r.ElementId));
        public ICollection<Element> GetTaggedLocalElements() => _refs.Select(r => Document.GetElement(r.ElementId)).Where(e => e != null).ToList();
        public IList<Reference> GetTaggedReferences() => _refs.ToList();
        public XYZ GetLeaderEnd(Reference r) => (Document.GetElement(r.ElementId)?.Location as LocationPoint)?.Point ?? _head;
        /// <summary>
        /// SetLeaderEnd and SetLeaderElbow do nothing in this stub, and HasLeaderElbow is always
        /// false, whereas Revit moves that reference's leader end or elbow.
        /// </summary>
        public void SetLeaderEnd(Reference r, XYZ p) { }
        public XYZ GetLeaderElbow(Reference r) => _head;
        public void SetLeaderElbow(Reference r, XYZ p) { }
        public bool HasLeaderElbow(Reference r) => false;

        /// <summary>
        /// This stub ignores tagMode and leaves the tag type invalid, whereas Revit uses the mode
        /// to choose a category, multi-category or material tag.
        /// </summary>
        public static IndependentTag Create(Document document, ElementId ownerDBViewId, Reference referenceToTag, bool addLeader,
            TagMode tagMode, TagOrientation tagOrientation, XYZ pnt) =>
            Create(document, ElementId.InvalidElementId, ownerDBViewId, referenceToTag, addLeader, tagOrientation, pnt);

        public static IndependentTag Create(Document document, ElementId tagTypeId, ElementId ownerDBViewId, Reference referenceToTag,
            bool addLeader, TagOrientation tagOrientation, XYZ pnt)
        {
            if (!(document.GetElement(ownerDBViewId) is View))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The view is not a view.");
            if (referenceToTag == null || document.GetElement(referenceToTag.ElementId) == null)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The reference does not name an element.");
            var tag = new IndependentTag { OwnerViewId = ownerDBViewId, _head = pnt, HasLeader = addLeader, TagOrientation = tagOrientation };
            tag._refs.Add(referenceToTag);
            tag.InitTypeId(tagTypeId);
            tag.Category = Category.GetCategory(document, TagCategoryOf(document.GetElement(referenceToTag.ElementId)));
            return document.AddElement(tag);
        }

        /// <summary>The tag category of the tagged element's category (OST_Rebar → OST_RebarTags), else the multi-category tags.</summary>
        private static BuiltInCategory TagCategoryOf(Element tagged)
        {
            string name = tagged?.Category?.BuiltInCategory.ToString() ?? string.Empty;
            if (name.EndsWith("s")) name = name.Substring(0, name.Length - 1);
            return Enum.TryParse(name + "Tags", out BuiltInCategory bic) ? bic : BuiltInCategory.OST_MultiCategoryTags;
        }

        internal override BoundingBoxXYZ ComputeBox(View view)
        {
            View v = view ?? Document?.GetElement(OwnerViewId) as View;
            return BoxAround(_head, 2.5 / 304.8 * (v?.Scale ?? 100));
        }
    }

    public class DimensionType : ElementType
    {
        public DimensionType() { }
        public DimensionStyleType StyleType { get; set; } = DimensionStyleType.Linear;
    }

    public enum DimensionStyleType { Linear = 0, Angular = 1, Radial = 2, ArcLength = 3, SpotElevation = 4, SpotCoordinate = 5, Diameter = 7, LinearFixed = 8 }

    public class DimensionSegment
    {
        internal DimensionSegment(XYZ origin, double value) { Origin = origin; Value = value; TextPosition = origin; }
        public XYZ Origin { get; }
        public double? Value { get; }
        /// <summary>
        /// Like Dimension.ValueString, this always gives whole millimetres in this stub, whereas
        /// Revit formats the value with the document's units.
        /// </summary>
        public string ValueString => Value.HasValue ? (Value.Value * 304.8).ToString("0") : "";
        public XYZ TextPosition { get; set; }
        public XYZ LeaderEndPosition { get; set; }
        public string Above { get; set; } = "";
        public string Below { get; set; } = "";
        public string Prefix { get; set; } = "";
        public string Suffix { get; set; } = "";
        public string ValueOverride { get; set; } = "";
        public bool IsTextPositionAdjustable() => true;
        public bool IsLocked { get; set; }
    }

    public class DimensionSegmentArray : List<DimensionSegment>
    {
        public int Size => Count;
        public bool IsEmpty => Count == 0;
        public DimensionSegment get_Item(int index) => this[index];
    }

    /// <summary>A dimension along a line through the references' points; its value is their spacing along the line.</summary>
    public class Dimension : AnnotationElement
    {
        private readonly ReferenceArray _refs = new ReferenceArray();
        private readonly DimensionSegmentArray _segments = new DimensionSegmentArray();
        public Dimension() { }

        public Curve Curve { get; internal set; }
        public ReferenceArray References => _refs;
        public int NumberOfSegments => _segments.Count;
        public DimensionSegmentArray Segments => _segments;
        public DimensionType DimensionType
        {
            get => Document?.GetElement(GetTypeId()) as DimensionType;
            set => ChangeTypeId(value?.Id);
        }
        public XYZ Origin => _segments.Count > 0 ? _segments[0].Origin : Curve?.Evaluate(0.5, true);
        public double? Value { get; private set; }
        public string ValueString => Value.HasValue ? (Value.Value * 304.8).ToString("0") : "";
        public XYZ TextPosition { get; set; }
        public string Above { get; set; } = "";
        public string Below { get; set; } = "";
        public string Prefix { get; set; } = "";
        public string Suffix { get; set; } = "";
        public string ValueOverride { get; set; } = "";
        public bool IsLocked { get; set; }
        public View View => Document?.GetElement(OwnerViewId) as View;

        internal static Dimension Make(Document doc, View view, Line line, ReferenceArray references)
        {
            var dim = new Dimension { OwnerViewId = view.Id, Curve = line };
            foreach (Reference r in references) dim._refs.Append(r);
            List<double> at = references.Select(r => Param(doc, r, line)).OrderBy(t => t).ToList();
            if (at.Count == 2) { dim.Value = at[1] - at[0]; dim.TextPosition = line.Project(Mid(doc, references, line)).XYZPoint; }
            else
                for (int i = 0; i + 1 < at.Count; i++)
                    dim._segments.Add(new DimensionSegment(line.Origin + line.Direction * ((at[i] + at[i + 1]) / 2), at[i + 1] - at[i]));
            return doc.AddElement(dim);
        }

        private static XYZ Mid(Document doc, ReferenceArray refs, Line line) => line.Evaluate(0.5, true);

        private static double Param(Document doc, Reference r, Line line)
        {
            XYZ p = r.GlobalPoint;
            Element e = doc.GetElement(r.ElementId);
            if (p == null && e?.Location is LocationPoint lp) p = lp.Point;
            if (p == null && e?.Location is LocationCurve lc) p = lc.Curve.Evaluate(0.5, true);
            if (p == null && e is Grid g && g.Curve != null) p = g.Curve.Evaluate(0.5, true);
            if (p == null) { BoundingBoxXYZ bb = e?.get_BoundingBox(null); p = bb == null ? line.Origin : (bb.Min + bb.Max) / 2; }
            return (p - line.Origin).DotProduct(line.Direction);
        }

        internal override BoundingBoxXYZ ComputeBox(View view)
        {
            if (!(Curve is Line l) || !l.IsBound) return null;
            XYZ a = l.GetEndPoint(0), b = l.GetEndPoint(1);
            return new BoundingBoxXYZ { Min = new XYZ(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), a.Z), Max = new XYZ(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), a.Z) };
        }
    }

    public class SpotDimension : Dimension
    {
        public SpotDimension() { }
        public new XYZ Origin { get; internal set; }
        public XYZ LeaderEndPosition { get; set; }
        public bool HasLeader { get; set; }
    }

    public class SpotDimensionType : DimensionType
    {
        public SpotDimensionType() { }
    }

    public enum CurveElementType { Invalid = -1, ModelCurve = 0, DetailCurve = 1, SymbolicCurve = 2, ReferenceLine = 3, CurveByPoints = 4, RoomSeparation = 5, AreaSeparation = 6, SpaceSeparation = 7 }

    public class CurveElement : Element
    {
        public CurveElement() { }
        public CurveElementType CurveElementType { get; set; } = CurveElementType.ModelCurve;
        public Curve GeometryCurve { get => (Location as LocationCurve)?.Curve; set => Location = new LocationCurve(value); }
        public SketchPlane SketchPlane { get; set; }
        public GraphicsStyle LineStyle { get; set; }
        public bool CenterMark { get; set; }
    }

    public class DetailCurve : CurveElement { public DetailCurve() { } }
    public class DetailLine : DetailCurve { public DetailLine() { } }
    public class DetailArc : DetailCurve { public DetailArc() { } }
    public class ModelCurve : CurveElement { public ModelCurve() { } }
    public class ModelLine : ModelCurve { public ModelLine() { } }

    public class GraphicsStyle : Element
    {
        public GraphicsStyle() { }
        public Category GraphicsStyleCategory { get; set; }
        public GraphicsStyleType GraphicsStyleType { get; set; }
    }

    public enum GraphicsStyleType { Projection = 1, Cut = 2 }

    public class FilledRegionType : ElementType
    {
        public FilledRegionType() { }
        public ElementId ForegroundPatternId { get; set; } = ElementId.InvalidElementId;
        public Color ForegroundPatternColor { get; set; } = new Color(0, 0, 0);
        public ElementId BackgroundPatternId { get; set; } = ElementId.InvalidElementId;
        public Color BackgroundPatternColor { get; set; } = new Color(255, 255, 255);
        public bool IsMasking { get; set; }
        public int LineWeight { get; set; } = 1;
    }

    /// <summary>A filled region drawn in a view: its boundary loops and type.</summary>
    public class FilledRegion : Element
    {
        public FilledRegion() { }
        private List<CurveLoop> _loops = new List<CurveLoop>();
        public IList<CurveLoop> GetBoundaries() => _loops.Select(CurveLoop.CreateViaCopy).ToList();
        public bool IsMasking => (Document?.GetElement(GetTypeId()) as FilledRegionType)?.IsMasking ?? false;
        public ElementId LineStyleId { get; private set; } = ElementId.InvalidElementId;
        public void SetLineStyleId(ElementId lineStyleId) { LineStyleId = lineStyleId; Touch(false); }

        public static FilledRegion Create(Document document, ElementId typeId, ElementId viewId, IList<CurveLoop> boundaries)
        {
            if (!(document.GetElement(typeId) is FilledRegionType)) throw new Autodesk.Revit.Exceptions.ArgumentException("typeId is not a filled region type.");
            if (boundaries == null || boundaries.Count == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("No boundaries.");
            var r = new FilledRegion { OwnerViewId = viewId, _loops = boundaries.Select(CurveLoop.CreateViaCopy).ToList(),
                Category = Category.GetCategory(document, BuiltInCategory.OST_DetailComponents) };
            document.AddElement(r);
            r.InitTypeId(typeId);
            return r;
        }

        /// <summary>The line styles a region's boundary may use: the document's line styles.</summary>
        public static IList<ElementId> GetValidLineStyleIdsForFilledRegion(Document document) =>
            document.Elements.OfType<GraphicsStyle>().Select(g => g.Id).ToList();
    }
}
