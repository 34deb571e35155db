/*
 * Lets the user pick a folder of .rfa files, pairs each file with an editable family in the open
 * project by file name, and reloads the families the user keeps checked. Execute runs the dialogs
 * in order: folder choice (remembered between runs through Settings), then Match to build the
 * candidate list, then an options form, then Run to load each chosen file. Match fills each
 * FamItem's Path, and Run reads that path. Run gives each family its own transaction and collects
 * one report line per family, which Execute shows as the first 80 lines of the result dialog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelraRel.Core.Feedback;
using PelraRel.Core.Localization;

namespace PelraRel._07_ModelTekshiruvi.Utilitalar
{
    // Библиотека папкаси берилади (ичма-ич қидирилади), лойиҳадаги оилалардан
    // номи бўйича мос келганларини топиб, рўйхатда белгилайди. Танланганлар
    // лойиҳага қайта юкланади — параметр қийматлари янги файлдаги билан янгиланади.
    [Transaction(TransactionMode.Manual)]
    public sealed class FamilyReloadCommand : IExternalCommand
    {
        private const string Title = "PelraRel - Оилаларни янгилаш";
        private const string KeyFolder = "FamilyReload.Folder";

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // The license check comes first, so an unlicensed call returns Cancelled before any
            // dialog opens.
            if (!PelraRel.Core.Licensing.LicenseGuard.Demand(GetType()))
                return Result.Cancelled;
            try
            {
                UIDocument uiDoc = commandData.Application.ActiveUIDocument;
                if (uiDoc == null) return Result.Cancelled;
                Document doc = uiDoc.Document;
                // Matching and loading use families loaded into a project, so a family document is
                // rejected with a message instead of being processed.
                if (doc.IsFamilyDocument)
                {
                    LTaskDialog.Show(Title, Lang.Pick(
                        "Буйруқ лойиҳа ҳужжатида ишлайди.",
                        "Команда работает в документе проекта."));
                    return Result.Cancelled;
                }

                string folder;
                using (var fbd = new FolderBrowserDialog())
                {
                    fbd.Description = Lang.Pick(
                        "Оилалар кутубхонаси папкасини танланг (ичма-ич қидирилади)",
                        "Выберите папку библиотеки семейств (поиск с подпапками)");
                    // The remembered folder is offered only while it still exists, so a deleted or
                    // renamed folder does not preselect a missing path.
                    string last = Settings.Get(KeyFolder);
                    if (!string.IsNullOrEmpty(last) && Directory.Exists(last)) fbd.SelectedPath = last;
                    if (fbd.ShowDialog() != DialogResult.OK) return Result.Cancelled;
                    folder = fbd.SelectedPath;
                }
                // The folder is saved before matching, so it is remembered even when no file
                // matches.
                Settings.Set(KeyFolder, folder);

                var items = Match(doc, folder);
                if (items.Count == 0)
                {
                    LTaskDialog.Show(Title, Lang.Pick(
                        "Папкада лойиҳадаги оилалар номи билан .rfa топилмади.",
                        "В папке нет .rfa с именами семейств проекта."));
                    return Result.Cancelled;
                }

                var form = new PelraRel._10_MEP.Common.OptionsForm(
                    Lang.Pick("Оилаларни янгилаш", "Обновление семейств"),
                    Lang.Pick("Мос келди: ", "Совпадений: ") + items.Count + "  •  " + folder, 620);
                var list = form.AddCheckedList(Lang.Pick("Янгиланадиган оилалар:", "Семейства для обновления:"),
                    items.Cast<object>(), false, 260);
                var sel = FamUtil.SelectedFamilies(uiDoc);
                // With nothing selected in the model every matched family starts checked.
                // Otherwise only families in the selection start checked, so selecting nothing
                // means reloading everything.
                for (int i = 0; i < items.Count; i++) list.SetItemChecked(i, sel.Count == 0 || sel.Contains(items[i].Id));
                form.AddNote(Lang.Pick(
                    "Оила файлдаги версия билан алмаштирилади, параметр қийматлари файлдагисига " +
                    "янгиланади. Файлда йўқ турлар лойиҳада қолади.",
                    "Семейство заменяется версией из файла, значения параметров обновляются из файла. " +
                    "Типы, которых нет в файле, остаются в проекте."), 2);
                // A non-null string from the validator is the error shown to the user, so OK
                // cannot complete with an empty checked list.
                form.Validator = () =>
                {
                    if (list.CheckedItems.Count == 0)
                        return Lang.Pick("Камида битта оилани белгиланг.", "Отметьте хотя бы одно семейство.");
                    return null;
                };
                if (!form.ShowOk(Lang.Pick("Янгилаш", "Обновить"))) return Result.Cancelled;

                // The list was filled with FamItem objects, so the checked entries cast back to
                // FamItem with their Path already set by Match.
                var chosen = list.CheckedItems.Cast<FamItem>().ToList();
                List<string> lines;
                int done = Run(doc, chosen, out lines);
                new LTaskDialog(Title)
                {
                    // The heading reads as updated count over chosen count; for example 3 of 5
                    // means two families either failed or reported no change.
                    MainInstruction = Lang.Pick("Янгиланди: ", "Обновлено: ") + done + Lang.Pick(" / ", " из ") + chosen.Count,
                    ExpandedContent = string.Join("\n", lines.Take(80))
                }.Show();
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (Exception ex)
            {
                message = ex.Message;
                ErrorReporter.Show(Title, ex);
                return Result.Failed;
            }
        }

        /// <summary>
        /// Папкадаги .rfa лар лойиҳа оилалари билан номи (кенгайтмасиз, регистрсиз)
        /// бўйича солиштирилади: бир хил номлилардан биринчи учраган йўл танланади.
        /// </summary>
        public static List<FamItem> Match(Document doc, string folder)
        {
            // Keys ignore case, so "Door.rfa" and "DOOR.rfa" in different subfolders count as one
            // name.
            var files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (string f in Directory.EnumerateFiles(folder, "*.rfa", SearchOption.AllDirectories))
                {
                    string name = Path.GetFileNameWithoutExtension(f);
                    // Захира нусхалар (Walls.0001.rfa) чиқиб кетилади.
                    if (Regex.IsMatch(name, @"\.\d{4}$")) continue;
                    // The first path the enumeration yields for a name is kept and later
                    // duplicates are ignored, so which copy wins depends on enumeration order.
                    if (!files.ContainsKey(name)) files[name] = f;
                }
            }
            catch { }

            var result = new List<FamItem>();
            foreach (var item in FamUtil.EditableFamilies(doc))
            {
                string path;
                // Project family names are looked up case-insensitively. Families without a file
                // are dropped, so the result holds only items whose Path is set.
                if (files.TryGetValue(item.Name, out path))
                {
                    item.Path = path;
                    result.Add(item);
                }
            }
            return result;
        }

        public static int Run(Document doc, IList<FamItem> items, out List<string> lines)
        {
            lines = new List<string>();
            int ok = 0;
            // One load-options object is shared by every load in the loop.
            var opts = new OverwriteLoadOptions();
            foreach (var it in items)
            {
                try
                {
                    Family fam;
                    bool done;
                    // Each family gets its own transaction, so a failed or exception-throwing load
                    // does not undo families already reloaded.
                    using (Transaction tx = new Transaction(doc, "PelraRel: оилани янгилаш"))
                    {
                        tx.Start();
                        done = doc.LoadFamily(it.Path, opts, out fam);
                        // LoadFamily returning false means nothing was loaded, so the transaction
                        // is rolled back instead of committing an empty change.
                        if (done) tx.Commit(); else tx.RollBack();
                    }
                    if (done)
                    {
                        ok++;
                        lines.Add(it.Name + ": " + Lang.Pick("янгиланди", "обновлено"));
                    }
                    else lines.Add(it.Name + ": " + Lang.Pick("ўзгармади (файл бир хил ёки юкланмади)", "без изменений (файл тот же или не загружен)"));
                }
                catch (Exception ex)
                {
                    lines.Add(it.Name + ": " + ex.Message);
                }
            }
            return ok;
        }

        /// <summary>
        /// Stores a single folder path in a text file under the user's application-data folder in a
        /// "PelraRel" subfolder.
        /// </summary>
        private static class Settings
        {
            private static string FilePath
            {
                get
                {
                    string dir = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelraRel");
                    return Path.Combine(dir, "family_reload.txt");
                }
            }
            public static string Get(string key)
            {
                // Returns the trimmed file text, or null when the file is absent or cannot be
                // read. The key argument is not used to pick an entry.
                try { return File.Exists(FilePath) ? File.ReadAllText(FilePath).Trim() : null; }
                catch { return null; }
            }
            public static void Set(string key, string value)
            {
                try
                {
                    // Creates the folder before writing, since WriteAllText does not create
                    // missing directories. A null value is written as an empty file, and write
                    // errors are ignored.
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                    File.WriteAllText(FilePath, value ?? "");
                }
                catch { }
            }
        }
    }
}
