/*
 * Observable selection models for peaks and references, whose setters raise change notifications
 * through NotifyingModel's Set and Changed. Values marked JsonIgnore are recomputed from stored
 * state on each read. A peak counts toward the resin summary only when its role may contribute and
 * no stored decision excludes it. A reference also turns its Review into calibration status and
 * warning text.
 */
using System.Text.Json.Serialization;
using DiffusionInversion;

namespace PelbeTor.Core;

public class PeakSelection : NotifyingModel
{
    private string _resinRole = "unreviewed";
    private string _responseBasis = "mass_assumed";
    public string ResinRole
    {
        get => _resinRole;
        set
        {
            // Role feeds both the summary flag and the localized label, so those two are announced
            // as changed as well.
            Set(ref _resinRole, value);
            Changed(nameof(IncludedInResinSummary));
            Changed(nameof(ResinRoleLabel));
        }
    }
    [JsonIgnore] public string ResinRoleLabel => ResinScope.Label(ResinRole, UiText.Language);
    public string ResponseBasis { get => _responseBasis; set => Set(ref _responseBasis, value); }
    public Guid Id { get; set; } = Guid.NewGuid();
    private string _label = "Pico";
    public string Label
    {
        get => _label;
        set => Set(ref _label, value);
    }

    public int SpectrumIndex { get; set; }
    public double Ppm { get; set; }
    private bool _enabled = true;
    public bool Enabled
    {
        get => _enabled;
        set => Set(ref _enabled, value);
    }
    private SummaryMembershipDecision _summaryMembership;
    public SummaryMembershipDecision SummaryMembership
    {
        get => _summaryMembership;
        set
        {
            Set(ref _summaryMembership, value);
            Changed(nameof(IncludedInResinSummary));
        }
    }
    [JsonIgnore] public bool IncludedInResinSummary
    {
        // With a contributing role and no decision, this reads true; a decision with Included
        // false makes it false whatever the role.
        get => ResinScope.CanContribute(ResinRole) && (SummaryMembership?.Included ?? true);
        // Setting replaces the decision with a timestamped one but leaves the role alone, so
        // setting true still reads false for a role that cannot contribute.
        set => SummaryMembership = new SummaryMembershipDecision(Included: value, DecidedUtc: DateTimeOffset.UtcNow, Source: "peak-selection");
    }
}

public sealed record SummaryMembershipDecision(bool Included, DateTimeOffset DecidedUtc, string Source);

public sealed class ReferenceSelection : PeakSelection
{
    private double _radius = 3.65;
    private bool _primary;
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ReferenceExtractionSpec? Extraction { get; set; }
    public double KnownRadiusAngstrom { get => _radius; set => Set(ref _radius, value); }
    public bool IsPrimary { get => _primary; set => Set(ref _primary, value); }
    public ReferenceReview? Review { get; set; }
    /// <summary>
    /// Order of checks: a manual selection yields either pending or the manual status. Otherwise
    /// limited attenuation reports the point count, and otherwise a review that needs nothing
    /// further asks to check the fit. A null Review ends at pending.
    /// </summary>
    [JsonIgnore] public string CalibrationStatus => Review?.Extraction?.ManualSelection is not null
        ? (Review.RequiresReview
            ? ReferenceText.Pick("Evidencia pendiente", "Evidence pending")
            : Review.ManualCalibrationStatus(UiText.Language))
        : (Review?.HasLimitedAttenuation == true
            ? ReferenceText.Pick($"Pocos puntos ({Review.DiagnosticAttenuation.Points})", $"Few points ({Review.DiagnosticAttenuation.Points})")
            : Review is not null && !Review.RequiresReview
                ? ReferenceText.Pick("Revisar ajuste", "Review fit")
                : ReferenceText.Pick("Evidencia pendiente", "Evidence pending"));

    /// <summary>
    /// Follows the same precedence as the status: with no manual selection or limited attenuation,
    /// the review's own warnings are shown, and a null Review or null warnings fall back to the
    /// prompt to review evidence.
    /// </summary>
    [JsonIgnore] public string CalibrationWarning => Review?.Extraction?.ManualSelection is not null
        ? Review.ManualCalibrationWarning(UiText.Language)
        : (Review?.HasLimitedAttenuation == true
            ? ReferenceReview.LimitedAttenuationWarning(Review.DiagnosticAttenuation.Points, UiText.Language)
            : (Review?.Warnings ?? ReferenceText.Pick("Seleccione Revisar evidencia antes de aplicar este Rh.", "Select Review evidence before applying this Rh.")));

    /// <summary>
    /// Review and Extraction are plain properties that raise no notification, so callers invoke
    /// this after changing them to refresh both texts.
    /// </summary>
    public void RefreshPresentation() { Changed(nameof(CalibrationStatus)); Changed(nameof(CalibrationWarning)); }
}
