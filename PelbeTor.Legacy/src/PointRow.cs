using PelbeTor.Core;

namespace PelbeTor.Desktop;

/// <summary>
/// Editable row of the attenuation table for one point of the selected resonance. Edits go to the
/// model and are reported through changed (true when inclusion changed, false for a value edit).
/// </summary>
public sealed class PointRow(DataPoint model, Action<DataPoint, bool> changed, string? spectrumName) : Infrastructure.ObservableObject
{
    private readonly Action<DataPoint, bool> changed = changed;
    public DataPoint Model { get; } = model;
    public string SpectrumName { get; } = spectrumName ?? "";
    public int Index => Model.Index + 1;
    public bool Included { get => Model.Included; set { if (Model.Included == value) return; Model.Included = value; Notify(nameof(Included)); changed(Model, true); } }
    public double GradientPercent { get => Model.GradientPercent; set { Model.GradientPercent = value; Notify(nameof(GradientPercent)); changed(Model, false); } }
    public double Intensity { get => Model.Intensity; set { Model.Intensity = value; Notify(nameof(Intensity)); changed(Model, false); } }
    /// <summary>ppm of the sampled maximum the intensity was read at; null when not tracked.</summary>
    public double? TrackedPpm => Model.Tracking?.Ppm;
    /// <summary>Call after Model.Included was changed directly.</summary>
    public void RefreshInclusion() => Notify(nameof(Included));
    /// <summary>Call after the point's tracking or intensity was replaced directly.</summary>
    public void RefreshTracking() { Notify(nameof(Intensity)); Notify(nameof(TrackedPpm)); }
}
