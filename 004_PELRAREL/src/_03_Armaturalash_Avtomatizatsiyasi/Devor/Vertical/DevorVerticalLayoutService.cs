/*
 * Builds vertical rebar array data for one wall. Calculate checks the bar settings and wall
 * geometry, then gets a face start point from the geometry service for each enabled face, outside
 * and inside. For each face it adds a full-height array and, when the wall is tall enough, a
 * second array whose bottom is raised by VerticalShortenFt. CreateBarData turns a start point and
 * two elevations into the record. CalculateArrays is only a second entry point to Calculate.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.Devor.Geometry;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.Devor.Models;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.Devor.Vertical
{
    /// <summary>
    /// Вертикал арматура массив маълумотлари.
    /// 
    /// Қоида:
    /// 1) Биринчи қатлам — тўлиқ баландликда.
    /// 2) Иккинчи қатлам — бошидан VerticalShortenFt га қисқарган ҳолда.
    /// </summary>
    public class DevorVerticalLayoutService
    {
        private readonly DevorGeometryService _geometry;
        private readonly DevorSettings _settings;
        /// <summary>
        /// Diameter or spacing at or below 1e-9 ft counts as zero and is rejected.
        /// </summary>
        private const double Tolerance = 1e-9;

        public DevorVerticalLayoutService(DevorGeometryService geometry, DevorSettings settings)
        {
            _geometry = geometry ?? throw new ArgumentNullException(nameof(geometry));
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        }

        /// <summary>
        /// Result order is outside full, outside short, inside full, inside short, giving zero to
        /// four items. The list is empty when neither face flag is set. Every validation throws
        /// before any array is built, so a partial list is never returned.
        /// </summary>
        public List<DevorVerticalBarData> Calculate()
        {
            List<DevorVerticalBarData> bars = new List<DevorVerticalBarData>();

            if (_settings.VerticalBarType == null)
            {
                throw new InvalidOperationException("Vertical арматура диаметри танланмаган.");
            }

            if (_geometry.LocationLine == null)
            {
                throw new InvalidOperationException("Девор LocationLine аниқланмади.");
            }

            // Normalized here, and again in CreateBarData, so every array direction has unit
            // length.
            XYZ wallDirection = _geometry.WallDirection.Normalize();

            double diameterFt = _settings.VerticalBarType.BarModelDiameter;
            double spacingFt = _settings.VerticalStepFt;
            double coverFt = _settings.CoverFt;

            if (diameterFt <= Tolerance)
                throw new InvalidOperationException("Vertical арматура диаметри нотўғри.");

            if (spacingFt <= Tolerance)
                throw new InvalidOperationException("Vertical қадам 0 дан катта бўлиши керак.");

            // Stays zero when no horizontal bar type is chosen, so the offset is the cover alone.
            double horizontalDiameterFt = 0;

            if (_settings.HorizontalBarType != null)
            {
                horizontalDiameterFt = _settings.HorizontalBarType.BarModelDiameter;
            }

            // Example: cover 0.10 ft plus horizontal diameter 0.04 ft gives an offset of 0.14 ft,
            // passed to the geometry service with the vertical diameter.
            double startOffsetFt = coverFt + horizontalDiameterFt;

            double bottomZ = _geometry.GetBottomZ();
            double topZ = _geometry.GetTopZ();

            // Equal or reversed elevations would give a zero or negative bar length.
            if (topZ <= bottomZ)
                throw new InvalidOperationException("Девор баландлиги vertical арматура учун етарли эмас.");

            // Example: bottom 0, top 10, shorten 3 gives a second array from 3 to 10. With shorten
            // 10 or more, the second array is skipped.
            double shortenFt = _settings.VerticalShortenFt;
            

            if (_settings.ReinforceOutside)
            {
                // Passing true selects the outside face. The same start point feeds both layers,
                // so their plan positions match.
                XYZ outsideStart = _geometry.GetVerticalBarStartPoint(
                    true,
                    startOffsetFt,
                    diameterFt);

                bars.Add(CreateBarData(
                    outsideStart,
                    wallDirection,
                    bottomZ,
                    topZ,
                    diameterFt,
                    spacingFt,
                    false,
                    false)); // биринчи қатлам - тўлиқ баландлик

                // A strict comparison, so the shortened array is added only when it keeps a
                // positive height.
                if (topZ > (bottomZ + shortenFt))
                {
                    bars.Add(CreateBarData(
                        outsideStart,
                        wallDirection,
                        bottomZ + shortenFt,
                        topZ,
                        diameterFt,
                        spacingFt,
                        false,
                        true)); // иккинчи қатлам - бошидан қисқарган
                }
            }

            if (_settings.ReinforceInside)
            {
                // Passing false selects the inside face. Its arrays carry isInside = true.
                XYZ insideStart = _geometry.GetVerticalBarStartPoint(
                    false,
                    startOffsetFt,
                    diameterFt);

                bars.Add(CreateBarData(
                    insideStart,
                    wallDirection,
                    bottomZ,
                    topZ,
                    diameterFt,
                    spacingFt,
                    true,
                    false));

                if (topZ > (bottomZ + shortenFt))
                {
                    bars.Add(CreateBarData(
                        insideStart,
                        wallDirection,
                        bottomZ + shortenFt,
                        topZ,
                        diameterFt,
                        spacingFt,
                        true,
                        true));
                }
            }

            return bars;
        }

        public List<DevorVerticalBarData> CalculateArrays()
        {
            return Calculate();
        }

        /// <summary>
        /// The Z of startPoint is dropped and only X and Y are kept. Each bar is therefore a plumb
        /// segment from bottomZ to topZ.
        /// </summary>
        private DevorVerticalBarData CreateBarData(
            XYZ startPoint,
            XYZ wallDirection,
            double bottomZ,
            double topZ,
            double diameterFt,
            double spacingFt,
            bool isInside,
            bool shortArray)
        {
            XYZ bottomPoint = new XYZ(
                startPoint.X,
                startPoint.Y,
                bottomZ);

            XYZ topPoint = new XYZ(
                startPoint.X,
                startPoint.Y,
                topZ);

            return new DevorVerticalBarData(
                bottomPoint,
                topPoint,
                wallDirection.Normalize(),
                diameterFt,
                spacingFt,
                isInside,
                shortArray);
        }
    }
}
