/*
 * Paints a reinforcement schematic of a wall from its public fields: a plan section with bars on
 * each enabled face, and an elevation of alternating long and short vertical bars. OnPaint clears
 * the surface, writes two captions and hands fixed bands to DrawSection and DrawElevation, which
 * read the fields directly. These are plain fields, so setting one does not repaint the control by
 * itself.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using PelraRel.Core.Localization;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.Devor.UI
{
    /// <summary>Devor kesimi va fasad namunasi — armaturalash yo'nalishlari bilan.</summary>
    public class DevorPreviewControl : Control
    {
        /// <summary>
        /// A value above zero adds a 30 px release zone above the elevation and adds the release to
        /// its label.
        /// </summary>
        public double ReleaseMm;
        public double ThicknessMm = 200, CoverMm = 40, VerticalDiameterMm = 12, HorizontalDiameterMm = 10, VerticalStepMm = 200, HorizontalStepMm = 200;
        public bool Outside = true, Inside = true;
        public double ShortMm = 600;

        public DevorPreviewControl()
        {
            DoubleBuffered = true;
            BackColor = Color.White;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.Clear(Color.White);

            using Pen border = new(Color.Silver);
            g.DrawRectangle(border, 0, 0, Width - 1, Height - 1);

            using System.Drawing.Font font = new("Segoe UI", 8F);
            using Brush text = new SolidBrush(Color.FromArgb(60, 60, 60));
            g.DrawString(Lang.T("Кесим (режада): кўк — горизонтал, қизил — вертикал"), font, text, 6, 4);

            // The section band is always 110 px tall at y=30; the elevation gets whatever lies
            // below y=172, so only it shrinks or grows with the control.
            DrawSection(g, font, text, new Rectangle(20, 30, Width - 40, 110));

            g.DrawString(Lang.T("Фасад: узун ва қисқа вертикаллар, выпуск"), font, text, 6, 150);
            DrawElevation(g, font, text, new Rectangle(20, 172, Width - 40, Height - 182));
        }

        /// <summary>Кесим: ҳар бир юзада горизонтал (кўк) чизиқ ва вертикал (қизил) стерженлар.</summary>
        private void DrawSection(Graphics g, System.Drawing.Font font, Brush text, Rectangle area)
        {
            // Thickness is floored at 100 mm; s is pixels per mm, capped at 1.2. With a 110 px
            // band and 200 mm: s = 90/200 = 0.45, so the wall is 90 px thick.
            double realT = Math.Max(ThicknessMm, 100);
            double s = Math.Min((area.Height - 20) / realT, 1.2);
            int t = (int)(realT * s);
            int wallTop = area.Top + (area.Height - t) / 2;
            Rectangle wall = new(area.Left, wallTop, area.Width, t);
            using (Brush concrete = new SolidBrush(Color.FromArgb(235, 235, 235)))
                g.FillRectangle(concrete, wall);
            g.DrawRectangle(Pens.Gray, wall);

            float cover = (float)(CoverMm * s);
            // Floors keep thin bars and tight spacing visible: at s = 0.45, Ø10 gives 4.5 px, Ø12
            // gives 5.4 px and a 200 mm step gives 90 px.
            float hBar = (float)Math.Max(HorizontalDiameterMm * s, 2);
            float vBar = (float)Math.Max(VerticalDiameterMm * s, 3);
            float step = (float)Math.Max(VerticalStepMm * s, 8);

            using Pen hPen = new(Color.FromArgb(30, 90, 200), hBar);
            using Brush vBrush = new SolidBrush(Color.FromArgb(200, 40, 40));
            // The true pass draws the top face, controlled by Outside; the false pass draws the
            // bottom face, controlled by Inside.
            foreach (bool firstFace in new[] { true, false })
            {
                if (firstFace && !Outside) continue;
                if (!firstFace && !Inside) continue;

                // The horizontal bar sits cover plus half its width in from the face, and the
                // vertical dots touch it on the side facing the wall core.
                float hY = firstFace ? wall.Top + cover + hBar / 2 : wall.Bottom - cover - hBar / 2;
                float vY = firstFace ? hY + hBar / 2 + vBar / 2 : hY - hBar / 2 - vBar / 2;

                g.DrawLine(hPen, wall.Left + 4, hY, wall.Right - 4, hY);
                for (float x = wall.Left + 12; x < wall.Right - 6; x += step)
                    g.FillEllipse(vBrush, x - vBar / 2, vY - vBar / 2, vBar, vBar);
            }

            // HorizontalStepMm appears only in this label; the section drawing does not use it.
            g.DrawString($"t = {ThicknessMm:0}" + Lang.T(" мм, ҳимоя ") + $"{CoverMm:0}" + Lang.T(" мм, Ø") +
                         $"{VerticalDiameterMm:0} / {VerticalStepMm:0}, Ø{HorizontalDiameterMm:0} / {HorizontalStepMm:0}", font, text, area.Left, wall.Bottom + 4);
        }

        /// <summary>Фасад: навбатма-навбат узун ва қисқа вертикаллар, выпуск зонаси билан.</summary>
        private void DrawElevation(Graphics g, System.Drawing.Font font, Brush text, Rectangle area)
        {
            int releaseZone = ReleaseMm > 0 ? 30 : 0;
            Rectangle walls = new(area.Left + 10, area.Top + releaseZone + 4, area.Width - 20, area.Height - releaseZone - 24);
            using (Brush concrete = new SolidBrush(Color.FromArgb(235, 235, 235)))
                g.FillRectangle(concrete, walls);
            g.DrawRectangle(Pens.Gray, walls);

            // Short bars are scaled against a nominal 3000 mm wall height and capped at 60% of the
            // drawn height; with 300 px, 600 mm gives 60 px.
            double wallH = 3000;
            float scale = walls.Height / (float)wallH;
            float shortPx = (float)Math.Min(ShortMm * scale, walls.Height * 0.6);

            using Pen longPen = new(Color.FromArgb(200, 40, 40), 2f);
            using Pen shortPen = new(Color.FromArgb(230, 120, 60), 2f);
            int idx = 0;
            for (int x = walls.Left + 14; x < walls.Right - 8; x += 22, idx++)
            {
                // Despite the name, this is true for odd indexes, so the 2nd, 4th and later bars
                // are short, orange and start shortPx above the bottom.
                bool even = idx % 2 == 1;
                float bottom = walls.Bottom - 4 - (even ? shortPx : 0);
                // Every bar rises into the release zone, and short bars rise 12 px higher when a
                // release is shown.
                float top = walls.Top + 4 - releaseZone - (even && releaseZone > 0 ? 12 : 0);
                g.DrawLine(even ? shortPen : longPen, x, bottom, x, top);
            }

            string relText = "разбежка " + $"{ShortMm:0}" + " мм" + (ReleaseMm > 0 ? ", выпуск " + $"{ReleaseMm:0}" + " мм" : ", выпусксиз");
            g.DrawString(relText, font, text, area.Left, walls.Bottom + 4);
        }
    }
}
