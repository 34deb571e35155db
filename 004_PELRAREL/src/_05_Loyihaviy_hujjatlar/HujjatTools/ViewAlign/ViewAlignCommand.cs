/*
 * Moves viewports on chosen sheets so that a view of the same view type lands in the same sheet
 * position as a picked reference viewport. Execute gathers sheets with resolvable viewports and
 * shows them in ViewAlignForm, which returns ViewAlignSettings: the reference viewport, the target
 * sheets, ByModel and SameScaleOnly. For each target sheet, PickTarget chooses the largest
 * matching viewport. That viewport's box center is then shifted by the difference between the
 * reference pivot and its own pivot, all inside one transaction. The pivot is the model origin
 * projected onto the sheet (ModelOriginOnSheet) when it can be computed, otherwise the viewport
 * box center.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelraRel._05_Loyihaviy_hujjatlar.HujjatTools.Common;
using PelraRel.Core.Feedback;
using PelraRel.Core.Localization;
using PelraRel.Core.Licensing;
using System.Windows.Forms;
using View = Autodesk.Revit.DB.View;

namespace PelraRel._05_Loyihaviy_hujjatlar.HujjatTools.ViewAlign
{
    /// <summary>
    /// Ҳужжат → Кўринишларни текислаш:
    ///   лист ва кўринишни танланг → бошқа листлардаги шу турдаги кўринишлар
    ///   намуна кўриниш билан БИР ХИЛ жойланади.
    ///
    /// Усул:
    ///   асосий — МОДЕЛЬ КООРДИНАТАСИ (координата бошланғичи листдаги проекция) орқали —
    ///            масштаб ва рамка ҳажми турлича бўлганда ҳам марказнинг силжиши нотўғри
    ///            бўлмаслиги учун;
    ///   агар модель координатасини ҳисоблаб бўлмаса — рамка маркази (Box) усули.
    ///
    /// Катталиги ва масштаби ҳеч қачон ўзгартирилмайди — фақат кўриниш жойи сурилади.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class ViewAlignCommand : IExternalCommand
    {
        private const string Title = "PelraRel - Кўринишларни текислаш";

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // The license check runs before anything reads the document, so an unlicensed run
            // returns Cancelled without side effects.
            if (!LicenseGuard.Demand(GetType()))
                return Result.Cancelled;

            try
            {
                UIDocument uidoc = commandData.Application.ActiveUIDocument;
                if (uidoc == null)
                    return Result.Cancelled;
                Document doc = uidoc.Document;

                // 1) маълумот тайёрлаш: ҳар бир лист ва унинг кўриншлари.
                List<VaSheet> sheets = new List<VaSheet>();
                foreach (ViewSheet sheet in HujjatRevitHelper.GetSheets(doc))
                {
                    List<VpInfo> vps = new List<VpInfo>();
                    // A viewport whose view cannot be resolved is left out of the list, and a
                    // sheet left with no viewports is not offered at all.
                    foreach (ElementId vpId in sheet.GetAllViewports())
                    {
                        Viewport vp = doc.GetElement(vpId) as Viewport;
                        View view = vp != null ? doc.GetElement(vp.ViewId) as View : null;
                        if (view == null) continue;
                        // Tag keeps the viewport ElementId boxed as object, and it is cast back
                        // when the form returns the reference.
                        vps.Add(new VpInfo
                        {
                            Tag      = vp.Id,
                            ViewName = view.Name,
                            TypeText = HujjatRevitHelper.ViewTypeText(view.ViewType),
                            Scale    = view.Scale
                        });
                    }
                    if (vps.Count > 0)
                        sheets.Add(new VaSheet { Info = HujjatRevitHelper.ToInfo(sheet), Viewports = vps });
                }
                // At least two sheets are needed, one holding the reference and at least one other
                // to act as a target.
                if (sheets.Count < 2)
                {
                    LTaskDialog.Show(Title, "Кўриниш жойланган камида 2 та лист керак.");
                    return Result.Cancelled;
                }

                ViewAlignSettings settings;
                using (ViewAlignForm form = new ViewAlignForm(sheets))
                {
                    if (form.ShowDialog() != DialogResult.OK)
                        return Result.Cancelled;
                    settings = form.Settings;
                }

                // The reference is fetched again by id and null-checked, because the form hands
                // back only the stored Tag.
                Viewport refVp = doc.GetElement((ElementId)settings.Reference.Tag) as Viewport;
                View refView = refVp != null ? doc.GetElement(refVp.ViewId) as View : null;
                if (refVp == null || refView == null)
                {
                    LTaskDialog.Show(Title, "Намуна кўриниш топилмади.");
                    return Result.Failed;
                }

                // 2) асос нуқта: модель координатаси бўйича (мўлжал: намуна кўриниш)
                XYZ pivotRef = settings.ByModel ? ModelOriginOnSheet(refVp, refView) : null;
                bool modelOk = pivotRef != null;
                if (!modelOk)
                    pivotRef = refVp.GetBoxCenter();

                // 3) ҳар бир мақсадли лист: шу турдаги кўринишни топиб жойлаш
                int moved = 0, skipped = 0;
                List<string> skippedSheets = new List<string>();
                using (Transaction tx = new Transaction(doc, "PelraRel — Кўринишларни текислаш"))
                {
                    tx.Start();
                    foreach (SheetInfo target in settings.Targets)
                    {
                        ViewSheet sheet = doc.GetElement((ElementId)target.Tag) as ViewSheet;
                        if (sheet == null) continue;

                        Viewport vp = PickTarget(doc, sheet, refView, settings.SameScaleOnly, refVp.Id);
                        if (vp == null)
                        {
                            skipped++;
                            skippedSheets.Add(target.Number);
                            continue;
                        }

                        View view = doc.GetElement(vp.ViewId) as View;
                        // A model pivot for the target is only tried when the reference also has
                        // one. If the target's attempt fails, the reference switches to its box
                        // center for this sheet as well, so a model pivot is never compared with a
                        // box center.
                        XYZ pivot = modelOk && view != null ? ModelOriginOnSheet(vp, view) : null;
                        bool vpModel = pivot != null;
                        if (!vpModel) pivot = vp.GetBoxCenter();

                        XYZ refCenter = vpModel ? pivotRef : refVp.GetBoxCenter();
                        // The shift is computed in the sheet plane only. Example: reference pivot
                        // (0.50, 0.30) and target pivot (0.40, 0.35) give a delta of (0.10,
                        // -0.05). A translation moves the box center and the pivot by the same
                        // amount, so adding the delta to the box center puts the pivot on the
                        // reference.
                        XYZ delta = new XYZ(refCenter.X - pivot.X, refCenter.Y - pivot.Y, 0);
                        // A viewport already within 1e-6 of the reference position is counted as
                        // moved without calling SetBoxCenter.
                        if (delta.GetLength() < 1e-6) { moved++; continue; }

                        try
                        {
                            // Only the position changes; the view's scale and crop are untouched.
                            vp.SetBoxCenter(vp.GetBoxCenter() + delta);
                            moved++;
                        }
                        catch { skipped++; skippedSheets.Add(target.Number); }
                    }
                    tx.Commit();
                }

                StringBuilder sb = new StringBuilder();
                sb.AppendLine("Тайёр.");
                sb.AppendLine("Усул: " + (modelOk ? "модель координатаси бўйича" : "рамка маркази бўйича"));
                sb.AppendLine("Текисланган кўринишлар: " + moved.ToString());
                if (skipped > 0)
                    sb.AppendLine("Мос кўриниш топилмади: " + skipped.ToString() + "  (" +
                                  string.Join(", ", skippedSheets.Take(15)) + ")");
                // This note reflects only the reference's fallback. Per-target fallbacks to the
                // box center are not reported.
                if (settings.ByModel && !modelOk)
                    sb.AppendLine("Модель бўйича ҳисоблаб бўлмади — рамка маркази ишлатилди.");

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

        /// <summary>Мақсадли листда шу тур ва (агар сўралган бўлса) масштабдаги энг катта кўриниш.</summary>
        private static Viewport PickTarget(Document doc, ViewSheet sheet, View refView,
                                           bool sameScale, ElementId refVpId)
        {
            // bestArea starts at -1 so that any matching viewport, even one with zero area, can be
            // chosen.
            Viewport best = null;
            double bestArea = -1;
            foreach (ElementId vpId in sheet.GetAllViewports())
            {
                // The reference viewport is excluded in case its own sheet is among the targets.
                if (vpId == refVpId) continue;
                Viewport vp = doc.GetElement(vpId) as Viewport;
                View view = vp != null ? doc.GetElement(vp.ViewId) as View : null;
                if (view == null || view.ViewType != refView.ViewType) continue;
                if (sameScale && view.Scale != refView.Scale) continue;

                Outline box = vp.GetBoxOutline();
                double area = (box.MaximumPoint.X - box.MinimumPoint.X) *
                              (box.MaximumPoint.Y - box.MinimumPoint.Y);
                // The comparison is strict, so on equal areas the first viewport in
                // GetAllViewports order wins. Null is returned when nothing matches the type or
                // scale.
                if (area > bestArea) { bestArea = area; best = vp; }
            }
            return best;
        }

        /// <summary>
        /// Кўринишнинг модель координата бошланғичи (0,0,0) ҳисоблангандаги ЛИСТДАГИ жойи.
        ///
        /// Усул: GetModelToProjectionTransform().OfPoint(origin) — бу кўриниш проекция
        /// текислигидаги натижа; кейин шу кўриниш билан боғланган VIEWPORT
        /// трансформациясини қўллаймиз. Сўнгра Z қўйиб ташланади.
        ///
        /// Ҳисоблаб бўлмаса — null қайтаради; чақирувчи GetBoxCenter'га ўтади.
        /// </summary>
        private static XYZ ModelOriginOnSheet(Viewport vp, View view)
        {
            try
            {
                // Only the first transform in the list is used.
                IList<TransformWithBoundary> list = view.GetModelToProjectionTransforms();
                if (list == null || list.Count == 0)
                    return null;

                Transform mp = list[0].GetModelToProjectionTransform();
                // Maps the model origin into the view's projection plane.
                XYZ projected = mp.OfPoint(XYZ.Zero);                 // кўриниш ойнасидаги жой

                // The viewport's own projection-to-sheet transform places that point on the sheet.
                Transform vpTr = vp.GetProjectionToSheetTransform();  // ойна → лист
                XYZ sheet = vpTr.OfPoint(projected);

                // Z is set to 0 so that deltas built from this point stay in the sheet plane.
                return new XYZ(sheet.X, sheet.Y, 0);
            }
            catch
            {
                // Any exception yields null, and the caller then uses GetBoxCenter instead.
                return null;
            }
        }
    }

    // -------------------------------------------------------------------- модел

    public sealed class VpInfo
    {
        /// <summary>
        /// Tag holds the viewport ElementId as object.
        /// </summary>
        public object Tag { get; set; }
        public string ViewName { get; set; }
        public string TypeText { get; set; }
        public int Scale { get; set; }
        /// <summary>
        /// Produces text such as "Level 1   [&lt;type text&gt;, 1:100]".
        /// </summary>
        public override string ToString() { return ViewName + "   [" + TypeText + ", 1:" + Scale + "]"; }
    }

    /// <summary>
    /// Pairs one sheet's info with its viewports; only sheets with at least one viewport are
    /// created.
    /// </summary>
    public sealed class VaSheet
    {
        public SheetInfo Info { get; set; }
        public List<VpInfo> Viewports { get; set; }
        public override string ToString() { return Info.ToString(); }
    }

    /// <summary>
    /// Filled by the form. ByModel requests the model-origin pivot, and SameScaleOnly makes
    /// PickTarget require the reference view's scale.
    /// </summary>
    public sealed class ViewAlignSettings
    {
        public VpInfo Reference { get; set; }
        public List<SheetInfo> Targets { get; set; }
        public bool ByModel { get; set; }
        public bool SameScaleOnly { get; set; }
    }
}
