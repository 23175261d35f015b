/*
 * Supplies the small projections and predicates that the workbench window's queries apply to
 * data-table rows, method reviews, study entries, kinetic observations and uncertainty rows. The
 * shared instance eba holds the stateless helpers, and its static delegate fields have types that
 * match them. The rk class carries state shared by the delegates made from one instance: the
 * analysis configurations, the owning window, cache and stability flags, and a noise provenance
 * label. Its projection efq reads the window's signal factors each time it runs.
 */
using System.Data;
using System.Windows;
using System.Windows.Controls;
using PelbeTor.Core;

namespace PelbeTor.DesktopUi;
public sealed partial class ScientificWorkbenchWindow:Window{
 [Serializable]
 sealed class rj{
  /// <summary>
  /// Single shared instance whose methods supply the delegates. The class holds no instance state,
  /// so one instance can serve every call.
  /// </summary>
  public static readonly rj eba=new rj();
  public static Func<KeyValuePair<string,CheckBox>,bool> ebb;
  public static Func<KeyValuePair<string,CheckBox>,bool> ebc;
  public static Func<AnalysisSettings,bool> ebd;
  public static Func<MethodStabilityReview,IEnumerable<ay<string,string,bool,int?,int?,double?,double?,string>>> ebe;
  public static Func<MethodStabilityReview,string> ebf;
  public static Func<MethodReview,IEnumerable<string>> ebg;
  public static Func<MethodReview,bool> ebh;
  public static Func<MethodReview,string> ebi;
  public static Func<MethodReview,bool> ebj;
  public static Func<MethodReview,string> ebk;
  public static Func<MethodReview,bc<string,bool,double?,string>> ebl;
  public static Func<ScientificExchangeOriginal,long> ebm;
  public static Func<ScientificExchangeDiagnostic,string> ebn;
  public static Func<ScientificExchangeOriginal,bool> ebo;
  public static Func<FamilyCalibrationMeasurement,bool> ebp;
  public static Func<FamilyCalibrationMeasurement,double> ebq;
  public static Func<FamilyCalibrationMeasurement,double> ebr;
  public static Func<DataRow,FamilyCalibrationMeasurement> ebs;
  public static Func<MethodReview,string> ebt;
  public static Func<ValueTuple<double[],double[]>,bool> ebu;
  public static Func<ScientificJointReconstructionTrial,be<string,bool,bool,int?,string,double,double?,int?,bool?,double>> ebv;
  public static Func<DataRow,bool> ebw;
  public static Func<DataRow,ValueTuple<string,string,bool>> ebx;
  public static Func<DataRow,string> eby;
  public static Func<DataRow,string> ebz;
  public static Func<DataRow,double> eca;
  public static Func<IGrouping<ValueTuple<string,string,bool>,DataRow>,bool> ecb;
  public static Func<IGrouping<ValueTuple<string,string,bool>,DataRow>,bool> ecc;
  public static Func<DataRow,CalibrationSample> ecd;
  public static Func<ValueTuple<double,double>,bool> ece;
  public static Func<double,int,ValueTuple<string,Type>> ecf;
  public static Func<DataRow,double> ecg;
  public static Func<DataRow,double> ech;
  public static Func<DataRow,string> eci;
  public static Func<SampleStudyReference,string> ecj;
  public static Func<SampleStudyOrthogonalReference,string> eck;
  public static Func<SampleStudyEntry,bh<string,string,string,string,string>> ecl;
  public static Func<SampleKineticEncodingTerm,string> ecm;
  public static Func<SampleKineticObservation,bi<string,string,int,string,string,string>> ecn;
  public static Func<SampleKineticObservation,double> eco;
  public static Func<SampleKineticObservation,double> ecp;
  public static Func<SampleKineticObservation,double> ecq;
  public static Func<SampleKineticEncodingTerm,double> ecr;
  public static Func<SampleKineticObservation,bool> ecs;
  public static Func<SampleKineticEncodingTerm,double> ect;
  public static Func<SampleKineticObservation,bool> ecu;
  public static Func<SampleKineticObservation,double> ecv;
  public static Func<SampleKineticObservation,double> ecw;
  public static Func<SpectralMnPartitionEntry,string> ecx;
  public static Func<UncertaintySourceRow,bool> ecy;
  public static Func<UncertaintySourceRow,ScientificUncertaintySource> ecz;
  public static Func<ScientificUncertaintySource,int,ValueTuple<string,int>> eda;
  public static Func<ValueTuple<string,int>,string> edb;
  public static Func<ValueTuple<string,int>,int> edc;
  public static Func<ScientificUncertaintySource,double> edd;
  public static Func<double,bool> ede;
  public static Func<double,bool> edf;
  public static Func<ObservationOperatorRow,bool> edg;
  /// <summary>
  /// Flattens one method's stability review into one row per trial and repeats the method name on
  /// each row. A review with no trials yields no rows.
  /// </summary>
  internal IEnumerable<ay<string,string,bool,int?,int?,double?,double?,string>> edk(MethodStabilityReview s)=>s.Review.Trials.Select(t=>new ay<string,string,bool,int?,int?,double?,double?,string>(s.Method,t.Label,t.Converged,t.Components,t.Unresolved,t.MeanD,t.PeakD,t.Status));
  /// <summary>
  /// Builds a label of the form "method · status", where the status text comes from passing both
  /// wordings to L according to the Converged flag.
  /// </summary>
  internal string edz(MethodReview m)=>m.Method+" · "+(m.Converged?L("convergió","converged"):L("no convergió","not converged"));
  /// <summary>
  /// Grouping key made of sample, preparation and control flag. Control counts as true only when
  /// the cell holds a boxed true, so DBNull or any non-bool value gives false instead of throwing.
  /// </summary>
  internal ValueTuple<string,string,bool> eed(DataRow r){var a=Cell(r,"Sample");var b=Cell(r,"Preparation");return new ValueTuple<string,string,bool>(a,b,r["Control"] is bool c&&c);}
  internal string eee(DataRow r)=>Cell(r,"Feature");
  internal string eef(DataRow r)=>Cell(r,"Feature");
  internal double eeg(DataRow r)=>Numeric(r,"Value");
  /// <summary>
  /// eeh and eei split the groups keyed by eed into non-control and control sets, using the key's
  /// third item.
  /// </summary>
  internal bool eeh(IGrouping<ValueTuple<string,string,bool>,DataRow> g)=>!g.Key.Item3;
  internal bool eei(IGrouping<ValueTuple<string,string,bool>,DataRow> g)=>g.Key.Item3;
  /// <summary>
  /// ValidationOnly follows the same rule as Control: anything except a boxed true gives false.
  /// </summary>
  internal CalibrationSample eej(DataRow r)=>new(Cell(r,"Preparation"),Numeric(r,"D"),Numeric(r,"ReferenceMass"),r["ValidationOnly"] is bool v&&v);
  /// <summary>
  /// True when the first value does not exceed the second, so equal bounds pass. For example, (2,
  /// 2) gives true and (3, 2) gives false.
  /// </summary>
  internal bool eek(ValueTuple<double,double> v)=>v.Item1<=v.Item2;
  /// <summary>
  /// Ignores the value and names a double column by its position: index 0 gives "I0" and index 3
  /// gives "I3".
  /// </summary>
  internal ValueTuple<string,Type> eel(double a,int i)=>new("I"+i,typeof(double));
  internal double eem(DataRow r)=>Numeric(r,"bSI");
  internal double een(DataRow r)=>Numeric(r,"MeasuredD");
  internal string eeo(DataRow r)=>Cell(r,"IndependentEvidence");
  /// <summary>
  /// Packs a study entry into five multi-line text cells: the id; preparation and origin; the three
  /// conditions formatted by bgc; D with its reference and temperature factors in G6 under
  /// UiText.Culture; and the signal id followed by the comma-joined internal and orthogonal
  /// references. An empty reference list leaves a blank line.
  /// </summary>
  internal bh<string,string,string,string,string> eep(SampleStudyEntry e)=>new(e.Id,e.Context.PreparationId+"\n"+e.Context.Origin,"T "+bgc(e.Conditions.Temperature)+"\nC "+bgc(e.Conditions.Concentration)+"\nη "+bgc(e.Conditions.Viscosity),"D "+e.MeasuredDSi.ToString("G6",UiText.Culture)+" m²/s\nfRef "+e.ReferenceFactor.ToString("G6",UiText.Culture)+" × fT "+e.TemperatureFactor.ToString("G6",UiText.Culture),e.Context.SignalId+"\n"+string.Join(", ",e.Context.InternalReferences.Select(r=>r.Id))+"\n"+string.Join(", ",e.OrthogonalReferences.Select(r=>r.Method+": "+r.Target)));
  /// <summary>
  /// With no encoding terms, the b cell shows the single BSi. Otherwise it shows the sum form
  /// followed by one weight and b line per term, so two terms give three lines.
  /// </summary>
  internal bi<string,string,int,string,string,string> ees(SampleKineticObservation o)=>new(o.Id,o.StartSeconds.ToString("G6",UiText.Culture)+" / "+o.MidpointSeconds.ToString("G6",UiText.Culture)+" / "+o.DurationSeconds.ToString("G6",UiText.Culture),o.ChronologicalOrder,o.EncodingTerms.Length==0?o.BSi.ToString("G6",UiText.Culture):"Σ w exp(−bD)\n"+string.Join("\n",o.EncodingTerms.Select(t=>"w="+t.Weight.ToString("G6",UiText.Culture)+"; b="+t.BSi.ToString("G6",UiText.Culture))),o.Signal.ToString("G6",UiText.Culture),o.ControlGroupId);
  internal double eeu(SampleKineticObservation o)=>o.MidpointSeconds;
  internal double eev(SampleKineticObservation o)=>o.MidpointSeconds;
  internal double eew(SampleKineticObservation o)=>o.Signal;
  /// <summary>
  /// eex and eez partition observations by whether their terms hold more than one distinct b. An
  /// observation with no terms has zero distinct values and satisfies eez.
  /// </summary>
  internal bool eex(SampleKineticObservation o)=>o.EncodingTerms.Select(t=>t.BSi).Distinct().Count()>1;
  internal bool eez(SampleKineticObservation o)=>o.EncodingTerms.Select(t=>t.BSi).Distinct().Count()<=1;
  internal double efb(SampleKineticObservation o)=>o.MidpointSeconds;
  /// <summary>
  /// Representative b: the observation's own BSi when it has no terms, otherwise the first term's
  /// b. Whenever eez holds, that first term's b equals every term's b.
  /// </summary>
  internal double efc(SampleKineticObservation o)=>o.EncodingTerms.Length==0?o.BSi:o.EncodingTerms[0].BSi;
  internal bool efe(UncertaintySourceRow r)=>r.Enabled;
  /// <summary>
  /// Copies a row into a source, trimming the text fields and parsing the value. A blank or
  /// whitespace standard uncertainty becomes null instead of being parsed. When it is parsed, the
  /// label passed is u(id) rather than the bare id.
  /// </summary>
  internal ScientificUncertaintySource eff(UncertaintySourceRow r){var s=new ScientificUncertaintySource{Id=r.Id.Trim(),Kind=r.Kind,Effect=r.Effect,Unit=r.Unit.Trim(),Value=ParseUncertaintyNumber(r.Value,r.Id)};s.StandardUncertainty=string.IsNullOrWhiteSpace(r.StandardUncertainty)?null:ParseUncertaintyNumber(r.StandardUncertainty,"u("+r.Id+")");s.Evidence=r.Evidence.Trim();s.ValueEvidence=r.ValueEvidence.Trim();s.SharedGroup=r.SharedGroup.Trim();s.Distribution=r.Distribution;s.SourceHash=r.SourceHash;return s;}
  /// <summary>
  /// True for operator rows that draw on more than one source index.
  /// </summary>
  internal bool efm(ObservationOperatorRow row)=>row.SourceIndices.Length>1;
 }
 sealed partial class rk{
  /// <summary>
  /// State shared by every delegate made from this instance: the configurations, the owning window,
  /// the run flags and the provenance label.
  /// </summary>
  public AnalysisSettings[] configurations;
  public ScientificWorkbenchWindow efn;
  public bool useCache;
  public bool checkStability;
  public string noiseProvenance;
  /// <summary>
  /// Delegate field whose type matches efq.
  /// </summary>
  public Func<MethodReview,ax<string,bool,double?,double?,double?,double?,double?,double?,double?,int?,string>> efo;
  /// <summary>
  /// Projects a review into a table row whose third column is MeanD divided by the product of the
  /// window signal's reference and temperature factors. For example, MeanD 2e-9 with factors 4 and
  /// 0.5 gives 1e-9. The factors are read on each call, so rows use the signal the window holds at
  /// that moment.
  /// </summary>
  internal ax<string,bool,double?,double?,double?,double?,double?,double?,double?,int?,string> efq(MethodReview r)=>new(r.Method,r.Converged,r.MeanD/(efn.signal.ReferenceFactor*efn.signal.TemperatureFactor),r.MeanD,r.PeakD,r.MeanRhAngstrom,r.RelativeResidual,r.HeldOutError,r.EdgeFraction,r.Components,r.Status);
 }
}
