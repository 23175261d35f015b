/*
 * Two immutable records describe a stored revision of an experimental neural DOSY direct result
 * and an optional physical refinement attached to it. The revision holds the request, the
 * response, the raw response as Base64, several SHA-256 fields and a qualification record. The
 * refinement holds per-column selections and refers back to its parent through hashes and the
 * parent's creation time. Refinement checks are handed to NeuralDosyDirectPhysical.Validate
 * together with the parent revision.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
namespace PelbeTor.Core;
/// <summary>
/// Each default applies only when no value is supplied: CreatedUtc takes the UTC clock at
/// construction, and ScientificallyAccepted stays false unless set.
/// </summary>
public sealed record NeuralDosyDirectRevision{public string Schema{get;init;}="pelbetor.neural-dosy.direct-b23-revision.v1";public string Status{get;init;}="requires-review";public DateTimeOffset CreatedUtc{get;init;}=DateTimeOffset.UtcNow;public string Product{get;init;}="";public NeuralDosyRequest Input{get;init;}=new();public NeuralDosyDirectResponse Output{get;init;}=new();public string RequestSha256{get;init;}="";public string RunnerSha256{get;init;}="155DBB0884B5D7BA068CB18956220899E61E5B917BF845F238CF407087C76211";public string ModelSha256{get;init;}="3493050F015504F014198730362DF95C3598CFD35CBCBAE870B75A66D69A618A";public string OriginalRunnerSha256{get;init;}="6057AAA4208D148B1A907D2E1846992CA06F61CDFA8D5168B828D5BB4BBA857C";public string PythonExecutable{get;init;}="";public string SourceDirectory{get;init;}="";public string RawResponseUtf8Base64{get;init;}="";public string RawResponseSha256{get;init;}="";public NeuralDosyDirectQualification Qualification{get;init;}=new();public bool ScientificallyAccepted{get;init;}
    /// <summary>
    /// A revision without a refinement serializes without this key, because null values are skipped
    /// on write.
    /// </summary>
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]public NeuralDosyDirectPhysicalRefinement? PhysicalRefinement{get;init;}
    /// <summary>
    /// Notice is computed and has no setter, so it is written on output but never read back from
    /// input.
    /// </summary>
    public string Notice=>"EXPERIMENTAL DIRECT23 adaptation, NOT native DRECT/DREAM. Independent qualification failed; requires review. All23 acquired signed observations retained without interpolation. Profiles conditional on I(bmin), not molecular fractions or Mn/Mw/PDI. No calibrated experimental uncertainty. Original maps, references, factors and results unchanged; corrections affect displayed D once only.";
}
public sealed record NeuralDosyDirectPhysicalRefinement
{
  public string Schema{get;init;}="pelbetor.neural-dosy.direct-b23-physical.v1";
  public string Protocol{get;init;}="direct-b23-neural-prior-positive-ridge-v1";
  public string Status{get;init;}="requires-review";
  public DateTimeOffset ParentCreatedUtc{get;init;}
  public string ParentRevisionSha256{get;init;}="";
  public string InputFingerprint{get;init;}="";
  public string DirectOutputSha256{get;init;}="";
  public string EvidenceSha256{get;init;}="";
  public NeuralDosyPhysicalOptions Options{get;init;}=new();
  public double[]MeasuredDSi{get;init;}=[];
  public double[]Ppm{get;init;}=[];
  public double KernelSpectralNormSquared{get;init;}
  public NeuralDosyPhysicalColumn[]Columns{get;init;}=[];
  /// <summary>
  /// Weights is rebuilt on every access and excluded from JSON, giving one array per column in
  /// Columns order; an empty Columns gives an empty result.
  /// </summary>
  [JsonIgnore]public double[][]Weights=>Columns.Select(c=>c.Selected.Weights).ToArray();
  /// <summary>
  /// Unlike the revision's settable flag, this one is fixed at false, though it is still written to
  /// JSON.
  /// </summary>
  public bool ScientificallyAccepted=>false;
  public string Notice=>"Separate physical refinement of a direct23 adapted prior, not native DRECT/DREAM. Same unchanged positive-ridge/NNLS/KKT algorithms and1.05 residual cap. All23 signed original observations retained, conditional on acquired I(bmin). Numerical certificate is not scientific acceptance/noise validation. No mass moments. No prior revision, reference, calibration or default changed.";
  /// <summary>
  /// The checks run against the given parent revision.
  /// </summary>
  public void Validate(NeuralDosyDirectRevision revision) => NeuralDosyDirectPhysical.Validate(this,revision);
}
