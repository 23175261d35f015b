/*
 * Drives a real peak-analysis window offscreen on the current study, using synthetic calibration,
 * to verify how internal-standard markers appear on the D distribution, its Mw view, a
 * saved-distribution review and a mono fit. It builds a calibration from one catalogue reference
 * plus a second reference whose expected D is derived from the first. It opens PeakAnalysisWindow
 * with a commit callback that only counts, clicks Calculate, and runs a chain of checks,
 * screenshots and two JSON reports into folder. A failed check throws at once, and the finally
 * block closes the windows and restores the theme that was active on entry.
 */
using System.Windows;
using System.Windows.Media;
using PelbeTor.Core;

namespace PelbeTor.Prime.App;

public partial class MainWindow
{
    // Visual-only verification path on synthetic data; it never commits a
    // distribution result to the project.
    private async Task SmokeDistributionMarkersAsync(
        string folder)
    {
        // Check throws on the first failure, so later checks, captures and the final report never
        // run; names of passing checks are collected in order for the JSON details.
        var checks = new List<string>();
        void Check(bool passed, string name)
        {
            if (!passed)
                throw new InvalidOperationException(
                    "Smoke check failed: " + name);
            checks.Add(name);
        }
        // Saved so the finally block can restore the user's theme after the forced light and dark
        // passes.
        bool priorTheme = PrimeTheme.IsDark;
        // Hash of the study before anything runs; compared at the end to show that neither
        // calibration nor calculation wrote into the input.
        string original = PrimeJson.Hash(Study);
        var calibration = new CalibrationSettings
        {
            UseInternalReferences = true,
            CorrectTemperature = true,
            TargetTemperatureK = 293.0,
            ViscosityReviewed = true,
            ViscosityEvidence =
                "Synthetic marker UI verification; no experimental validation"
        };
        // The internal reference is anchored on a local maximum found in the study, so its Ppm
        // comes from the data rather than from the literal 0.08.
        var internalAnchor =
            Signals.LocalMaximum(Study, 0.08, 0.04);
        var internalReference =
            ReferenceEditing.FromCatalogue(
                Study, "ttms-lab",
                internalAnchor.Ppm, 0.07);
        internalReference.Reviewed = true;
        calibration.References = [
            ReferenceEditing.Review(Study, internalReference, calibration)
        ];
        // Applied while the list holds only the internal reference, so factor reflects that single
        // standard; its ReferenceFactor then scales the second standard below.
        var factor = Calibration.Apply(Study, calibration);
        // Fitted with default settings, so MeasuredD is uncalibrated; multiplying it by the
        // reference factor gives an expected D consistent with the first standard, so both
        // references agree by construction.
        var fit = Signals.Fit(
            Study, 3.5, 0.045, new CalibrationSettings());
        calibration.References.Add(new ReferenceRegion
        {
            Name = "Control sintético",
            Ppm = 3.5, HalfWidthPpm = 0.045, Reviewed = true,
            ExpectedDAtAcquisition =
                fit.MeasuredD * factor.ReferenceFactor,
            Evidence =
                "Synthetic second standard for marker verification only"
        });
        // A reviewed mass model is supplied so the panel can offer the Mw axis exercised later.
        var mapOptions = new PrimeMapOptions
        {
            Calibration = calibration,
            Mass = new MassSettings
            {
                Model = "ps",
                ApplicabilityReviewed = true,
                Evidence =
                    "Synthetic PS conversion for UI testing only",
                ViscosityConvention = "reviewed-medium"
            }
        };
        // Incremented only by the commit callback; every check on it expects 0, meaning nothing
        // was committed to the project.
        int committed = 0;
        // Placed at -10000,-10000 without activation or taskbar entry so it renders for capture
        // without appearing on screen or taking focus.
        PeakAnalysisWindow? panel =
            new PeakAnalysisWindow(
                this, Study,
                Signals.LocalMaximum(Study, 1.30, 0.05),
                0.055, mapOptions,
                DistributionAnalysis.Defaults(),
                (_, _) => committed++)
            {
                ShowActivated = false,
                ShowInTaskbar = false,
                WindowStartupLocation =
                    WindowStartupLocation.Manual,
                Left = -10000, Top = -10000
            };
        // True when no distribution curve uses the marker's colour, so references stay visually
        // distinct from the distribution itself.
        bool HasReferenceRole(PlotMarker marker) =>
            panel.DistributionChart.Curves.All(c =>
                !Equals(c.Color, marker.Color));
        // Stays null until the saved-distribution window is created, so finally closes it only if
        // it exists.
        Window? savedWindow = null;
        try
        {
            PrimeTheme.Apply(false);
            panel.Show();
            panel.UpdateLayout();
            // Raising the routed Click event exercises the button's own handler, as a user click
            // would, instead of calling the calculation directly.
            panel.CalculateButton.RaiseEvent(
                new RoutedEventArgs(
                    System.Windows.Controls.Primitives
                        .ButtonBase.ClickEvent));
            // The click only starts the calculation; awaiting PendingCalculation ensures the
            // result and chart exist before they are read.
            await panel.PendingCalculation;
            // ResultText goes into the message so a failed calculation reports the panel's own
            // explanation.
            var result = panel.DistributionResult ??
                throw new InvalidOperationException(
                    "The main calculate action did not produce a " +
                    "distribution: " + panel.ResultText);
            Check(panel.DistributionChart.Curves.Length == 1,
                  "primary Calculate button shows actual inverse " +
                  "distribution");
            Check(committed == 0,
                  "calculating does not automatically add results");
            Check(panel.DistributionChart.VerticalMarkers.Length == 2,
                  "both internal standards appear on the D " +
                  "distribution");
            Check(panel.DistributionChart.VerticalMarkers
                      .Select(m => m.Color).Distinct().Count() == 2,
                  "multiple references use distinct colours");
            // Markers and references are paired by order; each marker's X must equal MeasuredD
            // times TotalFactor, so a marker scaled twice or left unscaled fails.
            Check(panel.DistributionChart.VerticalMarkers
                      .Zip(result.Calibration.References)
                      .All(p => Math.Abs(p.First.X -
                          p.Second.MeasuredD *
                          result.Calibration.TotalFactor) < 1e-12),
                  "reference marker positions use the result " +
                  "calibration once");
            Check(panel.DistributionChart.VerticalMarkers
                      .All(HasReferenceRole),
                  "references do not share the distribution colour");
            // Hash of the result taken before any view switch, later compared to show that axis
            // and theme changes never recalculate.
            string calculated = PrimeJson.Hash(result);
            panel.SelectDistributionAxis(true);
            // On the mass axis the title must mention masa and no reference markers may remain.
            Check(panel.DistributionChart.VerticalMarkers.Length == 0 &&
                  panel.DistributionChart.Title.Contains("masa"),
                  "Mw does not convert internal standards to polymer " +
                  "masses");
            panel.SelectDistributionAxis(false);
            Check(panel.DistributionChart.VerticalMarkers.Length == 2 &&
                  PrimeJson.Hash(result) == calculated,
                  "switching D and Mw restores markers without " +
                  "recalculation");
            await PrimeJson.SaveAsync(
                Path.Combine(folder,
                    "distribution-ui-functional.json"),
                new
                {
                    ok = true,
                    checks = checks.Count,
                    details = checks,
                    experimentalValidation = false
                });
            CaptureWindow(panel, Path.Combine(folder,
                "point-distribution-references-light.png"));
            // Checked after a capture, so layout has run; each rendered marker must span more than
            // 20 units vertically.
            Check(panel.DistributionChart.RenderedMarkers.Length == 2 &&
                  panel.DistributionChart.RenderedMarkers.All(m =>
                      m.Bottom > m.Top + 20),
                  "vertical marker geometry spans the distribution " +
                  "plot");
            PrimeTheme.Apply(true);
            CaptureWindow(panel, Path.Combine(folder,
                "point-distribution-references-dark.png"));
            // 4.5 is the WCAG AA minimum contrast ratio for normal text, measured here against the
            // panel background brush.
            Check(panel.DistributionChart.VerticalMarkers.All(m =>
                      Contrast(
                          PrimeTheme.Series(m.Color),
                          PrimeTheme.Brush("PanelBrush")) >= 4.5),
                  "reference marker contrast passes in dark theme");
            panel.SelectDistributionAxis(true);
            CaptureWindow(panel, Path.Combine(folder,
                "point-distribution-mw-dark.png"));
            Check(PrimeJson.Hash(result) == calculated,
                  "theme and molecular view preserve distribution " +
                  "weights and moments");
            // The saved review is built from result alone, so its markers must come from the
            // result rather than from the panel.
            savedWindow =
                AnalysisWindows.Distribution(
                    this, result, new[] { result });
            savedWindow.ShowActivated = false;
            savedWindow.ShowInTaskbar = false;
            savedWindow.WindowStartupLocation =
                WindowStartupLocation.Manual;
            savedWindow.Left = -10000;
            savedWindow.Top = -10000;
            savedWindow.Show();
            CaptureWindow(savedWindow, Path.Combine(folder,
                "saved-distribution-references-dark.png"));
            Check(Descendants<CurvePlot>(savedWindow).Any(p =>
                      p.VerticalMarkers.Length == 2),
                  "saved distribution review retains its own reference " +
                  "markers");
            // Passing false runs the alternative calculation; afterwards the chart must have no
            // curve, three markers and no Y ticks.
            await panel.CalculateAsync(false);
            Check(panel.DistributionChart.Curves.Length == 0 &&
                  panel.DistributionChart.VerticalMarkers.Length == 3 &&
                  !panel.DistributionChart.ShowYTicks,
                  "explicit mono fit has only D markers, never a " +
                  "fabricated distribution");
            CaptureWindow(panel, Path.Combine(folder,
                "point-mono-references-dark.png"));
            // Compared against the hash taken at entry, together with the commit count.
            Check(PrimeJson.Hash(Study) == original && committed == 0,
                  "input spectra and project results remain unchanged");
            await PrimeJson.SaveAsync(
                Path.Combine(folder,
                    "distribution-ui-smoke.json"),
                new
                {
                    ok = true, checks = checks.Count, details = checks,
                    experimentalValidation = false,
                    scope = "Own offscreen WPF windows, synthetic " +
                            "input, no experimental validation"
                });
        }
        finally
        {
            // savedWindow is null when a check failed before it was created.
            savedWindow?.Close();
            panel.Close();
            PrimeTheme.Apply(priorTheme);
        }
    }
}
