/*
 * Links Revit door and window family instances (openings) to generated PelraRel elements through
 * OpeningLink records, and runs the dialogs that decide what happens to those elements. NewLink
 * takes a snapshot of an opening's position, width, head, host wall and direction.
 * MapSelectionToOpenings replaces selected linked elements with their openings. CountNeedsUpdate
 * supplies the warning count that Ask shows in its three-way choice. HandleOrphans deals with
 * records whose opening is gone, and raises OpeningSyncUpdater.Suppress while it edits them. Two
 * sheet helpers find a sheet by name, ignoring case, and rename a sheet while avoiding names
 * already in use.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelraRel.Core.Localization;
using PelraRel.Core.Storage;

namespace PelraRel._04_Boshlangich_elementlar.Serdechnik;

/// <summary>Eshik/deraza proyomining o'zgarishini PelraRel elementlarida AYNAN aks ettirish (maydon bilan bog'liq).</summary>
internal static class OpeningSync
{
    /// <summary>Push uchun: proyomning joriy holatini, shu elementning mos qatoriyu bilan olingan holda, link.</summary>
    public static OpeningLink NewLink(Document doc, FamilyInstance fi, string kind, int side, string groupKey)
    {
        // OpeningState.Of can return null. In that case the link keeps only its identity fields
        // and default geometry.
        OpeningState st = OpeningState.Of(doc, fi);
        // A null groupKey is stored as an empty string, so the saved key is never null.
        OpeningLink l = new() { Kind = kind, OpeningUid = fi.UniqueId, OpeningId = fi.Id.Value, Side = side, GroupKey = groupKey ?? "" };
        if (st != null)
        {
            l.X = st.Loc.X; l.Y = st.Loc.Y; l.Z = st.Loc.Z;
            l.Width = st.Width; l.Head = st.Head;
            // Only the X and Y parts of the direction are stored.
            l.WallId = st.WallId; l.DirX = st.Dir.X; l.DirY = st.Dir.Y;
        }
        return l;
    }

    /// <summary>Tanlovda PelraRel elementi bo'lsa: endi proyomga bog'langan holat — tanlovni shu proyomga (kind bo'yicha) almashtiradi.</summary>
    public static void MapSelectionToOpenings(UIDocument uidoc, string kind)
    {
        Document doc = uidoc.Document;
        var ids = uidoc.Selection.GetElementIds();
        // An empty selection returns at once and changes nothing.
        if (ids.Count == 0) return;
        bool any = false;
        HashSet<ElementId> outIds = new();
        foreach (var id in ids)
        {
            Element e = doc.GetElement(id);
            // The link is read from whatever RebarReedit.HostOrSelf returns for the selected
            // element, not from the element directly.
            OpeningLink l = OpeningLinkStore.Load(RebarReedit.HostOrSelf(doc, e));
            if (l != null && l.Kind == kind && !string.IsNullOrEmpty(l.OpeningUid))
            {
                Element op = null;
                // If the unique-id lookup throws, op stays null and the element keeps its own id,
                // just like an element with no link.
                try { op = doc.GetElement(l.OpeningUid); } catch { }
                // outIds is a set, so several elements linked to the same opening collapse into
                // one selected opening.
                if (op != null) { outIds.Add(op.Id); any = true; continue; }
            }
            // Elements with no matching link, or whose opening is missing, stay selected.
            outIds.Add(id);
        }
        // The selection is replaced only if at least one element was mapped to an opening.
        // Otherwise it is left exactly as it was.
        if (any) uidoc.Selection.SetElementIds(outIds);
    }

    /// <summary>Belgilangan proyomlarda (kind) NeedsUpdate bo'lgan bog'langan elementlarning umumiy soni (R3).</summary>
    public static int CountNeedsUpdate(Document doc, IEnumerable<FamilyInstance> openings, string kind)
    {
        int n = 0;
        foreach (var o in openings)
            n += OpeningSyncUpdater.Linked(doc, o).Count(kv => kv.Value.Kind == kind && kv.Value.NeedsUpdate);
        return n;
    }

    /// <summary>
    /// The results Ask can return, in the same order as its command links, plus Cancel.
    /// </summary>
    public enum Choice { Update, Replace, Add, Cancel }

    /// <summary>Proyomda avvalgi (PelraRel ochilgan — GroupJob) elementlari bo'lsa, 3 tanlov: yangilash (proyomga to'g'ri kelsin) | tahrirlash (avvalgisini o'chirib, proyomga bog'liq holda QAYTA yaratish) | устига qo'shish.</summary>
    public static Choice Ask(string title, int withJob, int total, int needsUpdate)
    {
        // If no opening has earlier elements, the dialog is skipped and Replace is returned.
        if (withJob <= 0) return Choice.Replace;
        // The ternary sits inside the parentheses, so the counts appear only when more than one
        // opening is involved. For example, 2 of 5 gives the plural phrase followed by "2 / 5".
        LTaskDialog d = new(title)
        {
            MainInstruction = (total == 1 ? Lang.Pick("Бу проёмда", "В этом проёме") : Lang.Pick("Танланган проёмлардан ", "Из выбранных проёмов ") + withJob + " / " + total) + Lang.Pick(" аввал PelraRel элементлари яратилган", " ранее созданы элементы PelraRel"),
            MainContent = needsUpdate > 0 ? "⚠ " + Lang.Pick("Проём билан автоматик силжитиб бўлмаган элементлар: ", "Элементы, которые не удалось автоматически сдвинуть с проёмом: ") + needsUpdate : "",
            CommonButtons = TaskDialogCommonButtons.Cancel,
        };
        d.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, Lang.Pick("Эшик/дераза бўйича янгилаш", "Обновить по двери/окну"), Lang.Pick("Сақланган созламалар билан (ойнасиз) проёмнинг жорий жойи ва ўлчамига қайта яратилади, арматураси билан.", "Пересоздаются по текущему положению и размеру проёма с сохранёнными настройками (без окна), вместе с арматурой."));
        d.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, Lang.Pick("Таҳрирлаш (эски арматурани алмаштириш)", "Редактировать (заменить старую арматуру)"), Lang.Pick("Эски стерженлар ўчирилади, янги созламалар билан қайта яратилади. Марка ва лист жадваллари сақланади.", "Старые стержни удаляются и создаются заново с новыми настройками. Марка и спецификации на листе сохраняются."));
        d.AddCommandLink(TaskDialogCommandLinkId.CommandLink3, Lang.Pick("Устига қўшиш", "Добавить поверх"), Lang.Pick("Эски арматурага тегилмайди, охирги ишлатилган созламалар билан янги арматура қўшилади.", "Старая арматура не затрагивается, добавляется новая с последними использованными настройками."));
        // Pressing Enter picks Update.
        d.DefaultButton = TaskDialogResult.CommandLink1;
        TaskDialogResult r = d.Show();
        if (r == TaskDialogResult.CommandLink1) return Choice.Update;
        if (r == TaskDialogResult.CommandLink2) return Choice.Replace;
        if (r == TaskDialogResult.CommandLink3) return Choice.Add;
        // The Cancel button, or closing the dialog, both give Cancel.
        return Choice.Cancel;
    }

    /// <summary>Elementi yo'q qilinmagan "yetim" tugunlar — R4: Танlash | O'chirish (arm. bilan) | Qoldirish (qayta eslatilmaydi).</summary>
    public static bool HandleOrphans(UIDocument uidoc, string title, string kind)
    {
        Document doc = uidoc.Document;
        // Loads every stored link and keeps the elements whose link matches this kind and is
        // flagged Orphan.
        var orphans = OpeningLinkStore.All(doc).Where(e => { OpeningLink l = OpeningLinkStore.Load(e); return l != null && l.Kind == kind && l.Orphan; }).ToList();
        // With no orphans, the method returns true and shows no dialog.
        if (orphans.Count == 0) return true;
        LTaskDialog d = new(title) { MainInstruction = Lang.Pick("Эшиги/деразаси ўчирилган элементлар: ", "Элементы, у которых удалена дверь/окно: ") + orphans.Count };
        // At most 20 ids are listed. With 25 orphans, 20 ids are shown followed by " …".
        d.MainContent = "ID " + string.Join(", ", orphans.Take(20).Select(e => e.Id.Value)) + (orphans.Count > 20 ? " …" : "");
        d.CommonButtons = TaskDialogCommonButtons.Close;
        d.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, Lang.Pick("Танлаш", "Выделить"));
        d.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, Lang.Pick("Ўчириш (арматураси билан)", "Удалить (вместе с арматурой)"));
        d.AddCommandLink(TaskDialogCommandLinkId.CommandLink3, Lang.Pick("Қолдириш (бошқа эслатилмасин)", "Оставить (больше не напоминать)"));
        TaskDialogResult r = d.Show();
        if (r == TaskDialogResult.CommandLink1)
        {
            // Selection and zoom failures are swallowed. This branch is the only one that returns
            // false.
            try { uidoc.Selection.SetElementIds(orphans.Select(e => e.Id).ToList()); uidoc.ShowElements(orphans.Select(e => e.Id).ToList()); }
            catch { }
            return false;
        }
        if (r == TaskDialogResult.CommandLink2 || r == TaskDialogResult.CommandLink3)
        {
            using Transaction t = new(doc, "PelraRel: " + Lang.Pick("Проёмсиз элементлар", "Элементы без проёма"));
            // The previous Suppress value is saved and restored in finally, rather than reset to
            // false, so an outer caller's setting survives.
            bool prev = OpeningSyncUpdater.Suppress;
            OpeningSyncUpdater.Suppress = true;
            try
            {
                t.Start();
                // Delete removes all orphan elements in one call. The other branch keeps them and
                // only rewrites their links.
                if (r == TaskDialogResult.CommandLink2)
                    doc.Delete(orphans.Select(e => e.Id).ToList());
                else
                    foreach (Element e in orphans)
                    {
                        OpeningLink l = OpeningLinkStore.Load(e);
                        if (l == null) continue;
                        // Clearing Orphan makes the filter above skip this element from now on.
                        // Clearing the uid and id removes the dead opening reference.
                        l.Orphan = false; l.OpeningUid = ""; l.OpeningId = 0;
                        OpeningLinkStore.Save(e, l);
                    }
                // Any exception rolls the transaction back if it started and is then swallowed.
                // The Close button skips this block entirely, and both paths still return true.
                t.Commit();
            }
            catch { if (t.HasStarted() && !t.HasEnded()) t.RollBack(); }
            finally { OpeningSyncUpdater.Suppress = prev; }
        }
        return true;
    }

    /// <summary>Shu nomli lista (ViewSheet) — yo'q bo'lsa null.</summary>
    public static ViewSheet FindSheet(Document doc, string name)
        => new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
            .FirstOrDefault(s => string.Equals(s.Name, name, System.StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Does nothing if the id is not a sheet. All errors are swallowed.
    /// </summary>
    public static void RenameSheet(Document doc, ElementId sheetId, string name)
    {
        try
        {
            ViewSheet sh = doc.GetElement(sheetId) as ViewSheet;
            if (sh == null) return;
            // Revit ViewSheet.Name ikki listga bitta nom berishni (view bilan ham) rad etadi — takrorlanmasini taminlash.
            HashSet<string> taken = new(new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().Where(s => s.Id != sheetId).Select(s => s.Name), System.StringComparer.OrdinalIgnoreCase);
            string nm = name;
            // Adds an increasing suffix until the name is free. For example, if "A" and "A (2)"
            // are taken, the sheet becomes "A (3)". Suffixes go no higher than " (999)".
            for (int i = 2; taken.Contains(nm) && i < 1000; i++) nm = name + " (" + i + ")";
            sh.Name = nm;
        }
        catch { }
    }
}
