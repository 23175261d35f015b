namespace PelbeTor.Core;

/// <summary>
/// A new revision of a region distribution with another maximum number of descriptive components:
/// the saved inversion (weights on the calibrated D axis) is reused as it is, only the separation
/// is recalculated. The source distribution is left unchanged.
/// </summary>
public static class RegionComponentRevision
{
    public static RegionDistribution Create(PrimeStudy study, RegionDistribution source, int components, CancellationToken ct)
    {
        source.Validate(study);
        var revision = PrimeJson.Clone(source)!;
        revision.Id = Guid.NewGuid().ToString("N");
        revision.Components = RegionComponents.Calculate(revision, components, ct, NativeComponents.CurrentProtocol);
        revision.Summary = source.Summary + $"\nRevisión de componentes (máx. {components}) de {source.Id}; inversión no repetida.";
        return revision;
    }
}

/// <summary>Molecular moments of one descriptive component of a saved distribution, with why they
/// are missing when they are.</summary>
public sealed record ComponentMomentRow(string Component, double? Mn, double? Mw, double? Pdi, string MissingCode)
{
    /// <summary>Fraction of the component's weight on bins with a finite positive mass; null without a mass axis.</summary>
    public double? DomainCoverage { get; init; }

    public string DomainCoverageText(string language) => DomainCoverage is { } coverage
        ? (language == "es" ? $"Cobertura del dominio molecular: {coverage:P1} del peso del componente." : $"Molecular-domain coverage: {coverage:P1} of the component weight.")
        : (language == "es" ? "Cobertura del dominio molecular: no evaluable sin eje de masa." : "Molecular-domain coverage: not assessable without a mass axis.");

    public string DiagnosticAdvice(string language) => MissingCode switch
    {
        "" => language == "es" ? "Momentos descriptivos del componente; no identifican especies." : "Descriptive component moments; they do not identify species.",
        "no-mass-axis" => language == "es" ? "Calcule la distribución con un modelo de masa revisado para obtener M." : "Calculate the distribution with a reviewed mass model to obtain M.",
        "unknown-response" => language == "es" ? "Declare si la señal responde al número o a la masa antes de leer Mn/Mw." : "Declare whether the signal responds to number or mass before reading Mn/Mw.",
        "boundary" => language == "es" ? "Amplíe el intervalo de D para que el componente no toque el borde." : "Widen the D range so the component does not touch the edge.",
        "not-eligible" => language == "es" ? "Revise la separación: reduzca el número máximo de componentes." : "Review the separation: lower the maximum number of components.",
        _ => language == "es" ? "Revise la región: el componente no tiene peso." : "Review the region: the component has no weight."
    };

    public bool HasCompleteMoments => MissingCode.Length == 0;

    public string Availability(string language) => HasCompleteMoments
        ? (language == "es" ? "Completos" : "Complete")
        : (language == "es" ? "No disponibles" : "Unavailable");

    public string MissingMomentsReason(string language) => MissingCode switch
    {
        "" => "",
        "no-mass-axis" => language == "es" ? "La distribución no tiene eje de masa molecular." : "The distribution has no molecular-mass axis.",
        "unknown-response" => language == "es" ? "La respuesta de señal (número o masa) no está declarada." : "The signal response (number or mass) is not declared.",
        "boundary" => language == "es" ? "El componente toca el borde del eje: sus momentos quedarían censurados." : "The component touches the axis edge: its moments would be censored.",
        "not-eligible" => language == "es" ? "El componente no es admisible en la separación." : "The component is not eligible in the separation.",
        _ => language == "es" ? "Sin peso asignado." : "No assigned weight."
    };
}

public static class PrimeArchivedResults
{
    /// <summary>
    /// Mn, Mw and PDI of each component from its assigned weights on the distribution's mass axis:
    /// number response gives Mn = Σn·M/Σn and Mw = Σn·M²/Σn·M; mass response gives
    /// Mn = Σw/Σ(w/M) and Mw = Σw·M/Σw. Nothing is filled in when the axis, the declared response
    /// or the component does not allow it.
    /// </summary>
    public static ComponentMomentRow[] ComponentRows(RegionDistribution distribution, PrimeStudy study, string language)
    {
        if (distribution.Components is not { } components) return [];
        distribution.Validate(study);
        components.Validate(distribution);
        var mass = distribution.MassAxis;
        var basis = distribution.MassSettings.ResponseBasis;
        return components.Separation.Components.Select((c, index) =>
        {
            string id = "C" + (index + 1);
            string missing = mass.Length != c.Assigned.Length || mass.Any(m => !(m > 0)) ? "no-mass-axis"
                : basis is not ("number" or "mass" or "mass_assumed") ? "unknown-response"
                : c.Boundary ? "boundary" : !c.Eligible ? "not-eligible"
                : !(c.Assigned.Where(v => v > 0).Sum() > 0) ? "empty" : "";
            double? coverage = mass.Length != c.Assigned.Length || !(c.Assigned.Where(v => v > 0).Sum() > 0) ? null
                : c.Assigned.Select((v, i) => v > 0 && double.IsFinite(mass[i]) && mass[i] > 0 ? v : 0).Sum() / c.Assigned.Where(v => v > 0).Sum();
            if (missing.Length > 0) return new ComponentMomentRow(id, null, null, null, missing) { DomainCoverage = coverage };
            var w = c.Assigned.Select(v => Math.Max(0, v)).ToArray();
            double mn, mw;
            if (basis == "number")
            {
                mn = w.Select((v, i) => v * mass[i]).Sum() / w.Sum();
                mw = w.Select((v, i) => v * mass[i] * mass[i]).Sum() / w.Select((v, i) => v * mass[i]).Sum();
            }
            else
            {
                mn = w.Sum() / w.Select((v, i) => v / mass[i]).Sum();
                mw = w.Select((v, i) => v * mass[i]).Sum() / w.Sum();
            }
            return new ComponentMomentRow(id, mn, mw, mw / mn, "") { DomainCoverage = coverage };
        }).ToArray();
    }
}
