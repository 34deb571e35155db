using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace PelraRel._09_Arxitektura.Raqamlash.Models
{
    /// <summary>Параметрлар сафи учун элемент — тури ва номидан иборат.</summary>
    public sealed class ParamOption
    {
        public string Name { get; set; }
        public string Kind { get; set; }

        /// <summary>
        /// ComboBox shows items through ToString, so this text is what the parameter list displays.
        /// </summary>
        public override string ToString()
        {
            return Name + "   [" + Kind + "]";
        }
    }

    /// <summary>Категориялар сафи учун элемент.</summary>
    public sealed class CategoryOption
    {
        public string Name { get; set; }
        public int Count { get; set; }

        public List<ParamOption> Params { get; set; }

        public object Tag { get; set; }

        /// <summary>
        /// Params starts as an empty list so callers can iterate it without a null check.
        /// </summary>
        public CategoryOption()
        {
            Params = new List<ParamOption>();
        }

        /// <summary>
        /// This is the display text of the category list, the name followed by the count in
        /// brackets.
        /// </summary>
        public override string ToString()
        {
            return Name + "  (" + Count.ToString() + ")";
        }
    }

    /// <summary>Формада танланган параметрлар — Pick (қўлда босиб) ва Auto (бирданига) учун бирдек.</summary>
    public sealed class RaqamlashSettings
    {
        public CategoryOption Category { get; set; }
        public string ParameterName { get; set; }

        public string Prefix { get; set; }
        public string Suffix { get; set; }
        public int StartNumber { get; set; }
        public int Step { get; set; }
        public int Pad { get; set; }

        public bool AutoMode { get; set; }
        public RaqamSortMode SortMode { get; set; }
        public double ToleranceMm { get; set; }     // қаторга бирлаштириш допуски (мм)
        public bool OnlySelection { get; set; }     // фақат Revit'да танланган элементлар
        public bool SkipFilled { get; set; }        // параметри тўлдирилганларни ўтказиб юбориш

        /// <summary>Префикс + Pad хонагача нол билан тўлдирилган рақам + суффиксни қуради.</summary>
        public string Format(int number)
        {
            // Pad below 1 is raised to 1 so the format string always has at least one zero. For
            // example, Pad 3 gives "000", so 7 prints as "007", and with prefix "A-" the result is
            // "A-007".
            string pad = new string('0', Pad < 1 ? 1 : Pad);
            // A null prefix or suffix adds nothing. A number with more digits than Pad is printed
            // in full and never cut.
            return (Prefix ?? string.Empty) + number.ToString(pad) + (Suffix ?? string.Empty);
        }
    }
}
