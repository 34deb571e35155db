using PelraRel.Core.Utils;

namespace PelraRel._04_Boshlangich_elementlar.Zinapoya
{
    /// <summary>Кимнинг зинаси: архитектор — фақат бетон, конструктор — бетон ва арматура.</summary>
    public enum ZinapoyaRole { Architect, Constructor }

    /// <summary>Маршлар жойлашуви: кетма-кет бурилиб (Г) ёки ёнма-ён қайтиб (П).</summary>
    public enum ZinapoyaLayout { LShape, UShape }

    /// <summary>Зинапоя созламалари (мм); ҳолат файлида сақланади.</summary>
    public sealed class ZinapoyaSettings
    {
        public ZinapoyaRole Role { get; set; } = ZinapoyaRole.Constructor;
        public ZinapoyaLayout Layout { get; set; } = ZinapoyaLayout.UShape;
        public int FlightCount { get; set; } = 2;
        public bool TurnLeft { get; set; } = true;
        public double FirstRiserMm { get; set; } = 150;
        public double MiddleRiserMm { get; set; } = 150;
        public double LastRiserMm { get; set; } = 150;
        public double TreadMm { get; set; } = 300;
        public double WidthMm { get; set; } = 1200;
        public double FlightGapMm { get; set; } = 100;
        public double LandingLengthMm { get; set; } = 1300;
        public double LandingThicknessMm { get; set; } = 200;
        public double WaistThicknessMm { get; set; } = 150;
        public bool TopLanding { get; set; } = true;
        public double TopLandingLengthMm { get; set; } = 1300;

        public double CoverMm { get; set; } = 20;
        public double AnchorageMm { get; set; } = 300;
        public int MainDiameterMm { get; set; } = 12;
        public double MainSpacingMm { get; set; } = 150;
        public int DistDiameterMm { get; set; } = 8;
        public double DistSpacingMm { get; set; } = 200;
        public int SupportDiameterMm { get; set; } = 10;
        public double SupportSpacingMm { get; set; } = 200;
        public bool SupportTopBars { get; set; } = true;
        public int LandingDiameterMm { get; set; } = 10;
        public double LandingSpacingMm { get; set; } = 200;
        public int StepDiameterMm { get; set; } = 8;
        public double StepSpacingMm { get; set; } = 200;
        public double StepCoverMm { get; set; } = 20;
        public bool StepFrames { get; set; } = true;

        public bool CreateSections { get; set; } = true;
        public bool CreateSchedule { get; set; } = true;
        public bool CreateTags { get; set; } = true;
        public bool CreateSheet { get; set; } = true;
        public string PositionParameter { get; set; } = "ADSK_Позиция";

        /// <summary>Millimetres to Revit feet.</summary>
        public static double Ft(double mm) => mm / 304.8;

        static string StatePath => SimpleStateFile.PathOf("ZinapoyaState.txt");

        public static ZinapoyaSettings Load()
        {
            try { return SimpleStateFile.Load<ZinapoyaSettings>(StatePath) ?? new ZinapoyaSettings(); }
            catch { return new ZinapoyaSettings(); }
        }
        public void Save() { try { SimpleStateFile.Save(this, StatePath); } catch { } }
    }
}
