/*
 * Creates extra reinforcement around floor openings in one transaction and records each run on the
 * opening so it can be re-edited. For every opening, CreateRebars removes earlier bars according
 * to Choice and snapshots the existing rebars. It then resolves bar types, derives bottom and top
 * bar levels from ProemGeometryService, and builds the main bars here. Diagonal and stirrup bars
 * are delegated to other services. Finally it stores a job holding the settings, a geometry stamp
 * and the new rebars. The nested PerekritieProemJob is that stored record, plus helpers that
 * compare stamps to flag stale openings, find openings owning picked rebars, and reload saved
 * settings.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using PelraRel.Core.Storage;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.DopArmaturaProem.Perekritie_uchun.Models;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.DopArmaturaProem.Perekritie_uchun.Settings;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.DopArmaturaProem.Perekritie_uchun.Services
{
    /// <summary>
    /// One instance keeps _addedThisSession across calls, so the Add mode behaviour depends on
    /// reusing the same instance between runs.
    /// </summary>
    public class RebarCreatorService
    {
        private readonly Document _document;

        /// <summary>Re-run swim-lane: armaturani shu proem uchun Add yoki Replace.</summary>
        public ReeditChoice Choice { get; set; } = ReeditChoice.Replace;
        /// <summary>
        /// Per opening, the unique ids of rebars created by this instance in Add mode; a later Add
        /// run on the same opening deletes exactly these bars first.
        /// </summary>
        private readonly Dictionary<ElementId, List<string>> _addedThisSession = new Dictionary<ElementId, List<string>>();

        public RebarCreatorService(Document document)
        {
            _document = document;
        }

        /// <summary>
        /// Returns the total number of bars created by all three kinds for all openings. A thrown
        /// exception stops the loop before Commit, so the transaction is disposed uncommitted and
        /// nothing from this call is kept.
        /// </summary>
        public int CreateRebars(IList<ProemInfo> proems)
        {
            if (proems == null || proems.Count == 0)
            {
                return 0;
            }

            int count = 0;

            // All openings share this single transaction, so one missing bar type rolls back work
            // already done for earlier openings.
            using (Transaction transaction = new Transaction(_document, "Дополнительная арматура проемов"))
            {
                transaction.Start();

                foreach (ProemInfo proem in proems)
                {
                    if (proem == null)
                    {
                        continue;
                    }

                    // Openings whose host is not a Floor are skipped silently and add nothing to
                    // the count.
                    Floor floor = _document.GetElement(proem.HostFloorId) as Floor;
                    if (floor == null)
                    {
                        continue;
                    }

                    Element proemElement = _document.GetElement(proem.ElementId);
                    RebarJob prior = RebarJobStore.Load(proemElement, PerekritieProemJob.Tool);
                    // A loaded job belonging to another tool is discarded, so only this tool's
                    // earlier rebars are treated as replaceable.
                    if (prior != null && prior.Tool != PerekritieProemJob.Tool) prior = null;
                    // The list may hold a null entry when no earlier job exists; it is passed as
                    // is to DeleteOld and Record.
                    var old = new List<RebarJob> { prior };
                    // Any Choice other than Add is handled as Replace.
                    var choice = Choice == ReeditChoice.Add ? ReeditChoice.Add : ReeditChoice.Replace;
                    if (choice == ReeditChoice.Add)
                    {
                        // Add mode leaves bars recorded in the stored job in place and removes
                        // only what this instance added earlier for this opening. Already deleted
                        // ids are left out by ExistingRebars, so an empty result deletes nothing.
                        if (_addedThisSession.TryGetValue(proem.ElementId, out List<string> sessIds))
                        {
                            var sj = new RebarJob { RebarUniqueIds = sessIds };
                            List<Element> prevReb = sj.ExistingRebars(_document);
                            List<ElementId> prevIds = prevReb.ConvertAll(x => x.Id);
                            if (prevIds.Count > 0)
                            {
                                _document.Delete(prevIds);
                            }
                        }
                    }
                    else
                    {
                        RebarReedit.DeleteOld(_document, old);
                    }
                    // The snapshot is taken after deletion and before creation, so the rebars that
                    // appear afterwards are exactly the ones made for this opening.
                    HashSet<ElementId> rebarsBefore = RebarJobStore.SnapshotRebars(_document);

                    // Missing settings fall back to defaults; the default object is not attached
                    // to the proem.
                    RebarSettings settings = proem.RebarSettings ?? new RebarSettings();
                    RebarBarType barType = ProemGeometryService.FindBarType(_document, settings.DiameterMm, settings.BarTypeName);
                    if (barType == null)
                    {
                        throw new System.InvalidOperationException("Арматура тури топилмади: Ø" + settings.DiameterMm + " мм, проём " + proem.ElementId.Value + ".");
                    }
                    // Writes the resolved type name back into the settings object, so settings
                    // shared with the proem carry the actual type used.
                    settings.BarTypeName = barType.Name;
                    // BarModelDiameter is the diameter used for all level calculations below.
                    double diameter = barType.BarModelDiameter;
                    double bottomXZ = ProemGeometryService.GetBottomBarAxisZ(_document, floor, proem, diameter, settings.CoverMm);
                    double topXZ = ProemGeometryService.GetTopBarAxisZ(_document, floor, proem, diameter, settings.CoverMm);
                    count += CreateForProem(proem, floor, barType, settings, bottomXZ, topXZ);

                    DiagonalRebarSettings diagSettings = proem.DiagonalRebarSettings ?? new DiagonalRebarSettings();
                    if (diagSettings.Enabled)
                    {
                        RebarBarType diagType = ProemGeometryService.FindBarType(_document, diagSettings.DiameterMm, diagSettings.BarTypeName);
                        if (diagType == null)
                        {
                            throw new System.InvalidOperationException("Диагонал арматура учун Ø" + diagSettings.DiameterMm + " мм арматура тури топилмади (проём " + proem.ElementId.Value + ").");
                        }
                        diagSettings.BarTypeName = diagType.Name;
                        double diagDiameter = diagType.BarModelDiameter;
                        // Diagonals go above both bottom rows. Example: 12 mm main bars and 10 mm
                        // diagonals put the diagonal axis 12 + 6 + 5 = 23 mm above the first
                        // bottom row's axis. The top side is mirrored downward.
                        double diagBZ = bottomXZ + diameter + diameter / 2 + diagDiameter / 2;
                        double diagTZ = topXZ - diameter - diameter / 2 - diagDiameter / 2;
                        var diagService = new DiagonalRebarCreatorService(_document);
                        count += diagService.Create(proem, floor, diagSettings, diagType, diagBZ, diagTZ);
                    }

                    StirrupSettings stirrupSettings = proem.StirrupSettings ?? new StirrupSettings();
                    if (stirrupSettings.Enabled)
                    {
                        RebarBarType stirrupType = ProemGeometryService.FindBarType(_document, stirrupSettings.DiameterMm, stirrupSettings.BarTypeName);
                        if (stirrupType == null)
                        {
                            throw new System.InvalidOperationException("Хомут учун арматура тури топилмади: Ø" + stirrupSettings.DiameterMm + " мм, проём " + proem.ElementId.Value + ".");
                        }
                        stirrupSettings.BarTypeName = stirrupType.Name;
                        var stirrupService = new StirrupCreatorService(_document);
                        // Stirrups receive the main bar type and both main-bar levels rather than
                        // their own computed levels.
                        count += stirrupService.Create(proem, stirrupSettings, stirrupType, barType, bottomXZ, topXZ);
                    }

// With no opening element nothing is recorded, so a later Replace run has no job to delete from.
if (proemElement != null)
                    {
                        PerekritieProemJob job = PerekritieProemJob.From(proem);
                        job.GeometryStamp = PerekritieProemJob.Stamp(proemElement, floor);
                        if (choice == ReeditChoice.Add)
                        {
                            // Ids are gathered before Record so that the next Add run in this
                            // session can remove just these bars; the previous list for this
                            // opening is overwritten.
                            _addedThisSession[proem.ElementId] = RebarJobStore.NewRebarUniqueIds(_document, rebarsBefore);
                        }
                        // Record receives the snapshot and the earlier job, presumably to link the
                        // newly appeared rebars to the opening under this tool.
                        RebarReedit.Record(_document, new[] { proemElement }, PerekritieProemJob.Tool, job, rebarsBefore, old, choice, null);
                    }
                }

                transaction.Commit();
            }

            return count;
        }

        /// <summary>
        /// Builds four groups of straight bars in the bottom layer and the same four in the top
        /// layer, Count bars per group, so up to 8 × Count bars. Returns 0 without creating
        /// anything when the floor or the opening's frame is missing.
        /// </summary>
        private int CreateForProem(ProemInfo proem, Floor floor, RebarBarType barType, RebarSettings settings, double bottomXZ, double topXZ)
        {
            if (floor == null)
            {
                return 0;
            }

            if (proem.Center == null || proem.AxisX == null || proem.AxisY == null)
            {
                return 0;
            }

            double anchorageLength = MmToInternal(settings.AnchorageLengthMm);
            double spacing = MmToInternal(settings.SpacingMm);
            double firstOffset = MmToInternal(settings.FirstOffsetMm);
            // Despite its name this holds the full model diameter; it lifts the second bottom row
            // and lowers the second top row by one diameter so they sit on the first rows.
            double barRadius = barType.BarModelDiameter;
            // A Count of zero or less still yields one bar per group.
            int barCount = System.Math.Max(1, settings.Count);

            double wHalf = proem.Width / 2.0;
            double lHalf = proem.Length / 2.0;
            double bottomZ = bottomXZ + barRadius;
            double topZ = topXZ - barRadius;

            int created = 0;

            // 1) Pastki qatlam: X bo'ylab sterjenlar, proemning +Y tomonida
            for (int index = 0; index < barCount; index++)
            {
                // Bars stack outward from the opening edge. Example: length 600 mm, first offset
                // 50 mm, spacing 100 mm gives bars at 350, 450, 550 mm from the centre.
                double localY = lHalf + firstOffset + spacing * index;
                // Each bar extends by the anchorage length past both sides of the opening.
                // Example: width 1000 mm with 400 mm anchorage gives a bar from −900 to +900 mm,
                // 1800 mm long.
                XYZ start = LocalPoint(proem, -wHalf - anchorageLength, localY, bottomXZ);
                XYZ end = LocalPoint(proem, wHalf + anchorageLength, localY, bottomXZ);
                if (CreateBar(floor, barType, start, end) != null) created++;
            }

            // 2) Pastki qatlam: X bo'ylab sterjenlar, proemning −Y tomonida
            for (int index = 0; index < barCount; index++)
            {
                double localY = -lHalf - firstOffset - spacing * index;
                XYZ start = LocalPoint(proem, -wHalf - anchorageLength, localY, bottomXZ);
                XYZ end = LocalPoint(proem, wHalf + anchorageLength, localY, bottomXZ);
                if (CreateBar(floor, barType, start, end) != null) created++;
            }

            // 3) Pastki qatlam, ikkinchi qator: Y bo'ylab sterjenlar, proemning −X tomonida
            for (int index = 0; index < barCount; index++)
            {
                // The Y-direction bars are placed outward from the X edges by the same offset and
                // spacing rule, at the raised level bottomZ.
                double localX = -wHalf - firstOffset - spacing * index;
                XYZ start = LocalPoint(proem, localX, -lHalf - anchorageLength, bottomZ);
                XYZ end = LocalPoint(proem, localX, lHalf + anchorageLength, bottomZ);
                if (CreateBar(floor, barType, start, end) != null) created++;
            }

            // 4) Pastki qatlam, ikkinchi qator: Y bo'ylab sterjenlar, proemning +X tomonida
            for (int index = 0; index < barCount; index++)
            {
                double localX = wHalf + firstOffset + spacing * index;
                XYZ start = LocalPoint(proem, localX, -lHalf - anchorageLength, bottomZ);
                XYZ end = LocalPoint(proem, localX, lHalf + anchorageLength, bottomZ);
                if (CreateBar(floor, barType, start, end) != null) created++;
            }

            // 5) Yuqori qatlam: X bo'ylab sterjenlar, proemning +Y tomonida
            for (int index = 0; index < barCount; index++)
            {
                double localY = lHalf + firstOffset + spacing * index;
                XYZ start = LocalPoint(proem, -wHalf - anchorageLength, localY, topXZ);
                XYZ end = LocalPoint(proem, wHalf + anchorageLength, localY, topXZ);
                if (CreateBar(floor, barType, start, end) != null) created++;
            }

            // 6) Yuqori qatlam: X bo'ylab sterjenlar, proemning −Y tomonida
            for (int index = 0; index < barCount; index++)
            {
                double localY = -lHalf - firstOffset - spacing * index;
                XYZ start = LocalPoint(proem, -wHalf - anchorageLength, localY, topXZ);
                XYZ end = LocalPoint(proem, wHalf + anchorageLength, localY, topXZ);
                if (CreateBar(floor, barType, start, end) != null) created++;
            }

            // 7) Yuqori qatlam, ikkinchi qator: Y bo'ylab sterjenlar, proemning −X tomonida
            for (int index = 0; index < barCount; index++)
            {
                // The top layer's second row uses topZ, one diameter below the first top row,
                // mirroring the bottom arrangement.
                double localX = -wHalf - firstOffset - spacing * index;
                XYZ start = LocalPoint(proem, localX, -lHalf - anchorageLength, topZ);
                XYZ end = LocalPoint(proem, localX, lHalf + anchorageLength, topZ);
                if (CreateBar(floor, barType, start, end) != null) created++;
            }

            // 8) Yuqori qatlam, ikkinchi qator: Y bo'ylab sterjenlar, proemning +X tomonida
            for (int index = 0; index < barCount; index++)
            {
                double localX = wHalf + firstOffset + spacing * index;
                XYZ start = LocalPoint(proem, localX, -lHalf - anchorageLength, topZ);
                XYZ end = LocalPoint(proem, localX, lHalf + anchorageLength, topZ);
                if (CreateBar(floor, barType, start, end) != null) created++;
            }

            return created;
        }

        /// <summary>
        /// Maps local opening coordinates to a model point. Only the plan position comes from
        /// Center and the axes; Z is replaced by the given absolute level, so any Z in the centre
        /// or axes is discarded.
        /// </summary>
        private XYZ LocalPoint(ProemInfo proem, double localX, double localY, double z)
        {
            XYZ point = proem.Center + proem.AxisX * localX + proem.AxisY * localY;
            return new XYZ(point.X, point.Y, z);
        }

        private Rebar CreateBar(Floor floor, RebarBarType barType, XYZ start, XYZ end)
        {
            // Degenerate bars shorter than 1e-6 ft are skipped and reported as null, which the
            // callers do not count.
            if (start.DistanceTo(end) < 0.000001)
            {
                return null;
            }

            IList<Curve> curves = new List<Curve> { Line.CreateBound(start, end) };

            // A single straight line with the Z axis as normal and no hooks, hosted in the floor;
            // a null return is not counted by the callers.
            return RebarCompat.CreateFromCurves(
                _document,
                RebarStyle.Standard,
                barType,
                null,
                null,
                floor,
                XYZ.BasisZ,
                curves,
                RebarTerminationOrientation.Left,
                RebarTerminationOrientation.Left,
                true,
                true);
        }

        private double MmToInternal(double millimeters)
        {
            return UnitUtils.ConvertToInternalUnits(millimeters, UnitTypeId.Millimeters);
        }

        /// <summary>
        /// The record stored on an opening: the three settings groups plus a geometry stamp used to
        /// detect later moves or resizes.
        /// </summary>
        public sealed class PerekritieProemJob
        {
            /// <summary>
            /// Key under which jobs are stored and compared; jobs with another Tool value are
            /// ignored throughout this file.
            /// </summary>
            public const string Tool = "ProemPerekritie";
            public string GeometryStamp { get; set; }

            public RebarSettings RebarSettings { get; set; }
            public DiagonalRebarSettings DiagonalRebarSettings { get; set; }
            public StirrupSettings StirrupSettings { get; set; }

            /// <summary>
            /// Returns "P" with the opening's bounding box in whole millimetres, then "F" with the
            /// floor's bottom and top Z in millimetres. A missing opening box or any exception
            /// gives an empty stamp, and MarkChanged never treats an empty stamp as changed.
            /// </summary>
            public static string Stamp(Element opening, Element floor)
            {
                try
                {
                    BoundingBoxXYZ pb = opening?.get_BoundingBox(null);
                    if (pb == null) return "";
                    string s = "P" + Box(pb);
                    BoundingBoxXYZ fb = floor?.get_BoundingBox(null);
                    if (fb != null) s += "F" + Mm(fb.Min.Z) + "," + Mm(fb.Max.Z);
                    return s;
                }
                catch { return ""; }
            }

            private static string Mm(double ft)
            {
                // 304.8 converts feet to millimetres; rounding to whole millimetres keeps tiny
                // float noise from changing the stamp.
                return System.Math.Round(ft * 304.8).ToString("0", CultureInfo.InvariantCulture);
            }

            private static string Box(BoundingBoxXYZ b)
            {
                return "[" + Mm(b.Min.X) + "," + Mm(b.Min.Y) + "," + Mm(b.Min.Z) + ";" + Mm(b.Max.X) + ","
                     + Mm(b.Max.Y) + "," + Mm(b.Max.Z) + "]";
            }

            /// <summary>
            /// Marks openings whose current stamp differs from the stored one, starting its own
            /// transaction only when at least one differs. Every exception is swallowed, so a
            /// failure leaves the openings unmarked.
            /// </summary>
            public static void MarkChanged(Document doc, System.Collections.Generic.IEnumerable<ProemInfo> proems)
            {
                try
                {
                    var stale = new List<Element>();
                    foreach (ProemInfo p in proems)
                    {
                        Element o = p == null ? null : doc.GetElement(p.ElementId);
                        RebarJob job = RebarJobStore.Load(o, Tool);
                        // Openings with no job of this tool, or already marked stale, are not
                        // checked again.
                        if (job == null || job.Tool != Tool || RebarSync.IsStale(o)) continue;
                        var old = new PerekritieProemJob();
                        SettingsCodec.Read(old, job.Settings, doc);
                        // Jobs saved without a stamp cannot be compared and are never marked.
                        if (string.IsNullOrEmpty(old.GeometryStamp)) continue;
                        if (old.GeometryStamp != Stamp(o, doc.GetElement(p.HostFloorId))) stale.Add(o);
                    }
                    if (stale.Count == 0) return;
                    using (var t = new Transaction(doc, "PelraRel - Арматура синхронлаш"))
                    {
                        t.Start();
                        foreach (Element o in stale) RebarSync.MarkStale(o);
                        t.Commit();
                    }
                }
                catch { }
            }

            /// <summary>
            /// Given a selection, returns the openings whose stored job lists any selected rebar.
            /// Non-rebar elements in the selection are ignored, and any exception just returns the
            /// openings found so far.
            /// </summary>
            public static System.Collections.Generic.List<FamilyInstance> OpeningsOfRebars(Document doc, System.Collections.Generic.IEnumerable<ElementId> picked)
            {
                var owners = new System.Collections.Generic.List<FamilyInstance>();
                try
                {
                    var ids = new System.Collections.Generic.HashSet<string>();
                    foreach (ElementId id in picked)
                    {
                        if (doc.GetElement(id) is Rebar r) ids.Add(r.UniqueId);
                    }
                    if (ids.Count == 0) return owners;
                    // Only family instances that carry the job storage schema are scanned, so
                    // openings without a stored job are never loaded.
                    foreach (FamilyInstance o in new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance))
                                 .WherePasses(new Autodesk.Revit.DB.ExtensibleStorage.ExtensibleStorageFilter(RebarJobStore.SchemaGuid)))
                    {
                        RebarJob j = RebarJobStore.Load(o, Tool);
                        if (j == null || j.Tool != Tool || j.RebarUniqueIds == null) continue;
                        foreach (string u in j.RebarUniqueIds)
                        {
                            // The break adds each opening at most once even when several of its
                            // bars were picked.
                            if (ids.Contains(u)) { owners.Add(o); break; }
                        }
                    }
                }
                catch { }
                return owners;
            }

            /// <summary>
            /// Copies the proem's settings references into a new job; the GeometryStamp is set
            /// separately by the caller.
            /// </summary>
            public static PerekritieProemJob From(ProemInfo p) => new PerekritieProemJob
            {
                RebarSettings = p.RebarSettings,
                DiagonalRebarSettings = p.DiagonalRebarSettings,
                StirrupSettings = p.StirrupSettings,
            };

            /// <summary>
            /// Overwrites each proem's settings with those saved in its stored job and returns how
            /// many proems were restored; proems without a job of this tool keep their settings.
            /// </summary>
            public static int RestoreAll(Document doc, System.Collections.Generic.IEnumerable<ProemInfo> proems)
            {
                int n = 0;
                foreach (ProemInfo p in proems)
                {
                    if (p == null) continue;
                    try
                    {
                        RebarJob job = RebarJobStore.Load(doc.GetElement(p.ElementId), Tool);
                        if (job == null || job.Tool != Tool) continue;
                        // Current settings, or defaults when missing, form the base, so values
                        // absent from the saved data keep what the proem already had.
                        var rec = new PerekritieProemJob
                        {
                            RebarSettings = p.RebarSettings ?? new RebarSettings(),
                            DiagonalRebarSettings = p.DiagonalRebarSettings ?? new DiagonalRebarSettings(),
                            StirrupSettings = p.StirrupSettings ?? new StirrupSettings(),
                        };
                        // If decoding throws, the catch skips this proem before any of its
                        // settings are replaced and it is not counted.
                        SettingsCodec.Read(rec, job.Settings, doc);
                        p.RebarSettings = rec.RebarSettings;
                        p.DiagonalRebarSettings = rec.DiagonalRebarSettings;
                        p.StirrupSettings = rec.StirrupSettings;
                        n++;
                    }
                    catch { }
                }
                return n;
            }
        }
    }
}
