/*
 * Sizes breakers and cables for a tree of panels and writes the results onto the panel and circuit
 * objects. Run first clears every panel's Done flag and sums design power upward through Loads, so
 * a circuit that feeds another panel carries that panel's totals and current. If selectivity is
 * enabled, it then raises the minimum rating of feeding circuits. Finally it walks downward from
 * each panel that has no feeding circuit. Select picks each circuit's breaker and cable using the
 * voltage drop and loop impedance accumulated at its panel's input, and hands its own totals to
 * the fed panel.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace PelraRel._10_MEP.Eom
{
    /// <summary>
    /// Hisob — panellar: yuklamalar (Kc, cosφ), avtomat In, kabel kesimi, ΔU va bir fazali TKZ.
    ///  * avtomat In — katalog qatoridan Ir×zaxira dan kichik bo'lmagan eng kichigi;
    ///  * kabel — Iдоп ≥ max(In×K, Ir) va ΔU chegarasi bo'yicha, kerak bo'lsa parallel yo'llar bilan;
    ///  * ΔU — taqsimlagich kirishidagi ΔU + o'z kabelidagi;
    ///  * cosφ — aktiv/reaktiv yig'indi orqali;
    ///  * selektivlik — ta'minlovchi avtomat pastdagilarning eng kattasidan qator bo'yicha keyingisidan kam emas.
    /// </summary>
    public sealed class EomCalc
    {
        readonly EomCatalog _cat;
        readonly EomSettings _s;
        /// <summary>
        /// _markEm is used for circuits flagged Emergency; the constructor falls back to the normal
        /// mark when FindMark returns null for it.
        /// </summary>
        readonly EomCableMark _mark, _markEm;

        public EomCalc(EomCatalog catalog, EomSettings settings)
        {
            _cat = catalog; _s = settings;
            _mark = catalog.FindMark(settings.CableMark);
            _markEm = catalog.FindMark(settings.EmergencyMark) ?? _mark;
        }

        /// <summary>
        /// Loads must finish before the selectivity pass and Down, because both read each circuit's
        /// Ir. Clearing Done lets a second call recompute everything instead of reusing earlier
        /// totals. The last loop restarts from the source, with the root drop and impedance, for
        /// any fed panel that has a circuit whose Cable text is still empty.
        /// </summary>
        public void Run(List<EomPanel> panels)
        {
            foreach (var p in panels) p.Done = false;
            // The shared stack holds the panels currently being summed, so a loop of feeds stops
            // the recursion; Done keeps a panel reached from several circuits from being summed
            // twice.
            var stack = new HashSet<EomPanel>();
            foreach (var p in panels) Loads(p, stack);
            // selektivlik: ta'minlovchi avtomatlarning minimal In qiymatlari
            if (_s.Selectivity) SetSelectivityMinimums(panels);
            // kuchlanish tushishi: asosiy taqsimlagich → asosiy kabel → kv taqsimlagichlar
            // → ular chiqayotgan kabellar → ularning detskiylari → ...
            foreach (var p in panels)
                if (p.Feed == null)
                    Down(p, Math.Max(0, _s.RootDu), _s.SourceZ, new HashSet<EomPanel>());
            // ta'minlovchisi bor, lekin kabeli tanlanmagan zanjirli panellar — manbadan alohida hisoblanadi
            foreach (var p in panels)
                if (p.Feed != null && p.Circuits.Exists(c => c.Cable.Length == 0))
                    Down(p, Math.Max(0, _s.RootDu), _s.SourceZ, new HashSet<EomPanel>());
        }

        /// <summary>
        /// Selektivlik — ta'minlovchi avtomatning In qiymati pastdagi avtomatlarning eng
        /// kattasidan qator bo'yicha keyingisidan kam bo'lmasligi kerak.
        /// </summary>
        void SetSelectivityMinimums(List<EomPanel> panels)
        {
            foreach (var p in panels)
                foreach (var c in p.Circuits) c.MinIn = 0;
            // Runs up to eight passes, because raising one feeding circuit's MinIn can raise the
            // need of the panel above it, and list order decides how many passes that takes; the
            // loop ends early on a pass with no change.
            for (int iter = 0; iter < 8; iter++)
            {
                bool changed = false;
                foreach (var p in panels)
                {
                    if (p.Feed == null || p.Circuits.Count == 0) continue;
                    double maxNeed = 0;
                    // Each circuit's need is the rating Select would give it. For example, Ir
                    // 16.04 A with a reserve of 1.25 needs 20.05 A and picks 25 A; if 25 A is the
                    // largest in the panel, NextBreaker makes 32 A the minimum for the feeding
                    // circuit. The 0.01 floor keeps a zero-current circuit from going unrated.
                    foreach (var c in p.Circuits)
                        maxNeed = Math.Max(maxNeed, PickBreaker(
                            Math.Max(Math.Max(c.Ir * _s.BreakerReserve, 0.01), c.MinIn)));
                    if (maxNeed <= 0) continue;
                    // yuqoridagi avtomat — pastdagilarning eng kattasidan qator bo'yicha keyingisi
                    double need = NextBreaker(maxNeed);
                    // MinIn only ever grows; the 1e-9 tolerance keeps an equal value from counting
                    // as a change and forcing another pass.
                    if (need > p.Feed.MinIn + 1e-9) { p.Feed.MinIn = need; changed = true; }
                }
                if (!changed) break;
            }
        }

        /// <summary>
        /// Returns the first catalog rating strictly above inA; above the top rating it returns inA
        /// itself, so the feeding circuit then only has to match the largest downstream rating.
        /// </summary>
        double NextBreaker(double inA)
        {
            foreach (var v in _cat.Breakers.OrderBy(v => v))
                if (v > inA + 1e-9) return v;
            return inA;
        }

        // === oldinga: oziqa panelidan oqim va Pt ===
        void Loads(EomPanel p, HashSet<EomPanel> stack)
        {
            // A panel already summed, or still on the stack higher up, is skipped, and the calling
            // circuit copies whatever values it holds at that moment.
            if (p.Done || stack.Contains(p)) return;
            stack.Add(p);
            double pr = 0, qr = 0, pu = 0;
            foreach (var c in p.Circuits)
            {
                if (c.Feeds != null)
                {
                    Loads(c.Feeds, stack);
                    // The fed panel's Pr already includes that panel's Kc, so the feeding
                    // circuit's Kc is set to 1 to keep the demand factor from being applied twice.
                    c.Pu = c.Feeds.Pu; c.Kc = 1.0; c.Pr = c.Feeds.Pr; c.Cos = c.Feeds.Cos;
                }
                else
                {
                    // A cosφ outside (0.01, 1] is replaced by the settings default and stored back
                    // on the circuit.
                    if (c.Cos <= 0.01 || c.Cos > 1) c.Cos = _s.CosDefault;
                    c.Pr = c.Kc * c.Pu;
                }
                c.Ir = Current(c.Pr, c.Cos, c);
                // Reactive power is accumulated as Pr·tanφ so the panel's cosφ comes from the
                // summed P and Q rather than from an average of cosφ values.
                pu += c.Pu; pr += c.Pr; qr += c.Pr * Tan(c.Cos);
            }
            // A panel Kc in (0, 1] is kept; anything else takes the settings value, which is
            // written back to the panel.
            double k = p.Kc > 0 && p.Kc <= 1 ? p.Kc : _s.PanelKc;  // aniq ko'rsatilsa — shu
            p.Kc = k;
            p.Pu = pu;
            p.Pr = k * pr;
            // Cos uses the sums before Kc, which leaves the ratio unchanged: P 10 kW at 0.9 gives
            // Q 4.84 kvar, S 11.11 and cosφ 0.9.
            double s = Math.Sqrt(pr * pr + qr * qr);
            p.Cos = s > 1e-9 ? Math.Min(1, pr / s) : _s.CosDefault;
            // taqsimlagich kirishidagi to'liq tok 3 fazada
            p.Ir = p.ULine > 0 && p.Cos > 0 ? p.Pr * 1000 / (Math.Sqrt(3) * p.ULine * p.Cos) : 0;
            stack.Remove(p);
            p.Done = true;
        }

        /// <summary>
        /// Returns 0 at cosφ 1 and for values outside (0, 1), so such circuits add no reactive
        /// power.
        /// </summary>
        static double Tan(double cos) { return cos > 0 && cos < 1 ? Math.Sqrt(1 - cos * cos) / cos : 0; }

        /// <summary>
        /// Current in amperes from kW: three-phase divides by √3·U·cosφ, e.g. 10 kW at 400 V and
        /// 0.9 gives 10000/(1.732·400·0.9) ≈ 16.04 A; single-phase drops the √3. Any non-positive
        /// input gives 0.
        /// </summary>
        static double Current(double pr, double cos, EomCircuit c)
        {
            if (pr <= 0 || c.U <= 0 || cos <= 0) return 0;
            return c.ThreePhase
                ? pr * 1000 / (Math.Sqrt(3) * c.U * cos)
                : pr * 1000 / (c.U * cos);
        }

        // === kesim va ΔU ===
        void Down(EomPanel p, double duIn, double zIn, HashSet<EomPanel> visited)
        {
            // Stops a panel reached twice in one walk from being sized again with a different
            // input drop.
            if (visited.Contains(p)) return;
            visited.Add(p);
            p.DuIn = duIn; p.ZIn = zIn;
            foreach (var c in p.Circuits)
            {
                // Select must run before the recursion, because the fed panel's input drop and
                // impedance are this circuit's DuTotal and Zloop.
                Select(c, duIn, zIn);
                if (c.Feeds != null) Down(c.Feeds, c.DuTotal, c.Zloop, visited);
            }
            // ta'minlovchi avtomat selektivligini tekshirish
            if (p.Feed != null && p.Feed.In > 0)
            {
                double maxChild = 0;
                foreach (var c in p.Circuits) maxChild = Math.Max(maxChild, c.In);
                // Compares against the In values just chosen; a feeding rating equal to the
                // largest outgoing one also warns.
                if (maxChild > 0 && p.Feed.In <= maxChild)
                    p.Feed.Warnings.Add(PelraRel.Core.Localization.Lang.Pick(
                        "селективлик: таъминловчи " + F(p.Feed.In, 0) + " А ≤ щит ичидаги " + F(maxChild, 0) + " А",
                        "селективность: питающий " + F(p.Feed.In, 0) + " А ≤ отходящего " + F(maxChild, 0) + " А"));
            }
        }

        void Select(EomCircuit c, double duIn, double zIn)
        {
            // Warnings are cleared so repeated runs don't pile them up; the MinIn from the
            // selectivity pass enters the breaker choice here.
            c.Warnings.Clear();
            // avtomat: Ir×zaxira va selektivlik minimumidan kichik bo'lmagan eng kichigi
            c.In = PickBreaker(Math.Max(Math.Max(c.Ir * _s.BreakerReserve, 0.01), c.MinIn));
            // PickBreaker returns 0 when the need exceeds every rating; the largest rating is then
            // used and a warning added.
            if (c.In <= 0)
            {
                c.In = _cat.Breakers.Count > 0 ? _cat.Breakers.Max() : 0;
                c.Warnings.Add(PelraRel.Core.Localization.Lang.Pick("Iр каталогдаги энг катта автоматдан катта", "Iр больше наибольшего автомата каталога"));
            }
            // With a null or sizeless mark, Cable is set to a dash and sizing stops, so S, ΔU and
            // Ik1 keep their earlier values.
            EomCableMark m = c.Emergency && _markEm != null ? _markEm : _mark;
            if (m == null || m.Sizes.Count == 0) { c.Cable = "—"; c.Warnings.Add(PelraRel.Core.Localization.Lang.Pick("кабель каталоги бўш", "каталог кабелей пуст")); return; }
            // chiziq uchun minimal kesim (yorug'lik/razetka) — keyin Iдоп va ΔU
            double minS = c.Lighting ? _s.MinSLight : _s.MinSPower;
            var cand = new List<EomCableSize>();
            // Sizes below the lighting or power minimum are dropped; if that leaves nothing, all
            // sizes are used.
            foreach (var z in m.Sizes) if (z.S + 1e-9 >= minS) cand.Add(z);
            cand = cand.OrderBy(z => z.S).ToList();
            if (cand.Count == 0)
            {
                cand = m.Sizes.OrderBy(z => z.S).ToList(); // minimum chegaraga to'g'ri kelmasa — barcha kesimlar
            }
            // Iдоп ≥ max(In×K, Ir) va ΔU chegarasi: kerak bo'lsa parallel yo'llar bilan
            double need = Math.Max(c.In * _s.ProtectionK, c.Ir);
            // The outer loop is the parallel count, so every size is tried as a single run before
            // any size with two runs; a larger single cable therefore wins over smaller parallel
            // ones. A candidate must carry max(In·ProtectionK, Ir) and keep duIn plus its own drop
            // within DuLimit.
            EomCableSize pick = null;
            int pn = 1;
            for (int n = 1; n <= Math.Max(1, _s.MaxParallel) && pick == null; n++)
            {
                foreach (var z in cand)
                {
                    double idop = Idop(z, c) * n;
                    if (idop + 1e-9 < need) continue;
                    if (duIn + DuOf(c, z, n) > _s.DuLimit + 1e-9) continue;
                    pick = z; pn = n; break;
                }
                if (pick != null) break;
            }
            // Falls back first to the smallest size that meets ampacity alone, again with the
            // fewest runs, and failing that to the largest size with MaxParallel runs. Any limit
            // still unmet is reported by the warnings below rather than blocking the result.
            if (pick == null)
            {
                // ΔU bo'yicha hech narsa ketmasa — faqat Iдоп bo'yicha eng kichik kesim
                pn = 1;
                for (int n = 1; n <= Math.Max(1, _s.MaxParallel); n++)
                {
                    var fit = cand.Find(z => Idop(z, c) * n + 1e-9 >= need);
                    if (fit != null) { pick = fit; pn = n; break; }
                }
                if (pick == null)
                {
                    // Iдоп ham yetmasa — eng katta kesim va maksimal parallel yo'llar
                    pick = cand[cand.Count - 1];
                    pn = Math.Max(1, _s.MaxParallel);
                }
            }
            c.S = pick.S;
            c.Parallel = Math.Max(1, pn);
            c.Idop = Idop(pick, c) * c.Parallel;
            c.DuOwn = DuOf(c, pick, c.Parallel);
            c.DuTotal = duIn + c.DuOwn;
            double r = pick.R20 * _s.RTempK / c.Parallel, x = pick.X / c.Parallel;
            c.Rc = r * c.LengthM; c.Xc = x * c.LengthM;
            // Adds the out-and-back conductor impedance, 2·L(km)·|r+jx|, to the panel's input
            // impedance; e.g. 50 m of r 7.41, x 0.09 with RTempK 1 adds about 0.741. Ik1 is
            // 0.95·Uphase/Zloop.
            c.Zloop = zIn + 2 * c.LengthM / 1000 * Math.Sqrt(r * r + x * x);
            c.Ik1 = c.Zloop > 1e-9 ? 0.95 * PhaseU(c) / c.Zloop : 0;
            // marka: parallel yo'llar soni bilan
            int cores = c.ThreePhase ? 5 : 3;
            string sz = pick.S.ToString("0.#", CultureInfo.InvariantCulture);
            c.CableMark = m.Mark;
            c.CableSize = (c.Parallel > 1 ? c.Parallel + "×(" : "") + cores + "х" + sz.Replace('.', ',') + (c.Parallel > 1 ? ")" : "");
            c.Cable = (c.Parallel > 1 ? c.Parallel + "×" : "") + m.Mark + " " + cores + "×" + sz;
            if (c.Idop + 1e-9 < need)
                c.Warnings.Add(PelraRel.Core.Localization.Lang.Pick(
                    "кабель Iдоп " + F(c.Idop, 0) + " А < " + F(need, 0) + " А",
                    "Iдоп кабеля " + F(c.Idop, 0) + " А < " + F(need, 0) + " А"));
            if (c.DuTotal > _s.DuLimit + 1e-9)
                c.Warnings.Add("ΔU " + F(c.DuTotal, 2) + "% > " + F(_s.DuLimit, 1) + "%");
            // A near-zero length gives zero drop and leaves Zloop at the input impedance, so this
            // is reported instead of checking Ik1 against TripMultiple·In.
            if (c.LengthM <= 0.01)
                c.Warnings.Add(PelraRel.Core.Localization.Lang.Pick("занжир узунлиги 0 — ΔU ва ТКЗ ҳисобланмади", "длина цепи 0 — ΔU и ТКЗ не рассчитаны"));
            else if (c.Ik1 > 0 && c.In > 0 && c.Ik1 + 1e-9 < _s.TripMultiple * c.In)
                c.Warnings.Add(PelraRel.Core.Localization.Lang.Pick(
                    "ТКЗ: Iк1 " + F(c.Ik1, 0) + " А < " + F(_s.TripMultiple, 0) + "·In (" + char.ToUpperInvariant(_s.Characteristic) + ")",
                    "ТКЗ: Iк1 " + F(c.Ik1, 0) + " А < " + F(_s.TripMultiple, 0) + "·In (" + char.ToUpperInvariant(_s.Characteristic) + ")"));
            if (c.Pu <= 0) c.Warnings.Add(PelraRel.Core.Localization.Lang.Pick("юклама 0 кВт", "нагрузка 0 кВт"));
        }

        /// <summary>
        /// Falls back to 220 when the circuit's phase voltage is not above 1.
        /// </summary>
        static double PhaseU(EomCircuit c) { double u = c.UPhase; return u > 1 ? u : 220; }

        /// <summary>
        /// Uses the three/five-core ampacity for three-phase circuits and the two-core one
        /// otherwise, times the laying factor.
        /// </summary>
        double Idop(EomCableSize z, EomCircuit c) { return (c.ThreePhase ? z.I3 : z.I2) * _s.LayingK; }

        /// <summary>n parallel yo'lli kabel uchun ΔU, %</summary>
        double DuOf(EomCircuit c, EomCableSize z, int n)
        {
            // Percent drop is k·Ir·L(km)·(r·cosφ + x·sinφ)/U·100, with k = √3 for three-phase and
            // 2 otherwise. For example, three-phase 16 A over 50 m of r 7.41, x 0.09 at 0.9 and
            // 400 V, with RTempK 1: 1.732·16·0.05·6.708/400·100 ≈ 2.32 %.
            if (c.Ir <= 0 || c.LengthM <= 0 || c.U <= 0) return 0;
            double cos = c.Cos > 0 && c.Cos <= 1 ? c.Cos : _s.CosDefault;
            double sinP = Math.Sqrt(Math.Max(0, 1 - cos * cos));
            double r = z.R20 * _s.RTempK / Math.Max(1, n), x = z.X / Math.Max(1, n);
            double lkm = c.LengthM / 1000;
            return (c.ThreePhase ? Math.Sqrt(3) : 2) * c.Ir * lkm * (r * cos + x * sinP) / c.U * 100;
        }

        /// <summary>
        /// Returns the smallest rating at or above the current, or 0 if the current exceeds them
        /// all; the list is sorted on each call, so catalog order does not matter.
        /// </summary>
        double PickBreaker(double current)
        {
            foreach (var v in _cat.Breakers.OrderBy(v => v))
                if (v + 1e-9 >= current) return v;
            return 0;
        }

        /// <summary>
        /// Invariant culture keeps a dot decimal separator in warning texts whatever the user's
        /// culture.
        /// </summary>
        public static string F(double v, int dec) { return v.ToString("F" + dec, CultureInfo.InvariantCulture); }
    }
}
