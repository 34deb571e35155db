using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace PelraRel.Core.Annotation
{
    /// <summary>What AnnotationLayout.Tidy may move, and its distances in paper millimetres.</summary>
    public sealed class LayoutOptions
    {
        public bool MoveDimensions { get; set; } = true;
        public bool FixDimensionText { get; set; } = true;
        public bool MoveTags { get; set; } = true;
        public bool MoveTexts { get; set; } = true;
        /// <summary>Tags beside the structure are lined up in columns.</summary>
        public bool TagColumns { get; set; } = true;
        /// <summary>Detail lines count as part of the drawn structure.</summary>
        public bool DetailLinesInBody { get; set; }
        public double FirstDimMm { get; set; } = 10;
        public double DimStepMm { get; set; } = 8;
        public double GapMm { get; set; } = 2;
        public double TextMaxShiftMm { get; set; } = 15;
        public ICollection<BuiltInCategory> IgnoreCategories { get; set; }
        /// <summary>When set, only these annotations move; the others stay as obstacles.</summary>
        public ICollection<ElementId> Only { get; set; }
        /// <summary>When set, these elements make the structure the annotations keep clear of.</summary>
        public ICollection<ElementId> Focus { get; set; }
    }

    public sealed class LayoutReport
    {
        public int Tags { get; set; }
        public int Dimensions { get; set; }
        public int OverlapsBefore { get; set; }
        public int OverlapsAfter { get; set; }
        public int OutsideCrop { get; set; }
        public int TagsMoved { get; set; }
        public int TextsMoved { get; set; }
        public int DimensionsMoved { get; set; }
        public List<string> Notes { get; } = new List<string>();

        public override string ToString()
        {
            string s = "маркалар " + Tags + " (сурилди " + TagsMoved + "), ўлчамлар " + Dimensions + " (сурилди " + DimensionsMoved + "), матнлар сурилди " + TextsMoved
                + "; устма-уст " + OverlapsBefore + " → " + OverlapsAfter;
            if (OutsideCrop > 0) s += ", чегарадан ташқарида " + OutsideCrop;
            if (Notes.Count > 0) s += "; " + string.Join("; ", Notes.Take(5));
            return s;
        }
    }
}
