using Autodesk.Revit.DB;

namespace PelraRel._09_Arxitektura.EshikJadvali
{
    /// <summary>Тип номини тузатиш таклифи.</summary>
    public sealed class TypeFix
    {
        public ElementId SymbolId;
        /// <summary>
        /// Family and Type hold the name as it is now; Old and New hold the proposed rename.
        /// </summary>
        public string Family, Type;       // жорий ном
        public string What;
        public string Old, New;           // эски ва янги ном
        /// <summary>
        /// Starts enabled; clearing it skips this proposal.
        /// </summary>
        public bool Apply = true;
    }
}
