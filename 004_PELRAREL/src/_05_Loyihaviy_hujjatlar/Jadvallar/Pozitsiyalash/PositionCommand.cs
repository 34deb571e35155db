/*
 * Assigns position marks to the rebar listed in the active rebar schedule. PositionCommand checks
 * the license and the active view, asks PositionForm for a start number, and hands the document,
 * schedule and number to PositionService. The service reads each schedule body row as joined text
 * and takes a unit mass from it. It pairs each row with the unused rebar whose diameter-derived
 * mass is closest, then writes prefix-plus-counter values into a string parameter inside one
 * transaction. PositionDiagnosticService reads the same schedule but only reports each row's
 * diameter and grade against every rebar, in a read-only text window.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using System.ComponentModel;
using System.Drawing;
using System.Text.RegularExpressions;

namespace PelraRel._05_Loyihaviy_hujjatlar.Jadvallar.Pozitsiyalash
{
    [Transaction(TransactionMode.Manual)]
    public class PositionCommand : IExternalCommand
    {
        /// <summary>
        /// Entry point called by Revit. The license check runs before anything else. Any exception
        /// from ExecuteCore is sent to the crash reporter and rethrown, while Revit's own
        /// OperationCanceledException passes through unreported.
        /// </summary>
        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            if (!PelraRel.Core.Licensing.LicenseGuard.Demand(GetType()))
                return Result.Cancelled;

            try
            {
                return ExecuteCore(commandData, ref message, elements);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { throw; }
            catch (System.Exception ex)
            {
                PelraRel.Core.Feedback.CrashReporter.Report(
                    nameof(PositionCommand), ex, "command", false);
                throw;
            }
        }

        /// <summary>
        /// Needs an open document whose active view is a schedule; otherwise it cancels without
        /// changing anything, showing a warning only when the view is not a schedule. The form is
        /// disposed when this method returns, after the service has run.
        /// </summary>
        private Result ExecuteCore(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            if (uidoc == null)
                return Result.Cancelled;

            Document doc = uidoc.Document;
            ViewSchedule schedule = doc.ActiveView as ViewSchedule;
            if (schedule == null)
            {
                PelraRel.Core.Localization.LTaskDialog.Show(
                    "PelraRel",
                    "Аввало арматура спецификациясини очинг.");
                return Result.Cancelled;
            }

            using (var form = new PositionForm())
            {
                if (form.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                    return Result.Cancelled;

                // StartNumber is read only after the dialog returned OK, which only the validating
                // button handler sets, so the value is 1 or greater.
                var service = new PositionService(doc, schedule, form.StartNumber);
                return service.Execute(ref message);
            }
        }
    }
    /// <summary>
    /// Read-only report that pairs schedule rows with rebar by diameter and grade text; it opens no
    /// transaction and changes nothing in the model.
    /// </summary>
    public class PositionDiagnosticService
    {
        /// <summary>
        /// One non-blank schedule body row. Diameter comes from the number after a Ø sign and Grade
        /// from the fixed grade list, giving 0 or an empty string when absent.
        /// </summary>
        private class ScheduleRow
        {
            public int RowIndex { get; set; }
            public string Prefix { get; set; }
            public double Diameter { get; set; }
            public string Grade { get; set; }
            public string FullText { get; set; }
        }
        private readonly Document _doc;
        private readonly ViewSchedule _schedule;

        public PositionDiagnosticService(Document doc, ViewSchedule schedule)
        {
            _doc = doc;
            _schedule = schedule;
        }

        /// <summary>
        /// The whole report is built before the window appears, so the schedule and all rebar are
        /// read first. The window blocks until it is closed with the button or the frame.
        /// </summary>
        public void Show()
        {
            string result = Execute();

            var form = new System.Windows.Forms.Form();
            form.Text = "PelraRel - Позиция диагностика";
            form.Width = 900;
            form.Height = 700;
            form.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;

            var text = new System.Windows.Forms.TextBox();
            text.Multiline = true;
            text.ReadOnly = true;
            text.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            text.Dock = System.Windows.Forms.DockStyle.Fill;
            text.Font = new System.Drawing.Font("Segoe UI", 10);
            text.Text = result;

            var btn = new System.Windows.Forms.Button();
            btn.Text = "Закрыть";
            btn.Dock = System.Windows.Forms.DockStyle.Bottom;
            btn.Height = 35;
            btn.Click += (s, e) => form.Close();

            form.Controls.Add(text);
            form.Controls.Add(btn);
            form.ShowDialog();
        }

        private string Execute()
        {
            var sb = new StringBuilder();

            sb.AppendLine("Schedule: " + _schedule.Name);
            sb.AppendLine();

            var rows = ReadScheduleRows();

            sb.AppendLine("=== SCHEDULE BODY ROWS ===");
            sb.AppendLine("Rows: " + rows.Count);
            sb.AppendLine();

            foreach (var row in rows)
            {
                sb.AppendLine($"--- ROW {row.RowIndex} ---");
                sb.AppendLine("Prefix: [" + row.Prefix + "]");
                sb.AppendLine("Diameter: [" + row.Diameter.ToString(CultureInfo.InvariantCulture) + "]");
                sb.AppendLine("Grade: [" + row.Grade + "]");
                sb.AppendLine("FullText: [" + row.FullText + "]");
                sb.AppendLine();
            }

            // Unlike PositionService, this collects every Rebar in the document, not only those
            // shown in the schedule view.
            var rebars = new FilteredElementCollector(_doc)
                .OfClass(typeof(Rebar))
                .Cast<Rebar>()
                .ToList();

            sb.AppendLine("=== REBAR ===");
            sb.AppendLine("Rebar count: " + rebars.Count);
            sb.AppendLine();

            foreach (Rebar rebar in rebars)
            {
                Element typeElement = _doc.GetElement(
                    rebar.GetTypeId());

                RebarBarType barType = typeElement as RebarBarType;

                // Falls back from the bar type's name to the name of whatever element the type id
                // resolves to, then to an empty string, so grade extraction never receives null.
                string barTypeName =
                    barType?.Name
                    ?? typeElement?.Name
                    ?? "";

                double diameter = GetDiameter(barType);
                string grade = GetGrade(barTypeName);

                sb.AppendLine("--- Rebar " + rebar.Id.Value + " ---");
                sb.AppendLine("Type Name: [" + barTypeName + "]");
                sb.AppendLine("Diameter: [" + diameter.ToString(CultureInfo.InvariantCulture) + "]");
                sb.AppendLine("Grade: [" + grade + "]");

                // A row is a candidate when its parsed diameter is within 0.001 mm of the bar's
                // nominal diameter and the grades match ignoring case. Rows without a Ø sign have
                // diameter 0 and match only bars whose diameter also came out as 0.
                var candidates = rows
                    .Where(x =>
                        Math.Abs(x.Diameter - diameter) < 0.001 &&
                        string.Equals(x.Grade, grade, StringComparison.OrdinalIgnoreCase))
                    .ToList();

                sb.AppendLine("Match candidates: " + candidates.Count);

                foreach (var c in candidates)
                {
                    sb.AppendLine(
                        $"  Row {c.RowIndex} Prefix=[{c.Prefix}] Ø{c.Diameter} {c.Grade}");
                }

                sb.AppendLine();
            }

            return sb.ToString();
        }

        /// <summary>
        /// Keeps every body row that has any text, whatever its content, and drops only rows whose
        /// joined cells are blank.
        /// </summary>
        private List<ScheduleRow> ReadScheduleRows()
        {
            var result = new List<ScheduleRow>();

            TableSectionData body = _schedule
                .GetTableData()
                .GetSectionData(SectionType.Body);

            for (int row = body.FirstRowNumber;
                 row <= body.LastRowNumber;
                 row++)
            {
                string fullText = ReadRowText(body, row);

                if (string.IsNullOrWhiteSpace(fullText))
                    continue;

                // The prefix is the raw text of column index 0, not of FirstColumnNumber; an
                // unreadable cell gives an empty string.
                string prefix = GetCellText(body, row, 0);

                double diameter = ParseDiameter(fullText);
                string grade = ExtractGrade(fullText);

                result.Add(new ScheduleRow
                {
                    RowIndex = row,
                    Prefix = prefix,
                    Diameter = diameter,
                    Grade = grade,
                    FullText = fullText
                });
            }

            return result;
        }

        /// <summary>
        /// Joins the trimmed non-blank cells of one row with single spaces; for example, cells
        /// "Г1", "" and " Ø12 " give "Г1 Ø12".
        /// </summary>
        private string ReadRowText(TableSectionData body, int row)
        {
            var sb = new StringBuilder();

            for (int col = body.FirstColumnNumber;
                 col <= body.LastColumnNumber;
                 col++)
            {
                string txt = GetCellText(body, row, col);

                if (!string.IsNullOrWhiteSpace(txt))
                {
                    if (sb.Length > 0)
                        sb.Append(" ");

                    sb.Append(txt.Trim());
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Any exception from the API cell read is swallowed and treated as an empty cell, so one
        /// unreadable cell does not stop the row scan.
        /// </summary>
        private string GetCellText(TableSectionData body, int row, int column)
        {
            try
            {
                return body.GetCellText(row, column) ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Converts the bar's nominal diameter from Revit internal units to millimetres, or returns
        /// 0 when the type is missing or the read throws.
        /// </summary>
        private double GetDiameter(RebarBarType barType)
        {
            if (barType == null)
                return 0;

            try
            {
                return UnitUtils.ConvertFromInternalUnits(
                    barType.BarNominalDiameter,
                    UnitTypeId.Millimeters);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Finds the first upper-case Ø, or a lower-case ø if there is none, and reads the number
        /// after it. Characters before the first digit are skipped, then digits, commas and dots
        /// are collected until the next other character. For example, "Ø 12,5мм" gives "12,5".
        /// </summary>
        private double ParseDiameter(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return 0;

            int idx = text.IndexOf('Ø');

            if (idx < 0)
                idx = text.IndexOf('ø');

            if (idx < 0)
                return 0;

            string sub = text.Substring(idx + 1);
            string num = "";

            foreach (char c in sub)
            {
                if (char.IsDigit(c) || c == ',' || c == '.')
                {
                    num += c;
                }
                else if (num.Length > 0)
                {
                    break;
                }
            }

            // A comma becomes a decimal point before parsing with the invariant culture, so "12,5"
            // becomes 12.5. Text such as "12.5.3" fails to parse and returns 0, as does a sign
            // with no digits after it.
            if (double.TryParse(
                num.Replace(',', '.'),
                NumberStyles.Any,
                CultureInfo.InvariantCulture,
                out double v))
            {
                return v;
            }

            return 0;
        }

        /// <summary>
        /// Returns the first entry of the fixed list that occurs anywhere in the upper-cased text,
        /// or an empty string. Because the search is by substring, list order decides when the text
        /// holds more than one grade.
        /// </summary>
        private string ExtractGrade(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return "";

            string u = text.ToUpperInvariant();

            string[] grades =
            {
                "A500",
                "A400",
                "A240",
                "A600",
                "B500",
                "B400"
            };

            foreach (string grade in grades)
            {
                if (u.Contains(grade))
                    return grade;
            }

            return "";
        }

        private string GetGrade(string typeName)
        {
            return ExtractGrade(typeName);
        }
    }
    /// <summary>
    /// Modal dialog asking for the first position number. StartNumber is set only when the entry
    /// parses as an integer of at least 1.
    /// </summary>
    public class PositionForm : PelraRel.Core.UI.PelrarelForm
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label lblStartNumber;
        private System.Windows.Forms.TextBox txtStartNumber;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Button btnPosition;

        public int StartNumber { get; private set; }

        /// <summary>
        /// The box starts at "1", so accepting without typing numbers from 1.
        /// </summary>
        public PositionForm()
        {
            InitializeComponent();
            this.txtStartNumber.Text = "1";
        }

        private void btnPosition_Click(object sender, EventArgs e)
        {
            int start;
            // Surrounding spaces are ignored. Zero, negatives, decimals and non-numeric text keep
            // the dialog open with a warning and return focus to the box.
            if (!int.TryParse(txtStartNumber.Text.Trim(), out start) || start < 1)
            {
                PelraRel.Core.Localization.LMessageBox.Show(
    "Бошланғич позиция 1 ёки ундан катта бўлиши керак.",
    "Позициялаш",
    MessageBoxButtons.OK,
    MessageBoxIcon.Warning);
                txtStartNumber.Focus();
                return;
            }

            StartNumber = start;
            DialogResult = System.Windows.Forms.DialogResult.OK;
            Close();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            DialogResult = System.Windows.Forms.DialogResult.Cancel;
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        private void InitializeComponent()
        {
            this.lblStartNumber = new System.Windows.Forms.Label();
            this.txtStartNumber = new System.Windows.Forms.TextBox();
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnPosition = new System.Windows.Forms.Button();

            this.SuspendLayout();

            this.lblStartNumber.AutoSize = true;
            this.lblStartNumber.Location = new System.Drawing.Point(15, 25);
            this.lblStartNumber.Name = "lblStartNumber";
            this.lblStartNumber.Size = new System.Drawing.Size(110, 13);
            this.lblStartNumber.TabIndex = 0;
            this.lblStartNumber.Text = "Бошланғич позиция:";

            this.txtStartNumber.Location = new System.Drawing.Point(129, 21);
            this.txtStartNumber.Name = "txtStartNumber";
            this.txtStartNumber.Size = new System.Drawing.Size(40, 20);
            this.txtStartNumber.TabIndex = 1;

            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(12, 63);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(110, 30);
            this.btnCancel.TabIndex = 2;
            this.btnCancel.Text = "Бекор қилиш";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);

            this.btnPosition.Location = new System.Drawing.Point(135, 63);
            this.btnPosition.Name = "btnPosition";
            this.btnPosition.Size = new System.Drawing.Size(110, 30);
            this.btnPosition.TabIndex = 3;
            this.btnPosition.Text = "Қўллаш";
            this.btnPosition.UseVisualStyleBackColor = true;
            this.btnPosition.Click += new System.EventHandler(this.btnPosition_Click);

            this.AcceptButton = this.btnPosition;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(260, 110);
            this.Controls.Add(this.btnPosition);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.txtStartNumber);
            this.Controls.Add(this.lblStartNumber);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "PositionForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Арматура позициялаш";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
    /// <summary>
    /// Rows are read and filtered, matched one-to-one to rebar by unit mass, and each matched rebar
    /// gets the next number of its row's prefix, in schedule row order.
    /// </summary>
    public class PositionService
    {
        /// <summary>
        /// String parameter that receives the mark. Rebar without it, with another storage type, or
        /// with it read-only are skipped.
        /// </summary>
        private const string PositionParameter = "ADSK_Позиция";
        private const string PrefixParameter = "ADSK_Деталь_Префикс";
        /// <summary>
        /// A schedule row kept for numbering. UnitMass is the second-to-last number in the row
        /// text, and 0 for "Д" rows.
        /// </summary>
        private class ScheduleRow
        {
            public int RowNumber { get; set; }
            public string Prefix { get; set; }
            public double UnitMass { get; set; }
            public string FullText { get; set; }
        }

        /// <summary>
        /// Pairs a row with its chosen rebar. Rebar is null for "Д" rows and for rows with no
        /// unused rebar within tolerance.
        /// </summary>
        private class RebarMatch
        {
            public ScheduleRow Row { get; set; }
            public Rebar Rebar { get; set; }
        }

        private readonly Document _doc;
        private readonly ViewSchedule _schedule;
        private readonly int _startNumber;

        public PositionService(Document doc, ViewSchedule schedule, int startNumber)
        {
            _doc = doc;
            _schedule = schedule;
            _startNumber = startNumber;
        }

        /// <summary>
        /// Errors in reading, matching or writing are caught here, shown to the user, and returned
        /// as Failed with the full exception text in message. A throw before Commit leaves the
        /// transaction uncommitted, so disposing it rolls the changes back.
        /// </summary>
        public Result Execute(ref string message)
        {
            try
            {
                List<ScheduleRow> rows = ReadScheduleRows();

                // Scoping the collector to the schedule's id limits the rebar to elements shown in
                // that schedule.
                List<Rebar> rebars = new FilteredElementCollector(_doc, _schedule.Id)
                    .OfClass(typeof(Rebar))
                    .Cast<Rebar>()
                    .ToList();

                // Either list being empty cancels before any transaction opens, so the model stays
                // untouched.
                if (rows.Count == 0)
                {
                    PelraRel.Core.Localization.LTaskDialog.Show(
                        "PelraRel",
                        "Schedule'да арматура қаторлари топилмади.");
                    return Result.Cancelled;
                }

                if (rebars.Count == 0)
                {
                    PelraRel.Core.Localization.LTaskDialog.Show(
                        "PelraRel",
                        "Schedule'да Rebar топилмади.");
                    return Result.Cancelled;
                }

                var matches = MatchRows(rows, rebars);

                // Keeps one counter per prefix, compared ignoring case, each starting at the
                // chosen start number. With start 1 and matched rows prefixed Г, Г and "", the
                // values written are Г1, Г2 and 1.
                var counters = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                int changed = 0;
                int skipped = 0;

                using (var t = new Transaction(_doc, "Арматураларга позиция бериш"))
                {
                    t.Start();

                    foreach (var match in matches)
                    {
                        // Unmatched rows and "Д" rows count as skipped and advance no counter, so
                        // numbering stays continuous across gaps.
                        if (match.Rebar == null)
                        {
                            skipped++;
                            continue;
                        }

                        // Д префиксли деталлар позиция олмайди
                        if (match.Row.Prefix == "Д")
                        {
                            skipped++;
                            continue;
                        }

                        Parameter posParam = match.Rebar.LookupParameter(PositionParameter);

                        if (posParam == null || posParam.StorageType != StorageType.String || posParam.IsReadOnly)
                        {
                            skipped++;
                            continue;
                        }

                        string prefix = match.Row.Prefix;

                        if (!counters.ContainsKey(prefix))
                            counters[prefix] = _startNumber;

                        int num = counters[prefix];
                        string value;

                        if (string.IsNullOrEmpty(prefix))
                            value = num.ToString();
                        else
                            value = prefix + num;

                        posParam.Set(value);

                        // The counter advances only after Set, so a skipped rebar leaves its
                        // number for the next one.
                        counters[prefix] = num + 1;
                        changed++;
                    }

                    // All writes are committed together once, after the loop.
                    t.Commit();
                }

                PelraRel.Core.Localization.LTaskDialog.Show("PelraRel - Арматура позициялаш",
                    "Позиция бериш якунланди.\n\n" +
                    $"Schedule қаторлари: {rows.Count}\n" +
                    $"Rebar: {rebars.Count}\n" +
                    $"Позиция берилди: {changed}\n" +
                    $"Ўтказиб юборилди: {skipped}");

                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = ex.ToString();
                PelraRel.Core.Localization.LTaskDialog.Show("PelraRel - Арматура позициялаш", ex.Message);
                return Result.Failed;
            }
        }

        /// <summary>
        /// Keeps a row only if its prefix is "Д" or its text yields a positive unit mass. Rows with
        /// fewer than three numbers or a zero mass are dropped and appear in no count except the
        /// summary's row total.
        /// </summary>
        private List<ScheduleRow> ReadScheduleRows()
        {
            var result = new List<ScheduleRow>();

            TableSectionData body = _schedule.GetTableData().GetSectionData(SectionType.Body);

            for (int row = body.FirstRowNumber;
                 row <= body.LastRowNumber;
                 row++)
            {
                string fullText = GetFullRowText(body, row);

                if (string.IsNullOrWhiteSpace(fullText))
                    continue;

                // The prefix is taken from the start of the whole joined row text, not from a
                // particular column.
                string prefix = GetPrefix(fullText);

                // Д префиксли деталлар учун масса текширилмайди
                if (prefix == "Д")
                {
                    result.Add(new ScheduleRow
                    {
                        RowNumber = row,
                        Prefix = "Д",
                        UnitMass = 0,
                        FullText = fullText
                    });

                    continue;
                }

                double mass = ExtractUnitMass(fullText);

                if (mass <= 0)
                    continue;

                result.Add(new ScheduleRow
                {
                    RowNumber = row,
                    Prefix = prefix,
                    UnitMass = mass,
                    FullText = fullText
                });
            }

            return result;
        }

        /// <summary>
        /// Greedy one-to-one matching in schedule row order: each row takes the closest unused
        /// rebar. An earlier row can therefore claim a bar that would have fitted a later row
        /// better.
        /// </summary>
        private List<RebarMatch> MatchRows(
            List<ScheduleRow> rows,
            List<Rebar> rebars)
        {
            var matches = new List<RebarMatch>();
            // Ids of rebar already given to a row, so each rebar is matched at most once.
            var used = new HashSet<ElementId>();

            foreach (var row in rows)
            {
                // Д префиксли қаторларга арматура бириктирилмайди
                if (row.Prefix == "Д")
                {
                    matches.Add(new RebarMatch
                    {
                        Row = row,
                        Rebar = null
                    });

                    continue;
                }

                Rebar rebar = FindRebar(row, rebars, used);

                if (rebar != null)
                    used.Add(rebar.Id);

                matches.Add(new RebarMatch
                {
                    Row = row,
                    Rebar = rebar
                });
            }

            return matches;
        }

        /// <summary>
        /// Scans all unused rebar with a positive computed mass for the smallest absolute
        /// difference from the row's mass. On ties the first bar found wins, because the comparison
        /// is strict.
        /// </summary>
        private Rebar FindRebar(
            ScheduleRow row,
            List<Rebar> rebars,
            HashSet<ElementId> used)
        {
            Rebar best = null;
            double bestDiff = double.MaxValue;

            foreach (var rebar in rebars)
            {
                if (used.Contains(rebar.Id))
                    continue;

                double rebarMass = GetRebarUnitMass(rebar);

                if (rebarMass <= 0)
                    continue;

                double diff = Math.Abs(
                    row.UnitMass - rebarMass);

                if (diff < bestDiff)
                {
                    bestDiff = diff;
                    best = rebar;
                }
            }

            if (best == null)
                return null;

            // Расписание вазнига яқин масофалар учун рухсат
            const double tolerance = 0.08;

            // For example, a row mass of 0.888 against a 12 mm bar at 144/162 ≈ 0.889 differs by
            // 0.001 and matches. A 10 mm bar at about 0.617 differs by 0.271 and is rejected.
            if (bestDiff > tolerance)
                return null;

            return best;
        }
        /// <summary>
        /// Uses only the bar type's nominal diameter; a 16 mm bar gives 256/162 ≈ 1.58. A missing
        /// type or a non-positive diameter gives 0, which FindRebar skips.
        /// </summary>
        private double GetRebarUnitMass(Rebar rebar)
        {
            RebarBarType type = _doc.GetElement(rebar.GetTypeId()) as RebarBarType;
            if (type == null)
                return 0;

            double dMm = UnitUtils.ConvertFromInternalUnits(
                type.BarNominalDiameter, UnitTypeId.Millimeters);

            if (dMm <= 0)
                return 0;

            // Пўлат зичлиги ρ = 7850 кг/м³.
            // 1 метр пўлат стержен оғирлиги:
            // m = (π/4) · (d[мм]/1000)² · 1м · 7850 ≈ d² / 162.
            return (dMm * dMm) / 162.0;
        }


        /// <summary>
        /// For "Г 1 Ø12 A500 2,5 0,888 2,22" the numbers are 1, 12, 500, 2.5, 0.888 and 2.22, so
        /// 0.888 is returned. Digits inside tokens such as A500 also count as numbers.
        /// </summary>
        private double ExtractUnitMass(string text)
        {
            List<double> numbers = ExtractNumbers(text);

            if (numbers.Count < 3)
                return 0;

            // Охиридан иккинчи сон масса сифатида олинади
            return numbers[numbers.Count - 2];
        }

        private List<double> ExtractNumbers(string text)
        {
            var result = new List<double>();

            // Matches unsigned integers, or decimals with one dot or comma. Minus signs are not
            // captured, so "-5" reads as 5.
            var matches = Regex.Matches(text, @"\d+(?:[.,]\d+)?");

            foreach (Match m in matches)
            {
                string value = m.Value.Replace(',', '.');

                if (double.TryParse(
                    value,
                    NumberStyles.Any,
                    CultureInfo.InvariantCulture,
                    out double d))
                {
                    result.Add(d);
                }
            }

            return result;
        }

        /// <summary>
        /// Joins trimmed non-blank cells with single spaces, the same way the diagnostic
        /// ReadRowText does.
        /// </summary>
        private string GetFullRowText(TableSectionData body, int row)
        {
            StringBuilder sb = new StringBuilder();

            for (int col = body.FirstColumnNumber;
                 col <= body.LastColumnNumber;
                 col++)
            {
                string value = GetCellText(body, row, col);

                if (!string.IsNullOrWhiteSpace(value))
                {
                    if (sb.Length > 0)
                        sb.Append(" ");

                    sb.Append(value.Trim());
                }
            }

            return sb.ToString();
        }

        private string GetCellText(TableSectionData body, int row, int column)
        {
            try
            {
                return body.GetCellText(row, column) ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Only the first character after trimming and upper-casing is checked, so any text
        /// starting with Г or Д, including a word, gets that prefix. Every other start gives an
        /// empty prefix.
        /// </summary>
        private string GetPrefix(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return "";

            string t = text.Trim().ToUpperInvariant();

            if (t.StartsWith("Г ")) return "Г";
            if (t.StartsWith("Г")) return "Г";
            if (t.StartsWith("Д ")) return "Д";
            if (t.StartsWith("Д")) return "Д";

            return "";
        }
    }
}
