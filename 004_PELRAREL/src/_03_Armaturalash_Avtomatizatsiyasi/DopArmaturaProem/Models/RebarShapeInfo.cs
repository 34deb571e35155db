/*
 * Immutable pair of a rebar shape's element id and its name. ToString returns the name, so lists
 * bound to it display the name.
 */
using Autodesk.Revit.DB;
 
namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.DopArmaturaProem.Models
{
    /// <summary>
    /// Revit arматура shape ma'lumoti (Id va nomi)
    /// </summary>
    public class RebarShapeInfo
    {
        public ElementId Id { get; }
        public string Name { get; }
        
        public RebarShapeInfo(ElementId id, string name)
        {
            Id = id;
            Name = name;
        }
        
        public override string ToString()
        {
            return Name;
        }
    }
}
