using System;
using Autodesk.Revit.DB;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.Fundament.Armaturalash;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.Fundament.Priyamka
{
    public partial class PriyamkaDocumentationService
    {
        /// <summary>
        /// A new rebar schedule for the pit when the project has none to copy: type, bar length and
        /// count. AddRebarSchedule then filters it to the mark and the partition.
        /// </summary>
        private ViewSchedule CreateRebarSchedule(string mark, FundamentDocumentationResult result)
        {
            try
            {
                var schedule = ViewSchedule.CreateSchedule(_doc, new ElementId(BuiltInCategory.OST_Rebar));
                schedule.Name = UniqueViewName("Спецификация арматуры " + mark);
                var def = schedule.Definition;
                AddField(def, "Тип", "Type");
                AddField(def, "Полная длина стержня", "Bar Length", "Длина");
                AddField(def, "Количество", "Count");
                return schedule;
            }
            catch (Exception ex)
            {
                result.Warnings.Add("Спецификация яратилмади: " + ex.Message);
                return null;
            }
        }

        /// <summary>Adds the first schedulable field whose name is one of the names.</summary>
        private void AddField(ScheduleDefinition def, params string[] names)
        {
            foreach (var sf in def.GetSchedulableFields())
            {
                string fieldName;
                try { fieldName = sf.GetName(_doc); } catch { continue; }
                foreach (string n in names)
                    if (string.Equals(fieldName, n, StringComparison.OrdinalIgnoreCase))
                    {
                        try { def.AddField(sf); } catch { }
                        return;
                    }
            }
        }
    }
}
