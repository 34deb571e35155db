using Autodesk.Revit.DB;
 
namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.Devor.Vertical
{
    /// <summary>
    /// Вертикал арматура массиви маълумоти (Revit feet да).
    /// </summary>
    public class DevorVerticalArrayData
    {
        /// <summary>
        /// Стерженнинг пастки нуқтаси (Revit feet)
        /// </summary>
        public XYZ StartPoint { get; set; }
        
        /// <summary>
        /// Стерженнинг юқори нуқтаси (Revit feet)
        /// </summary>
        public XYZ TopPoint { get; set; }
        
        /// <summary>
        /// Массив жойлаштириш йўналиши
        /// </summary>
        public XYZ LayoutDirection { get; set; }
        
        /// <summary>
        /// Стержен диаметри ( Revit feet )
        /// </summary>
        public double DiameterFt { get; set; }

        /// <summary>
        /// Стерженлар орасидаги қадам (Revit feet)
        /// </summary>
        public double SpacingFt { get; set; }

        /// <summary>
        /// Ичкари томонга жойлашганлик белгиси
        /// </summary>
        public bool IsInside { get; set; }
        
        /// <summary>
        /// Қисқа массив белгиси
        /// </summary>
        public bool ShortArray { get; set; }
        
        /// <summary>
        /// Конструктор
        /// </summary>
        public DevorVerticalArrayData(XYZ startPoint, XYZ topPoint, 
                                      XYZ layoutDirection, double diameterFt, 
                                      double spacingFt, bool isInside, bool shortArray)
        {
            // The values are stored as given; the two points are not checked here.
            StartPoint = startPoint;
            TopPoint = topPoint;
            LayoutDirection = layoutDirection;
            DiameterFt = diameterFt;
            SpacingFt = spacingFt;
            IsInside = isInside;
            ShortArray = shortArray;
        }
        
        /// <summary>
        /// Стержен чизиғини қайтаради
        /// </summary>
        public Line GetLine()
        {
            // Line.CreateBound throws if StartPoint and TopPoint are too close together.
            return Line.CreateBound(StartPoint, TopPoint);
        }
    }
}
