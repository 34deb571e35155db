/*
 * Groups structural columns that share family type, rounded cross-section, rounded height and
 * hosted-rebar layout, then writes one mark per group. Execute gathers the columns, BuildGroups
 * keys each one, the form previews and edits the marks, and Run writes them in one transaction.
 * The form and the command share the same ColumnGroup list, so marks assigned in the preview are
 * overwritten by the final AssignMarks call before Run. The three rebar colour commands at the end
 * only check the licence and pass a mode to RebarColorService.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using PelraRel.Core;
using PelraRel.Core.Licensing;
using PelraRel.Core.Feedback;
using PelraRel.Core.Localization;
using PelraRel.Core.UI;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.Utilitalar
{
    /// <summary>
    /// Manual mode is needed because Run opens and commits its own Transaction.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class ColumnGroupingCommand : IExternalCommand
    {
        private const string Title = "PelraRel — Колонналарни гуруҳлаш";
        private const double MmPerFt = 304.8;
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!LicenseGuard.Demand(GetType())) return Result.Cancelled;
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            Document doc = uidoc.Document;
            try
            {
                // The as-cast turns non-FamilyInstance selections into null, and IsColumn drops
                // them, so a mixed selection keeps only structural columns.
                List<FamilyInstance> columns = uidoc.Selection.GetElementIds().Select(id => doc.GetElement(id) as FamilyInstance).Where(IsColumn).ToList();
                string scope = "танланган";
                // With no usable selection, it falls back to every structural column in the active
                // view, and the scope text shown in the form changes with it.
                if (columns.Count == 0) { columns = new FilteredElementCollector(doc, doc.ActiveView.Id).OfCategory(BuiltInCategory.OST_StructuralColumns).WhereElementIsNotElementType().OfType<FamilyInstance>().ToList(); scope = "жорий видаги"; }
                if (columns.Count == 0) { LTaskDialog.Show(Title, "Колонналар топилмади. Колонналарни танланг ёки улар кўринадиган видни очинг."); return Result.Cancelled; }
                List<ColumnGroup> groups = BuildGroups(doc, columns);
                // Marks are reassigned from the form's final prefix and start number, so the
                // preview values computed by Fill do not leak through.
                using (ColumnGroupingForm form = new ColumnGroupingForm(groups, scope, columns.Count)) { if (form.ShowDialog() != DialogResult.OK) return Result.Cancelled; AssignMarks(groups, form.Prefix, form.StartNumber); }
                return Run(doc, columns, groups);
            }
            catch (Exception ex) { CrashReporter.Report("ColumnGroupingCommand", ex, "command", false); message = ex.Message; LTaskDialog.Show(Title, ex.Message); return Result.Failed; }
        }
        /// <summary>
        /// Every column in a group gets the same Mark, and that mark is also copied into the
        /// partition parameter of each rebar the column hosts. rebarTagged counts SetString calls,
        /// not confirmed writes.
        /// </summary>
        internal static Result Run(Document doc, List<FamilyInstance> columns, List<ColumnGroup> groups)
        {
            int rebarTagged = 0;
            using (Transaction t = new Transaction(doc, "PelraRel: Колонналарни гуруҳлаш"))
            {
                FailureHandlingOptions fho = t.GetFailureHandlingOptions();
                // Giving many columns the same Mark raises duplicate-value warnings. The
                // preprocessor deletes them so the commit goes through without prompting.
                fho.SetFailuresPreprocessor(new SameMarkSwallower());
                t.SetFailureHandlingOptions(fho);
                t.Start();
                foreach (ColumnGroup g in groups)
                    foreach (FamilyInstance c in g.Columns)
                    {
                        Parameter p = c.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                        // A missing or read-only Mark parameter is skipped silently, and the
                        // column still counts as part of its group in the report.
                        if (p != null && !p.IsReadOnly) p.Set(g.Mark);
                        foreach (Rebar r in HostedRebars(c)) { RebarSplitCommand.SetString(r, BuiltInParameter.REBAR_ELEM_PARTITION_NUMBER, g.Mark); rebarTagged++; }
                    }
                t.Commit();
            }
            StringBuilder sb = new StringBuilder();
            foreach (ColumnGroup g in groups) sb.AppendLine(g.Mark + " — " + g.Columns.Count + " дона, " + g.Section + ", h=" + g.HeightMm.ToString("0") + " мм");
            new LTaskDialog(Title) { MainInstruction = columns.Count + " та колонна → " + groups.Count + " та гуруҳ", MainContent = "Марка колонналарга, «Раздел» — " + rebarTagged + " та арматурага ёзилди.\nБир хил колонналар учун битта лист ва спецификация етарли.", ExpandedContent = sb.ToString() }.Show();
            return Result.Succeeded;
        }
        private static bool IsColumn(FamilyInstance fi) { return fi != null && fi.Category != null && fi.Category.Id.Value == (long)BuiltInCategory.OST_StructuralColumns; }
        internal static List<Rebar> HostedRebars(Element host)
        {
            // Any exception, or a host with no rebar host data, yields an empty list, so callers
            // never see null.
            try { RebarHostData data = RebarHostData.GetRebarHostData(host); return data != null ? data.GetRebarsInHost().ToList() : new List<Rebar>(); }
            catch { return new List<Rebar>(); }
        }
        /// <summary>Колонналарни тури + кесими + баландлиги + арматура имзоси бўйича гуруҳлайди.
        /// Кесим/баландлик 5/10 мм га юмалоқланади — бир нав колонна бир гурух чиқсин.</summary>
        public static List<ColumnGroup> BuildGroups(Document doc, List<FamilyInstance> columns)
        {
            Dictionary<string, ColumnGroup> map = new Dictionary<string, ColumnGroup>();
            foreach (FamilyInstance c in columns)
            {
                double w, d, h; Dimensions(c, out w, out d, out h);
                // Taking Min then Max makes the section independent of which side is called width,
                // so 500×300 and 300×500 land in the same group.
                string section = Math.Round(Math.Min(w, d) * MmPerFt / 5.0) * 5.0 + "×" + Math.Round(Math.Max(w, d) * MmPerFt / 5.0) * 5.0;
                double hMm = Math.Round(h * MmPerFt / 10.0) * 10.0;
                string rebar = RebarSignature(doc, c);
                string type = doc.GetElement(c.GetTypeId()) != null ? doc.GetElement(c.GetTypeId()).Name : "?";
                string key = type + "|" + section + "|" + hMm + "|" + rebar;
                ColumnGroup g;
                // The rebar summary comes only from the first column that creates the group. Later
                // members share the key, so their signatures match anyway.
                if (!map.TryGetValue(key, out g)) { g = new ColumnGroup { Key = key, Section = section, HeightMm = hMm, RebarSummary = string.IsNullOrEmpty(rebar) ? "арматурасиз" : Summarize(doc, c) }; map[key] = g; }
                g.Columns.Add(c);
            }
            // The largest groups come first, so they get the lowest numbers from AssignMarks. Ties
            // are ordered by section text, then height.
            return map.Values.OrderByDescending(g => g.Columns.Count).ThenBy(g => g.Section).ThenBy(g => g.HeightMm).ToList();
        }
        public static void AssignMarks(List<ColumnGroup> groups, string prefix, int start)
        { for (int i = 0; i < groups.Count; i++) groups[i].Mark = prefix + (start + i); }
        /// <summary>Кесим бурилиш нуқталари бўйича — қия колонналарда ҳам тўғри чиқади (BoundingBox ёлғонини
        /// илғаб ўтади); геометрия бўлмаса BoundingBox ўрнига олинади.</summary>
        private static void Dimensions(FamilyInstance c, out double width, out double depth, out double height)
        {
            // Height always comes from the bounding-box Z extent. Only the plan size uses the
            // rotated geometry.
            BoundingBoxXYZ bb = c.get_BoundingBox(null);
            height = bb != null ? bb.Max.Z - bb.Min.Z : 0.0;
            double rot = 0.0;
            LocationPoint lp = c.Location as LocationPoint;
            if (lp != null) rot = lp.Rotation;
            // ex and ey are the column's local plan axes from its rotation. A 300×500 column
            // turned 45° has an axis-aligned box of about 566×566, but projecting onto these axes
            // recovers 300 and 500.
            XYZ ex = new XYZ(Math.Cos(rot), Math.Sin(rot), 0.0);
            XYZ ey = new XYZ(-ex.Y, ex.X, 0.0);
            double xmin = double.MaxValue, xmax = double.MinValue, ymin = double.MaxValue, ymax = double.MinValue;
            Options opt = new Options { DetailLevel = ViewDetailLevel.Fine };
            GeometryElement ge = c.get_Geometry(opt);
            bool gotGeom = false;
            if (ge != null)
                foreach (XYZ p in Points(ge))
                {
                    gotGeom = true;
                    double lx = p.DotProduct(ex), ly = p.DotProduct(ey);
                    if (lx < xmin) xmin = lx; if (lx > xmax) xmax = lx;
                    if (ly < ymin) ymin = ly; if (ly > ymax) ymax = ly;
                }
            // Without tessellated points, width and depth fall back to the axis-aligned box, which
            // is accurate only for unrotated columns.
            if (!gotGeom && bb != null) { xmin = bb.Min.X; xmax = bb.Max.X; ymin = bb.Min.Y; ymax = bb.Max.Y; }
            width = xmax - xmin; depth = ymax - ymin;
        }
        /// <summary>
        /// Points are yielded lazily. Nested GeometryInstances are expanded recursively through
        /// their instance geometry, and near-zero-volume solids are ignored.
        /// </summary>
        private static IEnumerable<XYZ> Points(GeometryElement ge)
        {
            foreach (GeometryObject obj in ge)
            {
                Solid s = obj as Solid;
                if (s != null && s.Volume > 1e-9)
                    foreach (Edge ed in s.Edges)
                        foreach (XYZ p in ed.Tessellate()) yield return p;
                GeometryInstance gi = obj as GeometryInstance;
                if (gi != null)
                    foreach (XYZ p in Points(gi.GetInstanceGeometry())) yield return p;
            }
        }
        private static string RebarSignature(Document doc, Element host)
        {
            // Each bar is described as type/shape/positions/length rounded to 10 mm. The entries
            // are sorted before joining, so host ordering does not split identical columns. A
            // column without rebar yields an empty string.
            return string.Join(";", HostedRebars(host).Select(r =>
            { Element type = doc.GetElement(r.GetTypeId()), sh = doc.GetElement(r.GetShapeId());
              Parameter len = r.get_Parameter(BuiltInParameter.REBAR_ELEM_BAR_LENGTH);
              double l = len != null && len.HasValue ? Math.Round(len.AsDouble() * MmPerFt / 10.0) * 10.0 : 0.0;
              return (type != null ? type.Name : "?") + "/" + (sh != null ? sh.Name : "?") + "/" + r.NumberOfBarPositions + "/" + l; }).OrderBy(x => x));
        }
        private static string Summarize(Document doc, Element host)
        {
            // Quantities are summed per bar type name, with unnamed types collected under "?".
            return string.Join(", ", HostedRebars(host).GroupBy(r => doc.GetElement(r.GetTypeId()) != null ? doc.GetElement(r.GetTypeId()).Name : "?").Select(g => g.Key + " × " + g.Sum(r => r.Quantity)));
        }
        private sealed class SameMarkSwallower : IFailuresPreprocessor
        {
            /// <summary>
            /// Only warning-severity DuplicateValue failures are removed. Every other failure is
            /// left for Revit's normal handling.
            /// </summary>
            public FailureProcessingResult PreprocessFailures(FailuresAccessor a) { foreach (FailureMessageAccessor f in a.GetFailureMessages()) if (f.GetSeverity() == FailureSeverity.Warning && f.GetFailureDefinitionId() == BuiltInFailures.GeneralFailures.DuplicateValue) a.DeleteWarning(f); return FailureProcessingResult.Continue; }
        }
    }

    public class ColumnGroupingForm : PelrarelForm
    {
        /// <summary>
        /// This is the same list the command later writes, so Fill mutates the shared groups' Mark
        /// values directly.
        /// </summary>
        private readonly List<ColumnGroup> _groups;
        private System.Windows.Forms.TextBox _txtPrefix, _txtStart;
        private ListView _list;
        public string Prefix { get; private set; }
        public int StartNumber { get; private set; }
        public ColumnGroupingForm(List<ColumnGroup> groups, string scope, int count)
        {
            _groups = groups;
            FlowLayoutPanel p = UiKit.SetupForm(this, "PelraRel — Колонналарни гуруҳлаш", 640);
            p.Controls.Add(UiKit.Hint(scope + " " + count + " та колонна → " + groups.Count + " та гуруҳ. Тури, кесими, баландлиги ва арматураси бир хил колонналар бир гуруҳга тушади.", 640));
            TableLayoutPanel gp = UiKit.Group(p, "Марка", 4, 640);
            gp.Controls.Add(UiKit.Lbl("Префикс"), 0, 0); _txtPrefix = UiKit.Txt("Км-", 80); gp.Controls.Add(_txtPrefix, 1, 0);
            gp.Controls.Add(UiKit.Lbl("Бошланғич рақам"), 2, 0); _txtStart = UiKit.Num("1", 60); gp.Controls.Add(_txtStart, 3, 0);
            _list = new ListView { View = System.Windows.Forms.View.Details, FullRowSelect = true, GridLines = true, Width = 640, Height = 260 };
            _list.Columns.Add("Марка", 70); _list.Columns.Add("Сони", 50, System.Windows.Forms.HorizontalAlignment.Right); _list.Columns.Add("Кесим, мм", 90); _list.Columns.Add("Баландлик, мм", 90, System.Windows.Forms.HorizontalAlignment.Right); _list.Columns.Add("Арматура", 330);
            p.Controls.Add(_list);
            // Every edit to the prefix or start number re-runs Fill, keeping the preview marks in
            // sync with the text boxes.
            _txtPrefix.TextChanged += (s, e) => Fill(); _txtStart.TextChanged += (s, e) => Fill();
            Fill();
            // The OK callback stores the values the command reads after ShowDialog returns. Prefix
            // falls back to an empty string, and the start number goes through UiKit.ReadInt.
            UiKit.Buttons(this, p, "Марка бериш", () => { Prefix = _txtPrefix.Text ?? string.Empty; StartNumber = UiKit.ReadInt(_txtStart, "Бошланғич рақам", 0); return true; }, 640);
        }
        private void Fill()
        {
            // Text that is not a valid integer previews as starting from 1. This affects only the
            // preview, not StartNumber.
            int start; if (!int.TryParse(_txtStart.Text, out start)) start = 1;
            ColumnGroupingCommand.AssignMarks(_groups, _txtPrefix.Text ?? string.Empty, start);
            // BeginUpdate/EndUpdate suspend redrawing while the list is cleared and refilled on
            // each keystroke.
            _list.BeginUpdate(); _list.Items.Clear();
            foreach (ColumnGroup g in _groups)
            { ListViewItem it = new ListViewItem(g.Mark); it.SubItems.Add(g.Columns.Count.ToString()); it.SubItems.Add(g.Section); it.SubItems.Add(g.HeightMm.ToString("0")); it.SubItems.Add(g.RebarSummary); _list.Items.Add(it); }
            _list.EndUpdate();
        }
    }

    [Transaction(TransactionMode.Manual)]
    public class RebarColorByDiameterCommand : IExternalCommand
    {
        /// <summary>
        /// The diameter, role and clear commands differ only in the RebarColorMode passed to the
        /// shared service, after the same licence check.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements) { if (!LicenseGuard.Demand(GetType())) return Result.Cancelled; return RebarColorService.Run(commandData.Application.ActiveUIDocument, RebarColorMode.Diameter, ref message); }
    }
    [Transaction(TransactionMode.Manual)]
    public class RebarColorByRoleCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements) { if (!LicenseGuard.Demand(GetType())) return Result.Cancelled; return RebarColorService.Run(commandData.Application.ActiveUIDocument, RebarColorMode.Role, ref message); }
    }
    [Transaction(TransactionMode.Manual)]
    public class RebarColorClearCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements) { if (!LicenseGuard.Demand(GetType())) return Result.Cancelled; return RebarColorService.Run(commandData.Application.ActiveUIDocument, RebarColorMode.Clear, ref message); }
    }
}
