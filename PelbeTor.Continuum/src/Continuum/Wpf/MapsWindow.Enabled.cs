using System.Windows.Controls;

namespace PelbeTor.Continuum.Wpf;

public sealed partial class MapsWindow
{
    /// <summary>
    /// Sets which controls can be used. While a job runs only Cancel is live. Calculating and
    /// proposing D support need the attached raw copy of the batch this window was opened on;
    /// Calculate also needs checked ramps and a draft equal to the applied recipe. Exports need a
    /// finished render of the visible revision. Range fields are edited in Expert mode only, and
    /// λ and order not for NNLS, which uses no regularization.
    /// </summary>
    void RefreshEnabled()
    {
        var idle = !_busy; var expert = _mode.SelectedIndex == 1;
        var project = _batch.Project;
        var sourceAttached = _batch.HasRawImport && project.ProjectId == _sourceProjectId && project.ImportHash == _sourceImportHash;
        foreach (Control control in _idle) control.IsEnabled = idle;
        _cancel!.IsEnabled = _busy && _job is { IsCancellationRequested: false };
        _calculate!.IsEnabled = idle && sourceAttached && _applied != null && _members.SelectedItems.Count > 0 && DraftMatchesApplied();
        _proposeSupport!.IsEnabled = idle && sourceAttached && _members.SelectedItems.Count > 0;
        _useSupport!.IsEnabled = idle && ProposalCurrent() && _supportProposal!.Ranges.Any(r => r.Status == "proposed");
        _save!.IsEnabled = idle && _project?.Revisions.Length > 0;
        _report!.IsEnabled = idle && !_renderPending && _visibleContext != null;
        _figure!.IsEnabled = idle && !_renderPending && _svg.Length > 0;
        foreach (Control control in new Control[] { _dmin, _dmax, _grid, _lambda, _order }) control.IsEnabled = idle && expert;
        _lambda.IsEnabled = _order.IsEnabled = idle && expert && _method.SelectedIndex != 1;
        foreach (Control control in new Control[] { _language, _mode, _method, _members, _ppmMin, _ppmMax, _columns, _revision, _target, _axis, _threshold, _thresholdValue, _massModel, _viscosity, _massProvenance, _massReviewed, _preprocessingMethod, _preprocessingProvenance, _preprocessingReviewed, _spectrumScale, _zoomAxes })
            control.IsEnabled = idle;
    }
}
