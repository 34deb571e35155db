using Autodesk.Revit.DB;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.Devor.Vertical
{
    /// <summary>
    /// Битта вертикал стержен маълумоти ( Revit feet да )
    /// </summary>
    public class DevorVerticalBarData
    {
        /// <summary>
        /// Стерженнинг пастки нуқтаси (Revit feet)
        /// </summary>
        public XYZ StartPoint { get; }

        /// <summary>
        /// Стерженнинг юқори нуқтаси (Revit feet)
        /// </summary>
        public XYZ EndPoint { get; }

        /// <summary>
        /// Массив жойлаштириш йўналиши
        /// </summary>
        public XYZ LayoutDirection { get; }

        /// <summary>
        /// Стержен диаметри (Revit feet)
        /// </summary>
        public double DiameterFt { get; }

        /// <summary>
        /// Стерженлар орасидаги қадам (Revit feet)
        /// </summary>
        public double SpacingFt { get; }

        /// <summary>
        /// Ичкари томонга жойлашганлик белгиси
        /// </summary>
        public bool IsInside { get; }
        
        /// <summary>
        /// SpacingFt қиймати
        /// </summary>
        public double Spacing => SpacingFt;

        /// <summary>
        /// Массивдағи стерж қисқа
        /// </summary>
        public bool IsShortArray { get; }

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="startPoint">Бошланғич нуқта</param>
        /// <param name="endPoint">Тугаш нуқтаси</param>
        /// <param name="layoutDirection">Массив йўналиши</param>
        /// <param name="diameterFt">Диаметри</param>
        /// <param name="spacingFt">Стерж ораси</param>
        /// <param name="isInside">Ичкарига жойлашиш флаги</param>
        /// <param name="isShortArray">Қисқа массив флаги</param>
        public DevorVerticalBarData(
            XYZ startPoint,
            XYZ endPoint,
            XYZ layoutDirection,
            double diameterFt,
            double spacingFt,
            bool isInside,
            bool isShortArray)
        {
            // The values are stored as given, without checks. Spacing is an alias of SpacingFt.
            StartPoint = startPoint;
            EndPoint = endPoint;
            LayoutDirection = layoutDirection;
            DiameterFt = diameterFt;
            SpacingFt = spacingFt;
            IsInside = isInside;
            IsShortArray = isShortArray;
        }

        /// <summary>
        /// This overload sets the short-array flag to false.
        /// </summary>
        public DevorVerticalBarData(
            XYZ startPoint,
            XYZ endPoint,
            XYZ layoutDirection,
            double diameterFt,
            double spacingFt,
            bool isInside)
            : this(startPoint, endPoint, layoutDirection, diameterFt, spacingFt, isInside, false)
        {
        }

        /// <summary>
        /// This overload has no spacing. SpacingFt is 0 and the short-array flag is false.
        /// </summary>
        public DevorVerticalBarData(
            XYZ startPoint,
            XYZ endPoint,
            XYZ layoutDirection,
            double diameterFt,
            bool isInside)
            : this(startPoint, endPoint, layoutDirection, diameterFt, 0, isInside, false)
        {
        }
        
        /// <summary>
        /// Стержен координат линиясини олиш
        /// </summary>
        /// <returns>Линия обʼекти ( Feet )</returns>
        public Line GetLine()
        {
            // Line.CreateBound throws if StartPoint and EndPoint are too close together.
            return Line.CreateBound(StartPoint, EndPoint);
        }
    }
}
