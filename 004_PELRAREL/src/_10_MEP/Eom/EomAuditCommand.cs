/*
 * Audits the active Revit document for electrical issues and shows what it finds. Execute checks
 * the license, gets the issues from Run, and groups them by check name for a summary. If there are
 * no issues, only a message is shown. Otherwise the issues fill a table dialog, and confirming it
 * selects and zooms to the chosen elements. The static helpers read an element's comment and level
 * name, and test a family instance for power connectors and circuit membership; each returns an
 * empty string or false on failure.
 */
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using PelraRel.Core.Licensing;
using PelraRel.Core.Localization;
using PelraRel._10_MEP.Common;

namespace PelraRel._10_MEP.Eom;

[Transaction(TransactionMode.ReadOnly)]
public sealed partial class EomAuditCommand : IExternalCommand
{
    /// <summary>
    /// Used as the caption for both the result dialog and the error report.
    /// </summary>
    private const string Title = "PelraRel - ЭОМ аудити";

    /// <summary>
    /// A single finding. Id stays null when the finding is not tied to an element; the table then
    /// shows an empty ID cell.
    /// </summary>
    public sealed class Issue
    {
        public string Check = "";
        public string Object = "";
        public string Detail = "";
        public ElementId? Id;
    }

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        // A refused license returns Cancelled before any document access.
        if (!LicenseGuard.Demand(GetType())) return Result.Cancelled;
        try
        {
            UIDocument? uidoc = commandData.Application.ActiveUIDocument;
            if (uidoc == null) return Result.Cancelled;

            var issues = Run(uidoc.Document);

            // For example, checks "A", "A", "B" produce the lines "A: 2" and "B: 1".
            var groups = issues.GroupBy(i => i.Check).Select(g => g.Key + ": " + g.Count())
                               .ToList();
            string summary = issues.Count == 0
                ? Lang.Pick("Камчилик топилмади.", "Замечаний нет.")
                : Lang.Pick("Камчиликлар: ", "Замечаний: ") + issues.Count + "\n" + string.Join("\n", groups);

            if (issues.Count == 0) { LTaskDialog.Show(Title, summary); return Result.Succeeded; }

            var cols = new[] {
                Lang.Pick("Текширув", "Проверка"), Lang.Pick("Объект", "Объект"),
                Lang.Pick("Изоҳ", "Описание"), "ID" };
            var rows = issues.Select(i => new[] { i.Check, i.Object, i.Detail,
                i.Id != null ? i.Id.Value.ToString() : "" }).ToList();
            // This list runs parallel to rows so the table's selected tags map back to elements;
            // null ids are dropped later by OfType<ElementId>.
            var ids = issues.Select(i => (object?)i.Id).ToList();
            var frm = new TableForm(Lang.Pick("ЭОМ аудити", "Аудит ЭОМ"), summary,
                cols, rows, ids, new[] { Lang.Pick("Танлаш ва кўрсатиш", "Выделить и показать") });
            if (frm.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                var sel = frm.SelectedTags.OfType<ElementId>().ToList();
                if (sel.Count > 0)
                {
                    // Each call's failure is swallowed separately, so a failed selection still
                    // lets ShowElements run.
                    try { uidoc.Selection.SetElementIds(sel); } catch { }
                    try { uidoc.ShowElements(sel); } catch { }
                }
            }
            return Result.Succeeded;
        }
        catch (System.Exception ex)
        {
            // The message goes back to Revit, and the exception is also shown through the error
            // reporter.
            message = ex.Message;
            PelraRel.Core.Feedback.ErrorReporter.Show(Title, ex);
            return Result.Failed;
        }
    }

    private static string Comment(Element e)
    {
        // Returns an empty string when the parameter is missing, has no value, or throws.
        try { return e.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString() ?? ""; }
        catch { return ""; }
    }

    private static string Level(Document doc, Element e)
    {
        // Returns an empty string when the level id does not resolve to a Level.
        return doc.GetElement(e.LevelId) is Level l ? l.Name : "";
    }

    private static bool HasPower(FamilyInstance fi)
    {
        try
        {
            var cm = fi.MEPModel?.ConnectorManager;
            if (cm == null) return false;
            // Returns true at the first electrical connector whose system type is PowerCircuit. A
            // missing connector manager or any exception gives false.
            foreach (Connector c in cm.Connectors)
                if (c.Domain == Domain.DomainElectrical
                    && c.ElectricalSystemType == ElectricalSystemType.PowerCircuit) return true;
        }
        catch { }
        return false;
    }

    private static bool InCircuit(FamilyInstance fi)
    {
        try
        {
            // Any exception, such as a null MEPModel, gives false.
            var systems = fi.MEPModel.GetElectricalSystems();
            return systems != null && systems.Any(s =>
                s.SystemType == ElectricalSystemType.PowerCircuit);
        }
        catch { return false; }
    }
}
