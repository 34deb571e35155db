// Stand-in for Revit's API (Autodesk.Revit.DB.Level, Grid, DatumPlane, Phase): Revit is a host program and is not rebuilt
// here. A datum's line in a view is its own line unless the view was given another; bubbles and extents are kept per view.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum DatumEnds { End0 = 0, End1 = 1 }
    public enum DatumExtentType { Model = 0, ViewSpecific = 1 }

    public abstract class DatumPlane : Element
    {
        private readonly Dictionary<ElementId, Curve> _curves = new Dictionary<ElementId, Curve>();
        private readonly HashSet<(ElementId, DatumEnds)> _hiddenBubbles = new HashSet<(ElementId, DatumEnds)>();
        private readonly Dictionary<(ElementId, DatumEnds), DatumExtentType> _extents = new Dictionary<(ElementId, DatumEnds), DatumExtentType>();

        /// <summary>Stand-in: the datum's own line (a grid's curve; a level's line as the model gives it).</summary>
        internal abstract Curve OwnCurve { get; }

        public IList<Curve> GetCurvesInView(DatumExtentType extentMode, View view)
        {
            Curve c = view != null && _curves.TryGetValue(view.Id, out Curve own) ? own : OwnCurve;
            return c == null ? new List<Curve>() : new List<Curve> { c };
        }
        public void SetCurveInView(DatumExtentType extentMode, View view, Curve curve) { _curves[view.Id] = curve; Touch(false); }
        public DatumExtentType GetDatumExtentTypeInView(DatumEnds datumEnd, View view) =>
            _extents.TryGetValue((view.Id, datumEnd), out DatumExtentType t) ? t : DatumExtentType.Model;
        public void SetDatumExtentType(DatumEnds datumEnd, View view, DatumExtentType extentType) { _extents[(view.Id, datumEnd)] = extentType; Touch(false); }
        public bool IsBubbleVisibleInView(DatumEnds datumEnd, View view) => !_hiddenBubbles.Contains((view.Id, datumEnd));
        public void ShowBubbleInView(DatumEnds datumEnd, View view) { _hiddenBubbles.Remove((view.Id, datumEnd)); Touch(false); }
        public void HideBubbleInView(DatumEnds datumEnd, View view) { _hiddenBubbles.Add((view.Id, datumEnd)); Touch(false); }
        /// <summary>Stretches the datum's 3D extents over the model; Revit computes them, the stand-in keeps its line.</summary>
        public void Maximize3DExtents() => Touch(false);
    }

    public class Level : DatumPlane
    {
        private double _elevation;
        public Level() { }

        public double Elevation
        {
            get => _elevation;
            set { double old = _elevation; Document?.RecordUndo(() => _elevation = old); _elevation = value; Touch(true); }
        }

        public double ProjectElevation => _elevation;

        /// <summary>Stand-in: the level's line in elevations and sections, when the model gives one.</summary>
        public Curve Extent { get; set; }
        internal override Curve OwnCurve => Extent;
        public Reference GetPlaneReference() => new Reference(this);

        public static Level Create(Document document, double elevation)
        {
            var level = new Level { _elevation = elevation };
            level.Name = "Level " + (document.Elements.OfType<Level>().Count() + 1);
            return document.AddElement(level);
        }
    }

    public class Grid : DatumPlane
    {
        public Grid() { }
        public Curve Curve { get; set; }
        internal override Curve OwnCurve => Curve;

        /// <summary>Stand-in: the grid's height range (feet), as the model or the code sets it.</summary>
        public double BottomExtent { get; private set; } = double.NaN;
        public double TopExtent { get; private set; } = double.NaN;
        public void SetVerticalExtents(double bottom, double top) { BottomExtent = bottom; TopExtent = top; Touch(true); }

        /// <summary>The grid's box: its line in plan, from the bottom to the top extent (the line's own heights when none is set).</summary>
        public Outline GetExtents()
        {
            XYZ a = Curve.GetEndPoint(0), b = Curve.GetEndPoint(1);
            double lo = double.IsNaN(BottomExtent) ? System.Math.Min(a.Z, b.Z) : BottomExtent, hi = double.IsNaN(TopExtent) ? System.Math.Max(a.Z, b.Z) : TopExtent;
            return new Outline(new XYZ(System.Math.Min(a.X, b.X), System.Math.Min(a.Y, b.Y), lo), new XYZ(System.Math.Max(a.X, b.X), System.Math.Max(a.Y, b.Y), hi));
        }
        public bool IsCurved => Curve is Arc;

        public static Grid Create(Document document, Line line) => Create(document, (Curve)line);
        public static Grid Create(Document document, Arc arc) => Create(document, (Curve)arc);

        private static Grid Create(Document document, Curve curve)
        {
            var grid = new Grid { Curve = curve };
            grid.Name = (document.Elements.OfType<Grid>().Count() + 1).ToString();
            return document.AddElement(grid);
        }
    }

    public class Phase : Element
    {
        public Phase() { }
    }

    public class PhaseArray : IEnumerable<Phase>
    {
        private readonly List<Phase> _items;
        internal PhaseArray(IEnumerable<Phase> items) { _items = items.ToList(); }
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public Phase get_Item(int index) => _items[index];
        [System.Runtime.CompilerServices.IndexerName("ItemAt")]
        public Phase this[int index] => _items[index];
        public IEnumerator<Phase> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
