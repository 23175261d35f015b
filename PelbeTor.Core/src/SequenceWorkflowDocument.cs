using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelbeTor.Core;

/// <summary>Raw, metadata-complete sequence input; it does not carry a selected result as truth.</summary>
public sealed record SequenceWorkflowDocument(
    string Schema,
    string Route,
    bool Synthetic,
    string SampleId,
    string Nucleus,
    string Solvent,
    double TemperatureK,
    string SequenceEvidence,
    UltrafastCpmgRaw RawCpmg,
    CpmgWorkflowCalibration Cpmg,
    SpatialReconstructionInput Spen,
    SequenceControl[] Controls);

/// <summary>Result document recording inputs, calibration, processing, route, controls, and limits.</summary>
public sealed record SequenceWorkflowResult(
    string Schema,
    string InputHash,
    string SourceHash,
    string Route,
    bool Synthetic,
    double[][] Observed,
    double[][] Prediction,
    double[][] Residual,
    double RelativeResidual,
    double[] MeasuredD,
    double[] OtherAxis,
    string OtherAxisUnit,
    double[][] Weights,
    SequenceControlComparison[] Controls,
    bool AllSuppliedControlsAgree,
    string Notice,
    string[] References);
