using Autodesk.Revit.DB;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.Kolonna
{
    /// <summary>
    /// Жойлашиш марказига нисбатан бир арматура нуқтасининг локал координаталари.
    /// </summary>
    public class ColumnBarPoint
    {
        /// <summary>
        /// The bar type is carried per point, so one layout can mix bar sizes.
        /// </summary>
        public ElementId BarTypeId { get; }

        /// <summary>Локал X координата.</summary>
        public double LocalX { get; }

        /// <summary>Локал Y координата.</summary>
        public double LocalY { get; }

        /// <summary>
        /// Coordinates are offsets along the column's BasisX and BasisY from the placement centre,
        /// in feet.
        /// </summary>
        public ColumnBarPoint(ElementId barTypeId, double localX, double localY)
        {
            BarTypeId = barTypeId;
            LocalX   = localX;
            LocalY   = localY;
        }
    }
}
