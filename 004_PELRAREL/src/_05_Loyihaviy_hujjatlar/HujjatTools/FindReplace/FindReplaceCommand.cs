/*
 * Runs a document-wide find-and-replace over sheet names, view names, text note text, room names
 * and one named string parameter. Execute opens FindReplaceForm and passes it a callback to Find,
 * so each search in the dialog scans the document and returns FrMatch rows holding the element id,
 * a location label, and the old and new text. Once the user confirms, Execute writes the chosen
 * rows inside one transaction, counts successes and failures row by row, and shows the totals.
 * FrSettings carries the dialog's options into Find, and FrMatch carries results, plus the user's
 * Apply choice, back out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelraRel._05_Loyihaviy_hujjatlar.HujjatTools.Common;
using PelraRel.Core.Feedback;
using PelraRel.Core.Localization;
using PelraRel.Core.Licensing;
using View = Autodesk.Revit.DB.View;

namespace PelraRel._05_Loyihaviy_hujjatlar.HujjatTools.FindReplace
{
    /// <summary>
    /// Қидириш ва алмаштириш — лист/кўриниш номи, Text матни, хона номи, тўлиқ параметр.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class FindReplaceCommand : IExternalCommand
    {
        private const string Title = "PelraRel - Қидириш ва алмаштириш";
        /// <summary>
        /// Caps how many matches Find collects; the per-match helper and the parameter scan both
        /// stop adding once the list reaches this size.
        /// </summary>
        private const int Limit = 5000;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!LicenseGuard.Demand(GetType())) return Result.Cancelled;
            try
            {
                UIDocument uidoc = commandData.Application.ActiveUIDocument;
                if (uidoc == null) return Result.Cancelled;
                Document doc = uidoc.Document;

                List<FrMatch> toApply;
                // The lambda captures doc, so the form can re-run Find on every search without
                // holding the document itself.
                using (var form = new FindReplaceForm(s => Find(doc, s)))
                {
                    if (form.ShowDialog() != DialogResult.OK) return Result.Cancelled;
                    // Only rows the user left ticked are in this list, and the FrMatch objects
                    // stay usable after the form is disposed.
                    toApply = form.ToApply;
                }

                int changed = 0, failed = 0;
                var reasons = new List<string>();
                // All edits share this single transaction, so they are committed together under
                // one name.
                using (var tr = new Transaction(doc, "PelraRel — Қидириш ва алмаштириш"))
                {
                    tr.Start();
                    foreach (FrMatch m in toApply)
                    {
                        // Tag holds the ElementId stored by Find; if the element no longer
                        // resolves, GetElement returns null and the row counts as a failure.
                        Element e = doc.GetElement((ElementId)m.Tag);
                        if (e == null) { failed++; continue; }
                        try
                        {
                            bool ok;
                            switch (m.Target)
                            {
                                // Sheets are views too, so both name targets use the same cast and
                                // Name setter; a rejected name throws and is counted in the catch
                                // below.
                                case FrTarget.SheetName:
                                case FrTarget.ViewName:
                                    ((View)e).Name = m.NewText; ok = true; break;
                                case FrTarget.TextNote:
                                    ((TextNote)e).Text = m.NewText; ok = true; break;
                                case FrTarget.RoomName:
                                    Parameter rp = e.get_Parameter(BuiltInParameter.ROOM_NAME);
                                    // The room name is written only when the parameter exists and
                                    // is writable, and a false result from Set also counts as a
                                    // failure.
                                    ok = rp != null && !rp.IsReadOnly && rp.Set(m.NewText); break;
                                default:
                                    // For parameter rows Where is built as "category id | name",
                                    // so the text after the last bar is the parameter name, e.g.
                                    // "Walls 12345 | Comments" gives "Comments".
                                    string pname = m.Where.Split('|').Last().Trim();
                                    ok = HujjatRevitHelper.SetText(e, pname, m.NewText); break;
                            }
                            if (ok) changed++; else failed++;
                        }
                        catch (Exception ex)
                        {
                            failed++;
                            // Only the first five exception messages are kept so the summary stays
                            // short; later failures still raise the count.
                            if (reasons.Count < 5) reasons.Add(m.OldText + " → " + ex.Message);
                        }
                    }
                    // Commit runs even when some rows failed, so the successful changes are kept.
                    tr.Commit();
                }

                var sb = new System.Text.StringBuilder();
                sb.AppendLine("Тайёр.");
                sb.AppendLine("Алмаштирилди: " + changed);
                if (failed > 0)
                {
                    sb.AppendLine("Бўлмади: " + failed + " (масалан, шу номли кўриниш аллақачон бор)");
                    foreach (string r in reasons) sb.AppendLine("  " + r);
                }
                LTaskDialog.Show(Title, sb.ToString().TrimEnd());
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                ErrorReporter.Show(Title, ex);
                return Result.Failed;
            }
        }

        /// <summary>
        /// Builds the candidate list for the chosen targets without changing the document, and
        /// returns an empty list when the search text is empty.
        /// </summary>
        private static List<FrMatch> Find(Document doc, FrSettings s)
        {
            var result = new List<FrMatch>();
            if (string.IsNullOrEmpty(s.Find)) return result;

            // Escape makes the search text literal, so "A.1" matches only "A.1" and not "AB1";
            // MatchCase picks case-sensitive or case-insensitive matching.
            var rx = new Regex(Regex.Escape(s.Find), s.MatchCase ? RegexOptions.None : RegexOptions.IgnoreCase);
            string repl = s.Replace ?? "";
            // The evaluator returns repl unchanged, so text such as "$1" in the replacement is
            // inserted literally rather than read as a group reference.
            Func<string, string> apply = t => rx.Replace(t, m => repl);

            Action<FrTarget, Element, string, string> add = (target, e, where, text) =>
            {
                if (result.Count >= Limit || string.IsNullOrEmpty(text) || !rx.IsMatch(text)) return;
                string replaced = apply(text);
                // A case-insensitive replace can leave the text the same, e.g. find "abc", replace
                // "abc" on "abc", so the row is dropped, while "ABC" becomes "abc" and is kept.
                if (replaced == text) return;
                result.Add(new FrMatch { Target = target, Tag = e.Id, Where = where, OldText = text, NewText = replaced });
            };

            if (s.SheetNames)
                foreach (ViewSheet vs in new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>())
                    add(FrTarget.SheetName, vs, "Лист " + vs.SheetNumber, vs.Name);

            if (s.ViewNames)
                foreach (View v in new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>())
                {
                    // Skips sheets, which the sheet option covers, as well as templates and
                    // browser, internal and undefined view types.
                    if (v is ViewSheet || v.IsTemplate || v.ViewType == ViewType.ProjectBrowser
                        || v.ViewType == ViewType.SystemBrowser || v.ViewType == ViewType.Internal || v.ViewType == ViewType.Undefined)
                        continue;
                    add(FrTarget.ViewName, v, HujjatRevitHelper.ViewTypeText(v.ViewType), v.Name);
                }

            if (s.TextNotes)
                foreach (TextNote tn in new FilteredElementCollector(doc).OfClass(typeof(TextNote)).Cast<TextNote>())
                    add(FrTarget.TextNote, tn, ViewName(doc, tn.OwnerViewId), tn.Text);

            if (s.RoomNames)
                foreach (Element r in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType())
                {
                    Parameter np = r.get_Parameter(BuiltInParameter.ROOM_NAME);
                    var num = r.get_Parameter(BuiltInParameter.ROOM_NUMBER);
                    // Rooms without a name parameter are skipped, and a missing number parameter
                    // leaves the label as "Хона " with no number.
                    if (np != null) add(FrTarget.RoomName, r, "Хона " + (num != null ? num.AsString() : ""), np.AsString());
                }

            if (!string.IsNullOrWhiteSpace(s.ParamName))
                foreach (Element e in new FilteredElementCollector(doc).WhereElementIsNotElementType())
                {
                    if (result.Count >= Limit) break;
                    IList<Parameter> ps;
                    // Elements whose parameter lookup throws are skipped and the scan moves on.
                    try { ps = e.GetParameters(s.ParamName); } catch { continue; }
                    if (ps == null) continue;
                    foreach (Parameter p in ps)
                    {
                        if (p == null || p.IsReadOnly || p.StorageType != StorageType.String) continue;
                        string cat = e.Category != null ? e.Category.Name : e.GetType().Name;
                        add(FrTarget.Parameter, e, cat + " " + e.Id + " | " + s.ParamName, p.AsString());
                        // Only the first writable string parameter of that name is tried on each
                        // element, even when its value does not match.
                        break;
                    }
                }
            return result;
        }

        private static string ViewName(Document doc, ElementId id)
        {
            View v = doc.GetElement(id) as View;
            return v != null ? v.Name : "";
        }
    }

    /// <summary>
    /// Options passed from the form to Find; a null or whitespace ParamName turns the parameter
    /// scan off.
    /// </summary>
    public sealed class FrSettings
    {
        public string Find { get; set; }
        public string Replace { get; set; }
        public bool MatchCase { get; set; }
        public bool SheetNames { get; set; }
        public bool ViewNames { get; set; }
        public bool TextNotes { get; set; }
        public bool RoomNames { get; set; }
        public string ParamName { get; set; }
    }

    public sealed class FrMatch
    {
        public FrTarget Target { get; set; }
        /// <summary>
        /// Boxed ElementId that Execute casts back to look the element up again.
        /// </summary>
        public object Tag { get; set; } /* ElementId */
        public string Where { get; set; }
        public string OldText { get; set; }
        public string NewText { get; set; }
        /// <summary>
        /// Set by the form's grid checkbox; only matches with this flag set reach Execute.
        /// </summary>
        public bool Apply { get; set; }

        /// <summary>
        /// Label for the grid's type column; Parameter and any other target fall through to the
        /// default.
        /// </summary>
        public string TargetText
        {
            get
            {
                switch (Target)
                {
                    case FrTarget.SheetName: return "Лист номи";
                    case FrTarget.ViewName: return "Кўриниш номи";
                    case FrTarget.TextNote: return "Матн";
                    case FrTarget.RoomName: return "Хона номи";
                    default: return "Параметр";
                }
            }
        }
    }
}
