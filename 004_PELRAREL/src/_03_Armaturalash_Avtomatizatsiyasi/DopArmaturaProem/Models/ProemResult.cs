using System.Collections.Generic;
using Autodesk.Revit.DB;
 
namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.DopArmaturaProem.Models
{
    /// <summary>
    /// Битта проём учун арматура generation natijasi
    /// </summary>
    public class ProemResult
    {
        /// <summary>
        /// ProemResult holds the element id of the opening these counts and messages refer to.
        /// </summary>
        public ElementId ProemId { get; set; }
        
        /// <summary>
        /// Yaratilgan armatura soni
        /// </summary>
        public int CreatedRebarCount { get; set; }
        
        /// <summary>
        /// Yaratilgan stirrup soni
        /// </summary>
        public int CreatedStirrupCount { get; set; }
        
        /// <summary>
        /// Muvaffaqiyat holati
        /// </summary>
        public bool Success { get; set; }
        
        /// <summary>
        /// Xabar
        /// </summary>
        public string Message { get; set; }
        
        /// <summary>
        /// Xatolar ro'yxati
        /// </summary>
        public List<string> Errors { get; } = new List<string>();
    }
}
