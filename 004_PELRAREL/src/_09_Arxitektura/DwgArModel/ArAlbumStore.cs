using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace PelraRel._09_Arxitektura.DwgArModel
{
    /// <summary>
    /// Yangi yuklashdan oldin oldingi yuklangan AR generatsiya elementlarini
    /// tozalash — album qayta kiritilganda planlar dublikatlanmasligi uchun.
    ///
    /// Avval yuklash yaratgan elementlar ro'yxati DataStorage (ExtensibleStorage)
    /// da saqlanadi, keyin har bir yuklashdan oldin o'sha IDlar o'chiriladi.
    /// Bundan tashqari, berilgan sathlarning qavat planlaridagi o'lchamlar va
    /// ayrim izoh elementlari ham o'chiriladi.
    /// </summary>
    internal static class ArAlbumStore
    {
        /// <summary>
        /// The schema GUID must stay fixed across releases; changing it orphans stored lists, so
        /// the previous import can no longer be found and cleared.
        /// </summary>
        static readonly Guid SchemaId = new Guid("8E4C2B1A-3F57-4C8B-9B1D-6A2E5D7C4F10");
        const string Field = "Ids";

        static Schema GetSchema()
        {
            var sc = Schema.Lookup(SchemaId);
            if (sc != null) return sc;
            var b = new SchemaBuilder(SchemaId);
            b.SetSchemaName("PelraRelArAlbum");
            b.SetReadAccessLevel(AccessLevel.Public);
            b.SetWriteAccessLevel(AccessLevel.Public);
            b.AddArrayField(Field, typeof(ElementId));
            return b.Finish();
        }

        static DataStorage Find(Document doc, Schema sc)
        {
            return new FilteredElementCollector(doc)
                   .OfClass(typeof(DataStorage))
                   .Cast<DataStorage>()
                   .FirstOrDefault(d =>
                   {
                       // GetEntity can throw for a storage element that does not carry this
                       // schema; such elements are treated as non-matching instead of aborting the
                       // search.
                       try { return d.GetEntity(sc).IsValid(); }
                       catch { return false; }
                   });
        }

        /// <summary>Joriy yuklash elementlarining IDlarini doimiy saqlash
        /// (keyingi yuklashda shu IDlar o'chiriladi).</summary>
        public static void Save(Document doc, IEnumerable<ElementId> ids)
        {
            // Any failure is swallowed, so an import still completes when the list cannot be
            // stored; the next import then clears nothing.
            try
            {
                // Nulls, invalid ids, ids of already deleted elements and duplicates are dropped,
                // so the stored list holds only elements that exist when it is saved.
                List<ElementId> list = ids.Where(i =>
                    i != null && i != ElementId.InvalidElementId && doc.GetElement(i) != null)
                    .Distinct().ToList();
                using (var t = new Transaction(doc, "PelraRel — АР альбоми рўйхати"))
                {
                    t.Start();
                    Schema sc = GetSchema();
                    Element ds = Find(doc, sc);
                    // Only one DataStorage per document is reused; a later save overwrites the
                    // previous list rather than appending to it.
                    if (ds == null) ds = DataStorage.Create(doc);
                    var e = new Entity(sc);
                    e.Set(Field, (IList<ElementId>)list);
                    ds.SetEntity(e);
                    t.Commit();
                }
            }
            catch { }
        }

        /// <summary>Oldingi AR elementlarini o'chiradi: avval berilgan sathlarning
        /// qavat planlaridagi o'lcham va izohlarni, so'ng saqlangan ro'yxat
        /// bo'yicha elementlarni. O'z tranzaksiyasini ochadi. Natijada
        /// o'chirilgan elementlar soni haqida matn (yoki null).</summary>
        public static string ClearPrevious(Document doc, List<Level> levels)
        {
            Schema sc = Schema.Lookup(SchemaId);
            // With no schema in this session or no storage element, there is nothing to clear and
            // null is returned before any transaction opens.
            if (sc == null) return null;
            DataStorage ds = Find(doc, sc);
            if (ds == null) return null;
            IList<ElementId> ids;
            try { ids = ds.GetEntity(sc).Get<IList<ElementId>>(Field); } catch { return null; }
            List<ElementId> live = ids.Where(i => doc.GetElement(i) != null).ToList();
            // When every stored element is already gone, the plan dimension pass below is skipped
            // as well and the entity is left in place.
            if (live.Count == 0) return null;
            int del = 0, dim = 0;
            using (var t = new Transaction(doc, Core.Localization.Lang.Pick(
                "Олдинги АР альбомини ўчириш", "Удаление прежнего альбома АР")))
            {
                t.Start();
                // qo'shimcha pas: o'lcham va izoh elementlari — berilgan
                // sathlarning qavat planlaridan, faqat shu planga tegishlilari.
                var lv = new HashSet<ElementId>(levels.Select(l => l.Id));
                foreach (ViewPlan v in new FilteredElementCollector(doc)
                    .OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
                    .Where(v => !v.IsTemplate && v.ViewType == ViewType.FloorPlan
                        && v.GenLevel != null && lv.Contains(v.GenLevel.Id)))
                {
                    // Only elements owned by this plan view are taken, so elements visible in the
                    // view but belonging to the model are not deleted.
                    List<ElementId> dd = new FilteredElementCollector(doc, v.Id)
                        .WhereElementIsNotElementType()
                        .Where(e => e is Dimension
                            || (e.Category != null
                                && (e.Category.Id.Value == -2000460L
                                    || e.Category.Id.Value == -2000450L)))
                        .Where(e => e.OwnerViewId == v.Id)
                        .Select(e => e.Id).ToList();
                    if (dd.Count > 0)
                    {
                        // Count includes elements deleted along with the requested ones, so dim
                        // can exceed dd.Count; a failed batch is skipped silently.
                        try { dim += doc.Delete(dd).Count; } catch { }
                    }
                }
                foreach (ElementId i in live)
                {
                    // Deleting an earlier element can cascade and remove a later one, so each id
                    // is checked again before deleting.
                    if (doc.GetElement(i) == null) continue;
                    // Elements that refuse deletion are skipped and not counted in del.
                    try { doc.Delete(i); del++; } catch { }
                }
                // The stored list is removed even if some deletions failed, so those elements will
                // not be retried on the next import.
                ds.DeleteEntity(sc);
                t.Commit();
            }
            return Core.Localization.Lang.Pick(
                "Олдинги альбом ўчирилди: ", "Прежний альбом удалён: ") + del +
                Core.Localization.Lang.Pick(" элемент, план ўлчам/маркалари: ", " эл., размеров/марок на планах: ") + dim;
        }
    }
}
