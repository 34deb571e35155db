/*
 * Finds a column's rebar concrete covers for its bottom, top and sides. GetCovers first resolves
 * the side cover with the strict GetCover, which throws when the cover is missing or invalid; on
 * that failure it uses HostCommonCover. The side cover then serves as the fallback for the lenient
 * TryCover calls on the top and bottom faces. Lengths are cover-type distances, in Revit internal
 * units.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.Kolonna
{
    public class ColumnCoverService
    {
        private readonly FamilyInstance _column;
        private readonly Document _doc;

        /// <summary>
        /// Throws at once on a null column, so the lookup methods never have to check for null.
        /// </summary>
        public ColumnCoverService(FamilyInstance column)
        {
            _column = column ?? throw new ArgumentNullException(nameof(column));
            _doc = column.Document ?? throw new ArgumentNullException(nameof(column.Document));
        }

        public ColumnCoverResult GetCovers()
        {
            // Side cover comes from the column's "other faces" cover parameter, falling back to the
            // host's common cover type and then to a default. Top and bottom covers fall back to it.
            double commonCover;
            try
            {
                // GetCover signals each kind of failure with InvalidOperationException, so only
                // that exception type is caught here to trigger the fallback.
                commonCover = GetCover(BuiltInParameter.CLEAR_COVER_OTHER, "ён");
            }
            catch (InvalidOperationException)
            {
                // For example, with no usable side cover parameter and a host common cover of 0.1,
                // the side cover becomes 0.1; with neither, it becomes the fixed default.
                commonCover = HostCommonCover() ?? 0.09842519685039369;
            }

            return new ColumnCoverResult
            {
                BottomCover = TryCover(BuiltInParameter.CLEAR_COVER_BOTTOM, commonCover),
                TopCover = TryCover(BuiltInParameter.CLEAR_COVER_TOP, commonCover),
                SideCover = commonCover
            };
        }

        /// <summary>
        /// Returns null when the column is not a valid rebar host, or when its common cover
        /// distance is not strictly positive. Any exception also gives null, so this fallback never
        /// throws.
        /// </summary>
        private double? HostCommonCover()
        {
            try
            {
                var hostData = RebarHostData.GetRebarHostData(_column);
                var coverType = hostData?.IsValidHost() == true
                    ? hostData.GetCommonCoverType()
                    : null;
                // A zero distance is rejected here, although TryCover and GetCover accept zero.
                return coverType?.CoverDistance > 0 ? coverType.CoverDistance : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Never throws: a missing, wrongly typed or unset parameter gives the fallback. So does an
        /// id that does not resolve to a RebarCoverType, or a negative distance. For example, a
        /// bottom type of 0.125 gives 0.125, while an unset top gives the side cover.
        /// </summary>
        private double TryCover(BuiltInParameter parameterId, double fallback)
        {
            var parameter = _column.get_Parameter(parameterId);
            if (parameter == null ||
                parameter.StorageType != StorageType.ElementId ||
                !parameter.HasValue)
            {
                return fallback;
            }

            return _doc.GetElement(parameter.AsElementId()) is RebarCoverType coverType &&
                   coverType.CoverDistance >= 0
                ? coverType.CoverDistance
                : fallback;
        }

        /// <summary>
        /// Each distinct failure throws its own message, with coverName inserted, so the caller can
        /// tell the cases apart.
        /// </summary>
        private double GetCover(BuiltInParameter parameterId, string coverName)
        {
            var parameter = _column.get_Parameter(parameterId);
            if (parameter == null)
            {
                throw new InvalidOperationException($"Колоннада {coverName} ҳимоя қатлами параметри топилмади.");
            }

            if (parameter.StorageType != StorageType.ElementId)
            {
                throw new InvalidOperationException($"Колоннада {coverName} ҳимоя қатлами параметри нотўғри типда.");
            }

            if (!parameter.HasValue)
            {
                throw new InvalidOperationException($"Колоннада {coverName} ҳимоя қатлами қиймати ўрнатилмаган.");
            }

            var typeId = parameter.AsElementId();
            if (typeId == null || typeId == ElementId.InvalidElementId)
            {
                throw new InvalidOperationException($"Колоннада {coverName} ҳимоя қатлами тури белгиланмаган.");
            }

            if (_doc.GetElement(typeId) is not RebarCoverType coverType)
            {
                throw new InvalidOperationException($"Колоннада {coverName} ҳимоя қатлами тури топилмади.");
            }

            var coverDistance = coverType.CoverDistance;
            if (coverDistance < 0)
            {
                throw new InvalidOperationException($"Колоннада {coverName} ҳимоя қатлами қиймати нотўғри.");
            }

            return coverDistance;
        }
    }

    public class ColumnCoverResult
    {
        public double BottomCover { get; set; }
        public double TopCover { get; set; }
        public double SideCover { get; set; }
    }
}
