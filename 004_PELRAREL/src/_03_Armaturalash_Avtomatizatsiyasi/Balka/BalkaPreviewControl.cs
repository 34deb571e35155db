/*
 * Draws a schematic side view of a reinforced beam from a BalkaPreviewData snapshot. OnPaint maps
 * the coordinate u linearly from [ULo, UHi] onto the client width. It then paints in layers, each
 * drawn over the previous one: columns, beam outline, stirrups, side bars, top and bottom bar
 * groups (through DrawGroups), extra bars, splice triangles (through Tri), clear-span labels from
 * BalkaLayout.ClearSpans, and finally the caption and legend. Each paint reads Data afresh.
 */
using PelraRel.Core.UI;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using PelraRel.Core.Localization;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.Balka
{
    /// <summary>
    /// Балка эскизи: устунлар, балка, ҳомутлар, ён арматура,
    /// юқори/пастки қатламлар, таянч/пролёт қўшимчаси ва уланишлар.
    /// </summary>
    public class BalkaPreviewControl : Panel
    {
        public BalkaPreviewData Data { get; set; }

        public BalkaPreviewControl()
        {
            DoubleBuffered = true;
            BackColor = Color.White;
            BorderStyle = BorderStyle.FixedSingle;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Color.White);
            var d = Data;
            // UHi must exceed ULo, because X divides by their difference; otherwise only the
            // placeholder text is drawn.
            if (d == null || d.UHi <= d.ULo)
            {
                g.DrawString(Lang.T("Эскиз учун маълумот йўқ"), Font, Brushes.Gray, 10, 10);
                return;
            }
            // Example mapping: with a width of 420, left=20 and right=400, so u halfway between
            // ULo and UHi lands at x=210.
            int left = 20, right = ClientSize.Width - 20;
            int yTop = 34, yBot = yTop + 70;
            Func<double, float> X = u =>
                (float)(left + (u - d.ULo) / (d.UHi - d.ULo) * (right - left));

            // Устунлар
            using (var col = new SolidBrush(Color.FromArgb(225, 225, 225)))
            using (var pen = new Pen(Color.Gray))
            {
                // Columns are painted before the beam, so the beam fill covers them inside its
                // band. Their width is clamped to at least 2 px, and they run from 20 to 150 px
                // vertically, past both beam edges.
                foreach (var s in d.Supports.Where(x => x.IsColumn))
                {
                    float xa = X(s.A), xb = X(s.B);
                    g.FillRectangle(col, xa, yTop - 14, Math.Max(2, xb - xa), yBot - yTop + 60);
                    g.DrawRectangle(pen, xa, yTop - 14, Math.Max(2, xb - xa), yBot - yTop + 60);
                }
            }
            // Балка бети
            using (var beam = new SolidBrush(Color.FromArgb(245, 245, 245)))
            using (var pen = new Pen(Color.Black, 1.5f))
            {
                float xa = X(d.UMin), xb = X(d.UMax);
                g.FillRectangle(beam, xa, yTop, xb - xa, yBot - yTop);
                g.DrawRectangle(pen, xa, yTop, xb - xa, yBot - yTop);
            }
            // Ҳомутлар
            using (var pen = new Pen(Color.FromArgb(0, 140, 70), 1))
                foreach (double st in d.Stirrups)
                    g.DrawLine(pen, X(st), yTop + 4, X(st), yBot - 4);
            // Ён узунасига
            if (d.SideLevels > 0)
                using (var pen = new Pen(Color.FromArgb(120, 120, 120), 1)
                { DashStyle = DashStyle.Dash })
                    for (int k = 1; k <= d.SideLevels; k++)
                    {
                        // Levels are spaced evenly inside the band, inset 10 px from each edge.
                        // With SideLevels=2, the band is 50 px, giving y≈60.7 and y≈77.3.
                        float yy = yTop + 10 + (yBot - yTop - 20) * k / (d.SideLevels + 1f);
                        g.DrawLine(pen, X(d.UMin) + 6, yy, X(d.UMax) - 6, yy);
                    }
            // Юқори (Қизил) ва пастки (Кўк)
            DrawGroups(g, d.TopGroups, X, yTop + 7, 4f, Color.FromArgb(200, 30, 30),
                Color.FromArgb(230, 110, 110), d.EndHooks, +1);
            DrawGroups(g, d.BottomGroups, X, yBot - 7, -4f, Color.FromArgb(30, 60, 200),
                Color.FromArgb(110, 140, 230), d.EndHooks, -1);
            // Таянч/пролёт қўшимчаси — оранж
            using (var extra = new Pen(Color.FromArgb(240, 140, 20), 3))
            {
                foreach (var s in d.SupportBars)
                    g.DrawLine(extra, X(s.A), yTop + 16, X(s.B), yTop + 16);
                foreach (var s in d.SpanBars)
                    g.DrawLine(extra, X(s.A), yBot - 16, X(s.B), yBot - 16);
            }
            // Уланишлар — учбурчаклар
            using (var sp = new SolidBrush(Color.FromArgb(120, 0, 160)))
            {
                // Top splice triangles point down with their tip just above the beam. Bottom ones
                // point up with their tip just below it.
                foreach (double x in d.TopSplices)
                    g.FillPolygon(sp, Tri(X(x), yTop - 2, true));
                foreach (double x in d.BottomSplices)
                    g.FillPolygon(sp, Tri(X(x), yBot + 2, false));
            }
            // Тоза пролёт узунликлари (мм)
            var spans = BalkaLayout.ClearSpans(d.Supports);
            using (var f = new Font(Font.FontFamily, 8))
            {
                foreach (var sp in spans)
                {
                    // Multiplying by 304.8 converts feet to millimetres. The label is centred
                    // under its span, 14 px below the beam.
                    string s = (sp.Length * 304.8).ToString("0");
                    var z = g.MeasureString(s, f);
                    g.DrawString(s, f, Brushes.DimGray,
                        (X(sp.A) + X(sp.B)) / 2 - z.Width / 2, yBot + 14);
                }
                // Сарлавҳа (юқорида) ва шартли белгилар (қуйида)
                g.DrawString(d.Caption, f, Brushes.Black, 6, 4);
                // Lang.Pick chooses between the two legend texts by the current language.
                g.DrawString(Lang.Pick(
                        "━ юқори/пастки   ◆ уланиш   ━ таянч/пролёт қўшимча   │ хомутлар",
                        "━ верх/низ   ◆ стык   ━ доп. над опорой/в пролёте   │ хомуты"),
                    f, Brushes.DimGray, 6, ClientSize.Height - 18);
            }
        }

        private static void DrawGroups(Graphics g, List<List<BarPiece>> groups, Func<double, float> X,
            float y, float groupShift, Color main, Color second, bool hooks, int hookDir)
        {
            for (int gi = 0; gi < groups.Count; gi++)
            {
                // Group 0 uses the main colour and all further groups the secondary colour. Each
                // group is offset by groupShift times its index.
                float gy = y + gi * groupShift;
                using (var pen = new Pen(gi == 0 ? main : second, 2.2f))
                {
                    var pieces = groups[gi];
                    for (int i = 0; i < pieces.Count; i++)
                    {
                        var p = pieces[i];
                        float xa = X(p.Start), xb = X(p.End);
                        // Odd-indexed pieces are shifted by half a group step (2 px for a shift of
                        // 4). Consecutive pieces of one group therefore alternate between two
                        // lines and their overlaps stay visible.
                        float lift = (i % 2 == 1) ? groupShift * 0.5f : 0;
                        g.DrawLine(pen, xa, gy + lift, xb, gy + lift);
                        // An 18 px vertical tick is drawn only when hooks are enabled globally and
                        // the piece marks that end as hooked.
                        if (hooks && p.HasStartHook)
                            g.DrawLine(pen, xa, gy + lift, xa, gy + lift + hookDir * 18);
                        if (hooks && p.HasEndHook)
                            g.DrawLine(pen, xb, gy + lift, xb, gy + lift + hookDir * 18);
                    }
                }
            }
        }

        /// <summary>
        /// Builds a triangle 10 px wide and 8 px tall with its tip at (x, y). When down is true,
        /// the base lies above the tip.
        /// </summary>
        private static PointF[] Tri(float x, float y, bool down)
        {
            float s = 5;
            return down
                ? new[] { new PointF(x - s, y - s * 1.6f), new PointF(x + s, y - s * 1.6f), new PointF(x, y) }
                : new[] { new PointF(x - s, y + s * 1.6f), new PointF(x + s, y + s * 1.6f), new PointF(x, y) };
        }
    }
}
