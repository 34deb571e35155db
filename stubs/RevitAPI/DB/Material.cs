// Stand-in for Revit's API (Autodesk.Revit.DB.Material, FillPatternElement): Revit is a host program and is not rebuilt here.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class Material : Element
    {
        public Material() { }
        public Color Color { get; set; } = new Color(127, 127, 127);
        public int Transparency { get; set; }
        public int Shininess { get; set; }
        public int Smoothness { get; set; }
        public string MaterialClass { get; set; } = "";
        public string MaterialCategory { get; set; } = "";
        public ElementId SurfaceForegroundPatternId { get; set; } = ElementId.InvalidElementId;
        public Color SurfaceForegroundPatternColor { get; set; } = new Color(0, 0, 0);
        public ElementId CutForegroundPatternId { get; set; } = ElementId.InvalidElementId;
        public Color CutForegroundPatternColor { get; set; } = new Color(0, 0, 0);
        public ElementId AppearanceAssetId { get; set; } = ElementId.InvalidElementId;
        public ElementId StructuralAssetId { get; set; } = ElementId.InvalidElementId;

        public static ElementId Create(Document document, string name)
        {
            if (document.Elements.OfType<Material>().Any(m => m.Name == name))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The name is already in use.");
            return document.AddElement(new Material { Name = name }).Id;
        }

        /// <summary>
        /// Copies only color, transparency and class in this stub and does not check the name;
        /// Revit's duplicate keeps all the material's properties and assets.
        /// </summary>
        public Material Duplicate(string name) =>
            Document.AddElement(new Material { Name = name, Color = Color, Transparency = Transparency, MaterialClass = MaterialClass });
    }

    public class FillPatternElement : Element
    {
        public FillPatternElement() { }
        /// <summary>Stand-in: the pattern as the model gives it; "&lt;Solid fill&gt;" is the solid one.</summary>
        public FillPattern Pattern { get; set; }
        public FillPattern GetFillPattern() => Pattern ?? new FillPattern(Name, FillPatternTarget.Drafting, Name == "<Solid fill>");
        public void SetFillPattern(FillPattern fillPattern) { Pattern = fillPattern; Touch(false); }
        public static FillPatternElement Create(Document document, FillPattern fillPattern)
        {
            if (document.Elements.OfType<FillPatternElement>().Any(f => f.Name == fillPattern.Name && f.Pattern?.Target == fillPattern.Target))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The name is already in use.");
            return document.AddElement(new FillPatternElement { Name = fillPattern.Name, Pattern = fillPattern });
        }
        /// <summary>
        /// The target argument is ignored here, so a name matches any target; Revit matches both
        /// name and target.
        /// </summary>
        public static FillPatternElement GetFillPatternElementByName(Document doc, FillPatternTarget target, string name) =>
            doc.Elements.OfType<FillPatternElement>().FirstOrDefault(f => f.Name == name);
    }

    public enum FillPatternTarget { Drafting = 0, Model = 1 }

    public enum FillPatternHostOrientation { ToView = 0, ToHost = 1, AsText = 2 }

    public class FillGrid
    {
        public double Angle { get; set; }
        public UV Origin { get; set; } = UV.Zero;
        public double Shift { get; set; }
        public double Offset { get; set; }
    }
}
