/*
 * Lists the room tag family types in the document as choices sorted by display name. Each choice
 * keeps the type's id value and a label built from the family name and the type name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using PelraRel._09_Arxitektura.XonalarniJoylash.Models;

namespace PelraRel._09_Arxitektura.XonalarniJoylash.Services
{
    public static class RoomTagTypeService
    {
        public static List<RoomTagTypeOption> GetOptions(Document doc)
        {
            if (doc == null) throw new ArgumentNullException("doc");

            return new FilteredElementCollector(doc)
                .OfClass(typeof(FamilySymbol))
                .OfCategory(BuiltInCategory.OST_RoomTags)
                .WhereElementIsElementType()
                .Cast<FamilySymbol>()
                .Where(x => x != null)
                .Select(x => new RoomTagTypeOption
                {
                    TypeIdValue = x.Id.Value,
                    DisplayName = BuildDisplayName(x)
                })
                .OrderBy(x => x.DisplayName)
                .ToList();
        }

        private static string BuildDisplayName(FamilySymbol symbol)
        {
            if (symbol == null) return string.Empty;

            string familyName = symbol.FamilyName ?? string.Empty;
            string typeName = GetTypeName(symbol);

            // If either part is blank, the other is used alone. Family "A" with type "B" gives "A
            // : B".
            if (string.IsNullOrWhiteSpace(familyName)) return typeName;
            if (string.IsNullOrWhiteSpace(typeName)) return familyName;
            return familyName + " : " + typeName;
        }

        private static string GetTypeName(FamilySymbol symbol)
        {
            if (symbol == null) return string.Empty;

            // SYMBOL_NAME_PARAM = "Type Name"
            Parameter p = symbol.get_Parameter(BuiltInParameter.SYMBOL_NAME_PARAM);
            // The Type Name parameter is preferred when it holds a non-blank string. Otherwise the
            // symbol's Name is used.
            if (p != null && p.StorageType == StorageType.String)
            {
                string value = p.AsString();
                if (!string.IsNullOrWhiteSpace(value)) return value;
            }

            return symbol.Name ?? string.Empty;
        }
    }
}
