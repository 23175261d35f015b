/*
 * Shows a delayed hover card for the peak or map band under the mouse on the plot. HoverPeakCard
 * resolves the hit into a key built from ppm, band index and map representation, and ignores
 * repeat hovers with the same key. For a new key it closes any card, builds a tooltip with
 * candidates and evidence text, and starts hoverTimer. ShowPeakCard opens the card on the tick
 * only if the mouse is still over the plot and no work is running. ClosePeakCard stops the timer
 * and clears peakTip and hoverKey, which lets the same target raise a card again.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using PelbeTor.Core;

namespace PelbeTor.Prime.App;

public partial class MainWindow
{
    private void ClosePeakCard()
    {
        hoverTimer.Stop();
        if (peakTip != null)
            peakTip.IsOpen = false;
        peakTip = null;
        hoverKey = "";
    }

    private void HoverPeakCard(PlotPeakTarget? hit)
    {
        if (hit == null || busy || session.Study == null)
        {
            ClosePeakCard();
            return;
        }

        double ppm = hit.Ppm;
        DetectedPeak? peak = null;
        // A negative BandIndex is a hit on the acquired spectrum. The ppm is replaced by the
        // detected peak's ppm, so small mouse moves over one peak produce the same key.
        if (hit.BandIndex < 0)
        {
            peak = Signals.PeakAt(peaks, ppm);
            if (peak == null)
            {
                ClosePeakCard();
                return;
            }
            ppm = peak.Ppm;
        }

        // "R" formats the double for round-trip, so two distinct ppm values never collapse into
        // one key.
        string key = $"{ppm:R}|{hit.BandIndex}|{session.Map?.Representation}";
        if (key == hoverKey)
            return;
        ClosePeakCard();
        hoverKey = key;
        try
        {
            PrimeCandidate[] candidates;
            string body;
            string title = $"δ {ppm:F4} ppm";
            PrimeMap? map = hit.BandIndex >= 0 ? session.Map : null;
            if (map != null)
            {
                candidates = PrimeKnowledge.Band(Study, map, hit.BandIndex, ppm);
                title += "  ·  " + map.Projection.Bands[hit.BandIndex].Id;
                body = BandDescription(map, hit.BandIndex);
            }
            else
            {
                candidates = PrimeKnowledge.AtPeak(Scan(), ppm);
                body = UiText.F(
                    $"FWHM {peak!.FwhmPpm:F4} ppm · SNR estimada {peak.Snr:G3}\n{UiText.TranslateDisplay(peak.Interpretation)}\nEspectro adquirido. D local sólo disponible tras calcular esta región.");
            }

            AssignmentEvidenceCard[] evidence = EvidenceAt(ppm);
            if (evidence.Length != 0)
                body += "\n\n" + ScientificEvidenceIntegration.Describe(evidence, UiText.Language);

            // StaysOpen and IsHitTestVisible = false keep the card open without it taking mouse
            // input from the plot underneath.
            peakTip = new ToolTip
            {
                PlacementTarget = Plot,
                Placement = PlacementMode.MousePoint,
                HorizontalOffset = 18,
                VerticalOffset = 12,
                StaysOpen = true,
                HasDropShadow = false,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(0),
                Content = StudioWindows.PeakCard(title, body, candidates),
                IsHitTestVisible = false
            };
            peakTip.SetResourceReference(ForegroundProperty, "InkBrush");
            // Removing before adding keeps exactly one ShowPeakCard subscription, however many
            // hovers reach this point.
            hoverTimer.Tick -= ShowPeakCard;
            hoverTimer.Tick += ShowPeakCard;
            hoverTimer.Start();
        }
        catch (Exception exception)
        {
            // Closing here also clears hoverKey, so the next hover on the same target tries again
            // instead of being skipped as a repeat.
            ClosePeakCard();
            Status.Text = UiText.T("Lectura contextual no disponible: ") +
                          UiText.TranslateDisplay(exception.Message);
        }
    }

    private void ShowPeakCard(object? sender, EventArgs e)
    {
        hoverTimer.Stop();
        // Rechecked on the tick because the mouse may have left, or a calculation may have
        // started, during the delay.
        if (peakTip != null && Plot.IsMouseOver && !busy)
        {
            peakTip.IsOpen = true;
            StudioUi.Appear(peakTip);
        }
    }
}
