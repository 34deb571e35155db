using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.LiraRevit.Zonalar
{
    /// <summary>
    /// Бир плитанинг геометрик маълумоти ва қопламаси.
    /// </summary>
    public sealed class SlabInfo
    {
        /// <summary>Плита элементи.</summary>
        public Element Host;

        /// <summary>Юқори юза баландлиги.</summary>
        public double TopZ;

        /// <summary>Пастки юза баландлиги.</summary>
        public double BottomZ;

        /// <summary>Юқори қоплама қалинлиги.</summary>
        public double CoverTop;

        /// <summary>Пастки қоплама қалинлиги.</summary>
        public double CoverBottom;

        /// <summary>Юза (м²).</summary>
        public double AreaM2;

        /// <summary>Ҳажм (м³).</summary>
        public double VolumeM3;

        /// <summary>Бетон синфи индекси.</summary>
        public int ConcreteClass;

        /// <summary>Габарит координаталари.</summary>
        public double MinX, MinY, MaxX, MaxY;

        /// <summary>Контур ҳалқалари.</summary>
        public List<List<double[]>> Loops = new List<List<double[]>>();
    }

    /// <summary>
    /// Per-layer results of detecting reinforcement. Every array has 4 entries, one for each layer
    /// index 0 to 3.
    /// </summary>
    public sealed class BackgroundDetect
    {
        /// <summary>
        /// NaN means no elevation has been detected for that layer.
        /// </summary>
        public readonly double[] Z = { double.NaN, double.NaN, double.NaN, double.NaN };

        public readonly double[] Dia = new double[4];

        public readonly double[] Step = new double[4];

        public readonly List<double>[] Positions =
        {
            new List<double>(), new List<double>(), new List<double>(), new List<double>()
        };

        /// <summary>
        /// A layer counts as found only when it has an elevation and at least 2 bar positions. The
        /// parameter l must be between 0 and 3.
        /// </summary>
        public bool Found(int l) => !double.IsNaN(Z[l]) && Positions[l].Count > 1;
        public bool Found(SlabLayer l) => Found((int)l);
    }
}
