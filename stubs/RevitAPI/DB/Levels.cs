// Stand-in for Revit's API (Autodesk.Revit.DB.Level, Grid, Phase): Revit is a host program and is not rebuilt here.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class Level : Element
    {
        private double _elevation;
        public Level() { }

        public double Elevation
        {
            get => _elevation;
            set { double old = _elevation; Document?.RecordUndo(() => _elevation = old); _elevation = value; Touch(true); }
        }

        public double ProjectElevation => _elevation;
        public Reference GetPlaneReference() => new Reference(this);

        public static Level Create(Document document, double elevation)
        {
            var level = new Level { _elevation = elevation };
            level.Name = "Level " + (document.Elements.OfType<Level>().Count() + 1);
            return document.AddElement(level);
        }
    }

    public class Grid : Element
    {
        public Grid() { }
        public Curve Curve { get; set; }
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
