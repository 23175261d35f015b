using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Security;
using System.Text.Json;
using System.Text.Json.Serialization;
using MathNet.Numerics.LinearAlgebra;

namespace PelbeTor.Core;

/// <summary>One bounded rank candidate.</summary>
public sealed record ScientificJointMfCandidate(int Rank,string Status,bool NumericalConverged,double SelectionRelativeError);

/// <summary>Raw experimental-only immutable result.</summary>
public sealed record ScientificJointReconstructionResult(string Schema,string Protocol,string Revision,DateTimeOffset CreatedUtc,string InputHash,ScientificJointReconstructionRequest Request,double TrainingRmsScale,bool[] TrainingColumnMask,double[] MeasuredD9,double[] CorrectedD9,ScientificJointReconstructionTrial[] Trials,string EngineHash,string Notice)
{
    /// <summary>Always true: this evidence belongs to the non-certified laboratory reconstruction track.</summary>
    public bool Experimental=>true;
    /// <summary>Always false here.</summary>
    public bool ExperimentalValidation=>false;
    /// <summary>Always false: chemical species are not identified.</summary>
    public bool ChemicalSpeciesIdentified=>false;
    /// <summary>Availability boundary of this result.</summary>
    public string Availability=>"experimental-laboratory-pilot-only";
    /// <summary>Diagnostic hash of the result; not serialized.</summary>
    [JsonIgnore]public string Fingerprint=>ScientificReliability.Hash(this);
    /// <summary>Validates the result.</summary>
    public void Validate()=>ScientificJointReconstruction.ValidateResult(this);
}
