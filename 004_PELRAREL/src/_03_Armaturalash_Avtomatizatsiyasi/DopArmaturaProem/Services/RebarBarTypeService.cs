/*
 * Lists the document's rebar bar types that have a numeric diameter, converts each diameter to
 * millimetres and returns them sorted from thin to thick. RebarBarTypeInfo pairs a type's id with
 * its diameter in feet and millimetres, and ToString gives it a display label.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using System.Collections.Generic;
using System;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.DopArmaturaProem.Services
{
    public class RebarBarTypeService
    {
        private readonly Document _document;

        public RebarBarTypeService(Document document)
        {
            _document = document;
        }

        public List<RebarBarTypeInfo> GetBarTypes()
        {
            var list = new List<RebarBarTypeInfo>();

            var elements = new FilteredElementCollector(_document)
                .OfClass(typeof(RebarBarType))
                .WhereElementIsElementType();

            foreach (RebarBarType type in elements)
            {
                Parameter diameterParam = type.get_Parameter(
                    BuiltInParameter.REBAR_BAR_DIAMETER);

                // Types whose diameter parameter is missing, empty or not a double are left out of
                // the list.
                if (diameterParam == null ||
                    !diameterParam.HasValue ||
                    diameterParam.StorageType != StorageType.Double)
                {
                    continue;
                }

                double diameterFeet = diameterParam.AsDouble();
                double diameterMm = UnitUtils.ConvertFromInternalUnits(
                    diameterFeet,
                    UnitTypeId.Millimeters);

                list.Add(new RebarBarTypeInfo
                {
                    Id = type.Id,
                    Diameter = diameterFeet,
                    DiameterMm = diameterMm,
                    Name = type.Name
                });
            }

            // Sorted on the internal diameter in feet, which gives the same order as sorting by
            // millimetres.
            list.Sort((a, b) => a.Diameter.CompareTo(b.Diameter));

            return list;
        }
    }

    public class RebarBarTypeInfo
    {
        public ElementId Id { get; set; }
        public double Diameter { get; set; }
        public double DiameterMm { get; set; }
        public string Name { get; set; }

        /// <summary>
        /// The diameter is rounded to whole millimetres, so a 12.7 mm bar shows as "Ø13 — "
        /// followed by its name.
        /// </summary>
        public override string ToString()
        {
            return $"Ø{DiameterMm:0} — {Name}";
        }
    }
}
