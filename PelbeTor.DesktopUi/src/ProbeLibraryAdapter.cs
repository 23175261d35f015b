/*
 * Converts between a cloud probe-library profile (schema 1 JSON) and the native
 * CalibrationProfile, in both directions. CreateDraft checks the acquisitions, the profile and the
 * review evidence, then builds a reviewed profile with literal SMSQ10.100 BPP coefficients and a
 * provenance record. Both CreateDraft (through HasSpecificIdentity) and ProposalScore check
 * serials, instruments read from each acquisition's acqus file, and aliases. ProposalScore turns
 * those checks into a ranking number rather than an exception. Represent goes the other way and
 * returns null whenever the native profile cannot be expressed in schema 1.
 */
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.IO;
using PelbeTor.Core;
using PelbeTor.DesktopServices;
namespace PelbeTor.DesktopUi;
/// <summary>Host side projection between immutable PelbeTor schema 1 and the native measured profile.</summary>
public static class ProbeLibraryAdapter
{
    public static CalibrationProfile CreateDraft(JsonElement profile, ProbeLibrarySnapshot provenance, System.Collections.Generic.IReadOnlyList<NumericExperimentInfo> acquisitions, double? referenceTemperatureK, string reviewEvidence)
    {
        // Later property reads assume the normalized shape, so they may throw if Normalize lets a
        // field through missing or of the wrong kind.
        var p = ProbeCloudProfiles.Normalize(profile);
        if (acquisitions.Count == 0) throw new System.InvalidOperationException("Open a verified acquisition before reviewing a library calibration.");
        var e = acquisitions[0];
        // Every acquisition must match the first on probe header, nucleus, pulse program and
        // gradient shape, so the first one can stand for the whole ramp.
        if (acquisitions.Any(a => a.ProbeHeader != e.ProbeHeader || a.ObservedNucleus != e.ObservedNucleus || a.PulseProgram != e.PulseProgram || a.GradientShape != e.GradientShape)) throw new System.InvalidOperationException("The ramp mixes probe, nucleus, sequence or waveform identities.");
        if (acquisitions.Any(a => a.ProbeHeader.Contains("TBO", System.StringComparison.OrdinalIgnoreCase) && a.PulseProgram == "stebpgp1s1d" && a.GradientShape == "SMSQ10.100")) throw new System.InvalidOperationException("Protected TBO_HDO_20260904: retain the shared experimental calibration, not a cloud or nominal replacement.");
        // The evidence check uses the trimmed text, so at least 20 non-whitespace-bounded
        // characters are required.
        if (!p.GetProperty("enabled").GetBoolean() || p.GetProperty("nucleus").GetString() != e.ObservedNucleus || reviewEvidence.Trim().Length < 20) throw new System.InvalidOperationException("Confirm enabled profile, acquired nucleus, units, identity and conditions with documented evidence.");
        // Each acquisition is checked on its own, so one acquisition with an unrecognized identity
        // rejects the whole set.
        if (acquisitions.Any(a => !HasSpecificIdentity(p, provenance, a))) throw new System.InvalidOperationException("Family/name alone is not a probe identity. Document an exact acquired serial/instrument/full PROBHD alias or compatible reference PROBHD before applying.");
        // PelbeTor Schema 1 deliberately refuses underspecified sequences. Preserve the cloud numbers for inspection, but do not invent PULPROG or timing to make an unsupported acquisition look confirmed.
        if (acquisitions.Any(a => a.GradientShape != "SMSQ10.100" || !System.Text.RegularExpressions.Regex.IsMatch(a.PulseProgram, "bpp|bpgp", System.Text.RegularExpressions.RegexOptions.IgnoreCase) || System.Math.Abs(a.RecoverySeconds * 1000 - 1.0) > 1e-6 || a.PulseMicroseconds <= 0 || a.BigDeltaSeconds <= 0)) throw new System.InvalidOperationException("Cloud Schema 1 is literal SMSQ10.100 BPP with acquired D16=1 ms. Unsupported timing is not replaced; use the native calibration editor.");
        // In reference mode, a temperature that is missing, NaN, infinite, zero or negative is
        // rejected. Other modes accept a null temperature.
        var reference = p.GetProperty("reference"); var mode=p.GetProperty("mode").GetString(); if(mode=="reference"&&(!referenceTemperatureK.HasValue||!double.IsFinite(referenceTemperatureK.Value)||referenceTemperatureK.Value<=0)) throw new System.InvalidOperationException("Supply documented reference temperature in K. Schema 1 does not itself define that temperature; no implicit thermal substitution is allowed.");
        // The Id is "library-" plus the first 24 characters of a hash over profile hash, owner,
        // cloud id and revision, so the same cloud revision always gives the same Id. The
        // experimental coefficients are fixed because the timing check above only admits
        // SMSQ10.100 BPP with D16 = 1 ms.
        CalibrationProfile result = new CalibrationProfile { Id = "library-" + ProbeLibrarySnapshot.Sha(provenance.ProfileSha256+"|"+provenance.OwnerId+"|"+provenance.CloudId+"|"+provenance.CloudRevision).Substring(0,24), Name=p.GetProperty("name").GetString(), ProbeName=p.GetProperty("probeFamily").GetString(), ProbeHeaderToken=e.ProbeHeader, PulseProgram=e.PulseProgram, GradientShape=e.GradientShape, Method=mode, Nucleus=e.ObservedNucleus, GyromagneticRatioRad=p.GetProperty("gamma").GetDouble(), GradientUnit="T/m", GradientVerified=mode=="absolute", TimingModel="coefficients", ExperimentalShapeSquared=.81, ExperimentalDeltaFactor=.32525, ExperimentalRecoveryFactor=.5, PulseMultiplier=2.0, ExperimentalRecoveryFromAcquisition=true, ExperimentalRecoveryMs=1.0,
        Source=p.GetProperty("source").GetString()+"\n"+p.GetProperty("evidence").GetString()+"\n"+reviewEvidence, UpdatedUtc=System.DateTimeOffset.UtcNow };
        // Only absolute mode carries a gradient strength; other modes leave GradientAt100Percent
        // unset.
        if(mode=="absolute") result.GradientAt100Percent=p.GetProperty("absoluteGradientTeslaPerMeter").GetDouble();
        if(reference.ValueKind==JsonValueKind.Object){ var model=reference.GetProperty("model").GetString(); result.ReferenceDiffusion=reference.GetProperty("diffusion1e9").GetDouble(); result.ReferenceSlope=reference.GetProperty("slopeMagnitude").GetDouble(); result.ReferenceSmallDeltaMs=reference.GetProperty("deltaEffectiveMs").GetDouble(); result.ReferenceBigDeltaMs=reference.GetProperty("bigDeltaMs").GetDouble(); result.ReferenceRecoveryMs=reference.GetProperty("bppGapMs").GetDouble(); result.ReferenceShapeSquared=model=="smsq-bpp-literal"?.81:.4052847345693511; result.ReferenceDeltaFactor=model=="sine-pgse"?.25:model=="sine-bpp"?.3125:.32525; result.ReferenceRecoveryFactor=model=="sine-pgse"?0:.5; result.ReferenceTemperatureK=referenceTemperatureK.GetValueOrDefault(298.15); }
        // The calibration hash is computed from result as it stands here, before ProbeLibrary is
        // assigned. Any field set after this line is not covered by the hash.
        result.Reviewed=true; result.ProbeLibrary = provenance with { ReviewEvidence = reviewEvidence, AppliedUtc = System.DateTimeOffset.UtcNow, DocumentedReferenceTemperatureKelvin = mode=="reference"?referenceTemperatureK:null, LocalCalibrationSha256 = ProbeLibrarySnapshot.CalibrationHash(result, provenance.ProfileSha256, provenance.ReferenceMeasurementSha256) };
        // An exception from any acquisition escapes, so no partially accepted draft is returned.
        foreach(var acquisition in acquisitions)result.ValidateAcquisition(acquisition);
        return result;
    }
    private static bool HasSpecificIdentity(JsonElement p, ProbeLibrarySnapshot provenance, NumericExperimentInfo acquisition)
    {
        var expectedInstruments=p.GetProperty("instruments").EnumerateArray().Select(x=>x.GetString()).ToArray();
        // An acqus file that is missing or larger than 2,000,000 bytes fails the identity check
        // outright. Otherwise the ##$INSTRUM=<...> value is compared with the listed instruments,
        // ignoring case.
        if(expectedInstruments.Length>0){ var acquisus=Path.Combine(acquisition.Directory,"acqus"); if(!File.Exists(acquisus)||new FileInfo(acquisus).Length>2_000_000)return false; var actual=Regex.Match(File.ReadAllText(acquisus),@"(?m)^##\$INSTRUM=\s*<([^>]+)>").Groups[1].Value.Trim(); if(!expectedInstruments.Contains(actual, System.StringComparer.OrdinalIgnoreCase))return false; }
        // The serial is a letter, digits, an underscore and digits, not glued to other letters or
        // digits. For example, "Z12_34" is found inside "PROBE Z12_34 BB".
        var exactSerial=Regex.Match(acquisition.ProbeHeader,@"(?<![A-Z0-9])[A-Z]\d+_\d+(?![A-Z0-9])",RegexOptions.IgnoreCase).Value; var expectedSerials=p.GetProperty("serials").EnumerateArray().Select(x=>x.GetString()).ToArray();
        // When serials are listed they decide the result alone; aliases and the reference
        // measurement are not consulted.
        if(expectedSerials.Length>0)return exactSerial.Length>0&&expectedSerials.Contains(exactSerial,System.StringComparer.OrdinalIgnoreCase);
        // An alias counts only on an exact, case-sensitive match and only if the header is longer
        // than the family name. This keeps a bare family name from passing as an alias.
        if(p.GetProperty("aliases").EnumerateArray().Any(a=>a.GetString()==acquisition.ProbeHeader&&acquisition.ProbeHeader.Length>p.GetProperty("probeFamily").GetString().Length))return true;
        var measurement=provenance.ReferenceMeasurementJson; if(measurement is not null){ using var doc=JsonDocument.Parse(measurement); if(doc.RootElement.TryGetProperty("sourceMetadata",out var source)&&source.TryGetProperty("PROBHD",out var bound)&&bound.GetString()==acquisition.ProbeHeader)return true; }
        return false;
    }
    public static int ProposalScore(JsonElement p, System.Collections.Generic.IReadOnlyList<NumericExperimentInfo> acquisitions)
    {
        // A return of 0 means nothing to propose (no acquisitions, or a disabled profile). A
        // return of -1 means an active mismatch: headers or nuclei differ across acquisitions, or
        // the nucleus differs from the profile's.
        if(acquisitions.Count==0||!p.GetProperty("enabled").GetBoolean())return 0; var e=acquisitions[0]; if(acquisitions.Any(x=>x.ProbeHeader!=e.ProbeHeader||x.ObservedNucleus!=e.ObservedNucleus))return -1; if(p.GetProperty("nucleus").GetString()!=e.ObservedNucleus)return -1;
        var exactSerial=Regex.Match(e.ProbeHeader,@"(?<![A-Z0-9])[A-Z]\d+_\d+(?![A-Z0-9])",RegexOptions.IgnoreCase).Value; var serials=p.GetProperty("serials").EnumerateArray().Select(x=>x.GetString()).ToArray(); if(serials.Length>0&&!serials.Contains(exactSerial,System.StringComparer.OrdinalIgnoreCase))return -1;
        // Every acquisition's acqus must be readable and list an expected instrument. One failure
        // makes the whole proposal -1 rather than lowering its score.
        var instruments=p.GetProperty("instruments").EnumerateArray().Select(x=>x.GetString()).ToArray(); bool instrumentMatch=false; if(instruments.Length>0){foreach(var acquisition in acquisitions){ var acquisus=Path.Combine(acquisition.Directory,"acqus"); if(!File.Exists(acquisus)||new FileInfo(acquisus).Length>2_000_000)return -1; var actual=Regex.Match(File.ReadAllText(acquisus),@"(?m)^##\$INSTRUM=\s*<([^>]+)>").Groups[1].Value.Trim(); if(!instruments.Contains(actual,System.StringComparer.OrdinalIgnoreCase))return -1;} instrumentMatch=true; }
        var aliasMatch=p.GetProperty("aliases").EnumerateArray().Any(x=>x.GetString()==e.ProbeHeader&&e.ProbeHeader.Length>p.GetProperty("probeFamily").GetString().Length);
        // The score encodes specificity: exact/full token, hardware class, human alias, then the conventional family.
        var score=(serials.Length>0?400:0)+(instrumentMatch?200:0)+(aliasMatch?100:0);
        // The family fallback only runs when nothing more specific matched. It is a
        // case-insensitive substring test and scores 10, below any specific match.
        if(score==0){ var family=p.GetProperty("probeFamily").GetString(); if(family is not null&&family.Length>0&&e.ProbeHeader.Contains(family,System.StringComparison.OrdinalIgnoreCase))return 10; }
        return score;
    }
    public static JsonElement? Represent(CalibrationProfile p)
    {
        // Only profiles with the exact literal BPP experimental coefficients and the SMSQ10.100
        // shape can be exported. Sequence-model or explicit-input profiles always return null.
        if(p.UsesSequenceModel||p.UsesExplicitInputs||p.PulseMultiplier!=2.0||p.ExperimentalShapeSquared!=.81||p.ExperimentalDeltaFactor!=.32525||p.ExperimentalRecoveryFactor!=.5||p.GradientShape!="SMSQ10.100")return null;
        // The literal coefficients are compared exactly, while the sine shape is matched within
        // 1e-12. An empty string means the reference coefficients fit no schema 1 model.
        var model=p.ReferenceShapeSquared==.81&&p.ReferenceDeltaFactor==.32525&&p.ReferenceRecoveryFactor==.5?"smsq-bpp-literal":System.Math.Abs(p.ReferenceShapeSquared-.4052847345693511)<1e-12&&p.ReferenceDeltaFactor==.25&&p.ReferenceRecoveryFactor==0?"sine-pgse":System.Math.Abs(p.ReferenceShapeSquared-.4052847345693511)<1e-12&&p.ReferenceDeltaFactor==.3125&&p.ReferenceRecoveryFactor==.5?"sine-bpp":"";
        // An empty model only matters for reference profiles; a non-reference profile exports
        // reference as null anyway.
        if(p.IsReference&&model.Length==0)return null;
        // The header token is exported as an aliases entry, with serials and instruments left
        // empty.
        var json=JsonSerializer.SerializeToElement(new { schemaVersion=1, id=p.Id, revision=1, name=p.Name, enabled=true, probeFamily=p.ProbeName, serials=System.Array.Empty<string>(), aliases=new[]{p.ProbeHeaderToken}, instruments=System.Array.Empty<string>(), nucleus=p.Nucleus, gamma=p.GyromagneticRatioRad, reference=p.IsReference?(object)new{diffusion1e9=p.ReferenceDiffusion, slopeMagnitude=p.ReferenceSlope, deltaEffectiveMs=p.ReferenceSmallDeltaMs, bigDeltaMs=p.ReferenceBigDeltaMs, bppGapMs=p.ReferenceRecoveryMs, model}:null, sequence=new{model="smsq-bpp-literal", deltaConvention="per-lobe-p30", recoveryMs=1}, mode=p.Method, absoluteGradientTeslaPerMeter=p.IsAbsolute?(double?)p.GradientTeslaPerMeter:null, source=p.IsAbsolute?p.Source:"", evidenceKind="manual-calibration", evidence=p.Source, conditions=$"Native profile {p.Id}; reference temperature {p.ReferenceTemperatureK:R} K. Recheck acquired D16; the library never applies this profile automatically.", reviewed=p.UpdatedUtc.ToString("yyyy-MM-dd")});
        // Normalize is the final schema check. Argument and invalid-data failures become null, but
        // any other exception still propagates.
        try{ return ProbeCloudProfiles.Normalize(json); }catch(System.Exception ex)when(ex is System.ArgumentException||ex is System.IO.InvalidDataException){return null;}
    }
}
