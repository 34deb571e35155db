/*
 * Plain data holder for one element: its id, a ProemType value, category, family and type names,
 * width, height, host wall id and bounding box, with no logic of its own.
 */
using Autodesk.Revit.DB;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.DopArmaturaProem.Models;

public class ProemInfo
{
    public ElementId ElementId { get; set; }
    public ProemType ProemType { get; set; }
    public string CategoryName { get; set; }
    public string FamilyName { get; set; }
    public string TypeName { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public ElementId HostWallId { get; set; }
    public BoundingBoxXYZ BoundingBox { get; set; }
}
