using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using PelbeTor.Core.IO;
using System.Text.Json.Serialization;

namespace PelbeTor.Core.Analysis;

/// <summary>
/// Rules of probe profiles: their JSON form, validation, content hash and the reference timing
/// they carry. A reference profile fixes G100 through Dref, |mref| and its timing model; an
/// absolute profile states G100 directly.
/// </summary>
public static class ProbeProfiles
{
    public static JsonSerializerOptions SerializerOptions { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>Original recipes carry the reserved "builtin-" prefix and cannot be edited or deleted.</summary>
    public static bool IsBuiltIn(string id) => id.StartsWith("builtin-", StringComparison.OrdinalIgnoreCase);

    /// <summary>Probe family read from a PROBHD header (TBO, TBI, TBI_LF, BBFO or Unknown).</summary>
    public static string DetectFamily(string header) => ProbeCalibration.ProbeFamily(header);

    /// <summary>Lower-case SHA-256 of the profile's serialized form.</summary>
    public static string ProfileHash(ProbeProfile profile)
        => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(profile, SerializerOptions))).ToLowerInvariant();

    /// <summary>
    /// Timing factor Fstd of the reference acquisition in ms: the shape factor times its effective
    /// diffusion time. sine-pgse: 4/π²·(Δ−δ/4); sine-bpp: 4/π²·(Δ−5δ/16−gap/2);
    /// smsq-bpp-literal: 0.81·(Δ−0.32525δ−gap/2), with δ the effective lobe.
    /// </summary>
    public static double ReferenceFactor(ProbeProfile profile)
    {
        var r = profile.Reference ?? throw new ArgumentException("El perfil no tiene patrón de referencia.");
        double delta = r.DeltaEffectiveMs, bigDelta = r.BigDeltaMs, gap = r.BppGapMs;
        var factor = r.Model switch
        {
            "sine-pgse" => 4 / (Math.PI * Math.PI) * (bigDelta - delta / 4),
            "sine-bpp" => 4 / (Math.PI * Math.PI) * (bigDelta - 5 * delta / 16 - gap / 2),
            "smsq-bpp-literal" => .81 * (bigDelta - .32525 * delta - gap / 2),
            _ => throw new ArgumentException("Modelo temporal de referencia no admitido: " + r.Model)
        };
        if (!double.IsFinite(factor) || factor <= 0) throw new ArgumentException("El tiempo de difusión de la referencia no es positivo.");
        return factor;
    }

    /// <summary>G100 = √(|mref| / (Dref·Kref)) in T/m, with Kref = γ² δef² Fstd in SI units and Dref given ×10⁻⁹ m²/s.</summary>
    public static double DeriveGradient(ProbeProfile profile)
    {
        var r = profile.Reference ?? throw new ArgumentException("El perfil no tiene patrón de referencia.");
        var k = profile.Gamma * profile.Gamma * Math.Pow(r.DeltaEffectiveMs / 1000, 2) * ReferenceFactor(profile) / 1000;
        var gradient = Math.Sqrt(r.SlopeMagnitude / (r.Diffusion1e9 * 1e-9 * k));
        if (!double.IsFinite(gradient) || gradient <= 0) throw new ArgumentException("El gradiente derivado del patrón no es válido.");
        return gradient;
    }

    /// <summary>The equation that turns this profile into G100, as shown with applied results.</summary>
    public static string Equation(ProbeProfile profile) => profile.Mode == "absolute"
        ? $"G100 absoluto = {profile.AbsoluteGradientTeslaPerMeter:G12} T/m ({profile.AbsoluteGradientSource}); K = γ² δef² H τ de la muestra."
        : profile.Reference is { } r
            ? $"G100 = √(|mref|/(Dref·Kref)); modelo {r.Model}; Dref = {r.Diffusion1e9:G12} ×10⁻⁹ m²/s; |mref| = {r.SlopeMagnitude:G12}; δef = {r.DeltaEffectiveMs:G12} ms; Δ = {r.BigDeltaMs:G12} ms; gap = {r.BppGapMs:G12} ms."
            : "Perfil sin patrón de referencia.";

    /// <summary>
    /// Throws ArgumentException on the first broken rule: identity and name, revision, nucleus and
    /// γ, the mode, and for each mode the values it needs to give a finite positive G100.
    /// </summary>
    public static void Validate(ProbeProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        if (profile.SchemaVersion != 1) throw new ArgumentException("Versión de perfil de sonda no admitida.");
        if (string.IsNullOrWhiteSpace(profile.Id) || profile.Id.Length > 128 || profile.Id.Any(c => !(char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '.')))
            throw new ArgumentException("Identificador de perfil no válido.");
        if (string.IsNullOrWhiteSpace(profile.Name) || profile.Name.Length > 160) throw new ArgumentException("El perfil necesita un nombre.");
        if (profile.Revision < 1) throw new ArgumentException("La revisión del perfil debe ser positiva.");
        if (string.IsNullOrWhiteSpace(profile.Nucleus) || !double.IsFinite(profile.Gamma) || profile.Gamma <= 0)
            throw new ArgumentException("Núcleo y γ del perfil deben estar definidos y γ ser positivo.");
        if (new[] { profile.Serials, profile.Instruments, profile.Aliases }.Any(list => list is null || list.Any(string.IsNullOrWhiteSpace)))
            throw new ArgumentException("Series, instrumentos y alias no pueden contener valores vacíos.");
        switch (profile.Mode)
        {
            case "absolute":
                if (profile.AbsoluteGradientTeslaPerMeter is not { } g || !double.IsFinite(g) || g <= 0 || g > 100)
                    throw new ArgumentException("El G100 absoluto debe estar entre 0 y 100 T/m.");
                if (string.IsNullOrWhiteSpace(profile.AbsoluteGradientEvidence))
                    throw new ArgumentException("Documenta la procedencia del G100 absoluto.");
                break;
            case "reference":
            case "experimental":
                var r = profile.Reference ?? throw new ArgumentException("El perfil necesita su patrón de referencia.");
                if (new[] { r.Diffusion1e9, r.SlopeMagnitude, r.DeltaEffectiveMs, r.BigDeltaMs }.Any(v => !double.IsFinite(v) || v <= 0)
                    || !double.IsFinite(r.BppGapMs) || r.BppGapMs < 0)
                    throw new ArgumentException("El patrón de referencia necesita D, |m|, δ y Δ positivos y una separación no negativa.");
                _ = DeriveGradient(profile);
                break;
            default:
                throw new ArgumentException("Modo de perfil desconocido: " + profile.Mode);
        }
    }

    /// <summary>
    /// Applies the profile to the sample settings: γ, the SMSQ-BPP literal timing of its
    /// experimental recipe and G100 (derived from the reference, or the stated absolute value).
    /// A detected calibration and an external reference are switched off, and a copy of the
    /// profile with its hash is kept in AppliedProbeProfile. δ and Δ stay as entered.
    /// </summary>
    public static void Apply(AnalysisSettings settings, ProbeProfile profile, string? mode = null, double? absoluteGmax = null, string absoluteEvidence = "")
    {
        ArgumentNullException.ThrowIfNull(settings);
        Validate(profile);
        mode ??= profile.Mode == "absolute" ? "absolute" : "reference";
        double gradient;
        string source, evidence;
        if (mode == "absolute")
        {
            gradient = absoluteGmax ?? profile.AbsoluteGradientTeslaPerMeter ?? throw new ArgumentException("El perfil no declara un G100 absoluto.");
            evidence = string.IsNullOrWhiteSpace(absoluteEvidence) ? profile.AbsoluteGradientEvidence : absoluteEvidence;
            source = profile.AbsoluteGradientSource;
            if (!double.IsFinite(gradient) || gradient <= 0 || gradient > 100) throw new ArgumentException("El G100 absoluto debe estar entre 0 y 100 T/m.");
            if (string.IsNullOrWhiteSpace(evidence)) throw new ArgumentException("Documenta la procedencia del G100 absoluto.");
        }
        else if (mode == "reference")
        {
            gradient = DeriveGradient(profile);
            source = "derived-reference";
            evidence = Equation(profile);
        }
        else throw new ArgumentException("Modo de aplicación desconocido: " + mode);

        var (sequence, shape) = profile.Experimental.Model switch
        {
            "smsq-bpp-literal" => (PulseSequence.SteBpp, GradientShape.Smsq),
            "sine-bpp" => (PulseSequence.SteBpp, GradientShape.Sine),
            "sine-pgse" => (PulseSequence.Pgse, GradientShape.Sine),
            _ => throw new ArgumentException("Modelo experimental de sonda no admitido: " + profile.Experimental.Model)
        };
        settings.Gamma = profile.Gamma;
        settings.Sequence = sequence;
        settings.Shape = shape;
        settings.SmsqTimingModel = shape == GradientShape.Smsq ? "literal-probe-recipes-0.32525" : "analytic-sinnaeve-2012";
        settings.BppGapMilliseconds = profile.Experimental.BppGapMs;
        settings.GradientTeslaPerMeter = gradient;
        settings.UseReference = false;
        settings.GradientCalibrationId = "";
        settings.GradientCalibrationProfileSha256 = "";
        settings.GradientCalibrationEvidence = "";
        settings.GradientCalibrationAppliedGmax = null;
        var hash = ProfileHash(profile);
        settings.AppliedProbeProfile = new AppliedProbeProfile
        {
            Profile = profile,
            ProfileSha256 = hash,
            Mode = mode,
            AppliedGmaxTeslaPerMeter = gradient,
            GradientSource = source,
            GradientEvidence = evidence,
            AppliedAtUtc = DateTimeOffset.UtcNow,
            SampleSettings = new AppliedProbeSampleSettings
            {
                Gamma = settings.Gamma, Sequence = sequence, Shape = shape,
                SmsqTimingModel = settings.SmsqTimingModel, BppGapMilliseconds = settings.BppGapMilliseconds
            }
        };
        settings.ScientificParameterHistory.Add($"{DateTimeOffset.UtcNow:O} · Perfil de sonda {profile.Id} r{profile.Revision} aplicado ({mode}); SHA-256 {hash}; G100={gradient:G17} T/m. {evidence}");
    }

    /// <summary>
    /// D of the sample under its applied profile. The settings must still carry the γ, timing
    /// model, gap and G100 the profile set; a later edit of any of them is refused.
    /// </summary>
    public static DiffusionResult Calculate(FitResult fit, AnalysisSettings settings)
    {
        var applied = settings.AppliedProbeProfile ?? throw new ArgumentException("No hay perfil de sonda aplicado.");
        var sample = applied.SampleSettings ?? throw new ArgumentException("El perfil aplicado no conserva los parámetros de la muestra.");
        if (sample.Gamma != settings.Gamma || sample.Sequence != settings.Sequence || sample.Shape != settings.Shape
            || sample.SmsqTimingModel != settings.SmsqTimingModel || sample.BppGapMilliseconds != settings.BppGapMilliseconds
            || Math.Abs(applied.AppliedGmaxTeslaPerMeter - settings.GradientTeslaPerMeter) > 1e-10 * Math.Max(1, applied.AppliedGmaxTeslaPerMeter))
            throw new ArgumentException("Los parámetros ya no corresponden al perfil aplicado; vuelve a aplicarlo.");
        var result = ScientificEngine.CalculateDiffusion(fit, settings);
        result.Method = "Perfil de sonda " + applied.Profile.Name;
        return result;
    }

    /// <summary>
    /// The supplied probe recipes of ProbeCalibrationCatalogue as reference profiles. The reference
    /// model follows each recipe's shape, delay and recovery factors; TBO is a literal comparison
    /// recipe and stays disabled.
    /// </summary>
    public static IReadOnlyList<ProbeProfile> BuiltIns { get; } = ProbeCalibrationCatalogue.Create().Select(recipe => new ProbeProfile
    {
        Id = "builtin-" + recipe.ProbeName.ToLowerInvariant().Replace('_', '-'),
        Name = recipe.Name,
        Enabled = !recipe.ComparisonOnly,
        ProbeFamily = recipe.ProbeName,
        Nucleus = recipe.Nucleus,
        Gamma = recipe.GyromagneticRatioRad,
        Mode = "reference",
        Reference = new ProbeReference
        {
            Diffusion1e9 = recipe.ReferenceDiffusion,
            SlopeMagnitude = recipe.ReferenceSlope,
            DeltaEffectiveMs = recipe.ReferenceSmallDeltaMs,
            BigDeltaMs = recipe.ReferenceBigDeltaMs,
            BppGapMs = recipe.ReferenceRecoveryMs,
            Model = recipe.ReferenceShapeSquared == .81 && recipe.ReferenceDeltaFactor == .32525 ? "smsq-bpp-literal"
                : recipe.ReferenceDeltaFactor == .3125 ? "sine-bpp" : "sine-pgse"
        },
        Source = recipe.Source,
        Evidence = recipe.Source
    }).ToArray();

    /// <summary>
    /// Picks the profile that fits the acquired identity of the spectra (PROBHD, INSTRUM, NUC1).
    /// Serials and instruments listed by a profile must match; an empty list is a wildcard.
    /// Specific identity scores serial 400, instrument 200 and a whole-header alias 100; a
    /// profile that matches only by family scores 10 and needs explicit review. A tie at the top
    /// is ambiguous.
    /// </summary>
    public static ProbeProfileMatch Match(IEnumerable<Spectrum> spectra, IEnumerable<ProbeProfile> profiles)
    {
        var sources = spectra.ToArray();
        if (sources.Length == 0 || sources.Any(s => s.Acquisition is null))
            return new ProbeProfileMatch { Warnings = ["Sin procedencia de sonda adquirida; no se asigna un perfil por nombre de carpeta o título."] };
        var identities = sources.Select(s =>
        {
            var p = JcampParameters.FromValues(s.Acquisition!.Parameters);
            return (Header: p.Text("PROBHD") ?? "", Instrument: p.Text("INSTRUM") ?? "", Nucleus: p.Text("NUC1") ?? s.Acquisition.ObservedNucleus);
        }).Distinct().ToArray();
        if (identities.Length != 1)
            return new ProbeProfileMatch { Status = "mixed-acquisition", Warnings = ["Sonda, instrumento o núcleo diferentes entre espectros; no se propone un perfil común."] };
        var (header, instrument, nucleus) = identities[0];
        var serial = Regex.Match(header, @"(?<![A-Z0-9])[A-Z]\d+_\d+(?![A-Z0-9])", RegexOptions.IgnoreCase).Value;
        var evidence = new List<string> { $"Identidad adquirida: PROBHD={header}; INSTRUM={instrument}; NUC1={nucleus}." };
        var scored = profiles.Where(p => p.Enabled).Select(p => (Profile: p, Score: Score(p))).Where(x => x.Score > 0)
            .OrderByDescending(x => x.Score).ToArray();
        if (scored.Length == 0) return new ProbeProfileMatch { Evidence = evidence, Warnings = ["Ningún perfil habilitado corresponde a esta identidad."] };
        evidence.AddRange(scored.Select(x => $"Perfil {x.Profile.Name} ({x.Profile.Id} r{x.Profile.Revision}): puntuación {x.Score}."));
        var candidates = scored.Select(x => x.Profile).ToArray();
        if (scored.Length > 1 && scored[1].Score == scored[0].Score)
            return new ProbeProfileMatch { Status = "ambiguous", Candidates = candidates, Evidence = evidence, Warnings = ["Varios perfiles coinciden con la misma especificidad; elige uno explícitamente."] };
        var specific = scored[0].Score >= 100;
        return new ProbeProfileMatch
        {
            Status = specific ? "matched-literal-profile" : "review-required",
            Selected = scored[0].Profile,
            Candidates = candidates,
            Evidence = evidence,
            Warnings = specific ? [] : ["Coincidencia sólo por familia de sonda; no se aplica por pertenencia a la familia sin revisión explícita."],
            CanApplyAutomatically = specific
        };

        int Score(ProbeProfile p)
        {
            if (!p.Nucleus.Equals(nucleus, StringComparison.OrdinalIgnoreCase)) return -1;
            if (p.Serials.Length > 0 && !p.Serials.Contains(serial, StringComparer.OrdinalIgnoreCase)) return -1;
            if (p.Instruments.Length > 0 && !p.Instruments.Contains(instrument, StringComparer.OrdinalIgnoreCase)) return -1;
            // An alias counts only for the whole header, and only when it says more than the family name.
            var alias = p.Aliases.Any(a => a == header && header.Length > p.ProbeFamily.Length);
            var score = (p.Serials.Length > 0 ? 400 : 0) + (p.Instruments.Length > 0 ? 200 : 0) + (alias ? 100 : 0);
            return score > 0 ? score : p.ProbeFamily.Length > 0 && DetectFamily(header).Equals(p.ProbeFamily, StringComparison.OrdinalIgnoreCase) ? 10 : 0;
        }
    }
}
