namespace PelbeTor.Core.Analysis;

/// <summary>
/// Resumen de incertidumbre de una salida escalar con documentación incompleta
/// de todas las etapas del experimento.
/// </summary>
/// <remarks>
/// La ausencia de una fuente no se trata como incertidumbre nula. El error típico
/// del ajuste espectral es local al ajuste; la repetición y las fuentes no
/// medidas permanecen explícitamente ausentes hasta que hayan sido responsable y
/// trazablemente cuantificadas.
/// </remarks>
public sealed record OutputUncertaintySummary(
    string Output,
    string Unit,
    double? ConditionalFitStandardError,
    double? DocumentedIndependentSubtotal,
    int ContributionCount,
    IReadOnlyList<string> UnquantifiedSources,
    IReadOnlyList<string> Diagnostics)
{
    /// <summary>
    /// Siempre false: este resumen no constituye un presupuesto experimental
    /// completo ni indica el tamaño de las fuentes ausentes.
    /// </summary>
    public bool IsFullExperimentalBudget => false;
}
