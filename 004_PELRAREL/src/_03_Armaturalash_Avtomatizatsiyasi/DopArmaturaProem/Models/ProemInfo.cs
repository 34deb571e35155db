using Autodesk.Revit.DB;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.DopArmaturaProem.Models
{
    /// <summary>
    /// One door or window opening found in a concrete wall; Width and Height are in feet.
    /// </summary>
    public class ProemInfo
    {
        public ElementId ElementId { get; set; }
        public ElementId HostWallId { get; set; }
        public ProemType ProemType { get; set; }

        public string CategoryName { get; set; }
        public string FamilyName { get; set; }
        public string TypeName { get; set; }

        public double Width { get; set; }
        public double Height { get; set; }

        public BoundingBoxXYZ BoundingBox { get; set; }
    }

    /// <summary>Door is 0: the engine and labels test the raw value.</summary>
    public enum ProemType
    {
        Door = 0,
        Window = 1
    }

    public enum ProemSide
    {
        Left,
        Right,
        Top,
        Bottom
    }
}
