/*
 * Maps an SHNQ column reinforcement candidate and a longitudinal bar type onto column rebar
 * settings by way of a template.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.Kolonna;
using PELRAREL.Structural.Core;
using PELRAREL.Structural.DesignCodes.Uzbekistan.SHNQ2030124;

namespace PELRAREL.Structural.Integration
{
    public sealed class ShnqColumnBelmeZaBridgeV25
    {
        private readonly Document _doc;
        public ShnqColumnBelmeZaBridgeV25(Document doc) => _doc = doc ?? throw new ArgumentNullException(nameof(doc));

        /// <summary>
        /// All of the mapping is done by BelmeZaColumnSettingsMapperV25; the document is not used
        /// here.
        /// </summary>
        public ColumnRebarSettings BuildSettings(ColumnReinforcementCandidateV24 candidate, RebarBarType longitudinalBarType, ColumnRebarSettings template)
        {
            return new BelmeZaColumnSettingsMapperV25().Map(candidate, longitudinalBarType, template);
        }
    }
}
