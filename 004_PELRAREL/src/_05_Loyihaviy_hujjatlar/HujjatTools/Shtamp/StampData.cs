using System.Collections.Generic;

namespace PelraRel._05_Loyihaviy_hujjatlar.HujjatTools.Shtamp
{
    /// <summary>Параметр қайси объектта</summary>
    public enum StampScope { Project, Sheet, TitleBlock }

    /// <summary>Ҳозирги ва янги қиймат</summary>
    public sealed class StampRow
    {
        public StampScope Scope { get; set; }
        public string Name { get; set; }
        public string Current { get; set; }
        public string NewValue { get; set; }
        /// <summary>
        /// Read by the form to pick rows to apply; the command does not set it.
        /// </summary>
        public bool Apply { get; set; }
        /// <summary>Формада кўрсатиладиган объект номи</summary>
        public string ScopeText
        {
            get
            {
                switch (Scope)
                {
                    case StampScope.Project: return "Лойиҳа";
                    case StampScope.Sheet: return "Лист";
                    default: return "Штамп";
                }
            }
        }
        /// <summary>Қатор учун изоҳ</summary>
        public string Hint { get; set; }
        /// <summary>Саралашдаги устуворлик: имзо параметрлари юқорида</summary>
        public int Priority { get; set; }
        /// <summary>Барча элементлардан йиғилган қийматлар</summary>
        public List<string> Values { get; set; }
    }
}
