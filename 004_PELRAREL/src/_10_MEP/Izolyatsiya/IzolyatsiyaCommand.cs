/*
 * Adds or updates insulation on pipes and ducts by the user's rules. It maps the project's pipe
 * and duct insulation type names to ids and lists the system names in use. It shows
 * IzolyatsiyaForm to collect the rules and two options. Then, in one transaction, it walks pipes
 * and then ducts, plus fittings and accessories if chosen. Each element gets the first rule that
 * matches its system and, for pipes, its diameter. New insulation is created, while existing
 * insulation is retyped, resized or left alone. The created, updated, kept and failed counts are
 * shown at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using PelraRel._10_MEP.Common;

namespace PelraRel._10_MEP.Izolyatsiya;

/// <summary>
/// Трубалар ва воздуховодларга изоляция қўйиш.
///
/// Қоидалар: тизим номи бўйича (С1, В1, К2...) + диаметр оралиғи →
/// изоляция тури ва қалинлиги (мм). Бир тизим учун бир нечта қатор бўлиши
/// мумкин — масалан 0–50 мм 13 мм, 50–100 мм 19 мм. «* (ҳамма тизимлар)»
/// ҳар қандай тизимга мос келади; биринчи мос қоида қўлланади. Элементда
/// изоляция аллақачон бўлса, унинг тури ва қалинлиги янгиланади ёки
/// ўзгаришсиз қолдирилади.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class IzolyatsiyaCommand : IExternalCommand
{
    private const string Title = "PelraRel - Изоляция";

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        // The license check runs before any model access, and a refusal cancels the command
        // quietly.
        if (!Core.Licensing.LicenseGuard.Demand(GetType())) return Result.Cancelled;
        try
        {
            UIDocument uiDoc = commandData.Application.ActiveUIDocument;
            if (uiDoc == null) return Result.Cancelled;
            Document doc = uiDoc.Document;

            // Rules name insulation types by their text, so these maps turn the names picked in
            // the form back into ids at the match step. ToDictionary throws on a repeated name,
            // and the outer catch would then report it as a failure.
            Dictionary<string, ElementId> pipeTypes = new FilteredElementCollector(doc)
                .OfClass(typeof(PipeInsulationType)).Cast<ElementType>()
                .ToDictionary(t => t.Name, t => t.Id);
            Dictionary<string, ElementId> ductTypes = new FilteredElementCollector(doc)
                .OfClass(typeof(DuctInsulationType)).Cast<ElementType>()
                .ToDictionary(t => t.Name, t => t.Id);
            // One empty map is allowed, because rules for the other side can still apply. The
            // command stops only when both maps are empty.
            if (pipeTypes.Count == 0 && ductTypes.Count == 0)
            {
                Core.Localization.LTaskDialog.Show(Title,
                    "Лойиҳада изоляция турлари йўқ. Аввал «Изоляция трубы/воздуховода» турини юкланг.");
                return Result.Cancelled;
            }

            // лойиҳада ишлатилаётган тизимлар
            List<string> pipeSys = UsedSystems(doc, BuiltInCategory.OST_PipeCurves);
            // These system names feed the form's choices, and at the match step rules are compared
            // against the same MepUtil.SystemTypeName text.
            List<string> ductSys = UsedSystems(doc, BuiltInCategory.OST_DuctCurves);

            List<InsRule> rules;
            bool includeFittings, updateExisting;
            using (IzolyatsiyaForm form = new IzolyatsiyaForm(pipeSys, ductSys,
                       pipeTypes.Keys.OrderBy(k => k).ToList(), ductTypes.Keys.OrderBy(k => k).ToList()))
            {
                // The form is read only after OK, so cancelling leaves the model untouched.
                if (form.ShowDialog() != DialogResult.OK) return Result.Cancelled;
                rules = form.Rules;
                includeFittings = form.IncludeFittings;
                updateExisting = form.UpdateExisting;
            }

            // фитинглар ва арматура ҳам
            List<BuiltInCategory> pipeCats = new List<BuiltInCategory> { BuiltInCategory.OST_PipeCurves };
            List<BuiltInCategory> ductCats = new List<BuiltInCategory> { BuiltInCategory.OST_DuctCurves };
            if (includeFittings)
            {
                pipeCats.Add(BuiltInCategory.OST_PipeFitting);
                pipeCats.Add(BuiltInCategory.OST_PipeAccessory);
                ductCats.Add(BuiltInCategory.OST_DuctFitting);
                ductCats.Add(BuiltInCategory.OST_DuctAccessory);
            }

            // kept is counted once for a host that is skipped, but updated and kept are counted
            // once per insulation element when updating. A host with two insulations can therefore
            // add two.
            int created = 0, updated = 0, kept = 0, failed = 0;
            using (Transaction t = new Transaction(doc, "PelraRel — Изоляция"))
            {
                t.Start();
                // Pipes run first and ducts second, and each pass uses only its own rules and its
                // own type map. A side with no rules is skipped entirely.
                foreach (bool pipe in new[] { true, false })
                {
                    List<InsRule> rs = rules.Where(r => r.Pipe == pipe).ToList();
                    if (rs.Count == 0) continue;
                    Dictionary<string, ElementId> types = pipe ? pipeTypes : ductTypes;

                    foreach (BuiltInCategory bic in pipe ? pipeCats : ductCats)
                    {
                        IEnumerable<Element> els =
                            new FilteredElementCollector(doc).OfCategory(bic).WhereElementIsNotElementType();
                        foreach (Element el in els)
                        {
                            string sys = MepUtil.SystemTypeName(el);
                            // Ducts get 0 here because their rules are matched on system only, and
                            // the diameter range is not checked for them.
                            double dMm = pipe ? MepUtil.Mm(Diameter(el)) : 0;
                            // Rule order decides the winner. A 50 mm pipe falls inside both 0–50
                            // and 50–100, because the bounds are inclusive with a 0.01 mm slack,
                            // so the row listed first applies.
                            InsRule match = rs.FirstOrDefault(r =>
                                (r.System == "* (ҳамма тизимлар)" ||
                                 string.Equals(r.System, sys, System.StringComparison.CurrentCultureIgnoreCase)) &&
                                (!pipe || (dMm >= r.DMinMm - 0.01 && dMm <= r.DMaxMm + 0.01)));
                            if (match == null) continue;
                            // A rule whose type name is not in this side's map is dropped
                            // silently, and the element is left without a count.
                            if (!types.TryGetValue(match.InsType, out ElementId typeId)) continue;

                            // Thickness is converted from millimetres to Revit's internal feet: 13
                            // mm / 304.8 ≈ 0.04265 ft.
                            double feet = match.ThickMm / 304.8;
                            try
                            {
                                ICollection<ElementId> existing = InsulationLiningBase.GetInsulationIds(doc, el.Id);
                                if (existing != null && existing.Count > 0)
                                {
                                    // аввалги изоляция қўйилган: янгилаймиз ёки ўтказиб юборамиз
                                    if (!updateExisting) { kept++; continue; }
                                    foreach (ElementId insId in existing)
                                    {
                                        InsulationLiningBase ins = doc.GetElement(insId) as InsulationLiningBase;
                                        if (ins == null) continue;
                                        bool changed = false;
                                        if (ins.GetTypeId() != typeId) { ins.ChangeTypeId(typeId); changed = true; }
                                        // The 1e-6 ft tolerance keeps floating-point noise from
                                        // counting an unchanged thickness as an update.
                                        if (Math.Abs(ins.Thickness - feet) > 0.000001) { ins.Thickness = feet; changed = true; }
                                        if (changed) updated++; else kept++;
                                    }
                                    continue;
                                }
                                // Creation happens only when the host had no insulation at all.
                                // Any exception from creating or updating counts the host as
                                // failed, and the loop goes on, so the rest of the transaction
                                // still commits.
                                if (pipe) PipeInsulation.Create(doc, el.Id, typeId, feet);
                                else DuctInsulation.Create(doc, el.Id, typeId, feet);
                                created++;
                            }
                            catch { failed++; }
                        }
                    }
                }
                t.Commit();
            }

            StringBuilder msg = new StringBuilder();
            msg.AppendLine("Тайёр.");
            msg.AppendLine("Янги изоляция: " + created);
            msg.AppendLine("Янгиланди: " + updated);
            if (kept > 0) msg.AppendLine("Ўзгаришсиз: " + kept);
            if (failed > 0) msg.AppendLine("Қўйиб бўлмади: " + failed);
            Core.Localization.LTaskDialog.Show(Title, msg.ToString().TrimEnd());
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            message = ex.Message;
            Core.Feedback.ErrorReporter.Show(Title, ex);
            return Result.Failed;
        }
    }

    /// <summary>Лойиҳада тизими бор элементларнинг хилма-хил тизимлари.</summary>
    private static List<string> UsedSystems(Document doc, BuiltInCategory bic)
    {
        // Elements with an empty system name are dropped. The list is deduplicated and sorted for
        // display.
        return new FilteredElementCollector(doc).OfCategory(bic).WhereElementIsNotElementType()
            .Select(e => MepUtil.SystemTypeName(e)).Where(s => !string.IsNullOrEmpty(s))
            .Distinct().OrderBy(s => s).ToList();
    }

    /// <summary>Труба диаметри (feet).</summary>
    private static double Diameter(Element e)
    {
        // A positive pipe diameter parameter means a straight pipe, and its value is used
        // directly.
        double d = MepUtil.Dbl(e, BuiltInParameter.RBS_PIPE_DIAMETER_PARAM);
        if (d > 0) return d;
        // фитинг/арматурада — коннектор радиуси бўйича энг катта қиймат
        if (e is FamilyInstance fi && fi.MEPModel?.ConnectorManager != null)
        {
            double m = 0;
            // For fittings and accessories the largest round connector diameter is used, so a
            // 50→32 reducer matches as 50 mm. Connectors that throw are skipped. With none
            // readable the result is 0, which only a rule starting at 0 can match.
            foreach (Connector c in fi.MEPModel.ConnectorManager.Connectors)
            {
                try { if (c.Shape == ConnectorProfileType.Round) m = Math.Max(m, c.Radius * 2); } catch { }
            }
            return m;
        }
        return 0;
    }
}

/// <summary>Битта қоида: система + диаметр оралиғи → изоляция.</summary>
public sealed class InsRule
{
    public bool Pipe;                 // false бўлса — воздуховод
    public string System;             // тизим номи ёки * (ҳамма тизимлар)
    /// <summary>
    /// Both bounds are inclusive within 0.01 mm and are used only when Pipe is true.
    /// </summary>
    public double DMinMm, DMaxMm;     // диаметр оралиғи — мм
    public string InsType;            // изоляция тури номи
    public double ThickMm;            // қалинлик, мм
}
