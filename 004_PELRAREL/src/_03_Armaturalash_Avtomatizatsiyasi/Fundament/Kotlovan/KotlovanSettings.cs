using PelraRel.Core.Utils;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.Fundament.Kotlovan
{
    // Котлован созламалари — барча қийматлар шу жойда туради ва файлда эслаб қолинади.
    public class KotlovanSettings
    {
        private const string FileName = "Kotlovan.txt"; // сўнг эслаш

        /// <summary>
        /// GroundSource is only stored here; how its values are read is decided by the code that
        /// uses it.
        /// </summary>
        public int GroundSource { get; set; }
        public int Mode { get; set; }
        /// <summary>
        /// Mode 0 is the only value treated as common; every other Mode value makes this false.
        /// </summary>
        public bool Common => Mode == 0;

        public string GroundLevel { get; set; } = string.Empty;
        public double GroundM { get; set; } = -0.3;
        public double PrepMm { get; set; } = 100;
        public double WorkZoneMm { get; set; } = 600;
        public double SubWorkZoneMm { get; set; } = 300;

        public int Soil { get; set; } = 3;            // 0..6 (6 = қўлда)
        public bool AlwaysSlope { get; set; } = true;
        public double ManualM { get; set; } = 0.5;    // 1:m (қўлда режим)

        public string Mark { get; set; } = "К-1";
        public bool GroundBody { get; set; } = true;
        public double GroundBodyMm { get; set; } = 1500;

        public bool CreatePlan { get; set; } = true;
        public bool CreateSections { get; set; } = true;
        public bool CreateSchedule { get; set; } = true;
        public bool CreateSheet { get; set; } = true;

        public int PlanScale { get; set; } = 100;
        public int SectionScale { get; set; } = 100;

        /// <summary>
        /// Shallow copy is enough because every property is a value type or an immutable string.
        /// </summary>
        public KotlovanSettings Clone() => (KotlovanSettings)MemberwiseClone();

        // Файл бузилган бўлса ёки мутлақо бўлмаса ҳам — стандарт қийматлар
        public static KotlovanSettings Load()
        {
            // Any read or parse failure falls back to defaults, so callers always get a usable
            // object and never null.
            try
            {
                return SimpleStateFile.Load<KotlovanSettings>(SimpleStateFile.PathOf(FileName))
                    ?? new KotlovanSettings();
            }
            catch
            {
                return new KotlovanSettings();
            }
        }

        public void Save()
        {
            try
            {
                SimpleStateFile.Save(this, SimpleStateFile.PathOf(FileName));
            }
            catch
            {
                // эслаб қолиш ихтиёрий — хато бўлса жим ўтилаверади
            }
        }

        // Берилган чуқурлик учун нишаблик (1:m). Қўлда режимда — ManualM;
        // жадвал 0 берса ва «Доимо қия» ёқилган бўлса — 3 м даги қиймат олинади.
        public double SlopeFor(double depthM)
        {
            // Manual mode ignores depth entirely; a negative ManualM is clamped to 0 (vertical
            // wall).
            if (Soil == KotlovanSoil.ManualIndex) return System.Math.Max(0, ManualM);
            double s = KotlovanSoil.Slope(Soil, depthM);
            // Rows 3–5 give 0 up to 1.5 m; with AlwaysSlope on, the 1.5–3 m column is used
            // instead, e.g. loam at 1.2 m becomes 0.5.
            if (s <= 0 && AlwaysSlope) s = KotlovanSoil.Slope(Soil, 3);
            return s;
        }
    }
}
