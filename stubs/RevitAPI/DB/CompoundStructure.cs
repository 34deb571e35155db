// Stand-in for Revit's API (Autodesk.Revit.DB.CompoundStructure, WallUtils, Opening): Revit is a host program and is not
// rebuilt here. A host type keeps its layers as they are set; an opening keeps its host and boundary as the model gives them.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum MaterialFunctionAssignment { None = 0, Structure = 1, Substrate = 2, Insulation = 3, Finish1 = 4, Finish2 = 5, Membrane = 6, StructuralDeck = 7 }

    public class CompoundStructureLayer
    {
        public CompoundStructureLayer() { }
        public CompoundStructureLayer(double width, MaterialFunctionAssignment function, ElementId materialId)
        {
            Width = width;
            Function = function;
            MaterialId = materialId ?? ElementId.InvalidElementId;
        }
        public double Width { get; set; }
        public MaterialFunctionAssignment Function { get; set; }
        public ElementId MaterialId { get; set; } = ElementId.InvalidElementId;
        public int LayerId { get; internal set; }
    }

    public class CompoundStructure
    {
        private readonly List<CompoundStructureLayer> _layers = new List<CompoundStructureLayer>();

        public static CompoundStructure CreateSingleLayerCompoundStructure(MaterialFunctionAssignment layerFunction, double width, ElementId materialId)
        {
            var cs = new CompoundStructure();
            cs._layers.Add(new CompoundStructureLayer(width, layerFunction, materialId));
            return cs;
        }

        public static CompoundStructure CreateSimpleCompoundStructure(IList<CompoundStructureLayer> layers)
        {
            var cs = new CompoundStructure();
            cs.SetLayers(layers);
            return cs;
        }

        public IList<CompoundStructureLayer> GetLayers() => _layers.ToList();
        public void SetLayers(IList<CompoundStructureLayer> layers)
        {
            _layers.Clear();
            _layers.AddRange(layers);
            for (int i = 0; i < _layers.Count; i++) _layers[i].LayerId = i;
        }
        public int LayerCount => _layers.Count;
        public double GetWidth() => _layers.Sum(l => l.Width);
        public double GetLayerWidth(int layerIdx) => _layers[layerIdx].Width;
        public ElementId GetMaterialId(int layerIdx) => _layers[layerIdx].MaterialId;
        public MaterialFunctionAssignment GetLayerFunction(int layerIdx) => _layers[layerIdx].Function;
    }

    public static class WallUtils
    {
        public static void DisallowWallJoinAtEnd(Wall wall, int end) => wall.DisallowedJoinEnds.Add(end);
        public static void AllowWallJoinAtEnd(Wall wall, int end) => wall.DisallowedJoinEnds.Remove(end);
        public static bool IsWallJoinAllowedAtEnd(Wall wall, int end) => !wall.DisallowedJoinEnds.Contains(end);
    }

    /// <summary>An opening cut in a wall or floor; a rectangular one keeps two corners of its boundary.</summary>
    public class Opening : Element
    {
        public Opening() { }
        public Element Host { get; set; }
        public bool IsRectBoundary { get; set; }
        public IList<XYZ> BoundaryRect { get; set; } = new List<XYZ>();
        public CurveArray BoundaryCurves { get; set; }
    }
}
