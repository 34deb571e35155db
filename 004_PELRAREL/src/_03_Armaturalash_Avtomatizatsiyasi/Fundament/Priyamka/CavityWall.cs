/*
 * Plain holder that groups a Revit planar face with an element and a solid; all fields start null.
 */
using Autodesk.Revit.DB;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.Fundament.Priyamka
{

    public class CavityWall
    {
        public PlanarFace Face;

        public Element Owner;

        /// bu element solid geometriyasi
        public Solid OwnerSolid;


    }

}
