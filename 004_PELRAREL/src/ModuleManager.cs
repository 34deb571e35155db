using System;
using Autodesk.Revit.UI;
using PelraRel.Core.Feedback;

namespace PelraRel;

// ═══════════════════════════════════════════════════════════════
// ModuleManager — модуллар панелларини рўйхатдан ўтказиш
// ═══════════════════════════════════════════════════════════════

public static class ModuleManager
{
    /// <summary>
    /// Adds every module's panel to the "PelraRel" tab, in the order of the sections (base elements, architecture, rebar, steel, LIRA, checks, documents, MEP, IFC, CDE). A module that fails is
    /// reported and the others still come up.
    /// </summary>
    public static void RegisterModules(UIControlledApplication application)
    {
        Register("DwgModuli", () => DwgModuli.Register(application));
        Register("KonstruksiyaModuli", () => KonstruksiyaModuli.Register(application));
        Register("ArxitekturaModuli", () => ArxitekturaModuli.Register(application));
        Register("ArmaturaModuli", () => ArmaturaModuli.Register(application));
        Register("MetallModuli", () => MetallModuli.Register(application));
        Register("LiraHisobiModuli", () => LiraHisobiModuli.Register(application));
        Register("QAModuli", () => QAModuli.Register(application));
        Register("HujjatModuli", () => HujjatModuli.Register(application));
        Register("MEPModuli", () => MEPModuli.Register(application));
        Register("IFCIntegratsiyaModuli", () => IFCIntegratsiyaModuli.Register(application));
        Register("CDEModuli", () => CDEModuli.Register(application));
    }

    private static void Register(string module, Action register)
    {
        try { register(); }
        catch (Exception ex) { CrashReporter.Report("ModuleManager." + module, ex, "startup", false); }
    }
}
