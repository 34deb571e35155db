/*
 * Implements a two-node plane frame element with six local DOFs in the order u1, v1, θ1, u2, v2,
 * θ2. It builds the full local stiffness matrix and the fixed-end vector for a uniform local-y
 * load. FrameElementReleaseCondensation condenses out released end rotations, and Tᵀ·K·T rotates
 * the result to global axes for assembly. After the global solve, the element's six global
 * displacements come back through RecoverFullLocalDisplacement and LocalEndForces, which restore
 * the released rotations and compute end forces. Nothing is cached: each accessor recomputes from
 * Member, so later changes to the member show up on the next call.
 */
using System;
using System.Collections.Generic;

namespace PELRAREL.Structural.FEM
{
    internal sealed class FrameElement2D
    {
        public FrameMember2D Member { get; }
        public FrameNode2D Start { get; }
        public FrameNode2D End { get; }
        public double LengthM { get; }
        /// <summary>
        /// C and S are the direction cosines of the chord from Start to End. For example, (0,0) to
        /// (3,4) gives L = 5, C = 0.6, S = 0.8.
        /// </summary>
        public double C { get; }
        public double S { get; }

        public FrameElement2D(FrameMember2D member, FrameNode2D start, FrameNode2D end)
        {
            Member = member ?? throw new ArgumentNullException(nameof(member));
            Start = start ?? throw new ArgumentNullException(nameof(start));
            End = end ?? throw new ArgumentNullException(nameof(end));

            var dx = end.X - start.X;
            var dy = end.Y - start.Y;
            LengthM = Math.Sqrt(dx * dx + dy * dy);
            // A zero-length member is rejected here because C and S would divide by zero.
            if (LengthM <= 1e-12) throw new InvalidOperationException($"Member {member.Id}: length = 0.");

            C = dx / LengthM;
            S = dy / LengthM;
        }

        /// <summary>
        /// Bending terms follow Euler–Bernoulli beam theory. For example, E = 30e6 kPa, I = 1e-3 m⁴
        /// and L = 5 m give EI = 30000, k11 = 12·30000/125 = 2880 and k22 = 24000.
        /// </summary>
        public double[,] FullLocalStiffness()
        {
            double e = Member.ElasticModulusKPa;
            double a = Member.AreaM2;
            double i = Member.InertiaM4;
            double L = LengthM;

            if (e <= 0 || a <= 0 || i <= 0)
                throw new InvalidOperationException($"Member {Member.Id}: E/A/I must be > 0.");

            double ea = e * a / L;
            double ei = e * i;

            double k11 = 12 * ei / (L * L * L);
            double k12 = 6 * ei / (L * L);
            double k22 = 4 * ei / L;
            double k26 = 2 * ei / L;

            return new double[,]
            {
                {  ea,    0,    0, -ea,    0,    0 },
                {   0,  k11,  k12,   0, -k11,  k12 },
                {   0,  k12,  k22,   0, -k12,  k26 },
                { -ea,    0,    0,  ea,    0,    0 },
                {   0, -k11, -k12,   0,  k11, -k12 },
                {   0,  k12,  k26,   0, -k12,  k22 }
            };
        }

        /// <summary>
        /// These are the fixed-end forces for a uniform load w along local y: shears wL/2 at each
        /// end and moments +wL²/12 and −wL²/12. For example, w = 10 and L = 6 give 30, 30, +30 and
        /// −30.
        /// </summary>
        public double[] FullLocalUniformLoadVector()
        {
            double w = Member.UniformLoadLocalYKNPerM;
            double L = LengthM;

            return new[]
            {
                0,
                w * L / 2.0,
                w * L * L / 12.0,
                0,
                w * L / 2.0,
                -w * L * L / 12.0
            };
        }

        /// <summary>
        /// Each call runs the full condensation again, so LocalStiffness and LocalUniformLoadVector
        /// each repeat the work separately.
        /// </summary>
        public CondensedElementSystem CondensedLocalSystem()
        {
            return FrameElementReleaseCondensation.Condense(
                FullLocalStiffness(),
                FullLocalUniformLoadVector(),
                Member.ReleaseStartRz,
                Member.ReleaseEndRz);
        }

        public double[,] LocalStiffness()
        {
            return CondensedLocalSystem().Stiffness;
        }

        public double[] LocalUniformLoadVector()
        {
            return CondensedLocalSystem().Load;
        }

        /// <summary>
        /// Per node, the matrix rotates global (X, Y) components into local axial and transverse
        /// components. Rotation passes through unchanged because θ is the same in both frames.
        /// </summary>
        public double[,] Transformation()
        {
            double c = C;
            double s = S;

            var t = new double[6, 6];

            t[0, 0] = c; t[0, 1] = s;
            t[1, 0] = -s; t[1, 1] = c;
            t[2, 2] = 1;

            t[3, 3] = c; t[3, 4] = s;
            t[4, 3] = -s; t[4, 4] = c;
            t[5, 5] = 1;

            return t;
        }

        /// <summary>
        /// K_global = Tᵀ·K_condensed·T. Released rotation rows stay zero after the transform
        /// because T keeps rotation DOFs on their own.
        /// </summary>
        public double[,] GlobalStiffness()
        {
            CondensedElementSystem system = CondensedLocalSystem();
            double[,] t = Transformation();
            return Multiply(Multiply(Transpose(t), system.Stiffness), t);
        }

        /// <summary>
        /// F_global = Tᵀ·F_condensed, which gives equivalent nodal loads in global axes for
        /// assembly.
        /// </summary>
        public double[] GlobalUniformLoadVector()
        {
            CondensedElementSystem system = CondensedLocalSystem();
            double[,] t = Transformation();
            return Multiply(Transpose(t), system.Load);
        }

        /// <summary>
        /// The input must hold six values in global element DOF order: start node, then end node.
        /// </summary>
        public double[] LocalDisplacement(double[] globalElementDisplacement)
        {
            return Multiply(Transformation(), globalElementDisplacement);
        }

        /// <summary>
        /// The solved global rotation at a released end is the node's rotation, not the member
        /// end's own rotation. The member end rotation is recovered from the released rows of K·u =
        /// f, which gives u_r = K_rr⁻¹·(f_r − K_rk·u_k). The entries at indices 2 and 5 are then
        /// overwritten with these values.
        /// </summary>
        public double[] RecoverFullLocalDisplacement(double[] globalElementDisplacement)
        {
            double[] uAll = LocalDisplacement(globalElementDisplacement);

            var releasedIds = new List<int>();
            if (Member.ReleaseStartRz) releasedIds.Add(2);
            if (Member.ReleaseEndRz) releasedIds.Add(5);

            // Without releases, the transformed displacements are already complete.
            if (releasedIds.Count == 0) return uAll;

            var retainedIds = new List<int>();
            for (int i = 0; i < 6; i++)
                if (!releasedIds.Contains(i)) retainedIds.Add(i);

            double[,] full = FullLocalStiffness();
            double[] fFull = FullLocalUniformLoadVector();

            double[,] krr = Sub(full, releasedIds, releasedIds);
            double[,] krk = Sub(full, releasedIds, retainedIds);
            double[] fr = Sub(fFull, releasedIds);
            double[] uk = Sub(uAll, retainedIds);
            double[] rhs = Subtract(fr, Multiply(krk, uk));
            double[] ur = SolveSmall(krr, rhs);

            for (int i = 0; i < releasedIds.Count; i++)
                uAll[releasedIds[i]] = ur[i];

            return uAll;
        }

        /// <summary>
        /// End forces are K_full·u_full − f_fixed in local axes. Because the released rotations
        /// were solved from exactly those rows, the moment at a released end comes out near zero.
        /// </summary>
        public double[] LocalEndForces(double[] globalElementDisplacement)
        {
            double[] u = RecoverFullLocalDisplacement(globalElementDisplacement);
            double[] fTotal = Multiply(FullLocalStiffness(), u);
            double[] fFixed = FullLocalUniformLoadVector();

            for (int i = 0; i < 6; i++)
                fTotal[i] -= fFixed[i];

            // Floating-point residue below 1e-8 at a released end is snapped to exactly zero, so a
            // pinned end reports no moment.
            if (Member.ReleaseStartRz && Math.Abs(fTotal[2]) < 1e-8) fTotal[2] = 0.0;
            if (Member.ReleaseEndRz && Math.Abs(fTotal[5]) < 1e-8) fTotal[5] = 0.0;

            return fTotal;
        }

        /// <summary>
        /// Copies the listed rows and columns into a new matrix, keeping the order of the index
        /// lists.
        /// </summary>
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
            for (int i = 0; i < ids.Count; i++)
                result[i] = v[ids[i]];
            return result;
        }

        private static double[] Subtract(double[] a, double[] b)
        {
            var result = new double[a.Length];
            for (int i = 0; i < a.Length; i++)
                result[i] = a[i] - b[i];
            return result;
        }

        /// <summary>
        /// At most two rotations can be released, so the system is solved in closed form: direct
        /// division for one unknown and Cramer's rule for two. A pivot or determinant below 1e-14
        /// throws instead of dividing.
        /// </summary>
        private static double[] SolveSmall(double[,] a, double[] b)
        {
            int n = b.Length;
            if (n == 1)
            {
                if (Math.Abs(a[0, 0]) < 1e-14) throw new InvalidOperationException("Released rotation recovery singular.");
                return new[] { b[0] / a[0, 0] };
            }
            if (n == 2)
            {
                double det = a[0, 0] * a[1, 1] - a[0, 1] * a[1, 0];
                if (Math.Abs(det) < 1e-14) throw new InvalidOperationException("Released rotation recovery singular.");
                return new[]
                {
                    (b[0] * a[1, 1] - a[0, 1] * b[1]) / det,
                    (a[0, 0] * b[1] - b[0] * a[1, 0]) / det
                };
            }
            throw new NotSupportedException("Only one/two rotational releases are supported.");
        }

        private static double[,] Transpose(double[,] a)
        {
            int rows = a.GetLength(0);
            int cols = a.GetLength(1);
            var t = new double[cols, rows];

            for (int i = 0; i < rows; i++)
                for (int j = 0; j < cols; j++)
                    t[j, i] = a[i, j];

            return t;
        }

        /// <summary>
        /// Plain triple-loop product. Dimensions are not checked, so b must have as many rows as a
        /// has columns.
        /// </summary>
        private static double[,] Multiply(double[,] a, double[,] b)
        {
            int n = a.GetLength(0);
            int m = a.GetLength(1);
            int p = b.GetLength(1);

            var r = new double[n, p];

            for (int i = 0; i < n; i++)
                for (int j = 0; j < p; j++)
                    for (int k = 0; k < m; k++)
                        r[i, j] += a[i, k] * b[k, j];

            return r;
        }

        private static double[] Multiply(double[,] a, double[] b)
        {
            int n = a.GetLength(0);
            int m = a.GetLength(1);

            var r = new double[n];

            for (int i = 0; i < n; i++)
                for (int k = 0; k < m; k++)
                    r[i] += a[i, k] * b[k];

            return r;
        }
    }
}
