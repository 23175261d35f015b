/*
 * Validates, normalizes and fingerprints probe calibration profiles, along with the cloud
 * envelopes and library responses that carry them, throwing InvalidDataException when a rule is
 * broken. Normalize rebuilds a profile from a fixed set of fields with defaults, so unknown
 * properties are dropped. CanonicalJson then writes it with sorted keys and fixed number and
 * string formatting, and Hash turns that text into lowercase SHA-256 hex. ValidateEnvelope
 * requires the stored profile to already equal its normalized form and to match both stored
 * hashes, then checks any attached reference measurement by refitting its points.
 * ParseLibraryResponse and ValidateAccount apply these checks per envelope and add ownership and
 * uniqueness rules across the library.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.IO.Compression;
using System.Reflection;

namespace PelbeTor.DesktopServices;

public static class ProbeCloudProfiles
{
    /// <summary>
    /// Accepts exactly 32 lowercase hexadecimal characters; uppercase letters, dashes, null or any
    /// other length throw.
    /// </summary>
    public static void ValidateId(string id){ if(id is null || !System.Text.RegularExpressions.Regex.IsMatch(id,"^[a-f0-9]{32}$",System.Text.RegularExpressions.RegexOptions.CultureInvariant)) throw new InvalidDataException("Invalid probe-library account or cloud identity."); }
    /// <summary>
    /// The name need not be non-blank but must still be non-null, because ValidateText rejects null
    /// whatever the required flag.
    /// </summary>
    public static void ValidateUser(ProbeCloudUser user){ ArgumentNullException.ThrowIfNull(user); ValidateId(user.Id); ValidateText(user.Email,"account email",320,true); ValidateText(user.Name,"account name",160,false); }
    /// <summary>
    /// The byte cap applies to UTF-8 canonical JSON, both for a lone profile and, in
    /// ValidateEnvelope, for profile plus reference evidence together.
    /// </summary>
    public const int MaximumProfileBytes=262144, MaximumLibraryEntries=512;
    /// <summary>
    /// Property names are matched case-sensitively on deserialization, so envelope and user JSON
    /// must use camelCase exactly.
    /// </summary>
    public static JsonSerializerOptions JsonOptions{get;}=new(){PropertyNamingPolicy=JsonNamingPolicy.CamelCase,PropertyNameCaseInsensitive=false,MaxDepth=64};
    /// <summary>
    /// Builds a new object rather than editing the input, so two inputs that differ only in
    /// defaulted fields normalize to the same output.
    /// </summary>
    public static JsonElement Normalize(JsonElement profile)
    {
        // Duplicates are rejected first, so no lookup below has to choose between repeated names.
        Object(profile,"probe profile");RejectDuplicateProperties(profile);
        // Each helper applies a length or range check and a default; for example, a missing
        // nucleus becomes "1H" and a missing gamma becomes 267522187.44. Fields not listed here
        // are dropped. The reference slot starts as null and is filled below only when the input
        // has one.
        var n=new Dictionary<string,object?>{["schemaVersion"]=(int)Integer(profile,"schemaVersion",1),["id"]=Text(profile,"id",80,true),["revision"]=(int)Integer(profile,"revision",1),["name"]=Text(profile,"name",160,true),["enabled"]=Boolean(profile,"enabled",true),["probeFamily"]=Text(profile,"probeFamily",80,false,""),["serials"]=TextList(profile,"serials"),["instruments"]=TextList(profile,"instruments"),["aliases"]=TextList(profile,"aliases"),["nucleus"]=Text(profile,"nucleus",40,true,"1H"),["gamma"]=Number(profile,"gamma",0,1e10,fallback:267522187.44),["mode"]=Text(profile,"mode",40,true,"reference"),["absoluteGradientTeslaPerMeter"]=OptionalNumber(profile,"absoluteGradientTeslaPerMeter",0,100,true),["absoluteGradientEvidence"]=Text(profile,"absoluteGradientEvidence",8000,false,""),["absoluteGradientSource"]=Text(profile,"absoluteGradientSource",40,true,"manual-calibration"),["reference"]=null,["source"]=Text(profile,"source",2000,true),["evidence"]=Text(profile,"evidence",8000,true),["calibrationDate"]=Text(profile,"calibrationDate",32,false,"")};
        // These casts cannot see null, because the helpers above either returned a value or threw.
        var schema=(int)n["schemaVersion"]!; var revision=(int)n["revision"]!; var id=(string)n["id"]!; var mode=(string)n["mode"]!; var absoluteSource=(string)n["absoluteGradientSource"]!;
        // Revision must lie in 1 to 1,000,000. The id must start with a letter or digit, then use
        // only letters, digits, dots, underscores or hyphens.
        if(schema!=1 || revision is < 1 or > 1000000 || !System.Text.RegularExpressions.Regex.IsMatch(id,"^[a-zA-Z0-9][a-zA-Z0-9._-]*$"))throw new InvalidDataException("Invalid scientific probe identity or revision.");
        if(mode is not ("reference" or "absolute") || absoluteSource is not ("manual-calibration" or "derived-reference"))throw new InvalidDataException("Invalid probe calibration mode.");
        // An empty date means none; otherwise it must be a strict yyyy-MM-dd calendar date, so
        // 2023-02-30 is rejected.
        var date=(string)n["calibrationDate"]!; if(date.Length>0 && !DateOnly.TryParseExact(date,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out _))throw new InvalidDataException("Invalid probe calibration date.");
        // A missing or null experimental block becomes an empty object, so every default below
        // applies.
        var experimental=OptionalObject(profile,"experimental"); n["experimental"]=new Dictionary<string,object?>{["model"]=Text(experimental,"model",40,true,"smsq-bpp-literal"),["deltaConvention"]=Text(experimental,"deltaConvention",40,true,"per-lobe-p30"),["bppGapMs"]=Number(experimental,"bppGapMs",0,1e6,false,1.0)};
        // Schema 1 accepts a single value per experimental field, so the block may be omitted but
        // not altered; a bppGapMs of 1.5 is rejected.
        var exp=(Dictionary<string,object?>)n["experimental"]!; if((string)exp["model"]!!="smsq-bpp-literal" || (string)exp["deltaConvention"]!!="per-lobe-p30" || (double)exp["bppGapMs"]!=1.0)throw new InvalidDataException("Schema 1 requires the explicit literal SMSQ BPP per-lobe timing convention.");
        // The reference gap defaults to 1.0 ms and may be 0; the other four numbers must be
        // strictly positive.
        if(profile.TryGetProperty("reference",out var reference) && reference.ValueKind!=JsonValueKind.Null){Object(reference,"probe reference");var model=Text(reference,"model",40,true);if(model is not ("sine-pgse" or "sine-bpp" or "smsq-bpp-literal"))throw new InvalidDataException("Unsupported reference timing model.");n["reference"]=new Dictionary<string,object?>{["diffusion1e9"]=Number(reference,"diffusion1e9",0,1e9),["slopeMagnitude"]=Number(reference,"slopeMagnitude",0,1e12),["deltaEffectiveMs"]=Number(reference,"deltaEffectiveMs",0,1e6),["bigDeltaMs"]=Number(reference,"bigDeltaMs",0,1e9),["bppGapMs"]=Number(reference,"bppGapMs",0,1e6,false,1.0),["model"]=model};}
        // Reference mode and derived absolute gradients both read the reference data, so either
        // one without it is rejected.
        if((mode=="reference"||absoluteSource=="derived-reference")&&n["reference"]==null)throw new InvalidDataException("This probe profile requires an explicit reference.");
        // Absolute mode needs both a stated gradient and non-empty evidence text.
        if(mode=="absolute" && (n["absoluteGradientTeslaPerMeter"]==null||((string)n["absoluteGradientEvidence"]!).Length==0))throw new InvalidDataException("Absolute calibration requires G100 and documented evidence.");
        // Serialized here because ReferenceTimingCoefficient and CanonicalJson read a JsonElement,
        // not the dictionary.
        var normalized=JsonSerializer.SerializeToElement(n,JsonOptions);
        // Computing k also rejects a reference whose timing gives a non-positive or non-finite
        // coefficient, even when nothing is derived from it. For derived-reference with a stated
        // gradient, the gradient must equal sqrt(slopeMagnitude / (diffusion1e9·1e-9·k)) within a
        // relative 1e-10. Without a stated gradient, no comparison is made.
        if(normalized.GetProperty("reference").ValueKind!=JsonValueKind.Null){var k=ReferenceTimingCoefficient(normalized);if(absoluteSource=="derived-reference" && n["absoluteGradientTeslaPerMeter"] is double a){var r=normalized.GetProperty("reference");var derived=Math.Sqrt(r.GetProperty("slopeMagnitude").GetDouble()/(r.GetProperty("diffusion1e9").GetDouble()*1e-9*k));if(!double.IsFinite(derived)||Math.Abs(derived-a)>1e-10*Math.Max(1,Math.Abs(derived)))throw new InvalidDataException("The absolute gradient does not agree with its declared reference.");}}
        // Size is measured on the canonical text, which is the same text that gets hashed.
        if(Encoding.UTF8.GetByteCount(CanonicalJson(normalized))>MaximumProfileBytes)throw new InvalidDataException("The probe profile exceeds the allowed size.");
        return normalized;
    }
    /// <summary>
    /// Expects an already normalized profile and returns gamma²·δ²·timing, with δ, Δ and gap
    /// converted from milliseconds to seconds. For sine-bpp with δ=2 ms, Δ=100 ms, gap=1 ms and the
    /// default gamma: timing = 0.40528·(0.1−0.000625−0.0005) ≈ 0.04007, giving about 1.147e10.
    /// </summary>
    public static double ReferenceTimingCoefficient(JsonElement normalizedProfile){
        // The object check makes a profile whose reference is JSON null throw here instead of
        // failing on a property lookup.
        var r=normalizedProfile.GetProperty("reference");Object(r,"probe reference");var b=r.GetProperty("deltaEffectiveMs").GetDouble()/1000;var c=r.GetProperty("bigDeltaMs").GetDouble()/1000;var gap=r.GetProperty("bppGapMs").GetDouble()/1000;
        // Each model subtracts its own fraction of δ from Δ, and the two BPP models also subtract
        // half the gap.
        double timing=r.GetProperty("model").GetString() switch{"sine-pgse"=>0.4052847345693511*(c-b/4),"sine-bpp"=>0.4052847345693511*(c-5*b/16-gap/2),"smsq-bpp-literal"=>0.81*(c-.32525*b-gap/2),_=>throw new InvalidDataException("Unsupported probe reference timing.")};
        // A Δ too short for the subtracted terms gives a non-positive result and throws; for
        // sine-pgse that means Δ ≤ δ/4.
        double g=normalizedProfile.GetProperty("gamma").GetDouble();var value=g*g*b*b*timing;if(!double.IsFinite(value)||value<=0)throw new InvalidDataException("Invalid reference diffusion timing.");return value;
    }
    /// <summary>
    /// Normalizes first, so a profile with defaults omitted hashes the same as its filled-in form.
    /// </summary>
    public static string ProfileHash(JsonElement profile){ return Hash(CanonicalJson(Normalize(profile))); }
    /// Identity of the spectrum-changing calibration, excluding the identifier and revision.
    public static string ScientificHash(JsonElement profile){return Hash(CanonicalJson(JsonSerializer.SerializeToElement(Normalize(profile).EnumerateObject().Where(p=>p.Name is not("id" or "revision")).ToDictionary(p=>p.Name,p=>p.Value.Clone(),StringComparer.Ordinal),JsonOptions)));}
    /// <summary>
    /// The envelope's profile must already be exactly its own canonical normalized form, so a
    /// profile omitting a defaulted field or carrying an extra one fails, even though Normalize
    /// would accept it. Shared entries need a valid grant id and owned entries must have none. A
    /// JSON null reference measurement is treated as absent. The returned copy clones both
    /// JsonElements.
    /// </summary>
    public static ProbeCloudEnvelope ValidateEnvelope(ProbeCloudEnvelope envelope){ ArgumentNullException.ThrowIfNull(envelope);ValidateId(envelope.CloudId);ValidateId(envelope.OwnerId);ValidateText(envelope.OwnerName,"probe owner name",160,false);if(envelope.Revision<1|| envelope.Access is not("owned" or "shared"))throw new InvalidDataException("Invalid probe cloud revision or permission.");if(envelope.Access=="shared")ValidateId(envelope.GrantId);else if(!string.IsNullOrEmpty(envelope.GrantId))throw new InvalidDataException("An owned probe cannot carry a shared grant.");var profile=Normalize(envelope.Profile);var scientificId=profile.GetProperty("id").GetString()!;if(scientificId.StartsWith("builtin-",StringComparison.OrdinalIgnoreCase)||envelope.SourceProfileId!=scientificId)throw new InvalidDataException("Cloud source identity does not match the scientific probe identity.");if(CanonicalJson(profile)!=CanonicalJson(envelope.Profile) || !HashMatches(envelope.ProfileSha256,ProfileHash(profile)) || !HashMatches(envelope.ScientificHash,ScientificHash(profile))) throw new InvalidDataException("The canonical scientific profile fingerprint does not match its cloud envelope.");ValidateUtc(envelope.CreatedAt,"probe creation date");ValidateUtc(envelope.UpdatedAt,"probe update date");if(DateTimeOffset.Parse(envelope.UpdatedAt,CultureInfo.InvariantCulture)<DateTimeOffset.Parse(envelope.CreatedAt,CultureInfo.InvariantCulture))throw new InvalidDataException("Probe update predates creation.");var reference=envelope.ReferenceMeasurement;if(reference is JsonElement e && e.ValueKind==JsonValueKind.Null)reference=null;if(reference is not null)ValidateReferenceMeasurement(reference.Value,profile);if(Encoding.UTF8.GetByteCount(CanonicalJson(profile))+(reference is not null?Encoding.UTF8.GetByteCount(CanonicalJson(reference.Value)):0)>MaximumProfileBytes)throw new InvalidDataException("Probe and reference evidence exceed the allowed size.");return envelope with{Profile=envelope.Profile.Clone(),ReferenceMeasurement=reference is null?null:reference.Value.Clone()};}
    /// <summary>
    /// Owned entries must belong to the account and shared ones to a different owner. Cloud ids are
    /// compared exactly, while owned source ids must be unique ignoring case.
    /// </summary>
    public static void ValidateAccount(string accountId,IEnumerable<ProbeCloudEnvelope> profiles){ValidateId(accountId);var values=profiles.ToArray();if(values.Length>MaximumLibraryEntries||values.Select(p=>p.CloudId).Distinct(StringComparer.Ordinal).Count()!=values.Length)throw new InvalidDataException("The cloud library contains duplicate or excessive identities.");foreach(var profile in values){ValidateEnvelope(profile);if(profile.Access=="owned"?profile.OwnerId!=accountId:profile.OwnerId==accountId)throw new InvalidDataException("Cloud ownership does not correspond to the explicitly connected researcher account.");}if(values.Where(p=>p.Access=="owned").Select(p=>p.SourceProfileId).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=values.Count(p=>p.Access=="owned"))throw new InvalidDataException("One account returned duplicate owned source identities.");}
    /// <summary>
    /// Each envelope is validated as it is deserialized and again inside ValidateAccount, which
    /// adds the cross-entry rules. EnsureOwned reuses the single-entry library check, so a shared
    /// entry owned by the account fails with InvalidDataException before the read-only
    /// InvalidOperationException is reached.
    /// </summary>
    public static ProbeCloudLibraryResponse ParseLibraryResponse(JsonElement response,string? expectedAccountId=null){Object(response,"probe library response");RejectDuplicateProperties(response);var account=response.GetProperty("user").Deserialize<ProbeCloudUser>(JsonOptions)?? throw new InvalidDataException("Missing probe-library researcher account.");ValidateUser(account);if(expectedAccountId!=null&&account.Id!=expectedAccountId)throw new InvalidDataException("The server returned another researcher's library.");var list=response.GetProperty("profiles");if(list.ValueKind!=JsonValueKind.Array)throw new InvalidDataException("Invalid probe library response.");var values=list.EnumerateArray().Select(p=>ValidateEnvelope(p.Deserialize<ProbeCloudEnvelope>(JsonOptions)?? throw new InvalidDataException("Invalid probe envelope."))).ToArray();ValidateAccount(account.Id,values);return new(account,values);}    public static void EnsureOwned(string accountId,ProbeCloudEnvelope profile){ValidateAccount(accountId,[profile]);if(profile.Access!="owned")throw new InvalidOperationException("Shared probe profiles are read-only. Create an explicit personal copy with a new identifier.");}
    /// <summary>
    /// Returns a normalized profile, not an envelope. The copy keeps every calibration value,
    /// resets revision to 1, and appends one provenance line to both source and evidence. Normalize
    /// then re-checks everything, so an id breaking the id pattern, or text extended past 2000 or
    /// 8000 characters, throws.
    /// </summary>
    public static JsonElement CreatePersonalCopy(ProbeCloudEnvelope inherited,string newId){ValidateEnvelope(inherited);if(newId.Equals(inherited.SourceProfileId,StringComparison.OrdinalIgnoreCase)||newId.StartsWith("builtin-",StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("A personal copy requires a distinct, non-reserved source identifier.");var values=inherited.Profile.EnumerateObject().ToDictionary(p=>p.Name,p=>p.Value.Clone(),StringComparer.Ordinal);values["id"]=JsonSerializer.SerializeToElement(newId);values["revision"]=JsonSerializer.SerializeToElement(1);var sourceText=inherited.Profile.GetProperty("source").GetString();var evidenceText=inherited.Profile.GetProperty("evidence").GetString();var provenance=$"Personal copy of source {inherited.SourceProfileId}; owner {inherited.OwnerId}; cloud {inherited.CloudId}; cloud revision {inherited.Revision}; SHA-256 {inherited.ProfileSha256}.";values["source"]=JsonSerializer.SerializeToElement(sourceText+"\n"+provenance);values["evidence"]=JsonSerializer.SerializeToElement(evidenceText+"\n"+provenance);return Normalize(JsonSerializer.SerializeToElement(values,JsonOptions));}
    /// <summary>
    /// Writes compact JSON with object keys in ordinal order and array order kept. Every number
    /// goes through GetDouble and JsNumber, so 1 and 1.0 both become "1".
    /// </summary>
    public static string CanonicalJson(JsonElement element){RejectDuplicateProperties(element);var b=new StringBuilder();void Write(JsonElement e){switch(e.ValueKind){case JsonValueKind.Object:b.Append('{');var first=true;foreach(var p in e.EnumerateObject().OrderBy(p=>p.Name,StringComparer.Ordinal)){if(!first)b.Append(',');first=false;WriteString(b,p.Name);b.Append(':');Write(p.Value);}b.Append('}');break;case JsonValueKind.Array:b.Append('[');var i=0;foreach(var item in e.EnumerateArray()){if(i++>0)b.Append(',');Write(item);}b.Append(']');break;case JsonValueKind.String:WriteString(b,e.GetString()!);break;case JsonValueKind.Number:b.Append(JsNumber(e.GetDouble()));break;case JsonValueKind.True:b.Append("true");break;case JsonValueKind.False:b.Append("false");break;case JsonValueKind.Null:b.Append("null");break;default:throw new InvalidDataException("Unsupported canonical JSON value.");}}Write(element);return b.ToString();}
    /// <summary>
    /// Always yields 64 lowercase hex characters, the only form HashMatches accepts.
    /// </summary>
    public static string Hash(string canonicalText){return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonicalText))).ToLowerInvariant();}
    /// <summary>
    /// Rejects null, uppercase or wrong-length values before comparing the bytes in constant time.
    /// </summary>
    static bool HashMatches(string? supplied,string expected)=>supplied is not null&&Regex.IsMatch(supplied,"^[a-f0-9]{64}$")&&CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(supplied),Encoding.ASCII.GetBytes(expected));
    static string JsNumber(double n){if(!double.IsFinite(n))throw new InvalidDataException("Non-finite canonical JSON number.");if(n==0)return "0";var sign=n<0?"-":"";n=Math.Abs(n);var exp=n.ToString("R",CultureInfo.InvariantCulture).ToLowerInvariant().Split('e');var exponent=exp.Length==2?int.Parse(exp[1],CultureInfo.InvariantCulture):0;var dot=exp[0].IndexOf('.');var pointPosition=(dot<0?exp[0].Length:dot)+exponent;var digits=exp[0].Replace(".","");if(n>=1e-6&&n<1e21)return sign+(pointPosition<=0?"0."+new string('0',-pointPosition)+digits:pointPosition>=digits.Length?digits+new string('0',pointPosition-digits.Length):digits[..pointPosition]+"."+digits[pointPosition..]);int leading=0;while(leading<digits.Length-1&&digits[leading]=='0'){leading++;pointPosition--;}digits=digits[leading..].TrimEnd('0');var e=pointPosition-1;return sign+digits[0]+(digits.Length>1?"."+digits[1..]:"")+"e"+(e>=0?"+":"")+e.ToString(CultureInfo.InvariantCulture);}    static void WriteString(StringBuilder b,string value){b.Append('"');for(var i=0;i<value.Length;i++){var c=value[i];switch(c){case '"':b.Append("\\\"");continue;case '\\':b.Append("\\\\");continue;case '\b':b.Append("\\b");continue;case '\f':b.Append("\\f");continue;case '\n':b.Append("\\n");continue;case '\r':b.Append("\\r");continue;case '\t':b.Append("\\t");continue;}if(c<' '||(char.IsSurrogate(c)&&(!char.IsHighSurrogate(c)||i+1>=value.Length||!char.IsLowSurrogate(value[i+1]))&&(!char.IsLowSurrogate(c)||i==0||!char.IsHighSurrogate(value[i-1]))))b.Append("\\u").Append(((int)c).ToString("x4",CultureInfo.InvariantCulture));else b.Append(c);}b.Append('"');}


    /// <summary>
    /// Refits ln(intensity/normalization) against (gradientPercent/100)² by least squares and
    /// checks the stored fit. It then requires the gradient implied by the slope, diffusion and
    /// timing to match both the measurement and the profile's absolute gradient.
    /// </summary>
    public static void ValidateReferenceMeasurement(JsonElement measurement,JsonElement normalizedProfile){
        Object(measurement,"reference evidence");RejectDuplicateProperties(measurement);
        // The evidence limit is 196,608 bytes of canonical UTF-8.
        if(Encoding.UTF8.GetByteCount(CanonicalJson(measurement))>65536*3||Integer(measurement,"version")!=1||Text(measurement,"method",80,true)!="reference-attenuation-fit")throw new InvalidDataException("Unsupported reference measurement.");
        // These calls check only presence and length; sourceKind is read again below for its
        // allowed values.
        foreach(var (field,max) in new[]{("referenceIdentity",160),("referenceEvidence",8000),("solvent",160),("nucleus",40),("rampId",1000),("sourceKind",40)})Text(measurement,field,max,true);
        var sourceKind=Text(measurement,"sourceKind",40,true);if(sourceKind is not("experimental" or "synthetic-software-qa"))throw new InvalidDataException("Invalid reference source kind.");ValidateUtc(Text(measurement,"createdAtUtc",80,true),"reference creation date");
        var fit=measurement.GetProperty("fit");Object(fit,"reference fit");var count=(int)Integer(fit,"count");if(count is <3 or >2000)throw new InvalidDataException("Invalid reference fit count.");
        // The range check admits 0, so the following check is what demands a strictly negative
        // slope.
        var slope=Number(fit,"slope",-1e12,0,false);if(slope>=0)throw new InvalidDataException("Reference fit requires a negative slope.");
        var intercept=Number(fit,"intercept",-1e12,1e12,false);var r2=Number(fit,"rSquared",0,1,false);var standardError=Number(fit,"standardError",0,1e12,false);
        // Temperature here and referencePpm below are range-checked but not used in any later
        // calculation.
        Number(measurement,"temperatureKelvin",0,2000);var diffusion=Number(measurement,"diffusion1e9",0,1e9);var gamma=Number(measurement,"gamma",0,1e10);var gradient=Number(measurement,"gradientTeslaPerMeter",0,100);
        // Normalization must be strictly positive because its logarithm is taken below. Timings
        // are converted to seconds, and the gap is required here and may be 0.
        var normalization=Number(measurement,"normalizationIntensity",0,1e300);OptionalNumber(measurement,"referencePpm",-1e6,1e6,false);var delta=Number(measurement,"deltaMilliseconds",0,1e6)/1000.0;var bigDelta=Number(measurement,"bigDeltaMilliseconds",0,1e9)/1000.0;var gap=Number(measurement,"bppGapMilliseconds",0,1e6,false)/1000.0;
        var sequence=Text(measurement,"sequence",40,true);var shape=Text(measurement,"shape",40,true);var reconstructionModel=Text(measurement,"smsqTimingModel",80,true);
        if(sequence is not("Pgse" or "SteBpp") || shape is not("Rectangular" or "Sine" or "Smsq") || reconstructionModel is not("analytic-sinnaeve-2012" or "legacy-tbo-0.32525" or "literal-probe-recipes-0.32525"))throw new InvalidDataException("Unsupported reference acquisition model.");
        // For STE-BPP the per-lobe δ is doubled before use. Literal SMSQ under either legacy
        // timing model is accepted only with STE-BPP.
        var stimulatedEcho=sequence=="SteBpp";var legacyCoefficient=reconstructionModel!="analytic-sinnaeve-2012";if(shape=="Smsq"&&legacyCoefficient&&!stimulatedEcho)throw new InvalidDataException("Literal SMSQ requires STE-BPP.");if(stimulatedEcho)delta*=2;
        // The SMSQ timing fraction is 0.32525 for STE with a legacy model, 0.32525856558570143 for
        // STE with the analytic model, and 0.3010342623428058 otherwise.
        var smsqHalfTiming=stimulatedEcho?(legacyCoefficient?.32525:.32525856558570143):.3010342623428058;
        // b = γ²·δ²·shapeFactor·(Δ − δ·timing − gap/2 for STE). For example, rectangular PGSE with
        // δ=2 ms and Δ=50 ms gives γ²·4e-6·(0.05 − 0.000667) = γ²·1.973e-7.
        var timing=shape=="Smsq"?smsqHalfTiming:stimulatedEcho?(shape=="Sine"?5d/16:1d/3):(shape=="Sine"?.25:1d/3);var b=gamma*gamma*delta*delta*(shape=="Smsq"?.81:shape=="Sine"?.4052847345693511:1)*(bigDelta-delta*timing-(stimulatedEcho?gap/2:0));if(!double.IsFinite(b)||b<=0)throw new InvalidDataException("Invalid reference timing.");
        var points=measurement.GetProperty("points");if(points.ValueKind!=JsonValueKind.Array||points.GetArrayLength() is <3 or >2000)throw new InvalidDataException("Invalid reference points.");
        var used=new List<(double X,double Y)>();var indexes=new HashSet<int>();
        // Indexes must be unique and within 0 to 10,000,000. Every point is validated, but only
        // included ones join the fit. A point at 50% gradient with half the normalization
        // intensity contributes X = 0.25 and Y = ln 0.5 ≈ −0.693.
        foreach(var point in points.EnumerateArray()){Object(point,"reference point");var index=(int)Integer(point,"index");if(index is <0 or >10_000_000||!indexes.Add(index))throw new InvalidDataException("Duplicate or invalid reference point index.");Text(point,"spectrumId",1000,false,"");var g=Number(point,"gradientPercent",-100,100,false);var intensity=Number(point,"intensity",-1e300,1e300,false);if(Boolean(point,"included")){if(intensity<=0)throw new InvalidDataException("Included reference intensities must be positive.");used.Add((Math.Pow(g/100,2),Math.Log(intensity)-Math.Log(normalization)));}}
        // The stored count must equal the number of included points, not the number of all points.
        if(used.Count!=count)throw new InvalidDataException("Reference selected point count differs.");
        var mx=used.Average(p=>p.X);var my=used.Average(p=>p.Y);var sxx=used.Sum(p=>Math.Pow(p.X-mx,2));var syy=used.Sum(p=>Math.Pow(p.Y-my,2));
        // Zero spread in X would divide by zero in the slope, and zero spread in Y would make r²
        // undefined.
        if(sxx<=0||syy<=0)throw new InvalidDataException("Reference gradients and intensities must vary.");
        // Ordinary least squares: slope = Σ(x−x̄)(y−ȳ)/Sxx and intercept = ȳ − slope·x̄; stat is
        // the residual sum of squares.
        var fittedSlope=used.Sum(p=>(p.X-mx)*(p.Y-my))/sxx;var fittedIntercept=my-fittedSlope*mx;var stat=used.Sum(p=>Math.Pow(p.Y-fittedIntercept-fittedSlope*p.X,2));
        // r² is 1 − SSres/SStot clamped to [0,1]. The standard error is that of the slope,
        // sqrt(SSres/(n−2)/Sxx), which is defined because at least 3 points are included.
        if(!Close(slope,fittedSlope)||!Close(intercept,fittedIntercept)||!Close(r2,Math.Clamp(1-stat/syy,0,1))||!Close(standardError,Math.Sqrt(stat/(count-2)/sxx)))throw new InvalidDataException("Reference fit does not reproduce its retained original intensities.");
        // The derived gradient is sqrt(−slope/(diffusion·1e-9·b)). A profile without a numeric
        // absolute gradient can never accept reference evidence, and gamma and nucleus must also
        // match the profile.
        var derivedGradient=Math.Sqrt(-fittedSlope/(diffusion*1e-9*b));var absolute=normalizedProfile.GetProperty("absoluteGradientTeslaPerMeter");if(!Close(gradient,derivedGradient)||absolute.ValueKind!=JsonValueKind.Number||!Close(gradient,absolute.GetDouble())||!Close(gamma,normalizedProfile.GetProperty("gamma").GetDouble())||measurement.GetProperty("nucleus").GetString()!=normalizedProfile.GetProperty("nucleus").GetString())throw new InvalidDataException("Reference evidence and probe calibration are incompatible.");
        // Only the listed metadata keys are checked, and only when present; a present key must be
        // a string, since JSON null yields no text and fails. Other keys pass unchecked.
        if(measurement.TryGetProperty("sourceMetadata",out var metadata)){Object(metadata,"reference metadata");foreach(var field in new[]{"PROBHD","INSTRUM","PULPROG","NUC1","SOLVENT","TE","TEG"})if(metadata.TryGetProperty(field,out _))Text(metadata,field,1000,false);}
    }
    /// <summary>
    /// The tolerance is relative 1e-8 for magnitudes above 1 and absolute 1e-8 below that. For
    /// example, 1,000,000 and 1,000,000.005 compare equal because the allowed gap is 0.01.
    /// </summary>
    static bool Close(double a,double b)=>double.IsFinite(a)&&double.IsFinite(b)&&Math.Abs(a-b)<=1e-8*Math.Max(1,Math.Max(Math.Abs(a),Math.Abs(b)));
    /// <summary>
    /// The text must end in "Z" or "+00:00" and also parse with a zero offset, so a value ending in
    /// "+01:00" fails even though it parses.
    /// </summary>
    static void ValidateUtc(string? value,string label){if(value==null||(!value.EndsWith('Z') && !value.EndsWith("+00:00",StringComparison.Ordinal)||!DateTimeOffset.TryParse(value,CultureInfo.InvariantCulture,DateTimeStyles.None,out var offset)||offset.Offset!=TimeSpan.Zero))throw new InvalidDataException("Invalid UTC "+label+".");}
    static void Object(JsonElement value,string label){if(value.ValueKind!=JsonValueKind.Object)throw new InvalidDataException("Invalid "+label+" object.");}
    /// <summary>
    /// Returns an empty object instead of a default element so the caller's Text and Number lookups
    /// fall back to their defaults.
    /// </summary>
    static JsonElement OptionalObject(JsonElement parent,string field){if(parent.TryGetProperty(field,out var v)&&v.ValueKind!=JsonValueKind.Null){Object(v,field);return v;}return JsonSerializer.SerializeToElement(new Dictionary<string,object?>(),JsonOptions);}
    /// <summary>
    /// Length is counted in Unicode scalar values, so a surrogate pair counts once. Control
    /// characters other than tab, LF and CR are rejected, and null fails even when required is
    /// false.
    /// </summary>
    static void ValidateText(string? value,string label,int max,bool required){if(value is null||value.EnumerateRunes().Count()>max||value.Any(c=>c<0x20&&c is not('\t'or'\n'or'\r'))||(required&&string.IsNullOrWhiteSpace(value)))throw new InvalidDataException("Invalid "+label+".");}
    /// <summary>
    /// Missing and JSON null both take the fallback. A field without a fallback therefore throws
    /// when absent, even if not required, because ValidateText rejects null.
    /// </summary>
    static string? Text(JsonElement parent,string field,int max,bool required,string? fallback=null){var v=fallback;if(parent.TryGetProperty(field,out var value)&&value.ValueKind!=JsonValueKind.Null){if(value.ValueKind!=JsonValueKind.String)throw new InvalidDataException("Invalid "+field+".");v=value.GetString();}ValidateText(v,field,max,required);return v;}
    /// <summary>
    /// Missing without a fallback throws, and a number that TryGetInt32 cannot read throws as well.
    /// </summary>
    static int Integer(JsonElement parent,string field,int? fallback=null){if(!parent.TryGetProperty(field,out var value)||value.ValueKind==JsonValueKind.Null){if(fallback is null)throw new InvalidDataException("Missing "+field+".");return fallback.Value;}if(value.ValueKind!=JsonValueKind.Number||!value.TryGetInt32(out var n))throw new InvalidDataException("Invalid integer "+field+".");return n;}
    static bool Boolean(JsonElement parent,string field,bool? fallback=null){if(!parent.TryGetProperty(field,out var value)||value.ValueKind==JsonValueKind.Null){if(fallback is null)throw new InvalidDataException("Missing "+field+".");return fallback.Value;}if(value.ValueKind is not(JsonValueKind.True or JsonValueKind.False))throw new InvalidDataException("Invalid boolean "+field+".");return value.GetBoolean();}
    /// <summary>
    /// Strict mode excludes min, while max is always inclusive, and a fallback is returned without
    /// range checks. With min 0, a value of 0 fails when strict and passes otherwise.
    /// </summary>
    static double Number(JsonElement parent,string field,double min,double max,bool strict=true,double? fallback=null){if(!parent.TryGetProperty(field,out var value)||value.ValueKind==JsonValueKind.Null){if(fallback is null)throw new InvalidDataException("Missing "+field+".");return fallback.Value;}if(value.ValueKind!=JsonValueKind.Number||!value.TryGetDouble(out var n))throw new InvalidDataException("Invalid number "+field+".");if(!double.IsFinite(n)||(strict?n<=min:n<min)||n>max)throw new InvalidDataException("Number out of range: "+field+".");return n;}
    /// <summary>
    /// Returns null rather than a default when the field is missing or JSON null.
    /// </summary>
    static double? OptionalNumber(JsonElement parent,string field,double min,double max,bool strict=true)=>parent.TryGetProperty(field,out var value)&&value.ValueKind!=JsonValueKind.Null?Number(parent,field,min,max,strict):null;
    /// <summary>
    /// Missing or null gives an empty array. Otherwise allows at most 32 non-blank strings of up to
    /// 240 characters each, with duplicates ignoring case rejected, so "NMR" and "nmr" cannot both
    /// appear.
    /// </summary>
    static string[] TextList(JsonElement parent,string field){if(!parent.TryGetProperty(field,out var value)||value.ValueKind==JsonValueKind.Null)return[];if(value.ValueKind!=JsonValueKind.Array||value.GetArrayLength()>32)throw new InvalidDataException("Invalid "+field+" list.");var values=value.EnumerateArray().Select(v=>v.ValueKind!=JsonValueKind.String?throw new InvalidDataException("Invalid "+field+" entry."):v.GetString()!).ToArray();foreach(var item in values)ValidateText(item,field,240,true);if(values.Distinct(StringComparer.OrdinalIgnoreCase).Count()!=values.Length)throw new InvalidDataException("Duplicate "+field+" entries.");return values;}
    /// <summary>
    /// Recurses through objects and arrays, comparing names ordinally, so "id" and "Id" are not
    /// duplicates.
    /// </summary>
    static void RejectDuplicateProperties(JsonElement element){if(element.ValueKind==JsonValueKind.Object){var seen=new HashSet<string>(StringComparer.Ordinal);foreach(var p in element.EnumerateObject()){if(!seen.Add(p.Name))throw new InvalidDataException("Duplicate JSON property.");RejectDuplicateProperties(p.Value);}}else if(element.ValueKind==JsonValueKind.Array)foreach(var child in element.EnumerateArray())RejectDuplicateProperties(child);}
}
