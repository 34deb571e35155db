/*
 * Computes finish areas for each room in a Revit project and can build a finish schedule from
 * them, started either from a modal dialog or from a non-interactive entry point. Both Execute and
 * RunForAgent first count rooms with a positive area and stop when there are none. They then fill
 * a VedOtdelkiSettings and pass it to Build. Build runs parameter setup, calculation and schedule
 * creation on one VedOtdelkiService inside a transaction group. The warnings the service collects
 * are read afterwards to build the report text.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelraRel.Core.Feedback;
using PelraRel.Core.Licensing;
using PelraRel.Core.Localization;
using PelraRel.Core.UI;
using PelraRel._05_Loyihaviy_hujjatlar.HujjatTools.Common;
using System;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace PelraRel._05_Loyihaviy_hujjatlar.HujjatTools.VedomostOtdelki
{
    /// <summary>PelraRel — Ведомость отделки помещений.
    /// Хоналар (Room) бўйича девор, шип, пол майдонлари ва плинтус узунлиги ҳисоблаб,
    /// PelraRel параметрлари тўлдирилади ва жадвал яратилади.</summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class VedOtdelkiCommand : IExternalCommand
    {
        const string Title = "PelraRel - Ведомость отделки";

        /// <summary>
        /// Returns Failed when the license check fails, no document is active, the document is a
        /// family, no room has area, Build reports an error, or an exception escapes. Returns
        /// Cancelled only when the dialog closes without OK.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!LicenseGuard.Demand(GetType())) return Result.Failed;
            try
            {
                var uidoc = commandData.Application.ActiveUIDocument;
                if (uidoc == null) return Result.Failed;
                var doc = uidoc.Document;
                if (doc.IsFamilyDocument)
                { LTaskDialog.Show(Title, "Бу буйруқ лойиҳа файлида ишлайди."); return Result.Failed; }

                // Only rooms whose area is above 0.000001 in internal units are counted, the same
                // threshold RunForAgent uses. The count is shown in the dialog.
                int roomCount = 0;
                foreach (Element r in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType())
                {
                    Parameter ap = r.get_Parameter(BuiltInParameter.ROOM_AREA);
                    if (ap != null && ap.AsDouble() > 0.000001) roomCount++;
                }
                if (roomCount == 0)
                { LTaskDialog.Show(Title, "Лойиҳада жойлаштирилган хона (Room) йўқ."); return Result.Failed; }

                VedOtdelkiSettings s;
                // The default name comes from HujjatRevitHelper.UniqueScheduleName. The form is
                // disposed when the block ends, so Settings is copied out before that.
                using (var form = new VedOtdelkiForm(roomCount, HujjatRevitHelper.UniqueScheduleName(doc, "PelraRel_Ведомость отделки помещений")))
                {
                    if (form.ShowDialog() != DialogResult.OK) return Result.Cancelled;
                    s = form.Settings;
                }

                var svc = new VedOtdelkiService(doc, commandData.Application.Application);
                int done; ViewSchedule vs;
                // Build returns null on success and a message on failure. Use done and vs only
                // when it returns null.
                var err = Build(doc, svc, s, out done, out vs);
                if (err != null)
                {
                    LTaskDialog.Show(Title, err);
                    return Result.Failed;
                }
                if (vs != null)
                { try { uidoc.ActiveView = vs; } catch { } }

                var b = new StringBuilder();
                b.AppendLine("Тайёр.");
                b.AppendLine("Ҳисобланган хоналар: " + done);
                if (vs != null) b.AppendLine("Жадвал: " + vs.Name);
                // Each service warning goes on its own line after the counts.
                foreach (var w in svc.Warnings) b.AppendLine(w);
                b.AppendLine();
                b.AppendLine("Отделка турлари бўш бўлса, хоналарнинг «Отделка потолка/стен/пола/основания» параметрларини тўлдиринг — жадвал ўзи янгиланади.");
                LTaskDialog.Show(Title, b.ToString().TrimEnd());
                return Result.Succeeded;
            }
            catch (Exception ex)
            { message = ex.Message; ErrorReporter.Show(Title, ex); return Result.Failed; }
        }

        /// <summary>
        /// The order matters: parameters must exist before Calculate writes to them. If
        /// EnsureParameters fails, both the inner transaction and the group are rolled back, so the
        /// model is left unchanged. The service warnings, joined by newlines, become the error
        /// text, or a fixed message when there are none.
        /// </summary>
        internal static string Build(Document doc, VedOtdelkiService svc, VedOtdelkiSettings s, out int done, out ViewSchedule vs)
        {
            done = 0; vs = null;
            using (var grp = new TransactionGroup(doc, "PelraRel — Ведомость отделки"))
            {
                // The group wraps up to three transactions. Assimilate at the end merges them into
                // a single undo entry.
                grp.Start();
                using (var t = new Transaction(doc, "PelraRel — отделка параметрлари"))
                {
                    t.Start();
                    if (!svc.EnsureParameters())
                    {
                        t.RollBack(); grp.RollBack();
                        return svc.Warnings.Count > 0 ? string.Join("\n", svc.Warnings) : "PelraRel параметрларини яратиб бўлмади.";
                    }
                    t.Commit();
                }
                using (var t = new Transaction(doc, "PelraRel — отделка ҳисоби"))
                {
                    t.Start();
                    // done gets the count returned by Calculate. It is reported as the number of
                    // rooms calculated.
                    done = svc.Calculate(s);
                    t.Commit();
                }
                // When CreateSchedule is false, vs stays null, and callers then skip activating or
                // naming a schedule.
                if (s.CreateSchedule)
                {
                    using (var t = new Transaction(doc, "PelraRel — ведомость отделки жадвали"))
                    {
                        t.Start();
                        vs = svc.CreateSchedule(s);
                        t.Commit();
                    }
                }
                grp.Assimilate();
            }
            return null;
        }

        /// <summary>
        /// Non-interactive counterpart of Execute. byLevel defaults to true, a null wallHeightMm
        /// becomes 0, openings are always subtracted and a schedule is always requested. On success
        /// the new schedule's id is added to created, which must be non-null whenever a schedule is
        /// made, and result holds a one-line summary. On failure result holds the reason and the
        /// method returns false.
        /// </summary>
        public static bool RunForAgent(Autodesk.Revit.ApplicationServices.Application app, Document doc,
            bool? byLevel, double? wallHeightMm, List<ElementId> created, out string result)
        {
            int roomCount = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms)
                .WhereElementIsNotElementType().Count(r => (r.get_Parameter(BuiltInParameter.ROOM_AREA)?.AsDouble() ?? 0) > 1e-6);
            if (roomCount == 0) { result = "жойлаштирилган хона йўқ — аввал create_rooms"; return false; }
            var s = new VedOtdelkiSettings
            { ByLevel = byLevel ?? true, WallHeightMm = wallHeightMm ?? 0, SubtractOpenings = true,
              CreateSchedule = true, ScheduleName = HujjatRevitHelper.UniqueScheduleName(doc, "PelraRel_Ведомость отделки помещений") };
            var svc = new VedOtdelkiService(doc, app);
            int done; ViewSchedule vs;
            var err = Build(doc, svc, s, out done, out vs);
            if (err != null) { result = err; return false; }
            if (vs != null) created.Add(vs.Id);
            // Only the first four warnings are included, joined by semicolons.
            result = done + " та хона ҳисобланди (шип/девор/пол майдони, плинтус)"
                   + (vs != null ? "; жадвал «" + vs.Name + "»" : "")
                   + (svc.Warnings.Count > 0 ? "; ⚠ " + string.Join("; ", svc.Warnings.Take(4)) : "")
                   + ". Отделка турлари бўш бўлса — хоналарнинг «Отделка потолка/стен/пола» параметрларини тўлдиринг (set_parameters).";
            return true;
        }
    }

    /// <summary>
    /// Dialog that collects VedOtdelkiSettings. Settings stays null unless OK is clicked, which is
    /// why Execute reads it only after DialogResult.OK.
    /// </summary>
    public sealed class VedOtdelkiForm : PelrarelForm
    {
        readonly CheckBox _byLevel, _subtract, _schedule;
        readonly NumericUpDown _height;
        readonly System.Windows.Forms.TextBox _name;

        public VedOtdelkiSettings Settings { get; private set; }

        public VedOtdelkiForm(int roomCount, string defaultName)
        {
            Text = "PelraRel — Ведомость отделки помещений";
            Width = 560; Height = 400;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 9f);

            Controls.Add(new Label { Text = "Хоналар бўйича отделка майдонлари ва ведомость", AutoSize = true, Font = new Font("Segoe UI", 11f, FontStyle.Bold), Location = new System.Drawing.Point(18, 14) });
            Controls.Add(new Label { Text = "Жойлаштирилган хоналар: " + roomCount, AutoSize = true, ForeColor = System.Drawing.Color.FromArgb(20, 90, 160), Location = new System.Drawing.Point(18, 44) });
            Controls.Add(new Label { Text = "Девор баландлиги, мм:", AutoSize = true, Location = new System.Drawing.Point(18, 82) });
            // Height is entered in millimetres, from 0 to 20000 in steps of 100. The label beside
            // it tells the user that 0 means each room's own height.
            _height = new NumericUpDown { Location = new System.Drawing.Point(190, 78), Size = new System.Drawing.Size(90, 26), Minimum = 0, Maximum = 20000, Increment = 100, Value = 0 };
            Controls.Add(_height);
            Controls.Add(new Label { Text = "(0 — ҳар бир хонанинг ўз баландлиги)", AutoSize = true, ForeColor = System.Drawing.Color.Gray, Location = new System.Drawing.Point(288, 82) });
            _subtract = new CheckBox { Text = "Девор майдонидан эшик ва дераза тешикларини айириш", AutoSize = true, Checked = true, Location = new System.Drawing.Point(18, 118) };
            Controls.Add(_subtract);
            _byLevel = new CheckBox { Text = "Жадвални қаватлар бўйича гуруҳлаш", AutoSize = true, Checked = true, Location = new System.Drawing.Point(18, 146) };
            Controls.Add(_byLevel);
            _schedule = new CheckBox { Text = "Жадвални яратиш", AutoSize = true, Checked = true, Location = new System.Drawing.Point(18, 174) };
            Controls.Add(_schedule);
            Controls.Add(new Label { Text = "Жадвал номи:", AutoSize = true, Location = new System.Drawing.Point(38, 206) });
            _name = new System.Windows.Forms.TextBox { Text = defaultName, Location = new System.Drawing.Point(140, 202), Size = new System.Drawing.Size(380, 26) };
            Controls.Add(_name);
            // The chained assignment enables or disables both the name box and the level grouping
            // box together with the schedule checkbox.
            _schedule.CheckedChanged += (_, __) => _name.Enabled = _byLevel.Enabled = _schedule.Checked;

            Controls.Add(new Label
            {
                AutoSize = false, Size = new System.Drawing.Size(510, 50), Location = new System.Drawing.Point(18, 240),
                ForeColor = System.Drawing.Color.Gray,
                Text = "Натижалар хонанинг PelraRel_Площадь_потолка/стен/пола ва PelraRel_Длина_плинтуса параметрларига ёзилади. Отделка турлари хонанинг «Отделка …» параметрларидан олинади."
            });

            var ok = new Button { Text = "Ҳисоблаш", Size = new System.Drawing.Size(120, 34), Location = new System.Drawing.Point(300, 306) };
            ok.Click += OnOk; Controls.Add(ok);
            // Cancel closes the dialog through its own DialogResult. OK has none and relies on
            // OnOk to set it.
            var cancel = new Button { Text = "Бекор", Size = new System.Drawing.Size(90, 34), Location = new System.Drawing.Point(430, 306), DialogResult = DialogResult.Cancel };
            Controls.Add(cancel);
            AcceptButton = ok; CancelButton = cancel;
        }

        /// <summary>
        /// A blank or whitespace-only name falls back to a fixed name that, unlike the default
        /// passed in, does not go through UniqueScheduleName. Other names are trimmed. The decimal
        /// spinner value is converted to double.
        /// </summary>
        void OnOk(object sender, EventArgs e)
        {
            Settings = new VedOtdelkiSettings
            {
                ByLevel = _byLevel.Checked, WallHeightMm = (double)_height.Value,
                SubtractOpenings = _subtract.Checked, CreateSchedule = _schedule.Checked,
                ScheduleName = string.IsNullOrWhiteSpace(_name.Text) ? "PelraRel_Ведомость отделки" : _name.Text.Trim()
            };
            DialogResult = DialogResult.OK; Close();
        }
    }
}
