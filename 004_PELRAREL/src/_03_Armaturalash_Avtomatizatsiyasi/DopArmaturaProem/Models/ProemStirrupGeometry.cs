using Autodesk.Revit.DB;
 
namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.DopArmaturaProem.Models
{
    /// <summary>
    /// Stirrup yaratish uchun parametrik model
    /// </summary>
    public class ProemStirrupGeometry
    {
        /// <summary>
        /// Stirrup joylashgan tomon.
        /// </summary>
        public ProemSide Side { get; set; }

        /// <summary>
        /// Stirrup plane markazi (Revit feet da)
        /// </summary>
        public XYZ Center { get; set; }
        
        /// <summary>
        /// Stirrup X o'qi yo'nalishi
        /// </summary>
        public XYZ XDirection { get; set; }
        
        /// <summary>
        /// Stirrup Y o'qi yo'nalishi
        /// </summary>
        public XYZ YDirection { get; set; }
        
        /// <summary>
        /// Stirrup kengligi (feet)
        /// </summary>
        public double Width { get; set; }
        
        /// <summary>
        /// Stirrup balandligi (feet)
        /// </summary>
        public double Height { get; set; }
    }
}
