/*
 * Maps design-code display names to IConcreteDesignCode implementations and holds back the
 * development screening code behind a per-user opt-in file. Available and Create both check
 * ExperimentalDesignCodes.DevelopmentCodeEnabled. The DevelopmentConcreteDesignCode constructor
 * checks it again, so building the class directly also fails when the gate is closed. The gate
 * keeps no cached state: each check reads the opt-in file from disk again.
 */
using System;
using System.Collections.Generic;
using PELRAREL.Structural.Core;
using PELRAREL.Structural.DesignCodes.Uzbekistan.SHNQ2030124;

namespace PELRAREL.Structural.DesignCodes
{
    /// <summary>
    /// PelraRel development-only design code (simplified screening, NOT a real normative check).
    /// Hidden from sellable builds: only available when experimental design codes are explicitly
    /// enabled via opt-in (see <see cref="ExperimentalDesignCodes"/>).
    /// </summary>
    public static class ConcreteDesignCodeRegistry
    {
        /// <summary>
        /// These strings are both the names shown for selection and the keys Create compares
        /// against, so renaming one changes which name Create accepts.
        /// </summary>
        public const string Development = "PELRAREL Development RC Screening v2.1";
        public const string UzbekistanShnqV22 = "Uzbekistan SHNQ 2.03.01-24 RC v2.2 (partial verified scope)";
        public const string UzbekistanShnqV23 = "Uzbekistan SHNQ 2.03.01-24 RC v2.3 (beam flexure+shear verified scope)";

        /// <summary>All selectable code names. The development-only screening
        /// module is included ONLY when experimental code is opted in; sellable
        /// builds never see it.</summary>
        public static IReadOnlyList<string> Available =>
            ExperimentalDesignCodes.DevelopmentCodeEnabled
                ? new[] { Development, UzbekistanShnqV22, UzbekistanShnqV23 }
                : new[] { UzbekistanShnqV22, UzbekistanShnqV23 };

        /// <summary>
        /// Names are compared ordinal and case-insensitive, in the order Development, V2.2, V2.3.
        /// The settings argument reaches only the development code. Both Uzbekistan codes get newly
        /// constructed default settings objects, so any settings passed in are ignored for them. A
        /// null or unknown name matches none of the branches and ends in the NotSupportedException
        /// below.
        /// </summary>
        public static IConcreteDesignCode Create(string name, FrameRcDesignSettings settings)
        {
            if (string.Equals(name, Development, StringComparison.OrdinalIgnoreCase))
            {
                // The gate is checked here before construction, and the constructor checks it a
                // second time.
                if (!ExperimentalDesignCodes.DevelopmentCodeEnabled)
                    throw new NotSupportedException(ExperimentalDesignCodes.DisabledMessage);
                return new DevelopmentConcreteDesignCode(settings);
            }

            if (string.Equals(name, UzbekistanShnqV22, StringComparison.OrdinalIgnoreCase))
                return new UzbekistanConcreteDesignCodeV22(new ShnqBeamSettingsV22());

            if (string.Equals(name, UzbekistanShnqV23, StringComparison.OrdinalIgnoreCase))
                return new UzbekistanConcreteDesignCodeV23(new ShnqBeamSettingsV23());

            // The message includes the requested name so an unrecognised entry can be identified.
            throw new NotSupportedException($"Design code '{name}' implement qilinmagan.");
        }
    }

    public sealed class DevelopmentConcreteDesignCode : IConcreteDesignCode
    {
        private readonly FrameRcDesignSettings _settings;

        public DevelopmentConcreteDesignCode(FrameRcDesignSettings settings)
        {
            // Construction is refused while the gate is closed, even when Create is bypassed.
            if (!ExperimentalDesignCodes.DevelopmentCodeEnabled)
                throw new NotSupportedException(ExperimentalDesignCodes.DisabledMessage);
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        }

        public string CodeName =>
            "PELRAREL Development RC Screening v2.1 — ЭКСПЕРИМЕНТАЛ / СКРИНИНГ — якуний конструктив ҳисоб эмас";

        /// <summary>
        /// Effective depth is height minus cover, floored at 1 mm so a cover equal to or larger
        /// than the height cannot give zero or negative depth. For example, 500 mm height and 40 mm
        /// cover give d = 460. Negative input moments are clamped to 0 before sizing, and the shear
        /// force is passed as an absolute value.
        /// </summary>
        public BeamSectionDesignOutput DesignBeam(BeamSectionDesignInput input)
        {
            double d = Math.Max(1.0, input.HeightMm - input.CoverMm);

            double asBottom = RcSizing.FlexuralAs(
                Math.Max(0, input.MPositiveKNm), _settings.SteelRsMPa, d);
            double asTop = RcSizing.FlexuralAs(
                Math.Max(0, input.MNegativeKNm), _settings.SteelRsMPa, d);

            ShearScreeningResult vsw = BeamShearScreening.Calculate(
                Math.Abs(input.VAbsKN), input.WidthMm,
                d, _settings.ConcreteShearCapacityMPa, _settings.SteelRsMPa);

            // Status is always the fixed screening string, whatever the computed areas are.
            return new BeamSectionDesignOutput
            {
                BottomAsMm2 = asBottom,
                TopAsMm2 = asTop,
                AswPerSmm2PerMm = vsw.RequiredStirrupAreaPerSpacingMm2PerMm,
                Status = $"SCREENING-NOT-FOR-DESIGN",
                CodeName = CodeName,
                Notes =
                    "ЭКСПЕРИМЕНТАЛ / СКРИНИНГ — якуний конструктив ҳисоб эмас. " +
                    "Development screening only; replace with verified project design code."
            };
        }
    }

    /// <summary>
    /// Opt-in gate for experimental/screening design modules. The development screening
    /// design is NOT selectable on sellable builds: it requires explicit user opt-in
    /// (a per-user file containing "I UNDERSTAND SCREENING ONLY").
    /// </summary>
    public static class ExperimentalDesignCodes
    {
        public const string ScreeningLabel = "ЭКСПЕРИМЕНТАЛ / СКРИНИНГ — якуний конструктив ҳисоб эмас";

        private const string OptInPhrase = "I UNDERSTAND SCREENING ONLY";

        /// <summary>
        /// The path lies under the per-user roaming application data folder, so the opt-in applies
        /// to one user account on one machine.
        /// </summary>
        public static string OptInFile => System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "PelraRel", "experimental-design-code.txt");

        /// <summary>
        /// Returns true only when the file exists and its text contains the phrase anywhere, in any
        /// letter case. Any exception while reading, such as a locked file or missing permissions,
        /// is swallowed and reads as disabled.
        /// </summary>
        public static bool DevelopmentCodeEnabled
        {
            get
            {
                try
                {
                    return System.IO.File.Exists(OptInFile) &&
                        System.IO.File.ReadAllText(OptInFile).IndexOf(
                            OptInPhrase,
                            StringComparison.OrdinalIgnoreCase) >= 0;
                }
                catch { return false; }
            }
        }

        /// <summary>
        /// This is the text carried by the NotSupportedException thrown when the gate is closed.
        /// </summary>
        public static string DisabledMessage =>
            "Бу буйруқ тасдиқланмаган (экспериментал) ҳисоблаш модулидан фойдаланади ва сотув версиясида ўчирилган.\n\n" +
            "Тасдиқланган норматив ҳисоблаш engine'и (ШНҚ 2.03.01) ҳали тўлиқ эмас — натижаларни якуний конструктив ҳисоб сифатида ишлатиш мумкин эмас.";

        public static string WarningMessage =>
            "ЭКСПЕРИМЕНТАЛ / СКРИНИНГ — якуний конструктив ҳисоб эмас.\n\n" +
            "Натижалар фақат дастлабки баҳолаш учун. Якуний арматуралаш учун тасдиқланган норматив ҳисоб (ЛИРА/СКАД ёки текширилган ШНҚ модули) ва масъул муҳандис имзоси шарт.\n\n" +
            "Давом этилсинми?";
    }
}
