/*
 * Solves the dense square system a·x = b by Gauss–Jordan elimination with partial pivoting. It
 * works on an augmented n×(n+1) copy, so a and b are left as passed in, and n is taken from b's
 * length.
 */
namespace PELRAREL.Structural.FEM {
public static class DenseLinearSolver {
    public static double[] Solve(double[,] a, double[] b) {
        int n = b.Length; var aug = new double[n, n + 1];
        for (int i = 0; i < n; i++) { for (int j = 0; j < n; j++) aug[i, j] = a[i, j]; aug[i, n] = b[i]; }
        for (int col = 0; col < n; col++) {
            int piv = col; double max = System.Math.Abs(aug[col, col]);
            for (int r = col + 1; r < n; r++) { double v = System.Math.Abs(aug[r, col]); if (v > max) { max = v; piv = r; } }
            if (max < 1e-14) throw new System.InvalidOperationException("Global stiffness matrix singular yoki mexanizm mavjud.");
            if (piv != col) for (int c = col; c <= n; c++) { double tmp = aug[col, c]; aug[col, c] = aug[piv, c]; aug[piv, c] = tmp; }
            double div = aug[col, col]; for (int c = col; c <= n; c++) aug[col, c] /= div;
            // Eliminating the pivot column from every other row, above as well as below, leaves
            // the left block as the identity, so column n ends up holding x directly.
            for (int r = 0; r < n; r++) {
                if (r == col) continue; double f = aug[r, col]; if (System.Math.Abs(f) < 1e-18) continue;
                for (int c = col; c <= n; c++) aug[r, c] -= f * aug[col, c];
            }
        }
        var x = new double[n]; for (int i = 0; i < n; i++) x[i] = aug[i, n]; return x;
    }
}
}
