/*
 * Nested helpers for the workspace view model. A JSON converter writes a spectrum as a copy
 * holding only its name, source path, acquisition, gradient percent and inclusion flag, and reads
 * one back in full. A progress relay passes each import progress value to an optional observer and
 * then to the UI sink. Records pair a workspace state with a signature and label, and hold one
 * mass signal summary line, while a disposable scope runs a completion action at most once.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Windows;
using Microsoft.Win32;
using PelbeTor.Core;
using PelbeTor.Core.Analysis;
using PelbeTor.Core.IO;
using PelbeTor.Core.Storage;
using PelbeTor.Desktop.Infrastructure;

namespace PelbeTor.Desktop;

public sealed partial class WorkspaceViewModel : ObservableObject
{
    private sealed class MetadataSpectrumConverter : JsonConverter<Spectrum>
    {
        /// <summary>
        /// Reads with the shared store options, not the options passed in.
        /// </summary>
        public override Spectrum Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options) => JsonSerializer.Deserialize<Spectrum>(ref reader, JsonFileStore.SerializerOptions)!;
        /// <summary>
        /// Members not copied here keep their Spectrum defaults in the written copy, so only these
        /// five values carry over.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, Spectrum spectrum, JsonSerializerOptions options) => JsonSerializer.Serialize(
            writer,
            new Spectrum { Name = spectrum.Name, SourcePath = spectrum.SourcePath, Acquisition = spectrum.Acquisition, GradientPercent = spectrum.GradientPercent, Included = spectrum.Included },
            JsonFileStore.SerializerOptions);
    }
    private sealed class ImportProgressForwarder(System.IProgress<BrukerImportProgress> ui, System.IProgress<BrukerImportProgress>? observer) : System.IProgress<BrukerImportProgress>
    {
        public void Report(BrukerImportProgress value)
        {
            // When an observer is given, it sees each value before the UI sink does.
            observer?.Report(value);
            ui.Report(value);
        }
    }

    // The other part (WorkspaceViewModel.MolecularZones.cs) is the positional declaration; these properties
    // take its parameters of the same names.
    private sealed partial record InspectionRequest
    {
        public string Signature { get; init; } = Signature;
        public double PlotScale { get; init; } = PlotScale;
        public double Normalization { get; init; } = Normalization;
        public string AxisEvidence { get; init; } = AxisEvidence;
        public OverlapAnalysisInput Input { get; init; } = Input;
    }
    private sealed record HistoryEntry(WorkspaceState State, string Signature, string Label);
    public sealed record MassSignalSummary(string Name, string Value, string Model, bool Selected, double RelativeMass);
    private sealed class Scope(Action complete) : IDisposable
    {
        private Action? action = complete;

        /// <summary>
        /// Exchange swaps in null atomically, so a second or concurrent Dispose gets null back and
        /// the action runs only once.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref action, null)?.Invoke();
    }
}
