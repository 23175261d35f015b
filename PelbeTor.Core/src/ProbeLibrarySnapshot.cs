/*
 * Holds a reviewed, hash-sealed copy of a probe calibration profile in a fixed JSON layout, with
 * optional reference-measurement evidence and cloud provenance, as an immutable record. Validate
 * checks the record by itself: hashes, size limits, provenance rules, and the exact shape and
 * value ranges of the profile through ValidateScientificSchema and the Object, Text and Number
 * helpers. ValidateConversion then checks that a native CalibrationProfile reproduces that JSON's
 * numbers and fixed timing conventions within a relative tolerance. Both methods report a mismatch
 * only by throwing, mostly InvalidDataException. CalibrationHash and Sha produce the lowercase hex
 * digests the record stores and compares.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelbeTor.Core;

public sealed record ProbeLibrarySnapshot
{
    /// <summary>
    /// Schema must keep this default for Validate to accept the record, and Origin defaults to
    /// "local", one of the three origins Validate allows.
    /// </summary>
    public string Schema{get;init;}="pelbetor.probe-library.snapshot.v1";public string Origin{get;init;}="local";public string SourceProfileId{get;init;}="";
    public string ProfileSha256{get;init;}="";public string ProfileCanonicalJson{get;init;}="";public string? ReferenceMeasurementJson{get;init;}
    /// <summary>
    /// Left out of serialized JSON when null, while the other nullable fields are written as null;
    /// Validate rejects this hash when there is no measurement payload.
    /// </summary>
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] public string? ReferenceMeasurementSha256{get;init;}
    public string? AccountId{get;init;}public string? OwnerId{get;init;}public string? OwnerName{get;init;}public string? CloudId{get;init;}public int? CloudRevision{get;init;}
    public string? Access{get;init;}public DateTimeOffset? SynchronizedUtc{get;init;}public DateTimeOffset AppliedUtc{get;init;}
    public string ReviewEvidence{get;init;}="";public string? LocalCalibrationSha256{get;init;}
    /// <summary>
    /// Also omitted when null; ValidateConversion requires it to be positive and equal to the
    /// native reference temperature whenever the native profile is a reference one.
    /// </summary>
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] public double? DocumentedReferenceTemperatureKelvin{get;init;}

    /// <summary>
    /// The canonical JSON is hashed and size-limited before it is parsed, so an altered profile
    /// fails on the hash check rather than in schema parsing. ProfileSha256 must be lowercase,
    /// because Sha emits lowercase hex and the comparison is an ordinal string equality.
    /// </summary>
    public void Validate()
    {
        // Review evidence is measured after trimming, so padding a short note with spaces does not
        // reach the twenty-character minimum.
        if(Schema!="pelbetor.probe-library.snapshot.v1"||!new[]{"original","local","cloud"}.Contains(Origin)
            ||AppliedUtc==default||ReviewEvidence is null||ReviewEvidence.Trim().Length<20
            ||ProfileCanonicalJson is null||Encoding.UTF8.GetByteCount(ProfileCanonicalJson)>256*1024
            ||ProfileSha256 is null||!System.Text.RegularExpressions.Regex.IsMatch(ProfileSha256,@"^[a-f0-9]{64}$")
            ||Sha(ProfileCanonicalJson)!=ProfileSha256)
            throw new InvalidDataException("Invalid probe-library scientific snapshot or review evidence.");
        // The profile's own "id" must equal SourceProfileId, so a correctly hashed profile cannot
        // be filed under another identity.
        using var doc=JsonDocument.Parse(ProfileCanonicalJson);var p=doc.RootElement;ValidateScientificSchema(p);
        if(p.GetProperty("id").GetString()!=SourceProfileId)throw new InvalidDataException("Probe source identity does not match its snapshot.");
        // Cloud snapshots need three 32-character lowercase hex identifiers, a revision of at
        // least 1 and a sync time; "owned" requires the account to be the owner and "shared"
        // requires it not to be, so AccountId equal to OwnerId with Access "shared" is rejected.
        if(Origin=="cloud"&&(new[]{AccountId,OwnerId,CloudId}.Any(x=>x is null||!System.Text.RegularExpressions.Regex.IsMatch(x,"^[a-f0-9]{32}$"))
            ||CloudRevision is null or<1||Access is not("owned"or"shared")
            ||SynchronizedUtc is null||(Access=="owned"&&AccountId!=OwnerId)||(Access=="shared"&&AccountId==OwnerId)))
            throw new InvalidDataException("Incomplete cloud provenance in the probe snapshot.");
        if(ReferenceMeasurementJson is string raw)
        {
            // The hash covers the raw measurement text, so even a whitespace change in the payload
            // fails here.
            if(ReferenceMeasurementSha256 is null||!System.Text.RegularExpressions.Regex.IsMatch(ReferenceMeasurementSha256,@"^[a-f0-9]{64}$")||Sha(raw)!=ReferenceMeasurementSha256)
                throw new InvalidDataException("Probe reference evidence changed after review.");
            using var measure=JsonDocument.Parse(raw);
            // The measurement is limited to 192 KiB of UTF-8 and must be a JSON object; its
            // content rules are applied later by ValidateConversion.
            if(Encoding.UTF8.GetByteCount(raw)>192*1024||measure.RootElement.ValueKind!=JsonValueKind.Object)
                throw new InvalidDataException("Invalid probe reference evidence.");
        }
        else if(ReferenceMeasurementSha256 is not null)
            throw new InvalidDataException("Probe reference evidence hash has no corresponding payload.");
    }
    /// <summary>
    /// Reads the stored JSON with GetProperty and does not recheck hashes, so it relies on Validate
    /// having passed first. Each require stops at the first mismatch.
    /// </summary>
    public void ValidateConversion(CalibrationProfile native)
    {
        // Relative tolerance of 1e-12 with a floor of 1: for e=2 and l=2+1e-13 the limit is 2e-12,
        // so they match; near zero the limit stays 1e-12 absolute. NaN or infinity on either side
        // never matches.
        static bool same(double e,double l)=>double.IsFinite(e)&&double.IsFinite(l)
            &&Math.Abs(e-l)<=1e-12*Math.Max(1,Math.Max(Math.Abs(e),Math.Abs(l)));
        static void require(bool valid){if(!valid)throw new InvalidDataException("The native calibration does not reproduce its reviewed scientific Schema 1 snapshot. Reimport and review a new revision.");}
        using var doc=JsonDocument.Parse(ProfileCanonicalJson);var p=doc.RootElement;
        require(native.Method==Text(p,"mode",40,true)&&native.Nucleus==Text(p,"nucleus",40,true)&&same(native.GyromagneticRatioRad,Number(p,"gamma",0,1e10)));
        require(native.Name==Text(p,"name",160,true)&&native.ProbeName==Text(p,"probeFamily",80,false));
        // These fixed values mirror the only experimental convention ValidateScientificSchema
        // accepts ("smsq-bpp-literal", "per-lobe-p30", a 1 ms bpp gap), appearing here as shape
        // .81, delta factor .32525, recovery factor .5 and 1 ms recovery. The pulse program only
        // has to contain "bpp" or "bpgp", in any case.
        require(native.AbsoluteInputMode=="percentage"&&native.TimingModel=="coefficients"&&native.GradientShape=="SMSQ10.100"
            &&System.Text.RegularExpressions.Regex.IsMatch(native.PulseProgram,"bpp|bpgp",System.Text.RegularExpressions.RegexOptions.IgnoreCase)
            &&native.PulseMultiplier==2&&native.ExperimentalShapeSquared==.81&&native.ExperimentalDeltaFactor==.32525
            &&native.ExperimentalRecoveryFactor==.5&&native.ExperimentalRecoveryFromAcquisition&&native.ExperimentalRecoveryMs==1d
            &&!native.ComparisonOnly);
        if(native.IsAbsolute)
            require(native.GradientVerified&&same(native.GradientTeslaPerMeter,Number(p,"absoluteGradientTeslaPerMeter",0,100)));
        // A null reference skips this block. The model selects the expected shape, delta and
        // recovery factors with the same mapping ValidateScientificSchema uses for its timing
        // check; for "sine-pgse" the native values must be the non-literal shape, .25 and 0.
        if(p.GetProperty("reference") is{ValueKind:JsonValueKind.Object}reference)
        {
            var model=Text(reference,"model",40,true);
            require(same(native.ReferenceDiffusion,Number(reference,"diffusion1e9",0,1e9))
                &&same(native.ReferenceSlope,Number(reference,"slopeMagnitude",0,1e12))
                &&same(native.ReferenceSmallDeltaMs,Number(reference,"deltaEffectiveMs",0,1e6))
                &&same(native.ReferenceBigDeltaMs,Number(reference,"bigDeltaMs",0,1e9))
                &&same(native.ReferenceRecoveryMs,Number(reference,"bppGapMs",0,1e6,false))
                &&same(native.ReferenceShapeSquared,model=="smsq-bpp-literal"?.81:.4052847345693511)
                &&same(native.ReferenceDeltaFactor,model=="sine-pgse"?.25:model=="sine-bpp"?.3125:.32525)
                &&same(native.ReferenceRecoveryFactor,model=="sine-pgse"?0:.5));
        }
        if(native.IsReference)
            require(DocumentedReferenceTemperatureKelvin is > 0 and var expectedTemperature
                &&same(expectedTemperature,native.ReferenceTemperatureK));
        // The measurement must be version 1 of the attenuation-fit method, with the native nucleus
        // and gamma, and its gradient must match the profile's absolute gradient, which therefore
        // has to be a number even for a reference-mode profile.
        if(ReferenceMeasurementJson is string raw)
        {
            using var measure=JsonDocument.Parse(raw);var q=measure.RootElement;
            require(q.GetProperty("version").GetInt32()==1&&Text(q,"method",40,true)=="reference-attenuation-fit"
                &&Text(q,"nucleus",40,true)==native.Nucleus&&same(Number(q,"gamma",0,1e10,true),native.GyromagneticRatioRad));
            require(p.GetProperty("absoluteGradientTeslaPerMeter").ValueKind==JsonValueKind.Number
                &&same(Number(q,"gradientTeslaPerMeter",0,100,true),Number(p,"absoluteGradientTeslaPerMeter",0,100,true)));
            // For reference profiles the measured temperature, up to 2000 K, and diffusion must
            // also agree with the native reference values.
            if(native.IsReference)
                require(same(Number(q,"temperatureKelvin",0,2000,true),native.ReferenceTemperatureK)
                    &&same(Number(q,"diffusion1e9",0,1e9,true),native.ReferenceDiffusion));
        }
    }
    /// <summary>
    /// Requires exactly the listed top-level keys, then checks types, ranges and cross-field rules.
    /// Returns early when the reference is null, after confirming the mode permits that.
    /// </summary>
    static void ValidateScientificSchema(JsonElement p)
    {
        string[] required={"schemaVersion","id","revision","name","enabled","probeFamily","serials","instruments","aliases",
            "nucleus","gamma","mode","absoluteGradientTeslaPerMeter","absoluteGradientEvidence","absoluteGradientSource",
            "reference","experimental","source","evidence","calibrationDate"};
        Object(p,required);
        // revision must be an integer from 1 to 1,000,000, so 2.5 or 0 fails; the id must start
        // with a letter or digit, and enabled must be a JSON boolean, not a string.
        if(p.GetProperty("schemaVersion").GetInt32()!=1||p.GetProperty("revision").ValueKind!=JsonValueKind.Number
            ||!p.GetProperty("revision").TryGetInt32(out var revision)||revision<1||revision>1_000_000
            ||!System.Text.RegularExpressions.Regex.IsMatch(Text(p,"id",80,true),"^[a-zA-Z0-9][a-zA-Z0-9._-]*$")
            ||p.GetProperty("enabled").ValueKind is not(JsonValueKind.True or JsonValueKind.False))
            throw new InvalidDataException("Invalid scientific probe schema, identity, revision or enabled state.");
        Text(p,"name",160,true);Text(p,"probeFamily",80,false);Text(p,"nucleus",40,true);
        var gamma=Number(p,"gamma",0,1e10,true);
        // Each identity list holds at most 32 non-blank strings of up to 240 characters;
        // duplicates are compared ignoring case, so "A1" and "a1" together fail.
        foreach(var key in new[]{"serials","instruments","aliases"})
        {
            var items=p.GetProperty(key);if(items.ValueKind!=JsonValueKind.Array||items.GetArrayLength()>32)throw new InvalidDataException("Invalid probe identity list.");
            var values=items.EnumerateArray().Select(x=>TextValue(x,240,true)).ToArray();
            if(values.Distinct(StringComparer.OrdinalIgnoreCase).Count()!=values.Length)throw new InvalidDataException("Duplicate probe identity list.");
        }
        var mode=Text(p,"mode",40,true);var absoluteGradientSource=Text(p,"absoluteGradientSource",40,true);
        if(mode is not("reference"or"absolute")||absoluteGradientSource is not("manual-calibration"or"derived-reference"))
            throw new InvalidDataException("Invalid probe calibration mode.");
        // absoluteGradientEvidence must still be a string, but may be blank unless the mode is
        // "absolute".
        Text(p,"source",2000,true);Text(p,"evidence",8000,true);Text(p,"absoluteGradientEvidence",8000,mode=="absolute");
        // An empty date is allowed; otherwise it must match yyyy-MM-dd exactly, so a single-digit
        // month fails.
        var date=Text(p,"calibrationDate",32,false);
        if(date.Length>0&&!DateOnly.TryParseExact(date,"yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None,out _))
            throw new InvalidDataException("Invalid probe calibration date.");
        var experimental=p.GetProperty("experimental");Object(experimental,new[]{"model","deltaConvention","bppGapMs"});
        if(Text(experimental,"model",40,true)!="smsq-bpp-literal"||Text(experimental,"deltaConvention",40,true)!="per-lobe-p30"||Number(experimental,"bppGapMs",0,1e6,false)!=1)
            throw new InvalidDataException("Unsupported scientific probe timing convention.");
        var absoluteGradient=p.GetProperty("absoluteGradientTeslaPerMeter");
        // The gradient may be null, or a number above 0 and at most 100; absolute mode
        // additionally rejects null.
        if(absoluteGradient.ValueKind!=JsonValueKind.Null)Number(p,"absoluteGradientTeslaPerMeter",0,100,true);
        if(mode=="absolute"&&absoluteGradient.ValueKind!=JsonValueKind.Number)throw new InvalidDataException("An absolute probe requires a documented gradient.");
        var reference=p.GetProperty("reference");
        if(reference.ValueKind==JsonValueKind.Null)
        {
            // Only an absolute probe with a manually calibrated gradient may omit the reference.
            if(mode=="reference"||absoluteGradientSource=="derived-reference")throw new InvalidDataException("The declared probe mode requires its reference.");
            return;
        }
        Object(reference,new[]{"diffusion1e9","slopeMagnitude","deltaEffectiveMs","bigDeltaMs","bppGapMs","model"});
        var diff=Number(reference,"diffusion1e9",0,1e9,true);var slope=Number(reference,"slopeMagnitude",0,1e12,true);
        var delta=Number(reference,"deltaEffectiveMs",0,1e6,true);var big=Number(reference,"bigDeltaMs",0,1e9,true);
        var recovery=Number(reference,"bppGapMs",0,1e6,false);var model=Text(reference,"model",40,true);
        var shape=model=="smsq-bpp-literal"?.81:.4052847345693511;var factor=model=="sine-pgse"?.25:model=="sine-bpp"?.3125:.32525;
        var recoveryFactor=model=="sine-pgse"?0:.5;
        // Short-circuiting means Timing is called only for one of the three known models, and its
        // result must be positive.
        if(model is not("sine-pgse"or"sine-bpp"or"smsq-bpp-literal")||CalibrationProfile.Timing(big,delta,recovery,shape,factor,recoveryFactor)<=0)
            throw new InvalidDataException("Invalid probe reference timing.");
        // A derived gradient is recomputed from slope, diffusion scaled by 1e-9, gamma squared and
        // the timing term, and must agree to a relative 1e-10: for expected 0.5, a stored
        // 0.50000000001 differs by 1e-11 and passes. A derived-reference profile with a null
        // gradient skips this check.
        if(absoluteGradientSource=="derived-reference"&&absoluteGradient.ValueKind==JsonValueKind.Number)
        {
            var expected=Math.Sqrt(slope/(diff*1e-9*gamma*gamma*CalibrationProfile.Timing(big,delta,recovery,shape,factor,recoveryFactor)*1e-9));
            if(!double.IsFinite(expected)||Math.Abs(expected-absoluteGradient.GetDouble())>1e-10*Math.Max(1,Math.Abs(expected)))
                throw new InvalidDataException("Derived probe gradient is inconsistent with its reference.");
        }
    }
    /// <summary>
    /// Compares sorted name lists, so key order does not matter but a missing or extra key fails;
    /// repeated keys need the separate Distinct check because JsonDocument keeps duplicate
    /// properties.
    /// </summary>
    static void Object(JsonElement p,string[] expected)
    {
        if(p.ValueKind!=JsonValueKind.Object)throw new InvalidDataException("Scientific probe object required.");
        var names=p.EnumerateObject().Select(x=>x.Name).ToArray();
        if(names.Distinct(StringComparer.Ordinal).Count()!=names.Length||!names.Order(StringComparer.Ordinal).SequenceEqual(expected.Order(StringComparer.Ordinal)))
            throw new InvalidDataException("Scientific probe snapshot must retain exactly the complete normalized Schema 1, without credentials or cloud metadata.");
    }
    static string Text(JsonElement p,string key,int max,bool required)=>TextValue(p.GetProperty(key),max,required);
    /// <summary>
    /// Length counts UTF-16 characters; tab, line feed and carriage return are allowed, and other
    /// C0 control characters are rejected.
    /// </summary>
    static string TextValue(JsonElement p,int max,bool required)
    {
        if(p.ValueKind!=JsonValueKind.String)throw new InvalidDataException("Typed scientific probe text required.");
        var s=p.GetString()!;if(s.Length>max||(required&&string.IsNullOrWhiteSpace(s))||System.Text.RegularExpressions.Regex.IsMatch(s,@"[\x00-\x08\x0b\x0c\x0e-\x1f]"))throw new InvalidDataException("Invalid scientific probe text.");return s;
    }
    /// <summary>
    /// strict makes min exclusive, otherwise inclusive, and max is always inclusive: with min 0,
    /// strict rejects 0 and non-strict accepts it. The key name goes into the error message.
    /// </summary>
    static double Number(JsonElement p,string key,double min,double max,bool strict=true)
    {
        var v=p.GetProperty(key);if(v.ValueKind!=JsonValueKind.Number||!v.TryGetDouble(out var x)||!double.IsFinite(x)||(strict?x<=min:x<min)||x>max)throw new InvalidDataException("Invalid typed scientific probe value: "+key);return x;
    }
    /// <summary>
    /// Lowercase hex of the SHA-256 of the UTF-8 bytes, the 64-character form that Validate's
    /// pattern expects.
    /// </summary>
    public static string Sha(string text)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
    // This covers the revision-local acquisition/review inputs sealed by a
    // snapshot. External distribution identities are accounting records, not
    // part of the calibration's acquisition proof.
    public static string CalibrationHash(CalibrationProfile p,string? sourceProfileSha256=null,string? referenceMeasurementSha256=null)
    {var value=Sha(JsonSerializer.Serialize(new{p.Id,p.Name,p.ProbeName,p.ProbeHeaderToken,p.PulseProgram,p.GradientShape,p.Method,p.ReferenceDiffusion,p.ReferenceSlope,p.ReferenceTemperatureK,p.ReferenceBigDeltaMs,p.ReferenceSmallDeltaMs,p.ReferenceRecoveryMs,p.ReferenceShapeSquared,p.ReferenceDeltaFactor,p.ReferenceRecoveryFactor,p.ExperimentalShapeSquared,p.ExperimentalDeltaFactor,p.ExperimentalRecoveryFactor,p.PulseMultiplier,p.Source,p.GradientAt100Percent,p.GradientUnit,p.Nucleus,p.GyromagneticRatioRad,p.GradientVerified,p.ExperimentalRecoveryFromAcquisition,p.ExperimentalRecoveryMs,p.ComparisonOnly,p.AbsoluteInputMode,p.TimingModel,p.SequenceFamily,p.Waveform,p.BigDeltaMultiplier,p.SecondRecoveryMs,p.OneShotAlpha,p.OneShotM}));
        // The inner hash depends on the anonymous object's member names and order, so adding,
        // renaming or reordering a field changes every stored hash. A measurement hash selects the
        // v2 seal, which still embeds the source profile hash even when that is null; a source
        // hash alone selects v1; with neither, the plain calibration hash is returned.
        if(referenceMeasurementSha256!=null)return Sha(JsonSerializer.Serialize(new{Schema="pelbetor.probe-library.conversion-seal.v2",CalibrationSha256=value,SourceProfileSha256=sourceProfileSha256,ReferenceMeasurementSha256=referenceMeasurementSha256}));
        if(sourceProfileSha256!=null)return Sha(JsonSerializer.Serialize(new{Schema="pelbetor.probe-library.conversion-seal.v1",CalibrationSha256=value,SourceProfileSha256=sourceProfileSha256}));return value;
    }
    /// <summary>
    /// A missing owner name falls back to OwnerId, then "local"; a null sync time prints as empty
    /// text; the review evidence is appended verbatim.
    /// </summary>
    public string Describe()=>$"Probe library: {SourceProfileId}; profile SHA-256 {ProfileSha256}; origin {Origin}; owner {OwnerName??OwnerId??"local"}; "+
        $"access {Access??"local"}; cloud revision {CloudRevision?.ToString()??"n/a"}; synchronized {SynchronizedUtc:O}; applied {AppliedUtc:O}. "+
        "Historical snapshot; not current cloud authorization or physical probe validation. "+ReviewEvidence;
}
