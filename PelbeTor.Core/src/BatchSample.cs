/*
 * A bindable batch row that wraps a SampleConfiguration and exposes formatted display strings
 * computed from it. NotifyingModel supplies Set, which raises PropertyChanged only on a real
 * change, and Changed, which raises it unconditionally. Configuration itself raises no
 * notifications, so after its contents change callers must call RefreshPreparation to make bound
 * views re-read the derived strings. SelectionTransfer is an immutable record of one peak or
 * reference selection carried over from another data set.
 */
using System.Text.Json.Serialization;

namespace PelbeTor.Core;

public sealed class BatchSample : NotifyingModel
{
    public Guid Id { get; set; } = Guid.NewGuid();
    private string _name = "Muestra";
    /// <summary>
    /// Display embeds Name, so its change is raised too, even when Set skipped an unchanged value.
    /// </summary>
    public string Name { get => _name; set { Set(ref _name, value); Changed(nameof(Display)); } }
    private string _status = "Pendiente de señales";
    private bool _enabled = true;
    private string _projectName = string.Empty;
    public string ProjectName { get => _projectName; set => Set(ref _projectName, value); }
    public bool Enabled
    {
        get => _enabled;
        set => Set(ref _enabled, value);
    }
    public string Status { get => _status; set => Set(ref _status, value); }
    public string DataRoot => Configuration.DataRoot;
    public string Experiments => Configuration.ExperimentExpression;
    /// <summary>
    /// With Name "Muestra", RampNumber 2, RampCount 5, the default experiments "10:32" and no d20,
    /// this reads "Muestra · R2/5 · exp. 10:32 · d20 — ms".
    /// </summary>
    public string Display => $"{Name} · {RampDisplay} · exp. {Experiments} · d20 {D20Display} ms";
    [JsonIgnore] public string RampDisplay => Configuration.RampNumber > 0
        ? $"R{Configuration.RampNumber}/{Configuration.RampCount}" : UiText.T("Rampa manual");
    [JsonIgnore] public string D20Display => Configuration.D20Milliseconds?.ToString("0.###", UiText.Culture) ?? "—";
    /// <summary>
    /// Both bounds must be present. Minimum 5 and maximum 95 give "5–95 %"; if either is null the
    /// result is "—".
    /// </summary>
    [JsonIgnore] public string GradientDisplay =>
        Configuration.MinimumGradientPercent is { } minimum && Configuration.MaximumGradientPercent is { } maximum
        ? $"{minimum:0.##}–{maximum:0.##} %" : "—";
    /// <summary>
    /// A non-empty mapping error takes precedence over the counts, which include only enabled peaks
    /// and references.
    /// </summary>
    [JsonIgnore] public string SelectionsDisplay => Configuration.SelectionMappingError.Length > 0
        ? UiText.T("Revisar asignación")
        : UiText.F($"{Configuration.Peaks.Count(p => p.Enabled)} picos · {Configuration.References.Count(p => p.Enabled)} ref.");
    /// <summary>
    /// Solute is shown only when the total is positive, so a solute mass with zero total still
    /// shows "—".
    /// </summary>
    [JsonIgnore] public string SoluteDisplay => Configuration.TotalMassMg > 0
        ? Configuration.SoluteMassMg.ToString("0.###", UiText.Culture) : "—";
    [JsonIgnore] public string TotalDisplay => Configuration.TotalMassMg > 0
        ? Configuration.TotalMassMg.ToString("0.###", UiText.Culture) : "—";
    /// <summary>
    /// Checks run in this order: conflicting titles, then pending review, then no positive total
    /// mass, then source kind. The default "legacy" kind with positive mass ends in "Confirmadas".
    /// </summary>
    [JsonIgnore] public string PreparationDisplay =>
        Configuration.PreparationConflictingTitles ? "Incompatible"
        : Configuration.PreparationRequiresReview ? "Confirmar"
        : Configuration.TotalMassMg <= 0 ? "Sin datos"
        : Configuration.PreparationSourceKind == "manual" ? "Manual"
        : Configuration.PreparationSourceKind == "ramp-title" ? "Title propio"
        : "Confirmadas";

    /// <summary>
    /// Raises change events for every derived display property and for Status, because none of them
    /// notice edits made inside Configuration.
    /// </summary>
    public void RefreshPreparation()
    {
        Changed(nameof(SoluteDisplay));
        Changed(nameof(TotalDisplay));
        Changed(nameof(PreparationDisplay));
        Changed(nameof(Experiments));
        Changed(nameof(Display));
        Changed(nameof(RampDisplay));
        Changed(nameof(D20Display));
        Changed(nameof(GradientDisplay));
        Changed(nameof(SelectionsDisplay));
        Changed(nameof(Status));
    }
    public SampleConfiguration Configuration { get; set; } = new();
    public string LastOutputDirectory { get; set; } = string.Empty;
}

public abstract class NotifyingModel : System.ComponentModel.INotifyPropertyChanged
{
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    protected void Changed([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new(name));
    protected void Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        // The default equality comparer suppresses the event when the value is unchanged. For
        // reference types that means reference equality unless the type overrides Equals.
        if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        Changed(name);
    }
}

public sealed record SelectionTransfer(
    DateTimeOffset Utc,
    string SourceRoot,
    string SourceExperiments,
    string Label,
    bool IsReference,
    double RequestedPpm,
    double ResolvedPpm,
    int SpectrumIndex,
    int TargetPreviewExperiment,
    double SearchRadiusPpm);
