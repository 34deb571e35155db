/*
 * Statically condenses released end rotations (local DOF 2 and/or 5) out of a 6×6 element
 * stiffness matrix and its load vector. The result keeps the 6×6 layout, with zero rows and
 * columns at released DOFs, so callers can transform and assemble it with unchanged indexing.
 */
using System;
using System.Collections.Generic;

namespace PELRAREL.Structural.FEM
{
    /// <summary>
    /// ActiveDofs and ReleasedDofs record which local indices were kept and which were condensed
    /// out.
    /// </summary>
    public sealed class CondensedElementSystem
    {
        public double[,] Stiffness { get; set; }
        public double[] Load { get; set; }
        public int[] ActiveDofs { get; set; }
        public int[] ReleasedDofs { get; set; }
    }

    public static class FrameElementReleaseCondensation
    {
        /// <summary>
        /// Computes K* = Kaa − Kar·Krr⁻¹·Kra and F* = Fa − Kar·Krr⁻¹·Fr. Example with the end
        /// rotation released, w = 10 and L = 6: the start moment becomes 30 − (2EI/L ÷ 4EI/L)·(−30)
        /// = 45 = wL²/8. The start shear becomes 30 − (1.5/6)·(−30) = 37.5 = 5wL/8.
        /// </summary>
        public static CondensedElementSystem Condense(double[,] fullK, double[] fullF, bool releaseStartRz, bool releaseEndRz)
        {
            if (fullK == null || fullF == null) throw new ArgumentNullException();

            var released = new List<int>();
            if (releaseStartRz) released.Add(2);
            if (releaseEndRz) released.Add(5);

            // The inputs are cloned so the caller can modify the returned arrays without touching
            // fullK and fullF.
            if (released.Count == 0)
            {
                return new()
                {
                    Stiffness = (double[,])fullK.Clone(),
                    Load = (double[])fullF.Clone(),
                    ActiveDofs = new[] { 0, 1, 2, 3, 4, 5 },
                    ReleasedDofs = Array.Empty<int>()
                };
            }

            var active = new List<int>();
            for (int i = 0; i < 6; i++)
                if (!released.Contains(i)) active.Add(i);

            double[,] kaa = Sub(fullK, active, active);
            double[,] kar = Sub(fullK, active, released);
            double[,] kra = Sub(fullK, released, active);
            double[,] krr = Sub(fullK, released, released);
            double[] fa = Sub(fullF, active);
            double[] fr = Sub(fullF, released);

            double[,] inverseKrr = InvertSmall(krr);
            double[,] correction = Multiply(kar, inverseKrr);
            double[,] condensedStiffness = Subtract(kaa, Multiply(correction, kra));
            double[] condensedLoad = Subtract(fa, Multiply(correction, fr));

            // Released rows and columns stay zero. A node where every connected element releases
            // its rotation therefore assembles a zero row with zero load, which
            // GlobalDofSanitizer.FindInactiveZeroDofs reports.
            var fullStiffness = new double[6, 6];
            var fullLoad = new double[6];
            for (int r = 0; r < active.Count; r++)
            {
                fullLoad[active[r]] = condensedLoad[r];
                for (int c = 0; c < active.Count; c++)
                    fullStiffness[active[r], active[c]] = condensedStiffness[r, c];
            }

            return new()
            {
                Stiffness = fullStiffness,
                Load = fullLoad,
                ActiveDofs = active.ToArray(),
                ReleasedDofs = released.ToArray()
            };
        }

        private static double[,] Sub(double[,] m, List<int> rows, List<int> cols)
        {
            var result = new double[rows.Count, cols.Count];
            for (int r = 0; r < rows.Count; r++)
                for (int c = 0; c < cols.Count; c++)
                    result[r, c] = m[rows[r], cols[c]];
            return result;
        }

        private static double[] Sub(double[] v, List<int> ids)
        {
            var result = new double[ids.Count];
            for (int i = 0; i < ids.Count; i++) result[i] = v[ids[i]];
            return result;
        }

        /// <summary>
        /// The loop labels differ from the other Multiply, but j runs over the shared dimension, so
        /// this is still the ordinary product a·b.
        /// </summary>
        private static double[,] Multiply(double[,] a, double[,] b)
        {
            int ar = a.GetLength(0), ac = a.GetLength(1), bc = b.GetLength(1);
            var result = new double[ar, bc];
            for (int i = 0; i < ar; i++)
                for (int j = 0; j < ac; j++)
                    for (int k = 0; k < bc; k++)
                        result[i, k] += a[i, j] * b[j, k];
            return result;
        }

        private static double[] Multiply(double[,] a, double[] b)
        {
            int ar = a.GetLength(0), ac = a.GetLength(1);
            var result = new double[ar];
            for (int i = 0; i < ar; i++)
                for (int j = 0; j < ac; j++)
                    result[i] += a[i, j] * b[j];
            return result;
        }

        private static double[,] Subtract(double[,] a, double[,] b)
        {
            var result = new double[a.GetLength(0), a.GetLength(1)];
            for (int r = 0; r < result.GetLength(0); r++)
                for (int c = 0; c < result.GetLength(1); c++)
                    result[r, c] = a[r, c] - b[r, c];
            return result;
        }

        private static double[] Subtract(double[] a, double[] b)
        {
            var result = new double[a.Length];
            for (int i = 0; i < a.Length; i++) result[i] = a[i] - b[i];
            return result;
        }

        /// <summary>
        /// Closed-form inverse for a 1×1 or 2×2 matrix. A pivot or determinant below 1e-14 throws,
        /// and anything larger is not supported.
        /// </summary>
        private static double[,] InvertSmall(double[,] a)
        {
            int n = a.GetLength(0);
            if (n == 1)
            {
                if (Math.Abs(a[0, 0]) < 1e-14) throw new InvalidOperationException("Released DOF condensation singular.");
                return new[,] { { 1.0 / a[0, 0] } };
            }
            if (n == 2)
            {
                double det = a[0, 0] * a[1, 1] - a[0, 1] * a[1, 0];
                if (Math.Abs(det) < 1e-14) throw new InvalidOperationException("Released DOF condensation singular.");
                return new[,] { { a[1, 1] / det, -a[0, 1] / det }, { -a[1, 0] / det, a[0, 0] / det } };
            }
            throw new NotSupportedException("Only up to two rotational releases are supported.");
        }
    }
}
