/*
 * Records for an automatic convection check: one record per measured signal and one aggregate
 * record that carries inputs, source files, signals, diagnoses and an evidence hash. Both render
 * their report text through AutomaticConvectionAssessmentService, which is given a Spanish and an
 * English string for each phrase. The aggregate's Text builds on Summary, then on each signal's
 * Text, then on each diagnosis's conclusion, and ends with a fixed disclaimer.
 */
namespace PelbeTor.Core;

public sealed record AutomaticConvectionSignalAssessment(string Label, double Ppm, bool IsReference, string State, string[] Reasons)
{
    /// <summary>
    /// Only the two named states get their own title; any other State, including "inconclusive",
    /// gets the inconclusive title.
    /// </summary>
    public string Title(string language) => State switch
    {
        "no_detectable_convection" => AutomaticConvectionAssessmentService.L(language, "Sin convección detectable en esta comprobación", "No detectable convection in this check"),
        "convection_supported" => AutomaticConvectionAssessmentService.L(language, "Evidencia compatible con convección · revisar", "Evidence compatible with convection · review"),
        _ => AutomaticConvectionAssessmentService.L(language, "Convección: comprobación no concluyente", "Convection: inconclusive check")
    };

    /// <summary>
    /// Ppm is shown with at most four decimals in es-ES or en-GB format: 12.34567 becomes "12,3457"
    /// for "es" and "12.3457" otherwise. Each reason code is translated through Reason.
    /// </summary>
    public string Text(string language) => $"{Label} · {Ppm.ToString("0.####", System.Globalization.CultureInfo.GetCultureInfo(language == "es" ? "es-ES" : "en-GB"))} ppm{(IsReference ? AutomaticConvectionAssessmentService.L(language, " · referencia", " · standard") : "")} — {Title(language)}. {string.Join(" · ", Reasons.Select(r => AutomaticConvectionAssessmentService.Reason(r, language)))}";
}

/// <summary>
/// JSON reading and writing go through the custom converter rather than default record
/// serialization.
/// </summary>
[System.Text.Json.Serialization.JsonConverter(typeof(AutomaticConvectionAssessmentJsonConverter))]
public sealed record AutomaticConvectionAssessment(
    string Schema, Guid Id, DateTimeOffset CreatedUtc, string ConfigurationKey, FlowInput Input,
    FlowFile[] Sources, AutomaticConvectionSignalAssessment[] Signals, FlowStudy Study,
    FlowDiagnosis[] Diagnoses, string[] Warnings, string EvidenceSha256)
{
    public void Validate() => AutomaticConvectionAssessmentService.Validate(this);
    /// <summary>
    /// Validate runs before the source files are checked.
    /// </summary>
    public void VerifySources() { Validate(); ConvectionDataService.VerifyFiles(Sources); }
    public string Summary(string language)
    {
        // Reference signals are left out of the counts. A State outside the three strings is
        // counted nowhere, so the counts can sum to fewer than the non-reference signals.
        var none = Signals.Count(s => !s.IsReference && s.State == "no_detectable_convection");
        var supported = Signals.Count(s => !s.IsReference && s.State == "convection_supported");
        var inconclusive = Signals.Count(s => !s.IsReference && s.State == "inconclusive");
        return AutomaticConvectionAssessmentService.L(language, "Comprobación automática de convección", "Automatic convection assessment") + " · " + none + AutomaticConvectionAssessmentService.L(language, " sin convección detectable; ", " without detectable convection; ") + supported + AutomaticConvectionAssessmentService.L(language, " compatibles; ", " compatible; ") + inconclusive + AutomaticConvectionAssessmentService.L(language, " no concluyentes. No se ha aplicado ninguna corrección de flujo.", " inconclusive. No flow correction has been applied.");
    }
    public string Text(string language)
    {
        // The summary is followed by one newline, and signals are separated by blank lines.
        var text = Summary(language) + "\n" + string.Join("\n\n", Signals.Select(s => s.Text(language)));
        foreach (var diag in Diagnoses)
        {
            // Diagnoses are appended in array order, each after a blank line.
            text += "\n\n" + FlowConclusion.From(diag).Text(language);
        }
        return text + "\n" + AutomaticConvectionAssessmentService.L(language, "La ausencia de indicios no prueba ausencia absoluta. El límite de detección no está cuantificado. La extracción compleja diagnóstica (fase fija, integración y línea base) es distinta de la extracción molecular; no sustituye sus señales ni sus referencias. La comparación no valida D, Mn, Mw ni especies. Las masas y factores originales permanecen sin cambios.", "Lack of evidence does not prove absolute absence. The detection limit is not quantified. Diagnostic complex extraction (fixed phase, integration and baseline) differs from molecular extraction; it does not replace its signals or standards. This comparison validates neither D, Mn, Mw nor species. Original masses and factors remain unchanged.");
    }
}
