// Stand-in for Revit's API (Autodesk.Revit.DB.CompoundStructure, CompoundStructureLayer): Revit is a host program and is not
// rebuilt here. A wall or floor type's layers, kept as they are set.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum MaterialFunctionAssignment { None = 0, Structure = 1, Substrate = 2, Insulation = 3, Finish1 = 4, Finish2 = 5, Membrane = 6, StructuralDeck = 7 }

    public enum ShellLayerType { Exterior = 0, Interior = 1 }

    public class CompoundStructureLayer
    {
        public CompoundStructureLayer() { }
        public CompoundStructureLayer(double width, MaterialFunctionAssignment function, ElementId materialId)
        {
            Width = width; Function = function; MaterialId = materialId ?? ElementId.InvalidElementId;
        }
        public double Width { get; set; }
        public MaterialFunctionAssignment Function { get; set; }
        public ElementId MaterialId { get; set; } = ElementId.InvalidElementId;
    }

    public class CompoundStructure
    {
        private List<CompoundStructureLayer> _layers = new List<CompoundStructureLayer>();
        private readonly int[] _shell = new int[2];

        public int StructuralMaterialIndex { get; set; } = -1;
        public int LayerCount => _layers.Count;
        public double GetWidth() => _layers.Sum(l => l.Width);

        public IList<CompoundStructureLayer> GetLayers() =>
            _layers.Select(l => new CompoundStructureLayer(l.Width, l.Function, l.MaterialId)).ToList();
        public void SetLayers(IList<CompoundStructureLayer> layers)
        {
            _layers = layers.Select(l => new CompoundStructureLayer(l.Width, l.Function, l.MaterialId)).ToList();
            _shell[0] = _shell[1] = 0;
        }
        public int GetFirstCoreLayerIndex() => _layers.Count == 0 ? -1 : _shell[0];
        public int GetLastCoreLayerIndex() => _layers.Count == 0 ? -1 : _layers.Count - 1 - _shell[1];
        public double GetLayerWidth(int layerIdx) => _layers[layerIdx].Width;
        public void SetLayerWidth(int layerIdx, double width) => _layers[layerIdx].Width = width;
        public ElementId GetMaterialId(int layerIdx) => _layers[layerIdx].MaterialId;
        public int GetNumberOfShellLayers(ShellLayerType shellLayerType) => _shell[(int)shellLayerType];
        public void SetNumberOfShellLayers(ShellLayerType shellLayerType, int numLayers) => _shell[(int)shellLayerType] = numLayers;

        public static CompoundStructure CreateSingleLayerCompoundStructure(MaterialFunctionAssignment layerFunction, double width, ElementId materialId)
        {
            var cs = new CompoundStructure();
            cs.SetLayers(new List<CompoundStructureLayer> { new CompoundStructureLayer(width, layerFunction, materialId) });
            cs.StructuralMaterialIndex = layerFunction == MaterialFunctionAssignment.Structure ? 0 : -1;
            return cs;
        }

        internal CompoundStructure Copy()
        {
            var cs = new CompoundStructure { StructuralMaterialIndex = StructuralMaterialIndex };
            cs.SetLayers(_layers);
            _shell.CopyTo(cs._shell, 0);
            return cs;
        }
    }
}
