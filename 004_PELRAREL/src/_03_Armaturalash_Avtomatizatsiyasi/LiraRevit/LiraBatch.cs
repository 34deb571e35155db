/*
 * A static hook through which rebar modules pass their hosts and settings to an installed override
 * delegate. Apply calls the delegate only when one is set. The delegate's report text, or any
 * exception message prefixed with "LIRA: ", is collected in the shared Notes list for the caller
 * to show.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.LiraRevit
{
    /// <summary>Modul ichidan LIRA qiymatlarini qo‘llash uchun ulanish nuqtasi.</summary>
    public static class LiraBatch
    {
        public static Func<IList<Element>, object, string> Override;

        public static List<string> Notes = new List<string>();

        /// <summary>
        /// True only while a caller has installed Override; RunModules sets it for each element
        /// type and clears it again afterwards.
        /// </summary>
        public static bool Active
        {
            get { return Override != null; }
        }

        public static void Apply(Element host, object settings)
        {
            if (host != null)
                Apply(new List<Element> { host }, settings);
        }

        public static void Apply(IList<Element> hosts, object settings)
        {
            // Any missing piece turns the call into a silent no-op, so modules can call Apply
            // unconditionally.
            if (Override == null || hosts == null || hosts.Count == 0 || settings == null) return;
            try
            {
                string report = Override(hosts, settings);
                if (!string.IsNullOrWhiteSpace(report)) Notes.Add(report);
            }
            catch (Exception ex)
            {
                Notes.Add("LIRA: " + ex.Message);
            }
        }
    }
}
