/*
 * Immutable records that describe a family calibration request: per-sample measurements, fit
 * bounds and tolerances, an optional log-space observation covariance, and labels for the schema
 * and measurement model. Snapshot makes a detached copy by first checking the request's shape and
 * then round-tripping it through System.Text.Json, so arrays such as Samples are rebuilt rather
 * than shared.
 */
using System;

namespace PelbeTor.Core
{
    // Request Models

    public sealed record FamilyCalibrationMeasurement
    {
        public string Id { get; init; } = "";
        public string PreparationId { get; init; } = "";
        public string LotId { get; init; } = "";
        public string Role { get; init; } = "training";
        public double D { get; init; }
        public double Mass { get; init; }
        /// <summary>
        /// A null uncertainty means none was given, which is kept distinct from zero.
        /// </summary>
        public double? DStandardUncertainty { get; init; }
        public double? MassStandardUncertainty { get; init; }
        public string DEvidence { get; init; } = "";
        public string MassEvidence { get; init; } = "";
        public double TemperatureK { get; init; }
        public double Concentration { get; init; }
        public string Provenance { get; init; } = "";
    }

    public sealed record FamilyCalibrationFitOptions
    {
        /// <summary>
        /// With the default range of -10 to -0.00001, every allowed slope is below zero.
        /// </summary>
        public double MinimumSlope { get; init; } = -10.0;
        public double MaximumSlope { get; init; } = -0.00001;
        public int MaximumIterations { get; init; } = 300;
        public double RelativeTolerance { get; init; } = 1e-10;
    }

    public sealed record FamilyCalibrationRequest
    {
        public string Schema { get; init; } = "pelbetor.family-calibration-request.v1";
        public FamilyCalibrationMetadata Metadata { get; init; } = new FamilyCalibrationMetadata();
        public FamilyCalibrationDomain Domain { get; init; } = new FamilyCalibrationDomain();
        public FamilyCalibrationMeasurement[] Samples { get; init; } = Array.Empty<FamilyCalibrationMeasurement>();
        /// <summary>
        /// Null means no covariance was supplied.
        /// </summary>
        public double[][]? LogObservationCovariance { get; init; }
        public bool CovarianceReviewed { get; init; }
        public string CovarianceEvidence { get; init; } = "";
        public string MeasurementModel { get; init; } = "gaussian-log-first-order";
        public string PartitionEvidence { get; init; } = "";
        public FamilyCalibrationFitOptions Options { get; init; } = new FamilyCalibrationFitOptions();

        public FamilyCalibrationRequest Snapshot()
        {
            // The copy is made only after ValidateRequestShape returns.
            FamilyCalibrationProfiles.ValidateRequestShape(this);
            var json = System.Text.Json.JsonSerializer.Serialize(this);
            // Deserializing gives a new request whose arrays and nested records are new instances.
            // The null-forgiving operator is sound here because serializing a non-null object
            // never yields the JSON literal null.
            return System.Text.Json.JsonSerializer.Deserialize<FamilyCalibrationRequest>(json)!;
        }
    }

    // Partition entry result
    public sealed record FamilyCalibrationPartitionEntry(string Id, string PreparationId, string LotId, string Role);
}
