using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace PelraRel._09_Arxitektura.OgrajdenieHisobi.Services
{
    /// <summary>
    /// Heights along a railing path: the guide line the rails follow and the floor the posts stand
    /// on. Flat: both at one Z. Stair: flat at the bottom before the flight, the pitch line from
    /// bottom to top over the flight, flat at the top after it; the floor steps one riser per tread.
    /// </summary>
    public sealed class PathElevationProfile
    {
        private XYZ _start = XYZ.Zero, _dir = XYZ.BasisX;
        private double _zBottom, _zTop, _riser, _tread, _length;

        public bool IsStair { get; private set; }

        public static PathElevationProfile Flat(double z) => new PathElevationProfile { _zBottom = z, _zTop = z };

        /// <summary>start: the flight's first riser in plan; dir: the walking direction; length: the flight's horizontal run.</summary>
        public static PathElevationProfile Stair(XYZ start, XYZ dir, double zBottom, double zTop, double riser, double tread, double length) =>
            new PathElevationProfile
            {
                IsStair = true,
                _start = new XYZ(start.X, start.Y, 0),
                _dir = new XYZ(dir.X, dir.Y, 0).Normalize(),
                _zBottom = zBottom, _zTop = zTop, _riser = riser, _tread = tread, _length = length,
            };

        /// <summary>Horizontal distance of the point from the flight start, along the flight.</summary>
        private double U(XYZ p) => (new XYZ(p.X, p.Y, 0) - _start).DotProduct(_dir);

        public double Guide(XYZ p)
        {
            if (!IsStair || _length <= 1e-9) return _zBottom;
            double u = Math.Max(0, Math.Min(_length, U(p)));
            return _zBottom + (_zTop - _zBottom) * u / _length;
        }

        public double Floor(XYZ p)
        {
            if (!IsStair) return _zBottom;
            double u = U(p);
            if (u <= 0) return _zBottom;
            if (u >= _length - 1e-9 || _tread <= 1e-9) return _zTop;
            // the tread under the point: tread k (from 1) spans [(k-1)·tread, k·tread) and lies k risers up
            return Math.Min(_zTop, _zBottom + _riser * (Math.Floor(u / _tread + 1e-9) + 1));
        }

        /// <summary>Path parameters strictly between u0 and u1 (from pathStart along dir) where the guide changes slope.</summary>
        public IList<double> GetBreakParameters(XYZ pathStart, XYZ dir, double u0, double u1)
        {
            var res = new List<double>();
            if (!IsStair) return res;
            var d = new XYZ(dir.X, dir.Y, 0).Normalize();
            // path parameter where the flight starts and ends; the path runs along the flight either way
            double cos = d.DotProduct(_dir);
            if (Math.Abs(cos) < 1e-9) return res;
            double at0 = -U(pathStart) / cos, at1 = (_length - U(pathStart)) / cos;
            foreach (double u in new[] { Math.Min(at0, at1), Math.Max(at0, at1) })
                if (u > u0 + 1e-9 && u < u1 - 1e-9) res.Add(u);
            return res;
        }
    }
}
