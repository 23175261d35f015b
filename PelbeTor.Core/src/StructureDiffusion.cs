/*
 * Predicts translational diffusion coefficients of small molecules in solvents from structural
 * descriptors held in a JSON catalogue. The catalogue path comes from an environment variable,
 * then a locator file under local application data, then the bundled path. Load validates the
 * catalogue and records a SHA-256 of its raw bytes. Predict checks its inputs and resolves a
 * viscosity at the requested temperature. It then passes the descriptors to
 * SmallMoleculeEquations.DiffusionTerms, which returns a Stokes–Einstein coefficient scaled by
 * microfriction, Perrin shape and slip factors.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace PelbeTor.Core;
/// <summary>
/// DM2S is in m²/s, because DiffusionTerms converts mPa·s to Pa·s and Å to m before dividing.
/// </summary>
public sealed record StructureDiffusionResult(double DM2S,double ViscosityMpaS,string Mode,string ViscositySource,
 string ViscosityEvidence,double HullVolumeA3,double PerrinFactor,int DonorCount,double HydrodynamicVolumeA3,
 double EquivalentRadiusA,double MicrofrictionFactor,double SlipFactor);
/// <summary>
/// Code carries a machine-readable key such as "viscosity_required" alongside the readable message.
/// </summary>
public sealed class StructureDiffusionException(string code,string message):ArgumentException(message){public string Code{get;}=code;}
public sealed class SmallMoleculeDiffusionCatalog{
 public required int SchemaVersion{get;init;}
 public required double Kappa{get;init;}
 public required IReadOnlyList<DiffusionCompound> Molecules{get;init;}
 public required IReadOnlyList<DiffusionSolvent> Solvents{get;init;}
 /// <summary>
 /// The environment variable wins over the locator file, and the bundled path is used only when
 /// neither exists.
 /// </summary>
 public static string ApplicationCatalogPath(string bundledPath){
  string? raw=Environment.GetEnvironmentVariable("PELBETOR_MOLECULE_CATALOG");
  if(string.IsNullOrWhiteSpace(raw)){
   var locator=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"PelbeTor","SmallMoleculeDiffusion","catalog.path");
   if(!File.Exists(locator))return bundledPath;raw=File.ReadAllText(locator).Trim();
  }
  var root=Path.GetPathRoot(raw);
  // Windows roots shorter than three characters, such as "C:" (drive-relative) or "\" (current
  // drive), are rejected, while "C:\" passes.
  if(string.IsNullOrEmpty(root)||(Path.DirectorySeparatorChar=='\\'&&root.Length<3))throw new InvalidDataException("The shared molecular catalogue requires an absolute file path.");
  return Path.GetFullPath(raw);
 }
 public static SmallMoleculeDiffusionCatalog LoadApplicationCatalog(string bundledPath)=>Load(ApplicationCatalogPath(bundledPath));
 public string CatalogSha256{get;private set;}="";
 public static SmallMoleculeDiffusionCatalog Load(string path){
  // The file is read once into bytes, so the hash describes exactly the content that was parsed.
  var bytes=File.ReadAllBytes(path);
  using var stream=new MemoryStream(bytes,false);
  var c=JsonSerializer.Deserialize<SmallMoleculeDiffusionCatalog>(stream,new JsonSerializerOptions{PropertyNamingPolicy=JsonNamingPolicy.CamelCase})
   ??throw new InvalidDataException("Invalid small-molecule diffusion catalog.");
  if(c.SchemaVersion!=1||!Positive(c.Kappa)||c.Molecules is null or{Count:0}||c.Solvents is null or{Count:0})throw new InvalidDataException("Invalid small-molecule diffusion catalog.");
  c.CatalogSha256=Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();return c;
 }
 public DiffusionCompound? FindUniqueStructure(string smiles){
  // A '.' in SMILES separates disconnected components, so mixtures are never matched.
  if(string.IsNullOrWhiteSpace(smiles)||smiles.IndexOf('.')>=0)return null;
  // Two matches are enough to prove the input is ambiguous.
  var matches=Molecules.Where(m=>m.Smiles==smiles||m.CanonicalSmiles==smiles).Take(2).ToArray();
  // A match is returned only if it has a canonical SMILES that no other catalogue entry shares.
  return matches.Length==1 && matches[0].CanonicalSmiles?.Length>0 && !HasAmbiguousStructure(matches[0].CanonicalSmiles!)?matches[0]:null;
 }
 /// <summary>
 /// True when two or more entries share this canonical SMILES.
 /// </summary>
 public bool HasAmbiguousStructure(string canonicalSmiles)=>Molecules.Where(m=>m.CanonicalSmiles==canonicalSmiles).Skip(1).Any();
 static bool Finite(double value)=>!double.IsNaN(value)&&!double.IsInfinity(value);
 static bool Positive(double value)=>Finite(value)&&value>0;
 /// <summary>
 /// Temperatures within 1e-7 K count as equal, which absorbs rounding in stored values.
 /// </summary>
 static bool SameTemperature(double first,double second)=>Math.Abs(first-second)<1e-7;
 /// <summary>
 /// Precedence runs from a user-supplied viscosity, to the reference temperature, to tabulated
 /// points, to a fitted law. Without any of these, the caller must supply a value.
 /// </summary>
 static (double Value,string Source,string? Evidence) ViscosityAt(DiffusionSolvent solvent,double temperature,double? manual){
  if(manual is not null){if(!Positive(manual.Value))throw new StructureDiffusionException("invalid_viscosity","Viscosity must be finite and positive (mPa·s).");return(manual.Value,"user",null);}
  if(SameTemperature(temperature,solvent.ReferenceTemperatureK))return(solvent.ViscosityMpaS,"tabulated",solvent.Source);
  foreach(var point in solvent.ViscosityPoints)if(SameTemperature(temperature,point.TemperatureK))return(point.ViscosityMpaS,"tabulated",point.Source);
  // Laws are applied only inside the solvent's declared temperature range, never extrapolated.
  if(solvent.MinTemperatureK is double min&&solvent.MaxTemperatureK is double max&&temperature>=min&&temperature<=max){
   if(solvent.ViscosityLaw=="arrhenius"&&solvent.ActivationEnergyJMol is double energy&&Positive(energy))
    return(SmallMoleculeEquations.ArrheniusViscosity(solvent.ViscosityMpaS,temperature,solvent.ReferenceTemperatureK,energy),"arrhenius",solvent.ViscosityCurveSource);
   if(solvent.ViscosityLaw=="handbook"&&solvent.ViscosityCoefficients is{Length:4} c)
    return(SmallMoleculeEquations.HandbookViscosity(solvent.ViscosityMpaS,temperature,solvent.ReferenceTemperatureK,c[1],c[2],c[3]),"handbook",solvent.ViscosityCurveSource);
  }
  throw new StructureDiffusionException("viscosity_required","Enter the viscosity of this solvent at the requested temperature (mPa·s).");
 }
 public StructureDiffusionResult Predict(DiffusionCompound compound,DiffusionSolvent solvent,double temperatureK,double? viscosityMpaS=null,string mode="auto"){
  if(!Positive(temperatureK))throw new StructureDiffusionException("invalid_temperature","Temperature must be finite and positive (K).");
  // The Perrin factor must lie in (0, 1], with a 1e-6 tolerance above 1.
  if(!Positive(compound.HullVolumeA3)||!Positive(compound.PerrinFactor)||compound.PerrinFactor>1.000001||compound.DonorCount<0)
   throw new StructureDiffusionException("invalid_descriptors","Invalid hull volume, Perrin factor or donor count.");
  if(!Positive(solvent.VolumeA3)||!Finite(solvent.SlipLengthA)||solvent.SlipLengthA<0||!Finite(solvent.DonorVolumeA3)||solvent.DonorVolumeA3<0||solvent.ParameterKind is not("geometry" or "fitted" or "transferred"))
   throw new InvalidDataException("Invalid solvent parameters.");
  // "auto" follows the solvent's parameter kind. "calibrated" is refused for solvents that only
  // have geometry parameters, and any other mode string throws.
  var effective=mode switch{"geometry"=>"geometry","auto"=>solvent.ParameterKind,"calibrated" when solvent.ParameterKind!="geometry"=>solvent.ParameterKind,_=>throw new StructureDiffusionException("invalid_model","The selected parameters are unavailable for this solvent.")};
  var viscosity=ViscosityAt(solvent,temperatureK,viscosityMpaS);
  if(!Positive(viscosity.Value))throw new InvalidDataException("Invalid solvent viscosity.");
  // Geometry mode zeroes the slip length and donor volume, so the slip factor is 1 and the
  // hydrodynamic volume equals the hull volume.
  var terms=SmallMoleculeEquations.DiffusionTerms(Kappa,temperatureK,viscosity.Value,compound.HullVolumeA3,compound.PerrinFactor,compound.DonorCount,
   solvent.VolumeA3,effective=="geometry"?0:solvent.SlipLengthA,effective=="geometry"?0:solvent.DonorVolumeA3);
  // This catches NaN or non-positive results from extreme descriptor combinations.
  if(!Positive(terms.D))throw new StructureDiffusionException("invalid_descriptors","Inputs are outside the numerical range of the model.");
  return new(terms.D,viscosity.Value,effective,viscosity.Source,viscosity.Evidence,compound.HullVolumeA3,compound.PerrinFactor,compound.DonorCount,
   terms.HydrodynamicVolume,terms.Radius,terms.Microfriction,terms.Slip);
 }
}
internal static class SmallMoleculeEquations{
 static double CubeRoot(double value)=>Math.Cbrt(value);
 internal static double ArrheniusViscosity(double eta,double t,double reference,double energy){
  // Returns eta unchanged at the reference temperature. For example, 16000 J/mol from 298 K to 308
  // K gives an exponent of about -0.21, so the viscosity is multiplied by about 0.81.
  const double gas=8.314462618;var exponent=energy/gas*(1/t-1/reference);return eta*Math.Exp(exponent);
 }
 internal static double HandbookViscosity(double eta,double t,double reference,double b,double c,double d){
  // Both terms vanish when t equals reference, so the tabulated viscosity is returned there.
  var exponent=b*(1/t-1/reference)+(t-reference)*(c+d*(t+reference));return eta*Math.Pow(10,exponent);
 }
 internal static (double D,double HydrodynamicVolume,double Radius,double Microfriction,double Slip) DiffusionTerms(double kappa,double temperatureK,
  double viscosityMpaS,double hullVolumeA3,double perrinFactor,double donorCount,double solventVolumeA3,double slipLengthA,double donorVolumeA3){
  // Each donor adds its bound solvent volume to the solute's hull volume.
  double hydro=hullVolumeA3+donorVolumeA3*donorCount;
  // This is the radius of a sphere of equal volume: 100 Å³ gives about 2.88 Å.
  double radius=CubeRoot(3*hydro/(4*Math.PI));
  double ratio=CubeRoot(solventVolumeA3/hydro);
  // At equal solvent and solute volumes, ratio is 1 and micro is 1.5 + 0.5 = 2.
  double micro=1.5*ratio+1/(1+ratio);
  double chi=slipLengthA/radius;
  // This rises from 1 at zero slip toward 1.5 as the slip length dominates the radius.
  double slip=(1+3*chi)/(1+2*chi);
  const double boltzmann=1.380649e-23;
  // Viscosity is scaled by 1e-3 to Pa·s and the radius by 1e-10 to m, giving D in m²/s.
  double diffusivity=kappa*boltzmann*temperatureK*micro*perrinFactor*slip/(6*Math.PI*(viscosityMpaS*1e-3)*(radius*1e-10));
  return(diffusivity,hydro,radius,micro,slip);
 }
}
