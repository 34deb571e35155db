/*
 * Draws a schematic foundation cross-section on a WinForms panel from the public millimetre
 * fields. The fields are plain and have no setters, so changing one does not repaint the panel.
 * Each OnPaint fits the section into the client area with separate horizontal and vertical scales
 * and draws the concrete rectangle. It then draws the optional U-shaped edge bars, hands each
 * enabled rebar layer to DrawMesh, and finishes with the column starter bar and two captions.
 */
namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.Fundament.Armaturalash
{
    public class FundamentPreviewControl : System.Windows.Forms.Panel
    {
        public bool ShowBottom;
        public bool ShowTop;
        public bool BottomBend;
        public bool TopBend;
        public bool Skoba;
        public bool ColumnTop;
        public double WidthMm = 3000;
        public double ThicknessMm = 600;
        public double BottomStepMm = 200;
        public double TopStepMm = 200;
        public double BottomBendMm = 300;
        public double TopBendMm = 300;
        public double CoverBottomMm = 50;
        public double CoverTopMm = 50;
        public double CoverSideMm = 50;
        public double SkobaLegMm = 400;
        public string Caption = string.Empty;

        public FundamentPreviewControl()
        {
            // Double buffering keeps the full clear-and-redraw in OnPaint from flickering.
            DoubleBuffered = true;
            BackColor = System.Drawing.Color.White;
            BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
        }

        protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.Clear(System.Drawing.Color.White);

            int pad = 18;
            int dx = ClientSize.Width - 2 * pad;
            // The extra 16 px leaves room for the dimension caption drawn at the bottom edge.
            int dy = ClientSize.Height - 2 * pad - 16;
            // Returning here also avoids dividing by zero when the scales are computed.
            if (dx <= 0 || dy <= 0 || WidthMm <= 0 || ThicknessMm <= 0)
                return;

            float w = dx;
            // The height follows the true proportion but is held between 45% and 100% of dy, so a
            // thin slab is exaggerated. For example, with dx=300, dy=200, width 3000 and thickness
            // 600, the proportional height of 60 becomes 90, giving scaleX 0.1 and scaleY 0.15.
            float h = (float)System.Math.Min(dy, System.Math.Max(dy * 0.45, dx * ThicknessMm / WidthMm));
            float scaleX = w / (float)WidthMm;
            float scaleY = h / (float)ThicknessMm;
            float left = pad;
            // This centres the section vertically in the space below the 14 px caption band.
            float top = pad + 14 + (dy - h) / 2f;

            using (var fill = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(242, 242, 242)))
            using (var pen = new System.Drawing.Pen(System.Drawing.Color.Black, 1.5f))
            {
                g.FillRectangle(fill, left, top, w, h);
                g.DrawRectangle(pen, left, top, w, h);
            }

            float sideCover = (float)CoverSideMm * scaleX;
            // The layer lines sit 4 px inside the cover lines, so they fall just inside the
            // edge-bar legs drawn at the exact cover.
            float bottomY = top + h - (float)CoverBottomMm * scaleY - 4;
            float topY = top + (float)CoverTopMm * scaleY + 4;

            if (Skoba)
            {
                // This pulls each mesh end 5 px in, so it does not overlap the vertical edge bars.
                sideCover += 5;
                using (var pen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(0, 140, 70), 2.0f))
                {
                    float leg = (float)SkobaLegMm * scaleX;
                    float ty = top + (float)CoverTopMm * scaleY;
                    float by = top + h - (float)CoverBottomMm * scaleY;
                    float lx = left + (float)CoverSideMm * scaleX;
                    float rx = left + w - (float)CoverSideMm * scaleX;
                    g.DrawLines(pen, new[] { new System.Drawing.PointF(lx + leg, ty), new System.Drawing.PointF(lx, ty), new System.Drawing.PointF(lx, by), new System.Drawing.PointF(lx + leg, by) });
                    g.DrawLines(pen, new[] { new System.Drawing.PointF(rx - leg, ty), new System.Drawing.PointF(rx, ty), new System.Drawing.PointF(rx, by), new System.Drawing.PointF(rx - leg, by) });
                }
            }

            float startX = left + sideCover;
            float endX = left + w - sideCover;

            // The bend length uses scaleY because it is drawn vertically, while the bar step uses
            // scaleX. For the bottom layer, side -1 makes its bends and dots point upward.
            if (ShowBottom)
                DrawMesh(g, startX, endX, bottomY, -1, BottomBend ? (float)BottomBendMm * scaleY : 0, (float)BottomStepMm * scaleX, System.Drawing.Color.FromArgb(30, 60, 200), top + h / 2f);
            if (ShowTop)
                DrawMesh(g, startX, endX, topY, 1, TopBend ? (float)TopBendMm * scaleY : 0, (float)TopStepMm * scaleX, System.Drawing.Color.FromArgb(200, 30, 30), top + h / 2f);

            // Qo'shuvchi sterjen: o'rnatilgan ustun fundament yuqori qotishmasi tepasida ko'rsatiladi.
            if (ColumnTop && ShowTop)
            {
                using (var pen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(240, 140, 20), 3.0f))
                {
                    // The column bar covers the middle 30% of the width, 2 px below the top layer.
                    float cx1 = left + w * 0.35f;
                    float cx2 = left + w * 0.65f;
                    g.DrawLine(pen, cx1, topY + 2, cx2, topY + 2);
                }
            }

            using (var font = new System.Drawing.Font(Font.FontFamily, 8f))
            {
                g.DrawString(Caption, font, System.Drawing.Brushes.Black, 4, 2);
                // The format string passes through Lang.T first, and both dimensions are shown
                // rounded to whole millimetres.
                g.DrawString(string.Format(PelraRel.Core.Localization.Lang.T("кесим: {0:0} × {1:0} мм"), WidthMm, ThicknessMm), font, System.Drawing.Brushes.DimGray, 4, ClientSize.Height - 16);
            }
        }

        private static void DrawMesh(System.Drawing.Graphics g, float xs, float xe, float y, int side, float leg, float step, System.Drawing.Color color, float mid)
        {
            using (var pen = new System.Drawing.Pen(color, 2.2f))
            using (var brush = new System.Drawing.SolidBrush(color))
            {
                g.DrawLine(pen, xs, y, xe, y);

                if (leg > 0.0f)
                {
                    // The bends are clamped 3 px short of the section middle, so the two layers
                    // never cross. For example, with y=200, leg=150 and mid=120, the bottom bend
                    // stops at 123 instead of 50.
                    float legY = side < 0 ? System.Math.Max(mid + 3, y - leg) : System.Math.Min(mid - 3, y + leg);
                    g.DrawLine(pen, xs, y, xs, legY);
                    g.DrawLine(pen, xe, y, xe, legY);
                }

                float markY = side < 0 ? -4 : 4;
                // The 6 px floor keeps a zero or tiny step from stalling the loop or crowding the
                // dots together.
                float stepPx = System.Math.Max(6f, step);
                // Dots start 3 px in from each end and stop before passing xe-3.
                for (float x = xs + 3; x <= xe - 3; x += stepPx)
                    g.FillEllipse(brush, x - 2.5f, y + markY - 2.5f, 5f, 5f);
            }
        }
    }
}
