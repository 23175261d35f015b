using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using PelbeTor.Core;
using PelbeTor.DesktopServices;

namespace PelbeTor.DesktopUi;

/// <summary>
/// Reviews the probe library for the open acquisition: the personal catalogue and, when allowed,
/// the synchronized cloud profiles, ranked by how specifically they match the acquired probe
/// (<see cref="ProbeLibraryAdapter.ProposalScore"/>; excluded profiles are not offered). A chosen
/// profile becomes a reviewed draft calibration only through <see cref="ProbeLibraryAdapter.CreateDraft"/>
/// with documented evidence, and reaches the study only through the owner's apply callback.
/// Without acquisitions or without a callback the window only lists.
/// </summary>
public sealed class ProbeLibraryWindow : Window
{
    /// <summary>
    /// Envelope is null for local profiles. Score comes from ProposalScore, and only non-negative
    /// scores reach the list.
    /// </summary>
    sealed record Candidate(JsonElement Profile, string Origin, ProbeCloudEnvelope? Envelope, int Score)
    {
        /// <summary>
        /// The list shows items through ToString, so a profile without name, probeFamily or nucleus
        /// throws from GetProperty when it is displayed.
        /// </summary>
        public override string ToString() =>
            $"{Profile.GetProperty("name").GetString()} · {Profile.GetProperty("probeFamily").GetString()} · {Profile.GetProperty("nucleus").GetString()} · {Origin} · {Score}";
    }

    readonly ListBox profiles = new() { MinHeight = 180, Margin = new Thickness(0, 4, 0, 8) };
    readonly TextBox evidence = new() { AcceptsReturn = true, MinHeight = 70, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 8) };
    readonly TextBox temperature = new() { Margin = new Thickness(0, 4, 0, 8) };
    readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };

    /// <summary>
    /// Only acquisitions[0] is described in the header. All acquisitions are used for scoring and
    /// passed to CreateDraft.
    /// </summary>
    public ProbeLibraryWindow(Window owner, string product, IReadOnlyList<CalibrationProfile> applied, IReadOnlyList<NumericExperimentInfo> acquisitions,
        Func<CalibrationProfile, CancellationToken, Task>? apply, double? referenceTemperatureK = null, string? reviewEvidence = null, bool includeCloud = true)
    {
        Owner = owner;
        Title = product + L(" · biblioteca de sondas", " · probe library");
        Width = 820; Height = 720; MinWidth = 560; MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ScientificWorkflowTheme.Set(this, ScientificWorkflowTheme.IsDark(owner));
        DesktopUiLocalization.SetSkip(this, true);
        var body = new StackPanel { Margin = new Thickness(18) };
        Content = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        body.Children.Add(new TextBlock { TextWrapping = TextWrapping.Wrap, Text = applied.Count == 0
            ? L("Sin calibración de biblioteca aplicada a este estudio.", "No library calibration applied to this study.")
            : L("Aplicada: ", "Applied: ") + string.Join("; ", applied.Select(p => $"{p.Name} · {p.ProbeName} · {p.ProbeLibrary?.Origin}")) });
        body.Children.Add(new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0), Text = acquisitions.Count == 0
            ? L("Sin adquisición verificada abierta: los perfiles se listan sin proponer ninguno.", "No verified acquisition open: profiles are listed without proposing any.")
            : L($"Sonda adquirida: {acquisitions[0].ProbeHeader} · {acquisitions[0].ObservedNucleus} · {acquisitions[0].PulseProgram}", $"Acquired probe: {acquisitions[0].ProbeHeader} · {acquisitions[0].ObservedNucleus} · {acquisitions[0].PulseProgram}") });
        body.Children.Add(profiles);
        body.Children.Add(new TextBlock { Text = L("Evidencia de la revisión (identidad, unidades y condiciones)", "Review evidence (identity, units and conditions)") });
        evidence.Text = reviewEvidence ?? "";
        body.Children.Add(evidence);
        body.Children.Add(new TextBlock { Text = L("Temperatura de referencia documentada (K), para perfiles de referencia", "Documented reference temperature (K), for reference profiles") });
        // This uses the invariant culture to match the invariant parse in the apply handler, so
        // 298.15 stays "298.15" under any UI culture.
        temperature.Text = referenceTemperatureK?.ToString("G6", System.Globalization.CultureInfo.InvariantCulture) ?? "";
        body.Children.Add(temperature);
        var actions = new WrapPanel();
        // Without a callback or an acquisition there is no apply button, which leaves the window
        // list-only.
        if (apply is not null && acquisitions.Count > 0)
        {
            var applyButton = new Button { Content = L("Aplicar como revisión derivada", "Apply as derived revision"), Padding = new Thickness(10, 5, 10, 5), Margin = new Thickness(0, 0, 8, 0) };
            applyButton.Click += async (_, _) =>
            {
                // The button stays disabled for the whole await so one click cannot apply twice.
                // The finally block re-enables it even after an error.
                applyButton.IsEnabled = false;
                try
                {
                    if (profiles.SelectedItem is not Candidate chosen) throw new InvalidOperationException(L("Elija un perfil.", "Choose a profile."));
                    // A blank field means no reference temperature. Text that does not parse
                    // throws FormatException, which the catch shows in status like every other
                    // failure here.
                    double? reference = string.IsNullOrWhiteSpace(temperature.Text) ? null
                        : double.Parse(temperature.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
                    var draft = ProbeLibraryAdapter.CreateDraft(chosen.Profile, Provenance(chosen), acquisitions, reference, evidence.Text);
                    // CancellationToken.None means closing the window does not cancel an apply
                    // that has already started.
                    await apply(draft, CancellationToken.None);
                    status.Text = L("Calibración aplicada como revisión derivada.", "Calibration applied as a derived revision.");
                }
                catch (Exception error) { status.Text = UiText.TranslateDisplay(error.Message); }
                finally { applyButton.IsEnabled = true; }
            };
            actions.Children.Add(applyButton);
        }
        var close = new Button { Content = L("Cerrar", "Close"), IsCancel = true, Padding = new Thickness(10, 5, 10, 5) };
        close.Click += (_, _) => Close();
        actions.Children.Add(close);
        body.Children.Add(actions);
        body.Children.Add(status);
        Load(acquisitions, includeCloud);
    }

    void Load(IReadOnlyList<NumericExperimentInfo> acquisitions, bool includeCloud)
    {
        var found = new List<Candidate>();
        // Only these read failures are caught. They leave a message in status, and the cloud
        // profiles are still listed.
        try { found.AddRange(new ProbeLibraryLocalStore().Load().Select(p => new Candidate(p, "local", null, ProbeLibraryAdapter.ProposalScore(p, acquisitions)))); }
        catch (Exception error) when (error is IOException or InvalidDataException or JsonException or UnauthorizedAccessException) { status.Text = error.Message; }
        // Cloud profiles are normalized before scoring, and Provenance later hashes that
        // normalized element.
        if (includeCloud && ProbeLibraryRuntime.Shared.Cache is { } cache)
            found.AddRange(cache.Profiles.Select(e => { var p = ProbeCloudProfiles.Normalize(e.Profile); return new Candidate(p, "cloud", e, ProbeLibraryAdapter.ProposalScore(p, acquisitions)); }));
        // Excluded profiles (score −1) are not offered; the rest are ordered from the most specific match.
        foreach (var candidate in found.Where(c => c.Score >= 0).OrderByDescending(c => c.Score)) profiles.Items.Add(candidate);
        // Preselection needs an acquisition and a top score above zero. A best match scoring 0 is
        // listed but not chosen.
        if (profiles.Items.Count > 0 && acquisitions.Count > 0 && ((Candidate)profiles.Items[0]).Score > 0) profiles.SelectedIndex = 0;
        // This overwrites any local-store error message written above.
        if (profiles.Items.Count == 0) status.Text = L("No hay perfiles compatibles en la biblioteca.", "No compatible profiles in the library.");
    }

    /// <summary>
    /// Hashes are taken over the canonical JSON of the profile and of any reference measurement.
    /// Local profiles fall back to the profile's own id and leave the cloud fields null.
    /// SynchronizedUtc is read from the shared cache when the draft is made, not when the list was
    /// filled.
    /// </summary>
    static ProbeLibrarySnapshot Provenance(Candidate chosen)
    {
        var canonical = ProbeCloudProfiles.CanonicalJson(chosen.Profile);
        var measurement = chosen.Envelope?.ReferenceMeasurement is { } m ? ProbeCloudProfiles.CanonicalJson(m) : null;
        return new ProbeLibrarySnapshot
        {
            Origin = chosen.Origin, SourceProfileId = chosen.Envelope?.SourceProfileId ?? chosen.Profile.GetProperty("id").GetString() ?? "",
            ProfileCanonicalJson = canonical, ProfileSha256 = ProbeLibrarySnapshot.Sha(canonical),
            ReferenceMeasurementJson = measurement, ReferenceMeasurementSha256 = measurement is null ? null : ProbeLibrarySnapshot.Sha(measurement),
            OwnerId = chosen.Envelope?.OwnerId, OwnerName = chosen.Envelope?.OwnerName, CloudId = chosen.Envelope?.CloudId, CloudRevision = chosen.Envelope?.Revision,
            Access = chosen.Envelope?.Access, SynchronizedUtc = chosen.Envelope is null ? null : ProbeLibraryRuntime.Shared.Cache?.LastSyncUtc,
        };
    }

    /// <summary>
    /// Spanish is used only when Language is exactly "es"; any other value gets English.
    /// </summary>
    static string L(string es, string en) => UiText.Language == "es" ? es : en;
}
