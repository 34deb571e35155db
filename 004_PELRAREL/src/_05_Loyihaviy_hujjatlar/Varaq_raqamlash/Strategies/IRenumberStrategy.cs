using System.Collections.Generic;
using PelraRel._05_Loyihaviy_hujjatlar.Varaq_raqamlash.Models;

namespace PelraRel._05_Loyihaviy_hujjatlar.Varaq_raqamlash.Strategies
{
    /// <summary>
    /// Fills NewNumber (and NewName) of each sheet from the settings.
    /// </summary>
    public interface IRenumberStrategy
    {
        void Generate(IList<SheetInfo> sheets, RenumberSettings settings);
    }
}
