/*
 * Takes an array of exploded COM drawing entities, deletes those on a hidden layer, rescales
 * linetypes and dimensions, and merges neighbouring single-line texts into one entity. Process
 * visits every entity once through the local Each. Text and MText become Piece snapshots via Read,
 * while dimensions are adjusted in place. Join then buckets the pieces, splits each bucket into
 * lines and chains close neighbours; Apply writes the joined text into the first entity of a chain
 * and deletes the rest. Every array element is released in the finally block, so Piece.Entity
 * references are dead once Process returns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;

namespace PelraRel
{
    internal static class DwgTextJoiner
    {
        /// <summary>
        /// Every tolerance below except AngleTol is a multiple of text height, so it scales with
        /// the font: at height 2.5, MaxGap allows a gap of 2.25 and MaxOverlap an overlap of 1.0.
        /// </summary>
        private const double AngleTol = 0.01;   // rad — ~0.57°
        private const double LineTol = 0.35;    // × матн баландлиги, қатор вертикал кенглиги
        private const double MaxGap = 0.9;      // × баландлик, қўшни қисмлар орасидаги бўшлиқ
        private const double MaxOverlap = 0.4;  // × баландлик, қанчагача 'ёпишиб кетиши' мумкин
        private const double SpaceGap = 0.25;    // × баландлик

        public static void Process(
            object exploded,
            double scale,
            string hiddenLayer,
            List<string> warnings,
            string sheetNumber,
            double dimTextHeight = 0)
        {
            // Anything other than an object array is released and ignored, with no warning.
            var parts = exploded as object[];
            if (parts == null)
            {
                Release(exploded);
                return;
            }

            var pieces = new List<Piece>();
            int lostTexts = 0;
            int lostDims = 0;
            bool needsScale = Math.Abs(scale - 1.0) > 1e-9;

            try
            {
                // Skips null entities and any whose ObjectName throws. Entities on hiddenLayer
                // (case-insensitive) are deleted and never reach act. LinetypeScale is multiplied
                // by scale, with zero treated as 1, so 0 at scale 2 becomes 2.
                void Each(Action<dynamic, string> act)
                {
                    foreach (object raw in parts)
                    {
                        if (raw == null) continue;
                        dynamic e = raw;
                        string t;
                        try { t = (string)e.ObjectName; } catch { continue; }

                        if (!string.IsNullOrEmpty(hiddenLayer))
                        {
                            string layer = null;
                            try { layer = (string)e.Layer; } catch { }
                            if (string.Equals(layer, hiddenLayer, StringComparison.OrdinalIgnoreCase))
                            {
                                try { e.Delete(); } catch { }
                                continue;
                            }
                        }

                        if (needsScale)
                        {
                            try
                            {
                                double ltMul = (double)e.LinetypeScale;
                                e.LinetypeScale = (ltMul > 1e-9 ? ltMul : 1.0) * scale;
                            }
                            catch { }
                        }

                        act(e, t);
                    }
                }

                // Dimension detection is a substring match on the class name. A failed height
                // change counts in lostDims. Non-angular dimensions get LinearScaleFactor divided
                // by scale (1 at scale 50 becomes 0.02), and any failure there counts in
                // lostTexts.
                Each(delegate(dynamic e, string cls)
                {
                    if (cls == "AcDbMText" || cls == "AcDbText")
                    {
                        var p = Read(e, cls == "AcDbMText");
                        if (p != null) pieces.Add(p);
                        return;
                    }
                    bool isDim = cls.IndexOf("Dimension", StringComparison.OrdinalIgnoreCase) >= 0;
                    if (isDim && dimTextHeight > 0 && !SetDimTextHeight(e, dimTextHeight * scale))
                        lostDims++;
                    if (Math.Abs(scale - 1.0) > 1e-9 && isDim
                        && cls.IndexOf("Angular", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        try { e.LinearScaleFactor = (double)e.LinearScaleFactor / scale; }
                        catch { lostTexts++; }
                    }
                });

                // Runs only after the full pass, so every piece from the sheet can be joined with
                // every other.
                Join(pieces);

                if (lostDims > 0)
                    warnings?.Add($"Лист {sheetNumber}: {lostDims} та ўлчам матни баландлигини ўзгартириб бўлмади.");
                if (lostTexts > 0)
                    warnings?.Add($"Лист {sheetNumber}: {lostTexts} та ўлчам масштабини тузатиб бўлмади.");
            }
            catch (Exception ex)
            {
                // Keeps only the first line of the exception message; the finally block still
                // releases all entities.
                warnings?.Add($"Лист {sheetNumber}: ёзувларни бирлаштиришда хато — " + ex.Message.Split('\n')[0].Trim());
            }
            finally
            {
                // Releases every element, including deleted ones and those referenced from pieces.
                foreach (object o in parts) Release(o);
            }
        }

        // ── Ўлчам матн баландлиги ───────────────────────────────────
        internal static bool SetDimTextHeight(dynamic e, double target)
        {
            // The effective height is TextHeight × ScaleFactor. If it is zero, TextHeight is set
            // directly. Otherwise ScaleFactor is scaled in proportion: TextHeight 2.5 with
            // ScaleFactor 1 and target 5 gives ScaleFactor 2. Any exception returns false.
            try
            {
                // A nonzero style height is reset to 0 on the shared style in the document, which
                // affects every entity using that style.
                ReleaseFixedStyleHeight(e);

                double scale = 1.0;
                try { scale = (double)e.ScaleFactor; } catch { }
                if (scale <= 1e-9) scale = 1.0;

                double cur = (double)e.TextHeight * scale;
                if (cur <= 1e-9) { e.TextHeight = target / scale; return true; }
                if (Math.Abs(cur - target) <= 1e-6) return true;
                e.ScaleFactor = scale * (target / cur);
                return true;
            }
            catch { return false; }
        }

        private static void ReleaseFixedStyleHeight(dynamic e)
        {
            try
            {
                string styleName = e.TextStyle;
                if (string.IsNullOrEmpty(styleName)) return;
                dynamic db = e.Document;
                dynamic style = db.TextStyles.Item(styleName);
                if ((double)style.Height > 1e-9) style.Height = 0.0;
            }
            catch { }
        }

        private static Piece Read(dynamic e, bool isMText)
        {
            try
            {
                // Only rotations within AngleTol of 0 or 90° are kept. Normalize turns -π/2 into
                // 3π/2, which returns null; values just under 2π count as horizontal.
                double rot = Normalize((double)e.Rotation);
                bool vertical;
                if (Near(rot, 0.0) || Near(rot, Math.PI * 2)) vertical = false;
                else if (Near(rot, Math.PI / 2)) vertical = true;
                else return null;

                object bminObj, bmaxObj;
                e.GetBoundingBox(out bminObj, out bmaxObj);
                double[] bmin = (double[])bminObj;
                double[] bmax = (double[])bmaxObj;

                // Zero height is rejected because every joining tolerance is a multiple of it.
                double h = (double)e.Height;
                if (h <= 1e-9) return null;

                var p = new Piece
                {
                    Entity = e,
                    IsMText = isMText,
                    Text = (string)e.TextString,
                    Layer = (string)e.Layer,
                    Style = (string)e.StyleName,
                    Height = h,
                    Rotation = rot,
                    Vertical = vertical,
                };
                // U runs along the reading direction and V points toward the text's up side. For
                // 90° text, up is -X, hence the negated X centre.
                if (!vertical)
                {
                    p.MinU = bmin[0]; p.MaxU = bmax[0];
                    p.CenterV = (bmin[1] + bmax[1]) / 2;
                }
                else
                {
                    p.MinU = bmin[1]; p.MaxU = bmax[1];
                    p.CenterV = -((bmin[0] + bmax[0]) / 2);
                }

                // Кўп қаторли (\P) MText бирлаштирилмайди.
                if (isMText && p.Text != null && p.Text.IndexOf("\\P", StringComparison.Ordinal) >= 0) return null;
                return p;
            }
            catch { return null; }
        }

        /// <summary>Томонда ётган қисмларни бир чизиқ бўйича қўшиб, битта ёзувга айлантиради.</summary>
        private static int Join(List<Piece> pieces)
        {
            // Pieces join only within one bucket keyed by kind, layer, style, height rounded to 3
            // decimals and orientation, for example "T|A|Standard|2.5|H".
            int merged = 0;

            var groups = pieces
                .GroupBy(p => string.Join("|",
                    p.IsMText ? "M" : "T",
                    p.Layer ?? "",
                    p.Style ?? "",
                    Math.Round(p.Height, 3).ToString(CultureInfo.InvariantCulture),
                    p.Vertical ? "V" : "H"));

            foreach (var g in groups)
            {
                // Sorted by V, each piece joins the current line when within LineTol × height of
                // that line's first piece (0.875 at height 2.5). Otherwise it starts a new line.
                var ordered = g.OrderBy(p => p.CenterV).ThenBy(p => p.MinU).ToList();
                if (ordered.Count < 2) continue;

                var lines = new List<List<Piece>>();
                foreach (var p in ordered)
                {
                    var cur = lines.LastOrDefault();
                    if (cur != null && Math.Abs(cur[0].CenterV - p.CenterV) <= LineTol * p.Height)
                        cur.Add(p);
                    else
                        lines.Add(new List<Piece> { p });
                }

                foreach (var line in lines)
                {
                    if (line.Count < 2) continue;

                    var seq = line.OrderBy(p => p.MinU).ToList();
                    var head = seq[0];
                    string text = head.Text;
                    double right = head.MaxU;
                    var batch = new List<Piece>();

                    // The loop runs one step past the end with nxt null, so the last chain is
                    // flushed. The gap is measured from the rightmost edge reached by the whole
                    // chain. A space is added when the gap exceeds SpaceGap × h: at h 2.5, a gap
                    // of 1.0 gets a space and 0.3 does not.
                    for (int i = 1; i <= seq.Count; i++)
                    {
                        Piece nxt = i < seq.Count ? seq[i] : null;
                        double gap = nxt != null ? nxt.MinU - right : double.MaxValue;
                        double h = head.Height;

                        if (nxt != null && gap <= MaxGap * h && gap >= -MaxOverlap * h)
                        {
                            text += (gap > SpaceGap * h ? " " : "") + nxt.Text;
                            right = Math.Max(right, nxt.MaxU);
                            batch.Add(nxt);
                            continue;
                        }

                        // Only chains with at least one absorbed piece are written; the count
                        // includes absorbed pieces only.
                        if (batch.Count > 0 && Apply(head, text, batch)) merged += batch.Count;
                        if (nxt == null) break;
                        // The piece that broke the chain becomes the head of the next one.
                        head = nxt; text = nxt.Text; right = nxt.MaxU;
                        batch = new List<Piece>();
                    }
                }
            }

            return merged;
        }

        /// <summary>
        /// Rewrites the head entity with the joined text and deletes the absorbed entities. A
        /// failed text write returns false, leaving every entity in place.
        /// </summary>
        private static bool Apply(Piece head, string text, List<Piece> merged)
        {
            dynamic e = head.Entity;
            try
            {
                double left = head.MinU;
                e.TextString = text;
                // Width 0 keeps the longer MText from wrapping at its old width.
                if (head.IsMText)
                    try { e.Width = 0.0; } catch { }

                // A new string can shift the bounding box depending on justification. The entity
                // is moved along U by the difference so its left edge returns to head.MinU; a
                // failure here is ignored.
                try
                {
                    object bminObj, bmaxObj;
                    e.GetBoundingBox(out bminObj, out bmaxObj);
                    double[] bmin = (double[])bminObj;
                    double cur = head.Vertical ? bmin[1] : bmin[0];
                    double delta = left - cur;
                    if (Math.Abs(delta) > 1e-6)
                    {
                        var pt = new double[3];
                        var off = head.Vertical ? new[] { 0.0, delta, 0.0 } : new[] { delta, 0.0, 0.0 };
                        e.Move(pt, off);
                    }
                }
                catch { }

                // Returns true even when individual deletes throw.
                foreach (var m in merged) { try { ((dynamic)m.Entity).Delete(); m.Deleted = true; } catch { } }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Maps any angle into [0, 2π): for example -π/2 becomes 3π/2 and 5π/2 becomes π/2.
        /// </summary>
        private static double Normalize(double r)
        {
            double d = r % (Math.PI * 2);
            return d < 0 ? d + Math.PI * 2 : d;
        }

        private static bool Near(double a, double b) => Math.Abs(a - b) < AngleTol;

        private static void Release(object o)
        {
            // FinalReleaseComObject drops every reference count on the wrapper, not just one.
            try { if (o != null && Marshal.IsComObject(o)) Marshal.FinalReleaseComObject(o); } catch { }
        }

        /// <summary>
        /// Snapshot of a text entity in reading-direction coordinates (MinU/MaxU along the text,
        /// CenterV across it), taken before any merge.
        /// </summary>
        private sealed class Piece
        {
            public object Entity;
            public bool IsMText;
            public string Text;
            public string Layer;
            public string Style;
            public double Height;
            public double Rotation;
            public bool Vertical;
            public double MinU;
            public double MaxU;
            public double CenterV;
            public bool Deleted;
        }
    }
}
