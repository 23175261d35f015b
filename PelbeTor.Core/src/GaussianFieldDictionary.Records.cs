/*
 * Declares the private immutable record types used within GaussianFieldDictionary, and the
 * readonly state held by a nested RefinementProblem.
 */
using System.Numerics;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;

namespace PelbeTor.Core;

public static partial class GaussianFieldDictionary
{
    /// <summary>
    /// Records compare by value, but array members such as Indices compare by reference, so two
    /// records with equal array contents are equal only if they share the same array instance.
    /// </summary>
    private sealed record Column(double X, double Width, int Segment, int[] Indices,
        double Lower, double Upper);

    private sealed record AxisBin(double X, double Width, int[] Indices);

    private sealed record Atom(DosyFieldComponent Shape, int[] Indices,
        double[] Values, double Norm);

    private sealed record CenterV2(int Column, int Bin, int OriginalColumn,
        int OriginalBin, double Height, bool Spatial);

    private sealed record SeparableAtom(DosyFieldComponent Shape, int[] Rows,
        double[] X, int[] Bins, double[] Y, double Norm);

    /// <summary>
    /// Record immutability is shallow: callers can still change the contents of Gradient and
    /// InverseDiagonal after an Evaluation is built.
    /// </summary>
    private sealed record Evaluation(double Objective, double Sse, double Peak,
        double[] Gradient, double[] InverseDiagonal);

    private sealed partial class RefinementProblem
    {
        /// <summary>
        /// These readonly fields can be assigned only during construction, though the contents of
        /// the arrays among them stay mutable.
        /// </summary>
        private readonly DosyMapResult map;
        private readonly double[] axis;
        private readonly double[] widths;
        private readonly double[] x;
        private readonly double[] q;
        private readonly double[] target;
        private readonly DosyFieldComponent[] seeds;
        private readonly double xmin;
        private readonly double ymin;
        private readonly double xstep;
        private readonly double ystep;
        private readonly double root;
        private readonly double scale;
        private readonly double lambda;
        private readonly int nx;
        private readonly int ny;
        private readonly int m;
        private readonly CancellationToken ct;

        public double[] Initial { get; }
        public double[] Lower { get; }
        public double[] Upper { get; }
        public double[] FloorX { get; }
        public double[] FloorY { get; }
        /// <summary>
        /// Only RefinementProblem's own code can change Evaluations, and the get-only properties
        /// above can be set only during construction.
        /// </summary>
        public int Evaluations { get; private set; }
    }
}
