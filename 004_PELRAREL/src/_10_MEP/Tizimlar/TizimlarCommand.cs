/*
 * Revit command that finds every pipe and duct system type used by model elements and lets the
 * user choose systems and actions. It then works inside one transaction group: it creates a
 * parameter filter per system, colours the active view, and can create one isometric 3D view per
 * chosen system that shows only that system. Collect builds a SysItem per system type with its
 * colour, element count and combined bounding box. EnsureFilter stores each filter id in
 * SysItem.FilterId, which the colouring and 3D steps read. A summary with at most eight distinct
 * warnings ends the run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using PelraRel._10_MEP.Common;
using PelraRel.Core.Feedback;
using PelraRel.Core.Localization;
using PelraRel.Core.Licensing;
using View = Autodesk.Revit.DB.View;

namespace PelraRel._10_MEP.Tizimlar;

/// <summary>
/// Модель бўйича қувур ва вентиляция тизимлари: ҳар бир тизим учун актив
/// кўринишга рангли фильтр (шу тизим — тизим турининг «Цвет графики» ранги, у қора
/// бўлса — палитрадан) + ҳар бир тизимга 3D кўриниш (фақат шу тизим кўринади,
/// тизим чегарасида кесиш).
/// 
/// Ҳар бир тизим: тур номи + элемент сони + қувур/вентиляция.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class TizimlarCommand : IExternalCommand
{
    private const string Title = "PelraRel - Системалар";

    private static readonly BuiltInCategory[] PipeCats =
    {
        BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_FabricationPipework,
        BuiltInCategory.OST_FlexPipeCurves, BuiltInCategory.OST_PipeFitting,
        BuiltInCategory.OST_PipeAccessory
    };
    private static readonly BuiltInCategory[] DuctCats =
    {
        BuiltInCategory.OST_DuctCurves, BuiltInCategory.OST_FabricationDuctwork,
        BuiltInCategory.OST_FlexDuctCurves, BuiltInCategory.OST_DuctFitting,
        BuiltInCategory.OST_DuctAccessory
    };

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        // The licence check runs before anything touches the document; a refusal returns
        // Cancelled.
        if (!LicenseGuard.Demand(GetType()))
            return Result.Cancelled;

        try
        {
            UIDocument? uiDoc = commandData.Application.ActiveUIDocument;
            if (uiDoc is null) return Result.Cancelled;
            Document doc = uiDoc.Document;
            View? view = doc.ActiveView;

            List<SysItem> all = Collect(doc);
            if (all.Count == 0)
            {
                LTaskDialog.Show(Title, "Моделда қувур ёки вентиляция тизимлари топилмади.");
                return Result.Cancelled;
            }

            // viewOk gates both colouring and clearing, so view is non-null wherever those
            // branches use it.
            bool viewOk = view is not null && !view.IsTemplate && view.AreGraphicsOverridesAllowed();

            OptionsForm f = new OptionsForm("Системалар", "Тизимлар бўйича ранглаш ва кўринишлар", 640);
            var list = f.AddCheckedList("Тизимлар:",
                all.Cast<object>(), check: true, listHeight: 220);
            var colorActive = f.AddCheck($"Актив кўринишни тизимлар бўйича ранглаш" +
                (viewOk ? "" : " (бу кўринишда мумкин эмас)"), viewOk);
            colorActive.Enabled = viewOk;
            var views3d = f.AddCheck("Ҳар бир тизим учун алоҳида 3D кўриниш яратиш", true);
            var box = f.AddCheck("3D кўринишни тизим чегарасида кесиш (section box)", true, 20);
            var clear = f.AddCheck("Актив кўринишдан PelraRel тизим фильтрларини олиб ташлаш", false);
            f.AddNote("Ранг — тизим туридаги «Цвет графики» дан олинади, у қора бўлса — палитрадан. " +
                "Фильтрлар «PelraRel_Тизим_…» номи билан яратилади.", 2);

            // At least one action is required; colouring or 3D views also need a checked system,
            // but clearing alone may run with none checked.
            f.Validator = () =>
            {
                if (!colorActive.Checked && !views3d.Checked && !clear.Checked)
                    return "Камида битта амални белгиланг.";
                if ((colorActive.Checked || views3d.Checked) && list.CheckedItems.Count == 0)
                    return "Тизимларни белгиланг.";
                return null;
            };
            if (!f.ShowOk("Бажариш")) return Result.Cancelled;

            List<SysItem> sel = list.CheckedItems.Cast<SysItem>().ToList();
            var warnings = new List<string>();
            var views = new List<View3D>();

            // Assimilate merges the inner transaction into a single undo entry.
            using (TransactionGroup tg = new TransactionGroup(doc, "PelraRel — Системалар"))
            {
                tg.Start();
                using (Transaction t = new Transaction(doc, "PelraRel — тизим фильтрлари"))
                {
                    t.Start();

                    // GetFilters is copied to a list before filters are removed; only names with
                    // the "PelraRel_Тизим_" prefix are removed, and removal errors are ignored.
                    if (clear.Checked && viewOk)
                        foreach (ElementId fid in view.GetFilters().ToList())
                        {
                            Element e = doc.GetElement(fid);
                            if (e is not null && e.Name.StartsWith("PelraRel_Тизим_", StringComparison.Ordinal))
                                try { view.RemoveFilter(fid); } catch { }
                        }

                    // When 3D views are requested, filters are built for every system, not just
                    // the checked ones, because each 3D view needs the other systems' filters to
                    // hide them.
                    foreach (SysItem s in (views3d.Checked ? all : sel))
                        s.FilterId = EnsureFilter(doc, s, warnings);

                    // Актив кўриниш — рангли фильтрлар (барча танланган тизимлар).
                    if (colorActive.Checked && viewOk)
                        foreach (SysItem s in sel)
                        {
                            // Systems whose filter failed are skipped; EnsureFilter has already
                            // recorded why.
                            if (s.FilterId is null) continue;
                            try
                            {
                                // The filter is added only if it is missing, but the colour is
                                // always reapplied, so a rerun updates colours in place.
                                if (!view.GetFilters().Contains(s.FilterId))
                                    view.AddFilter(s.FilterId);
                                view.SetFilterOverrides(s.FilterId, MepUtil.ColorOverride(doc, s.Color));
                                view.SetFilterVisibility(s.FilterId, true);
                            }
                            catch (Exception ex)
                            {
                                warnings.Add("Актив кўриниш: " + ex.Message +
                                    " (кўриниш шаблони фильтрларни бошқараётган бўлиши мумкин)");
                                // The first failure ends colouring of the active view; the
                                // remaining systems are not tried and a single warning is
                                // recorded.
                                break;
                            }
                        }

                    // Ҳар бир танланган тизимга 3D кўриниш.
                    if (views3d.Checked)
                    {
                        // Uses the first 3D view family type found.
                        ViewFamilyType? type3d = new FilteredElementCollector(doc)
                            .OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                            .FirstOrDefault(x => x.ViewFamily == ViewFamily.ThreeDimensional);
                        if (type3d is null)
                            warnings.Add("3D кўриниш тури топилмади.");
                        else
                        {
                            // Holds existing view names plus names given in this run; for example,
                            // if "PelraRel_3D_Supply" exists, the next view is "PelraRel_3D_Supply
                            // (2)", then "(3)", and so on.
                            var taken = new HashSet<string>(
                                new FilteredElementCollector(doc).OfClass(typeof(View))
                                    .Cast<View>().Select(v => v.Name));
                            foreach (SysItem s in sel)
                            {
                                View3D v3 = View3D.CreateIsometric(doc, type3d.Id);
                                string baseName = "PelraRel_3D_" + s.Name;
                                string nm = baseName;
                                int n = 2;
                                while (taken.Contains(nm)) nm = baseName + " (" + n++ + ")";
                                // If renaming fails, the view keeps its default name and nothing
                                // is added to taken.
                                try { v3.Name = nm; taken.Add(nm); } catch { }
                                try { v3.DetailLevel = ViewDetailLevel.Fine; } catch { }

                                // Фақат шу тизим кўринади (унинг рангида), қолганлари яширилади.
                                foreach (SysItem o in all)
                                {
                                    if (o.FilterId is null) continue;
                                    try
                                    {
                                        v3.AddFilter(o.FilterId);
                                        bool mine = o.TypeId == s.TypeId;
                                        v3.SetFilterVisibility(o.FilterId, mine);
                                        if (mine)
                                            v3.SetFilterOverrides(o.FilterId, MepUtil.ColorOverride(doc, o.Color));
                                    }
                                    catch { }
                                }

                                // The box is padded by 3 feet on each side in Revit internal
                                // units; for example (0,0,0)–(10,5,2) becomes (-3,-3,-3)–(13,8,5).
                                // A system with no bounding boxes gets no section box.
                                if (box.Checked && s.Box is not null)
                                {
                                    double pad = 3.0; // фут
                                    try
                                    {
                                        v3.SetSectionBox(new BoundingBoxXYZ
                                        {
                                            Min = s.Box.Min - new XYZ(pad, pad, pad),
                                            Max = s.Box.Max + new XYZ(pad, pad, pad)
                                        });
                                    }
                                    catch { }
                                }
                                // The view is listed even if renaming or boxing failed.
                                views.Add(v3);
                            }
                        }
                    }

                    t.Commit();
                }
                tg.Assimilate();
            }

            // Янги 3D кўринишга ўтиш (агар камида битта бўлса ва актив кўриниш рангланмаган бўлса)
            if (views.Count > 0 && !colorActive.Checked)
                try { uiDoc.ActiveView = views[0]; } catch { }

            var res = new StringBuilder();
            res.AppendLine("Тайёр.");
            if (colorActive.Checked)
                res.AppendLine($"Актив кўриниш рангланди: {sel.Count} тизим");
            if (views.Count > 0)
            {
                res.AppendLine($"Яратилган 3D кўринишлар: {views.Count}");
                // The report lists at most 12 view names and at most 8 distinct warnings.
                foreach (View3D v in views.Take(12)) res.AppendLine($"  • {v.Name}");
            }
            foreach (string w in warnings.Distinct().Take(8)) res.AppendLine(w);
            LTaskDialog.Show(Title, res.ToString().TrimEnd());
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            // The message goes back to Revit as well as being shown in the error dialog.
            message = ex.Message;
            ErrorReporter.Show(Title, ex);
            return Result.Failed;
        }
    }

    /// <summary>
    /// One entry per distinct system type; ToString gives the text shown in the checked list.
    /// </summary>
    private sealed class SysItem
    {
        public ElementId? TypeId;
        public string Name = "";
        public bool Piping;
        public int Count;
        public Color? Color;
        /// <summary>
        /// Union of the elements' model bounding boxes, built in Collect.
        /// </summary>
        public BoundingBoxXYZ? Box;
        /// <summary>
        /// Set in Execute from EnsureFilter; null when the filter could not be made.
        /// </summary>
        public ElementId? FilterId;
        public override string ToString()
            => $"{Name}   ({(Piping ? "қувур" : "вентиляция")}, {Count} элемент)";
    }

    /// <summary>
    /// Walks instances in all pipe and duct categories and groups them by the string form of their
    /// system type id.
    /// </summary>
    private static List<SysItem> Collect(Document doc)
    {
        var map = new Dictionary<string, SysItem>();
        int pIdx = 0;
        foreach (BuiltInCategory c in PipeCats.Concat(DuctCats))
            foreach (Element e in new FilteredElementCollector(doc).OfCategory(c).WhereElementIsNotElementType())
            {
                ElementId sid = MepUtil.SystemTypeId(e);
                // Elements with no system type are not counted.
                if (sid == ElementId.InvalidElementId) continue;
                string key = sid.ToString()!;
                if (!map.TryGetValue(key, out SysItem? it))
                {
                    // Ids that do not resolve to an MEPSystemType get no map entry, so the check
                    // repeats for each such element.
                    if (doc.GetElement(sid) is not MEPSystemType st) continue;
                    Color? col = null;
                    try { col = st.LineColor; } catch { }
                    // Falls back to the palette when the type's line colour is missing, invalid or
                    // pure black. pIdx grows with every new system whether or not the palette is
                    // used, so the third system found uses Palette(2).
                    if (col is null || !col.IsValid || (col.Red == 0 && col.Green == 0 && col.Blue == 0))
                        col = MepUtil.Palette(pIdx);
                    pIdx++;
                    it = new SysItem { TypeId = sid, Name = st.Name, Piping = st is PipingSystemType, Color = col };
                    map[key] = it;
                }
                it.Count++;
                BoundingBoxXYZ? bb = e.get_BoundingBox(null);
                if (bb is not null)
                {
                    // The first box is copied into a new object, so later widening changes the
                    // item's own box, not the element's.
                    if (it.Box is null) it.Box = new BoundingBoxXYZ { Min = bb.Min, Max = bb.Max };
                    else
                    {
                        it.Box.Min = new XYZ(Math.Min(it.Box.Min.X, bb.Min.X), Math.Min(it.Box.Min.Y, bb.Min.Y), Math.Min(it.Box.Min.Z, bb.Min.Z));
                        it.Box.Max = new XYZ(Math.Max(it.Box.Max.X, bb.Max.X), Math.Max(it.Box.Max.Y, bb.Max.Y), Math.Max(it.Box.Max.Z, bb.Max.Z));
                    }
                }
            }
        // Piping systems come first, then the rest sorted by name.
        return map.Values.OrderBy(s => s.Piping ? 0 : 1).ThenBy(s => s.Name).ToList();
    }

    /// <summary>
    /// Only builds an equals rule, under the "PelraRel_Тизим_" prefix. All categories are tried
    /// together first; if that is rejected, every category accepted on its own is kept.
    /// </summary>
    private static ElementId? EnsureFilter(Document doc, SysItem s, List<string> warnings)
    {
        long paramId = s.Piping ? -1140334L : -1140333L;
        BuiltInCategory[] cats = s.Piping ? PipeCats : DuctCats;
        string name = "PelraRel_Тизим_" + Sanitize(s.Name);

        // TypeId is always set by Collect, hence the null-forgiving operator.
        var rule = ParameterFilterRuleFactory.CreateEqualsRule(new ElementId((BuiltInParameter)paramId), s.TypeId!);
        ElementFilter ef = new ElementParameterFilter(rule);
        var ids = cats.Select(c => new ElementId(c)).ToList();
        if (!ParameterFilterElement.ElementFilterIsAcceptableForParameterFilterElement(
                doc, new System.Collections.Generic.HashSet<ElementId>(ids), ef))
            ids = ids.Where(c => ParameterFilterElement.ElementFilterIsAcceptableForParameterFilterElement(
                                 doc, new System.Collections.Generic.HashSet<ElementId> { c }, ef)).ToList();
        if (ids.Count == 0) { warnings.Add(s.Name + ": фильтр яратиб бўлмади."); return null; }

        // An existing filter with the same name is reused and its categories and rule are
        // rewritten, so reruns keep one filter per name.
        ParameterFilterElement? pf = new FilteredElementCollector(doc).OfClass(typeof(ParameterFilterElement))
            .Cast<ParameterFilterElement>().FirstOrDefault(p => p.Name == name);
        try
        {
            if (pf is null) pf = ParameterFilterElement.Create(doc, name, ids, ef);
            else { pf.SetCategories(ids); pf.SetElementFilter(ef); }
            return pf!.Id;
        }
        catch (Exception ex)
        {
            warnings.Add(s.Name + ": " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Unlike SystemFilterUtil.Sanitize, this one neither handles null nor trims.
    /// </summary>
    private static string Sanitize(string s)
    {
        foreach (char c in new[] { '{', '}', '[', ']', '|', ';', '<', '>', '?', '`', '~', ':', '\\' })
            s = s.Replace(c, '_');
        return s;
    }
}
