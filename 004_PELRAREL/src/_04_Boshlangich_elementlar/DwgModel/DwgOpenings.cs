namespace PelraRel._04_Boshlangich_elementlar.DwgModel
{
    /// <summary>Тешиклар кесмасида ўқ (ўлчовли) чизиқчаси ҳам — Д-1, 2, 3.</summary>
    public sealed class DwgAxisMark
    {
        public string Name;
        public double X;
    }

    /// <summary>Техкузов тешикларининг ўлчамлари чизмадан ўқиб олинади: ҳар бири
    /// эн×бўй (мм), X-ўқига нисбатан жойи, ташқи белги/ўқлар ёнидаги ўлчам рақамлари.</summary>
    public sealed class DwgWallOpening
    {
        public string View, Axis;                        // девор разверткаси («Рама Р1 (ўқ 2)») ва унинг ДЕВОР ўқи (Д-2)
        public double X0, X1, Y0, Y1;                    // мм, векторли (local) тизимда
        public bool Framed;                              // тешик чизиқлари рамка (обрамление) кўринишида
        public System.Collections.Generic.List<DwgAxisMark> Axes = new(); // тешик доирасида ўқлар (Д-1, 2, 3)
        public System.Collections.Generic.List<double> BelowY = new();  // тешик тагида ўлчамлар
        public System.Collections.Generic.List<double> AboveY = new(); // тепада ўлчамлар
        /// <summary>
        /// Width and height assume X1 ≥ X0 and Y1 ≥ Y0; reversed edges give negative sizes.
        /// </summary>
        public double WidthMm => X1 - X0;
        public double HeightMm => Y1 - Y0;
        /// <summary>
        /// Sizes are rounded to whole millimetres with the invariant culture, e.g. 450.4 × 269.6
        /// becomes "450×270", so equal openings group together.
        /// </summary>
        public string Size => WidthMm.ToString("0", System.Globalization.CultureInfo.InvariantCulture)
            + "×" + HeightMm.ToString("0", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Тешик атрофидаги обрамление қуроқлари (масалан «6-Ø10 АIII, L=565»).</summary>
    public sealed class DwgOpeningBar
    {
        public string Pos, Steel;                        // «1а», «АIII»
        /// <summary>
        /// Count is the total across the drawing, while PerOpening is the number of bars for one
        /// opening.
        /// </summary>
        public int DiameterMm, Count, PerOpening;
        public double LengthMm;
        public bool Horizontal;                          // тепа/тагдаги (ётиқ) қуроқлар
        public string OpeningSize;                       // масалан «450×270»
    }

    public sealed class DwgOpeningPlan
    {
        public System.Collections.Generic.List<DwgWallOpening> Openings = new();
        public System.Collections.Generic.List<DwgOpeningBar> Bars = new();

        /// <summary>Чизмадаги бутун спецификация қаторлари.</summary>
        public System.Collections.Generic.List<RebarSpecRow> SpecRows = new();
        public System.Collections.Generic.List<string> Views = new();
        public System.Collections.Generic.List<string> Notes = new();
        public string Summary(int max = 4000)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("Разверткалар: " + (Views.Count > 0 ? string.Join("; ", Views) : "—"));
            // Openings are grouped by wall axis so each line lists the sizes found on one axis.
            foreach (var g in System.Linq.Enumerable.GroupBy(Openings, (System.Func<DwgWallOpening, string>)(o => o.Axis)))
                sb.AppendLine("  ўқ " + g.Key + ": " + string.Join(", ", System.Linq.Enumerable.Select(g, o => o.Size)));
            sb.AppendLine("Тешиклар: " + Openings.Count
                + (Openings.Count > 0 ? " (" + string.Join(", ", System.Linq.Enumerable.Select(
                    System.Linq.Enumerable.GroupBy(Openings, o => o.Size), g =>
                    g.Key + " × " + System.Linq.Enumerable.Count(g)
                    + (System.Linq.Enumerable.Any(g, o => o.Framed) ? ", обрамление чизилган" : ""))) + ")" : ""));
            if (Bars.Count > 0)
            {
                sb.AppendLine("Обрамление (спецификациядан):");
                foreach (var b in Bars)
                    sb.AppendLine("  поз." + b.Pos + " Ø" + b.DiameterMm + " L="
                        + b.LengthMm.ToString("0", System.Globalization.CultureInfo.InvariantCulture)
                        + " — " + (b.Horizontal ? "ётиқ (тепа/ост)" : "тик (ён томонлар)") + ", "
                        + b.PerOpening + " та × " + b.OpeningSize + " тешик; DWG жами " + b.Count);
            }
            foreach (var n in Notes) sb.AppendLine("ℹ " + n);
            var s = sb.ToString().TrimEnd();
            // Text longer than max is cut at max characters and marked with an ellipsis, so the
            // result can be one character longer than max.
            return s.Length <= max ? s : s.Substring(0, max) + "…";
        }
    }
}
