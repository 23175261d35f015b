/*
 * Runs one "Calculate D" request for the window. It first validates temperature, optional
 * viscosity, structure text and solvent, then takes a unique catalogue entry or asks the geometry
 * engine for descriptors, and finally has the catalogue model predict D. Each run owns a fresh
 * CancellationTokenSource held in pending, and starting a new run cancels the one before it.
 * Result and status texts are kept as delegates (renderResult, outcome) and evaluated into the
 * result and status controls.
 */
using System.Text.Json;
using System.Windows.Controls;
using PelbeTor.Core;

namespace PelbeTor.DesktopUi;

/// <summary>
/// The "Calculate D" job of PelbeTor.Continuum's StructureDiffusionWindow, which its other piece calls. It takes
/// the same path as the local server's predict-structure endpoint: a unique catalogue entry is
/// used with its archived descriptors; any other structure gets its descriptors from the geometry
/// engine (StructureDiffusionPython, mode "predict"); then the catalogue's model predicts D.
/// </summary>
public sealed partial class StructureDiffusionWindow
{
    private async Task Calculate()
    {
        // With no catalogue loaded the method returns at once, leaving status, result and any
        // running calculation untouched.
        if (catalog is null) return;
        double kelvin;
        double? viscosityMpaS = null;
        string input;
        // No selection, or an item whose Tag is not a string, falls back to "auto".
        string mode = model.SelectedItem is ComboBoxItem { Tag: string tag } ? tag : "auto";
        DiffusionSolvent solvent;
        // Validation failures return before a token source is created, so a calculation already
        // running is neither cancelled nor disturbed.
        try
        {
            kelvin = Positive(temperature.Text, T("la temperatura", "the temperature"));
            if (!string.IsNullOrWhiteSpace(viscosity.Text)) viscosityMpaS = Positive(viscosity.Text, T("la viscosidad", "the viscosity"));
            // In SMILES mode the trimmed text is used; otherwise the selected compound's SMILES is
            // used, and no selection gives an empty string that the next check rejects.
            input = fromSmiles.IsChecked == true ? smiles.Text.Trim() : (compounds.SelectedItem as DiffusionCompound)?.Smiles ?? "";
            if (input.Length == 0)
                throw new ArgumentException(fromSmiles.IsChecked == true
                    ? T("Introduce una estructura de SMILES.", "Enter a SMILES structure.")
                    : T("Seleccione un compuesto del catálogo.", "Select a catalogue compound."));
            solvent = solvents.SelectedItem as DiffusionSolvent ?? throw new ArgumentException(T("Seleccione un disolvente.", "Select a solvent."));
        }
        catch (ArgumentException ex)
        {
            outcome = () => ex.Message; status.Text = ex.Message; result.Clear();
            return;
        }

        // The new source is stored in pending before the old one is cancelled. The cancelled run's
        // handlers then fail the ReferenceEquals check and leave the buttons and status to this
        // run.
        var previous = pending;
        var request = new CancellationTokenSource();
        pending = request;
        previous?.Cancel();
        predict.IsEnabled = false; cancel.IsEnabled = true;
        renderResult = null; result.Clear();
        outcome = () => T("Calculando los descriptores 3D…", "Calculating 3D descriptors…");
        status.Text = outcome();
        try
        {
            var compound = fromSmiles.IsChecked == true ? catalog.FindUniqueStructure(input) : compounds.SelectedItem as DiffusionCompound;
            bool archived = compound is not null;
            string[] warnings = [];
            if (compound is null)
            {
                var engine = await StructureDiffusionPython.PredictAsync(new { mode = "predict", smiles = input }, request.Token);
                var canonical = engine.GetProperty("smiles").GetString()!;
                // The engine's canonical SMILES is looked up again, so a differently written form
                // of a catalogue structure can still use archived descriptors.
                compound = catalog.FindUniqueStructure(canonical);
                archived = compound is not null;
                if (engine.TryGetProperty("warnings", out var warningElement))
                    warnings = JsonSerializer.Deserialize<string[]>(warningElement) ?? [];
                if (catalog.HasAmbiguousStructure(canonical))
                    warnings = [.. warnings, "Ambiguous archived identity; using freshly computed descriptors, not a library assignment."];
                // A compound is built from the engine's descriptors only when neither lookup found
                // a unique entry.
                compound ??= new DiffusionCompound { Name = canonical, Smiles = canonical, Source = engine.GetProperty("source").GetString()!,
                    HullVolumeA3 = engine.GetProperty("hullVolumeA3").GetDouble(), PerrinFactor = engine.GetProperty("perrinFactor").GetDouble(),
                    DonorCount = engine.GetProperty("donorCount").GetInt32() };
            }
            // catalog.Predict takes no token, so a cancellation that arrived during the engine
            // call is honoured here.
            request.Token.ThrowIfCancellationRequested();
            var value = catalog.Predict(compound, solvent, kelvin, viscosityMpaS, mode);
            var name = compound.Name;
            renderResult = () => string.Join(Environment.NewLine, new[]
            {
                $"D = {N(value.DM2S, "0.####E+00")} m²/s  ·  {name}",
                T("Modelo", "Model") + ": " + ModelDescription(value.Mode),
                T("Viscosidad", "Viscosity") + $": {N(value.ViscosityMpaS)} mPa·s ({ViscosityDescription(value.ViscositySource)})",
                T("Volumen de la envolvente", "Hull volume") + $": {N(value.HullVolumeA3)} Å³ · " + T("factor de Perrin", "Perrin factor") + $": {N(value.PerrinFactor)} · " + T("donadores", "donors") + $": {value.DonorCount}",
                T("Radio equivalente", "Equivalent radius") + $": {N(value.EquivalentRadiusA)} Å · " + T("volumen hidrodinámico", "hydrodynamic volume") + $": {N(value.HydrodynamicVolumeA3)} Å³",
                archived ? T("Descriptores archivados del catálogo.", "Archived catalogue descriptors.") : T("Descriptores calculados para esta estructura.", "Descriptors computed for this structure.")
            }.Concat(warnings.Select(GeometryWarning)));
            result.Text = renderResult();
            outcome = null; status.Text = "";
        }
        catch (OperationCanceledException) when (request.IsCancellationRequested)
        {
            // The cancellation message is shown only if no newer run has replaced this one.
            if (ReferenceEquals(pending, request)) { outcome = () => T("Cálculo cancelado.", "Calculation cancelled."); status.Text = outcome(); }
        }
        catch (Exception ex) when (ex is StructurePredictionException or StructureDiffusionException or FileNotFoundException or JsonException or KeyNotFoundException or InvalidOperationException)
        {
            outcome = () => T("No se pudo calcular D: ", "Could not calculate D: ") + ex.Message;
            status.Text = outcome();
        }
        finally
        {
            // Only the current run restores the buttons. Each run disposes its own source, whether
            // it finished, failed or was superseded.
            if (ReferenceEquals(pending, request)) { pending = null; predict.IsEnabled = true; cancel.IsEnabled = false; }
            request.Dispose();
        }
    }
}
