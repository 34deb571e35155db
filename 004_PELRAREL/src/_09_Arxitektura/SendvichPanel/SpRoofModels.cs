using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace PelraRel._09_Arxitektura.SendvichPanel
{
    /// <summary>Кровля панеллари созламалари (ўлчамлар мм да).</summary>
    internal sealed class SpRoofSettings
    {
        public string Prefix = "ПК-";
        /// <summary>МП ТСП-К ишчи эни.</summary>
        public double ModuleMm = 1000;
        public double MaxLengthMm = 12000;
        public double GapMm;
        public double PurlinStepMm = 1500;
        public bool Redo = true;
        public bool Fasteners = true;
    }

    /// <summary>Томнинг бир юқори текислиги: C — карниз бўйлаб, S — қиялик бўйлаб (юқорига).</summary>
    internal sealed class SpRoofFace
    {
        public int FaceId;
        public PlanarFace Face;
        public XYZ N;
        public List<XYZ> Poly = new List<XYZ>();
        public bool Flat;
        public XYZ C, S;
        public double Cos = 1;
        public double UMin, UMax, SMin, SMax;
    }

    /// <summary>Текисликлар чегараси: ridge, valley, eave, top, gable ёки skip.</summary>
    internal sealed class SpRoofEdge
    {
        public string Kind;
        public Curve Curve;
        public SpRoofFace A, B;
    }

    /// <summary>Томнинг таҳлили: текисликлар, қирралар, чоклар узунлиги.</summary>
    internal sealed class SpRoofInfo
    {
        public RoofBase Roof;
        /// <summary>Панел қалинлиги, фут.</summary>
        public double T;
        public double Z0;
        public double MinSlopeDeg = 90;
        public List<SpRoofFace> Faces = new List<SpRoofFace>();
        public List<SpRoofEdge> Edges = new List<SpRoofEdge>();
        /// <summary>Бўйлама чоклар (гофр бўйлаб), фут.</summary>
        public double LapSeam;
        /// <summary>Кўндаланг нахлёстлар, фут, ва уларнинг сони.</summary>
        public double EndLap;
        public int EndLaps;
    }

    /// <summary>Кровля добор элементи.</summary>
    internal sealed class SpRoofItem
    {
        public string Node;
        public string Code;
        public string Name;
        public double DevMm;
        public double LegAMm;
        public double LegBMm;
        /// <summary>1 п.м. массаси: развёртка × 0,5 мм пўлат.</summary>
        public double KgM => DevMm / 1000 * SpRoofCatalog.SteelKgM2;
    }

    /// <summary>Кровля сэндвич-панеллари (МП ТСП-К) ва узел доборлари каталоги.</summary>
    internal static class SpRoofCatalog
    {
        /// <summary>0,5 мм пўлат, рух ва қоплама билан, кг/м².</summary>
        public const double SteelKgM2 = 4.1;

        public const string NodeRidge = "Кровля — Узел 3.3 — Конёк";
        public const string NodeEave = "Кровля — Узел 3.5.4 — Карниз (неорганизованный водосток)";
        public const string NodeTop = "Кровля — Узел 3.5.1 — Примыкание к стене (верх односкатной кровли)";
        public const string NodeGable = "Кровля — Узел 3.5.3 — Торец кровли";

        /// <summary>Трапеция профилли ташқи қоплама текисдан оғирроқ.</summary>
        public static double MassPerM2(double thickMm) => Math.Round(SpCatalog.MassPerM2(thickMm) + 1.5, 2);

        public static string GroupName(double thickMm) =>
            "Панели кровельные трёхслойные МП ТСП-К, t=" + SpCatalog.Mm(thickMm) + " мм";

        public static string Designation(double lengthMm, double widthMm, double thickMm) =>
            "МП ТСП-К-" + SpCatalog.Mm(thickMm) + "-" + SpCatalog.Mm(widthMm) + "-" + SpCatalog.Mm(lengthMm);

        public static SpRoofItem Ridge() => new SpRoofItem
        {
            Node = NodeRidge, Code = "ФК1", Name = "Планка конька наружная", DevMm = 500, LegAMm = 250, LegBMm = 250,
        };

        public static SpRoofItem RidgeIn() => new SpRoofItem
        {
            Node = NodeRidge, Code = "ФК2", Name = "Планка конька внутренняя", DevMm = 300, LegAMm = 150, LegBMm = 150,
        };

        /// <summary>Панел қалинлиги t бўйича: асосий полка панел торецини ёпади.</summary>
        public static SpRoofItem Eave(double t) => new SpRoofItem
        {
            Node = NodeEave, Code = "ФК3", Name = "Планка карнизная", DevMm = t + 150, LegAMm = t + 50, LegBMm = 100,
        };

        public static SpRoofItem TopWall(double t) => new SpRoofItem
        {
            Node = NodeTop, Code = "ФК4", Name = "Фартук примыкания к стене", DevMm = t + 250, LegAMm = t + 100, LegBMm = 150,
        };

        public static SpRoofItem Gable(double t) => new SpRoofItem
        {
            Node = NodeGable, Code = "ФК5", Name = "Планка торцевая", DevMm = t + 150, LegAMm = t + 50, LegBMm = 100,
        };

        /// <summary>Ички уголок — берилган узел учун.</summary>
        public static SpRoofItem Corner(string node) => new SpRoofItem
        {
            Node = node, Code = "ФК6", Name = "Уголок внутренний", DevMm = 100, LegAMm = 50, LegBMm = 50,
        };
    }
}
