/*
 * Builds, loads and places an elevation mark drawn as a generic annotation family: a V-shaped
 * pointer, a vertical stem and a horizontal shelf, with the values written in a separate text
 * note. Prepare runs first and returns a temporary .rfa path only when the project lacks the
 * family. It builds from a template if one is found, otherwise from a copy of a project annotation
 * family. Symbol then loads that file, deletes it and activates the symbol, and Place puts an
 * instance and the text at a point. Failures become warnings or are swallowed, so marks still get
 * text without a symbol.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace PelraRel._09_Arxitektura.EshikJadvali
{
    // Абсолют отметканинг ГОСТ 21.501 белгиси (аннотация оиласи):
    // учбурчак (2 мм) + ўтказгич (6 мм) + токча (14 мм); О нуқтаси — отметка.
    public static class EshikOtmetka
    {
        /// <summary>Аннотация оиласининг номи.</summary>
        public const string FamilyName = "PelraRel_Отметка_ГОСТ";
        /// <summary>
        /// Millimetres to internal feet: 1 mm is 1/304.8 ft, so the 6 mm stem is about 0.0197 ft.
        /// </summary>
        private const double Mm = 1.0 / 304.8;       // ички бирлик (фут)
        private const double StemMm = 6.0;           // ўтказгич (мм) — ГОСТ 21.501

        /// <summary>
        /// Лойиҳада бу оила йўқ бўлса — яратилган вақтинчалик .rfa файлининг
        /// йўлини қайтаради; бор бўлса ёки яратиб бўлмаса — null.
        /// </summary>
        public static string Prepare(Autodesk.Revit.DB.Document doc, List<string> warnings)
        {
            // A loaded family with this name means nothing needs building; Symbol will find it
            // directly.
            if (Find(doc) != null) return null;
            // The file is named after FamilyName because a family loaded from a file takes the
            // file's name, which lets Find match it afterwards.
            string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "PelraRel", FamilyName + ".rfa");
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            var diag = new List<string>();
            string tpl = Template(doc.Application);
            if (tpl != null)
            {
                try { Build(doc.Application.NewFamilyDocument(tpl), path); return path; }
                catch (Exception ex) { diag.Add("шаблон: " + ex.Message); }
            }
            else diag.Add("аннотация шаблони (.rft) топилмади");
            // Fallback route: the first editable, non-in-place Generic Annotations family is
            // opened as a family document, and Build clears and redraws it.
            var host = new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>()
                .FirstOrDefault(f => !f.IsInPlace && f.IsEditable && f.FamilyCategory != null
                                     && f.FamilyCategory.Id == new ElementId(BuiltInCategory.OST_GenericAnnotation));
            if (host != null)
            {
                try { Build(doc.EditFamily(host), path); return path; }
                catch (Exception ex) { diag.Add("«" + host.Name + "» асосида: " + ex.Message); }
            }
            else diag.Add("лойиҳада «Типовые аннотации» оиласи йўқ");
            // Reached only when both routes fail; the reasons are joined into one warning and null
            // sends callers to text-only marks.
            warnings.Add("Отметка белгиси оиласи яратилмади (" + string.Join("; ", diag) + ") — отметкалар матн билан.");
            return null;
        }

        /// <summary>
        /// Символ: лойиҳада ёки Prepare яратган вақтинчалик файлдан юкланади.
        /// Вақтинчалик файл кейин ўчирилади.
        /// </summary>
        public static FamilySymbol Symbol(Autodesk.Revit.DB.Document doc, string file, List<string> warnings)
        {
            FamilySymbol sym = Find(doc);
            if (sym == null && file != null && System.IO.File.Exists(file))
            {
                try { doc.LoadFamily(file, out _); sym = Find(doc); }
                catch (Exception ex) { warnings.Add("Отметка белгиси юкланмади: " + ex.Message); }
                try { System.IO.File.Delete(file); } catch { /* занятый файл — не страшно */ }
            }
            // An inactive symbol cannot be placed, so it is activated and the document regenerated
            // first.
            if (sym != null && !sym.IsActive) { sym.Activate(); doc.Regenerate(); }
            return sym;
        }

        private static FamilySymbol Find(Autodesk.Revit.DB.Document doc)
        {
            return new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                .FirstOrDefault(s => s.FamilyName == FamilyName);
        }

        /// <summary>
        /// Оила ҳужжатидаги эски элементларни ўчириб, ГОСТ белгисини чизади ва файлга сақлайди.
        /// </summary>
        private static void Build(Autodesk.Revit.DB.Document fd, string file)
        {
            // The family document is closed without saving in finally, even when no view exists or
            // SaveAs fails.
            try
            {
                // Browsers, templates and undefined views cannot host detail curves, so the first
                // real view is used.
                var v = new FilteredElementCollector(fd).OfClass(typeof(View)).Cast<View>()
                    .FirstOrDefault(x => !x.IsTemplate && x.ViewType != ViewType.Undefined && x.ViewType != ViewType.ProjectBrowser
                                         && x.ViewType != ViewType.SystemBrowser);
                if (v == null) throw new InvalidOperationException("оилада кўриниш йўқ");
                using (var t = new Transaction(fd, "PelraRel отметка"))
                {
                    t.Start();
                    // Clears leftovers from the template or host family but keeps reference lines;
                    // each delete is tried alone so one failure does not stop the rest.
                    var stale = new FilteredElementCollector(fd).WhereElementIsNotElementType()
                        .Where(e => e is CurveElement || e is TextElement || e is FilledRegion
                                    || e is FamilyInstance || e is Dimension || e is ImportInstance)
                        .Where(e => !(e is CurveElement c && c.CurveElementType == CurveElementType.ReferenceLine))
                        .Select(e => e.Id).ToList();
                    foreach (var id in stale) { try { fd.Delete(id); } catch { } }

                    // ГОСТ 21.501 белгиси: учбурчак (2 мм) + ўтказгич (6 мм) + токча (14 мм).
                    double s = 2.0 * Mm, stemL = StemMm * Mm, h = 14.0 * Mm;
                    // O is the marked point: with s = 2 mm the arms end at (-2, 2) and (2, 2) mm,
                    // the stem rises 6 mm to q, and the shelf runs 14 mm left to (-14, 6) mm.
                    var o = XYZ.Zero;
                    var q = new XYZ(0, stemL, 0);
                    fd.FamilyCreate.NewDetailCurve(v, Line.CreateBound(o, new XYZ(-s, s, 0)));
                    fd.FamilyCreate.NewDetailCurve(v, Line.CreateBound(o, new XYZ(s, s, 0)));
                    fd.FamilyCreate.NewDetailCurve(v, Line.CreateBound(o, q));
                    fd.FamilyCreate.NewDetailCurve(v, Line.CreateBound(q, new XYZ(-h, stemL, 0)));
                    t.Commit();
                }
                fd.SaveAs(file, new SaveAsOptions { OverwriteExistingFile = true });
            }
            finally { try { fd.Close(false); } catch { } }
        }

        /// <summary>
        /// Аннотация оиласи шаблони: аввал «Типовая аннотация / Generic Annotation»,
        /// кейин марка/штамп бўлмаган бошқа аннотация шаблони.
        /// </summary>
        private static string Template(Autodesk.Revit.ApplicationServices.Application app)
        {
            // The application's template path is tried first, then this version's ProgramData
            // folders; Distinct avoids scanning a folder twice.
            var dirs = new List<string>();
            try { if (!string.IsNullOrEmpty(app.FamilyTemplatePath)) dirs.Add(app.FamilyTemplatePath); } catch { }
            string common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            dirs.Add(System.IO.Path.Combine(common, "Autodesk", "RVT " + app.VersionNumber, "Family Templates"));
            dirs.Add(System.IO.Path.Combine(common, "Autodesk", "RVT " + app.VersionNumber));
            var found = new List<string>();
            foreach (var d in dirs.Distinct())
            {
                if (!System.IO.Directory.Exists(d)) continue;
                try { found.AddRange(System.IO.Directory.GetFiles(d, "*.rft", System.IO.SearchOption.AllDirectories)); }
                catch { }
            }
            // Lower is better: generic annotation names score 0, other annotation templates 1
            // unless they look like tags, title blocks or stamps, and the rest 9, which is
            // dropped.
            Func<string, int> score = f =>
            {
                string n = System.IO.Path.GetFileNameWithoutExtension(f).ToLowerInvariant();
                if (n.Contains("generic annotation") || n.Contains("типовая аннотация")
                    || (n.Contains("обобщ") && n.Contains("аннотац"))) return 0;
                if (n.Contains("аннотац") && !n.Contains("марк") && !n.Contains("штамп") && !n.Contains("надпис")) return 1;
                if (n.Contains("annotation") && !n.Contains("tag") && !n.Contains("title")) return 1;
                return 9;   // марка/штамп/надпись — яроқсиз
            };
            // Ties go to the shortest full path; with no candidate the result is null and Prepare
            // uses the host family route.
            return found.Where(f => score(f) < 9).OrderBy(score).ThenBy(f => f.Length).FirstOrDefault();
        }

        /// <summary>
        /// Белгини (бор бўлса) нуқтага қўяди ва отметка қийматларини матн билан ёзади.
        /// </summary>
        public static void Place(Autodesk.Revit.DB.Document doc, View v, FamilySymbol sym, ElementId textType,
            XYZ at, IEnumerable<string> values, double k,
            XYZ ux = null, XYZ uy = null)
        {
            ux = ux ?? XYZ.BasisX; uy = uy ?? XYZ.BasisY;
            if (sym != null) { try { doc.Create.NewFamilyInstance(at, sym, v); } catch { } }
            // Each value becomes one line of the note; if the joined text is empty or whitespace
            // only the symbol is placed.
            string text = string.Join("\r", values);
            if (string.IsNullOrWhiteSpace(text)) return;
            try
            {
                var opts = new TextNoteOptions(textType)
                {
                    HorizontalAlignment = HorizontalTextAlignment.Center,
                    VerticalAlignment = VerticalTextAlignment.Middle,
                };
                // The text centre moves 2k back along ux and up along uy by 6.8k with a symbol or
                // 1.0k without; for k = 0.01 with a symbol that is 0.02 back and 0.068 up.
                TextNote.Create(doc, v.Id, at - ux * (2 * k) + uy * ((sym != null ? 6.8 : 1.0) * k), text, opts);
            }
            catch { /* матн — қўшимча */ }
        }
    }
}
