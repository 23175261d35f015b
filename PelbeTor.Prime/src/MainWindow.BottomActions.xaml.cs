/*
 * Handles the main window's bottom action buttons and a recovery save. Instrument_Click opens the
 * instrument dialog and first honours a request for the probe library or encoding import.
 * Otherwise it either stores the probe settings alone or, for a calibration preview whose mode is
 * not None, runs a background job. That job derives a new study, archives the prior session to a
 * uniquely named JSON file, and then installs the new study, settings and options.
 * SaveForAccessRecoveryAsync refuses while busy or with no study, then validates and writes a
 * snapshot that includes the working editor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using PelbeTor.Core;
using PelbeTor.DesktopUi;
using Microsoft.Win32;

namespace PelbeTor.Prime.App;

public partial class MainWindow
{
    private async void Instrument_Click(object? sender, RoutedEventArgs e)
    {
        if (busy)
            return;
        if (session.Study == null)
        {
            Status.Text = "Abra una adquisición antes de configurar su sonda y calibración.";
            return;
        }

        var window = new InstrumentWindow(this, Study, session.Instrument, selected);
        bool? result = window.ShowDialog();
        // These redirects are checked before the dialog result, so a library or encoding request
        // wins whatever ShowDialog returned.
        if (window.ProbeLibraryRequested)
        {
            ProbeLibrary_Click(sender, e);
            return;
        }
        if (window.ImportEncoding)
        {
            Encoding_Click(sender, e);
            return;
        }
        if (!result.GetValueOrDefault())
            return;

        GradientCalibrationPreview? preview = window.Preview;
        // The pattern matches only when preview, Record and Request are all non-null and Mode is
        // not None. Every other case takes the else branch, which saves the probe settings without
        // touching b.
        if (preview?.Record?.Request is { Mode: not GradientCalibrationMode.None })
            await Work("Archivando el estado anterior y comprobando la calibración…", async (ct, _) =>
            {
                PrimeMapOptions options = ReadOptions(true, null);
                PrimeStudy prior = Study!;
                PrimeStudy derived = await Task.Run(() => InstrumentConfiguration.Apply(prior, preview), ct);
                // The folder name is "calibration_", the local time to the second, and the first
                // six hex digits of a new GUID. Two calibrations in the same second therefore land
                // in different folders.
                string archive = Path.Combine(resultsRoot,
                    "calibration_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" +
                    Guid.NewGuid().ToString("N")[..6], "before.prime.json");
                // The prior session is written before any state changes. The cancellation check
                // after it means a cancel at this point leaves the archive on disk but the study
                // and options unchanged.
                await PrimeJson.SaveAsync(archive, session, ct);
                ct.ThrowIfCancellationRequested();
                // EncodingAndDisplay turns off internal references in the options about to be
                // installed, not in the ones currently active.
                if (preview.Record.Request.Mode == GradientCalibrationMode.EncodingAndDisplay)
                    options.Calibration.UseInternalReferences = false;

                // The study, settings and options are replaced first, so SyncOptionControls then
                // shows the new options.
                SetStudy(derived);
                session.Instrument = window.Settings;
                session.Options = options;
                SyncOptionControls();
                ResultText.Text = UiText.T("Nueva b aplicada a copia derivada. Recalcule el mapa y las regiones. Estado anterior archivado en:\n") + archive;
            }, true);
        else
        {
            session.Instrument = window.Settings;
            Status.Text = "Configuración de sonda guardada en este proyecto. No cambia b ni resultados.";
        }

        // Runs after both branches, so the encoding text and advice refresh whether or not a
        // calibration was applied.
        EncodingInfo.Text = Study.EncodingEvidence;
        RefreshAdvice();
    }

    private void Algorithms_Click(object? sender, RoutedEventArgs e)
    {
        Safe(() => StudioWindows.Algorithms(this, session).ShowDialog());
    }

    private void Examples_Click(object? sender, RoutedEventArgs e)
    {
        Safe(() => StudioWindows.Examples(this, null).ShowDialog());
    }

    private void Motion_Click(object? sender, RoutedEventArgs e)
    {
        // IsChecked is nullable; comparing with true turns an indeterminate state into false.
        StudioUi.Motion = Motion.IsChecked == true;
        SavePreferences();
    }

    private void Support_Click(object? sender, RoutedEventArgs e)
    {
        DesktopAccessHost.Current?.ShowSupport();
    }

    /// <summary>
    /// Busy or empty states throw with a message for the caller. False is returned only when the
    /// user dismisses the save dialog.
    /// </summary>
    internal async Task<bool> SaveForAccessRecoveryAsync(Window owner)
    {
        if (busy)
            throw new InvalidOperationException(
                "El cálculo sigue en curso. Espere a que termine para guardar; no se ha cancelado.");
        if (session.Study is null)
            throw new InvalidOperationException("No hay una sesión cargada que guardar.");

        var save = new SaveFileDialog
        {
            Title = "Guardar copia de recuperación",
            Filter = "Proyecto Prime|*.prime.json",
            FileName = "recuperacion.prime.json",
            OverwritePrompt = true
        };
        if (!Dialogs.Show(save, owner).GetValueOrDefault())
            return false;

        var snapshot = WorkingSnapshot();
        // The editor state is attached to the session before validation, so the checked archive is
        // the one written.
        snapshot.Session.WorkingEditor = snapshot.Editor;
        PrimeArchiveValidation.ValidateArchive(snapshot.Session);
        await PrimeJson.SaveAsync(save.FileName, snapshot.Session, CancellationToken.None);
        return true;
    }
}
