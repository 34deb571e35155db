/*
 * Plain data holders for constructive reinforcement read from a LIRA file: one mesh record per
 * element kind, each with diameter and step for the X and Y directions on the top and bottom
 * faces, plus the rebar class and the concrete names.
 */
using System.Collections.Generic;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.LiraRevit
{
    /// <summary>LIRA файлидаги конструктив тўр: йўналишлар бўйича диаметр ва қадам.</summary>
    public sealed class LirMesh
    {
        public string Text;
        public double XTopDia;
        public double XTopStep;
        public double YTopDia;
        public double YTopStep;
        public double XBotDia;
        public double XBotStep;
        public double YBotDia;
        public double YBotStep;
        public double CoverMm;
    }

    /// <summary>LIRA файлидаги конструктив арматура қийматлари.</summary>
    public sealed class LirRebarDefaults
    {
        /// <summary>
        /// A null mesh means the file had no entry for that kind, and LiraModelReinforcement then
        /// falls back to the module's own settings.
        /// </summary>
        public LirMesh Plate;
        public LirMesh Wall;
        public LirMesh Column;
        public LirMesh Beam;
        public string RebarClass = string.Empty;
        public List<string> Concrete = new List<string>();
    }
}
