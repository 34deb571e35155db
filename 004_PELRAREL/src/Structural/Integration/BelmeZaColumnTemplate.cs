/*
 * Holds the column rebar settings used as a template, and reports whether they name both a tie bar
 * type and a tie shape.
 */
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.Kolonna;

namespace PELRAREL.Structural.Integration
{
    public sealed class BelmeZaColumnTemplate
    {
        public ColumnRebarSettings? Settings { get; set; }

        /// <summary>
        /// Both tie ids must be set and differ from InvalidElementId; a null Settings makes the
        /// template unusable.
        /// </summary>
        public bool IsUsable =>
            Settings != null
            && Settings.TieBarTypeId is not null
            && Settings.TieBarTypeId != Autodesk.Revit.DB.ElementId.InvalidElementId
            && Settings.TieShapeId is not null
            && Settings.TieShapeId != Autodesk.Revit.DB.ElementId.InvalidElementId;
    }
}
