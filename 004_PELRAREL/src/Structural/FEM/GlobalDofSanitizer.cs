/*
 * Lists global DOFs whose stiffness row and load are both effectively zero, which would make the
 * assembled system singular. Only row i of k is summed, as absolute values, and k must be at least
 * n×n where n = f.Length.
 */
using System;
using System.Collections.Generic;

namespace PELRAREL.Structural.FEM
{
    public static class GlobalDofSanitizer
    {
        public static IReadOnlyList<int> FindInactiveZeroDofs(
            double[,] k,
            double[] f,
            double tol = 1e-12)
        {
            var result = new List<int>();
            int n = f.Length;

            for (int i = 0; i < n; i++)
            {
                double norm = 0.0;
                for (int j = 0; j < n; j++)
                    norm += Math.Abs(k[i, j]);

                if (norm <= tol && Math.Abs(f[i]) <= tol)
                    result.Add(i);
            }

            return result;
        }
    }
}
