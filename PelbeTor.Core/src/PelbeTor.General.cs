using System.Collections.Concurrent;
using System.Numerics;
using DiffusionInversion;
using MathNet.Numerics.LinearAlgebra.Double;

namespace PelbeTor.Core
{
    /// <summary>Immutable population-measure identity that must accompany
    /// every closed projection or analytic-signal reduction. Scope identifies
    /// the acquired-data axes being measured; Source-revision identifies the
    /// exact acquired data and calibration workbench revisions. Evidence fields
    /// must resolve respectively to certified closed support, an established
    /// linear lifecycle calibration, the derived detector-response identity,
    /// and the certified source-population/sample specification.</summary>
    public sealed record ProjectionPopulationEvidence(
        string Scope,
        string SourceRevision,
        DistributionMeasure Measure,
        string ClosedSupportEvidence,
        string CalibrationEvidence,
        string ResponseEvidence,
        string PopulationEvidence);
}
