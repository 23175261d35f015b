namespace PelbeTor.Core;

public static partial class GaussianFieldDictionary
{
    /// <summary>
    /// Map-free checks of a saved V7 observed-support field: the audit is bound to this field's
    /// input, recipe and retained V4/V5/V6 parent, its capacity is the parent slots plus the
    /// eligible measured rows, and its adoption, final metrics, components and status follow the
    /// same rule ContinueObservedSupport applied. The full reproduction against the original cells
    /// is ObservedSupportMatches.
    /// </summary>
    internal static void ValidateObservedSupport(DosyGaussianField field)
    {
        var a = field.ObservedSupportAudit ?? throw new InvalidDataException("Observed-support field lacks its audit.");
        var parent = a.ParentField;
        if (a.Schema != "pelbetor.field-observed-support.v1" || field.Options.Protocol != ObservedSupportProtocol || field.Options.ObservedSupport is null
            || a.InputSha256 != field.InputSha256 || a.RecipeSha256 != JsonHash(field.Options) || a.ParentFieldSha256 != JsonHash(parent)
            || parent.Algorithm is not (RefinedAlgorithm or PeakConstrainedAlgorithm or ResidualRecycledAlgorithm)
            || parent.InputSha256 != field.InputSha256 || !parent.Axis.SequenceEqual(field.Axis) || parent.AxisMode != field.AxisMode
            || !ObservedOptionsMatch(parent.Options, field.Options))
            throw new InvalidDataException("Unbound observed-support parent/recipe.");
        parent.Validate();
        var q = a.CurrentQp; int slots = a.RetainedParentSlots + a.AddedSlots;
        bool adopted = q.QpConverged && q.GlobalCriterionPassed && (a.Candidate.PositivePeakResidual < a.Before.PositivePeakResidual
            || q.PeakCriterionPassed && a.Candidate.RelativeError < a.Before.RelativeError);
        if (a.RetainedParentSlots != parent.Components.Length || a.AddedSlots != a.GeneratedRows.Count(r => r.Eligible) || a.AddedSlots == 0
            || slots != field.Options.MaximumComponents || slots > 256 || q.Schema != "pelbetor.observed-support-qp.v1"
            || q.CoefficientsUnitL2.Length != slots || a.InitialCoefficientsUnitL2.Length != slots || q.Components.Length != slots
            || a.OriginalPpm.Length != q.OriginalPpmCells || q.OriginalAxisCells != field.Axis.Length
            || a.CandidateAdopted != adopted || a.Final != (adopted ? a.Candidate : a.Before) || a.StoppingReason != q.StoppingReason
            || !(adopted ? q.Components : parent.Components).SequenceEqual(field.Components)
            || field.ActiveAtoms != field.Components.Count(c => c.Amplitude > 0)
            || field.Status != (adopted && q.PeakCriterionPassed ? "target_reached" : "observed_support_requires_review"))
            throw new InvalidDataException("Invalid observed-support capacity, adoption or status.");
    }
}
