/*
 * Immutable records hold read-only results of a saved mono-exponential fit. One record per signal
 * carries its measured and corrected D, mass, fit quality and provenance hashes. A view groups
 * those signals with a summary table, source evidence and a fixed caveat text.
 */
using System.Collections.Generic;

namespace PelbeTor.Core;

public sealed record SavedMonoexponentialSignal(
    string Sample,
    string Experiments,
    string Signal,
    int PeakNumber,
    double? Ppm,
    double? MeasuredD,
    double? CorrectedD,
    double? CentralMassDa,
    double? R2,
    string ResponseBasis,
    string MolecularState,
    bool Included,
    bool SourceVerified,
    string UnavailableReason,
    string SourceFolder,
    string SummarySha256,
    string CalibrationSha256)
{
    /// <summary>
    /// Only entries that are included, source-verified and have a positive corrected D qualify. A
    /// null CorrectedD fails the pattern, so null, 0 or a negative value all give false even when
    /// both flags are true.
    /// </summary>
    public bool CanAggregate => Included && SourceVerified && CorrectedD is > 0;

    /// <summary>
    /// Defaults to an empty string rather than null, and can be set only through an object
    /// initializer because it is not a constructor parameter.
    /// </summary>
    public string MassUnavailableReason { get; init; } = "";
}

public sealed record SavedMonoexponentialView(
    string RevisionId,
    IReadOnlyList<SavedMonoexponentialSignal> Entries,
    CsvTable Summary,
    IReadOnlyList<string> SourceEvidence)
{
    public const string Version = "saved-monoexponential-readonly-v1";

    /// <summary>
    /// Only the exact code "es" selects the Spanish text. Any other value, including null or "ES",
    /// returns the English text.
    /// </summary>
    public string Limits(string language) => language == "es"
        ? "Estos valores proceden del ajuste monoexponencial independiente guardado, no de una nueva inversión ni del promedio del mapa. D medida y D corregida se mantienen separadas; se comprueba D corregida = D medida × factor total guardado. M(D central) es una masa aparente calculada anteriormente desde ese D, no Mn ni Mw. La respuesta desconocida impide los momentos moleculares, no la lectura de este estimador independiente. La media y la DE entre estimaciones son descriptivas, con igual peso por señal; no son incertidumbre ni intervalo de confianza. R² no demuestra compatibilidad con ruido, identificabilidad, ausencia de convección ni validación experimental. Los avisos de soporte, censura, señal persistente y modelo de los resultados originales siguen vigentes."
        : "These values come from the saved independent mono-exponential fit, not a new inversion or an average of the map. Measured and corrected D remain separate; corrected D = measured D × the saved total factor is checked. M(central D) is the apparent mass previously mapped from that D, not Mn or Mw. Unknown response prevents molecular moments, not reading this independent estimator. Mean and between-estimate SD are descriptive, with equal weight per signal; they are not measurement uncertainty or a confidence interval. R² does not establish noise compatibility, identifiability, absence of convection or experimental validation. Original support, censoring, persistent-signal and model warnings remain applicable.";
}
