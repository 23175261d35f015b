/*
 * Drives a bilingual tutorial-video window. A product filter narrows the catalogue shown in a
 * gallery, and picking an entry verifies that video's local files off the UI thread and loads the
 * verified MP4; play, seek, volume, captions and an enlarged view then control playback. State is
 * shared through fields: selected and assets describe the current video, and failure holds a short
 * code that RefreshLabels turns into the status message. The flags updatingGallery, updatingSeek
 * and seeking stop changes the code makes to its own controls from re-entering their handlers. A
 * language change rebuilds the labels and gallery and reloads the selected video, while closing
 * cancels pending verification.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Threading;
using PelbeTor.Core;

namespace PelbeTor.DesktopUi;

public sealed partial class TutorialVideosWindow : Window
{
    private readonly TutorialVideoCatalog catalog;
    private readonly ListBox gallery;
    private readonly ComboBox filter;
    private readonly MediaElement media;
    private readonly Image poster;
    private readonly TextBlock title, summary, status, captions, clock;
    private readonly TextBox transcript;
    private readonly Slider seek, volume;
    private readonly Button play, restart;
    private readonly CheckBox showCaptions;
    private readonly Expander transcriptPanel;
    private readonly DispatcherTimer timer;
    private readonly TextBlock heading, note, volumeLabel;
    private readonly Border captionOverlay;
    private readonly Button enlarge;
    private readonly Grid viewport, layout;
    private readonly DockPanel sidebar;
    private DockPanel header;
    private bool expanded;
    private WindowState previousWindowState;
    private TutorialVideoAssets? assets;
    private TutorialVideo? selected;
    private CancellationTokenSource? verification;
    /// <summary>
    /// updatingGallery and updatingSeek mark control changes made by the code itself so their
    /// handlers ignore them; seeking is true while the seek thumb is being dragged.
    /// </summary>
    private bool playing, updatingSeek, seeking, closed, updatingGallery;
    /// <summary>
    /// Incremented by each SelectVideoAsync call and on close; a verification that finishes after
    /// the number has moved on is discarded.
    /// </summary>
    private int selectionVersion;
    /// <summary>
    /// Short error code (catalog, asset, codec or narration), or null when nothing failed;
    /// RefreshLabels maps it to the status text.
    /// </summary>
    private string? failure;

    /// <summary>
    /// Any UI language other than es falls back to English for titles, captions and transcript.
    /// </summary>
    private string VideoLanguage => UiText.Language == "es" ? "es" : "en";
    private static string T(string es, string en) => UiText.Language == "es" ? es : en;
    private static TextBlock Text(double size = 13, bool bold = false) => new()
    {
        FontSize = size,
        FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        TextWrapping = TextWrapping.Wrap,
        Margin = new(0, 3, 0, 5)
    };

    public MediaElement VideoElement => media;
    public bool IsPlaying => playing;
    public string? SelectedVideoId => selected?.Id;
    public string StatusText => status.Text;
    public string TranscriptText => transcript.Text;
    public int VisibleVideoCount => gallery.Items.Count;
    public string CaptionText => captions.Text;
    public bool IsExpanded => expanded;
    /// <summary>
    /// Null while the player has no source; otherwise the narration language of the verified
    /// assets.
    /// </summary>
    public string? NarrationLanguage => media.Source is null ? null : assets?.NarrationLanguage;

    private async void LanguageChanged(object? sender, EventArgs e)
    {
        // Language events may arrive off the UI thread, so the handler reposts itself to the
        // dispatcher and returns, touching controls only on the UI thread.
        if (!Dispatcher.CheckAccess())
        {
            _ = Dispatcher.BeginInvoke(() => LanguageChanged(sender, e));
            return;
        }
        RefreshLabels();
        RefreshGallery();
        // Reselecting reloads captions, transcript and narration for the new language, starting
        // from the beginning.
        if (selected is not null)
        {
            await SelectVideoAsync(selected.Id);
        }
    }

    private void RefreshLabels()
    {
        Title = T("PelbeTor · Vídeos de uso", "PelbeTor · Use-case videos");
        heading.Text = T("Aprenda con casos de uso", "Learn through use cases");
        // Catalogue schema 2 gets the bilingual note; any other schema, or no catalogue, gets the
        // legacy note.
        note.Text = catalog?.Schema == 2
            ? T("Capturas guiadas del software, no grabaciones continuas · narración española · subtítulos y transcripción ES/EN · vídeos locales, sin reproducción automática. Cambiar idioma carga su narración desde el inicio. No cambian datos ni resultados.",
                "Guided software captures, not continuous recordings · English narration · ES/EN captions and transcript · offline videos, no autoplay. Changing language loads its narration from the start. They do not change data or results.")
            : T("Catálogo anterior: sólo narración española · subtítulos y transcripción ES/EN · capturas guiadas, no grabaciones continuas · vídeos locales, sin reproducción automática.",
                "Legacy catalogue: Spanish narration only. English audio is unavailable; no Spanish audio fallback. ES/EN transcript · guided captures, not continuous recordings · offline, no autoplay.");
        // Replacing ItemsSource clears the selection, so the index is saved and restored;
        // updatingGallery keeps FilterSelectionChanged from rebuilding the gallery mid-update.
        var selection = filter.SelectedIndex;
        updatingGallery = true;
        try { filter.ItemsSource = new[]
        {
            "PelbeTor Prime",
            "ResinAtOnce",
            T("Ambas aplicaciones", "Both applications")
        }; filter.SelectedIndex = selection; }
        finally { updatingGallery = false; }
        play.Content = playing ? T("Pausar", "Pause") : T("Reproducir", "Play");
        restart.Content = T("Volver al inicio", "Restart");
        showCaptions.Content = T("Subtítulos", "Captions");
        transcriptPanel.Header = T("Transcripción accesible", "Accessible transcript");
        volumeLabel.Text = T("Volumen", "Volume");
        enlarge.Content = expanded ? T("Volver a la galería · Esc", "Back to gallery · Esc") : T("Ampliar vídeo", "Enlarge video");
        AutomationProperties.SetName(filter, T("Filtrar por aplicación", "Filter by application"));
        AutomationProperties.SetName(gallery, T("Casos de uso", "Use cases"));
        AutomationProperties.SetName(seek, T("Posición del vídeo en segundos", "Video position in seconds"));
        AutomationProperties.SetName(volume, T("Volumen", "Volume"));
        volume.ToolTip = T("Volumen", "Volume");
        title.Text = selected?.Title[VideoLanguage] ?? T("Elija un caso de uso", "Choose a use case");
        summary.Text = selected?.Summary[VideoLanguage] ?? "";
        transcript.Text = assets?.Transcript[VideoLanguage] ?? "";
        // The first matching case wins: a failure code outranks playback, and playback outranks
        // the verified-but-idle message.
        status.Text = failure == "catalog" ? T("No se encuentra un catálogo válido. Restaure la carpeta TutorialVideos del paquete completo; no se ha descargado nada.",
            "No valid catalogue was found. Restore the TutorialVideos folder from the complete package; nothing has been downloaded.")
            : failure == "asset" ? T("El vídeo falta o no supera la comprobación SHA-256. No se reproducirá. Restaure el paquete completo.",
            "The video is missing or failed SHA-256 verification. It will not play. Restore the complete package.")
            : failure == "codec" ? T("Windows no puede reproducir este MP4. La transcripción sigue disponible. Compruebe los componentes multimedia de Windows.",
            "Windows cannot play this MP4. The transcript remains available. Check Windows media components.")
            : failure == "narration" ? T("Este catálogo anterior no contiene narración inglesa. Seleccione Español para oír la versión original o instale el paquete bilingüe completo. La transcripción sigue disponible.",
            "English narration is unavailable in this legacy catalogue. Choose Español to hear the original or install the complete bilingual package. The transcript remains available; no Spanish audio was loaded.")
            : playing ? T("Reproduciendo vídeo local · puede pausar, desplazarse o consultar la transcripción.",
            "Playing local video · pause, seek or read the transcript at any time.")
            : assets is not null ? T("Archivos locales verificados · pulse Reproducir para empezar.", "Verified local files · press Play to start.")
            : T("No se inicia ninguna reproducción al abrir esta ventana.", "Opening this window does not start playback.");
        UpdateCaption();
    }

    private void RefreshGallery()
    {
        if (catalog is null) return;
        var selectedId = selected?.Id;
        // Index 0 maps to prime and 1 to resin; index 2 (both) or no selection (-1) leaves product
        // null, which shows every video.
        string? product = filter.SelectedIndex == 0 ? "prime" : filter.SelectedIndex == 1 ? "resin" : null;
        updatingGallery = true;
        // Each entry shows the title, a newline, then the duration as m:ss (83 seconds shows
        // 1:23), or an audio-unavailable note when the catalogue has no narration for the current
        // language.
        try { gallery.ItemsSource = catalog.Videos.Where(v => product is null || v.Product == product).Select(v =>
            new Item(v, v.Title[VideoLanguage] + "\n" + (catalog.HasNarration(v, VideoLanguage)
                ? TimeSpan.FromSeconds(catalog.DurationFor(v, VideoLanguage)).ToString(@"m\:ss")
                : T("Sin audio EN", "English audio unavailable")))).ToArray();
        // Restores the highlight after the list is rebuilt; if the filter hides the selected
        // video, nothing is highlighted, and the guard keeps this from calling SelectVideoAsync
        // again.
        if (selectedId is not null)
        {
            gallery.SelectedItem = gallery.Items.OfType<Item>().FirstOrDefault(i => i.Video.Id == selectedId);
        }
        }
        finally { updatingGallery = false; }
    }

    private void CloseClicked(object sender, RoutedEventArgs e) => Close();
    private void EnlargeClicked(object sender, RoutedEventArgs e) => ToggleExpanded();
    private void WindowKeyDown(object sender, KeyEventArgs e) { if (expanded && e.Key is Key.Escape) { ToggleExpanded(); e.Handled = true; } }
    /// <summary>
    /// In the enlarged view the player gets the window height less 230 pixels, never below 250: a
    /// 1080-pixel window gives 850, and a 400-pixel one gives 250.
    /// </summary>
    private void WindowSizeChanged(object sender, SizeChangedEventArgs e) { if (expanded) viewport.Height = Math.Max(250, ActualHeight - 230); }
    private void FilterSelectionChanged(object sender, SelectionChangedEventArgs e) { if (!updatingGallery) RefreshGallery(); }
    private async void GallerySelectionChanged(object sender, SelectionChangedEventArgs e) { if (!updatingGallery && gallery.SelectedItem is Item item) await SelectVideoAsync(item.Video.Id); }
    private void PlayClicked(object sender, RoutedEventArgs e) => TogglePlayback();
    private void RestartClicked(object sender, RoutedEventArgs e) { Pause(); media.Position = TimeSpan.Zero; UpdateTime(); }
    private void VolumeChanged(object sender, RoutedPropertyChangedEventArgs<double> e) => media.Volume = volume.Value;
    private void CaptionsChecked(object sender, RoutedEventArgs e) => UpdateCaption();
    private void CaptionsUnchecked(object sender, RoutedEventArgs e) => UpdateCaption();
    /// <summary>
    /// While dragging, value changes do not seek; one seek happens on release. updatingSeek filters
    /// out the timer's own slider updates.
    /// </summary>
    private void SeekDragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e) => seeking = true;
    private void SeekDragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e) { seeking = false; Seek(); }
    private void SeekValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) { if (!updatingSeek && !seeking) Seek(); }
    private void TimerTick(object? sender, EventArgs e) => UpdateTime();
    /// <summary>
    /// The slider range follows the real media length; until media opens, Maximum keeps its earlier
    /// value.
    /// </summary>
    private void MediaOpened(object sender, RoutedEventArgs e) { if (media.NaturalDuration.HasTimeSpan) seek.Maximum = media.NaturalDuration.TimeSpan.TotalSeconds; }
    private void MediaEnded(object sender, RoutedEventArgs e) { Pause(); UpdateTime(); }
    /// <summary>
    /// On a codec failure the source is dropped and the controls are disabled, but assets stay, so
    /// the transcript remains readable.
    /// </summary>
    private void MediaFailed(object? sender, ExceptionRoutedEventArgs e) { Pause(); media.Close(); media.Source = null; poster.Visibility = Visibility.Visible; play.IsEnabled = restart.IsEnabled = seek.IsEnabled = false; failure = "codec"; RefreshLabels(); }
    /// <summary>
    /// The closed flag and the version bump make a pending SelectVideoAsync return without touching
    /// the player; unsubscribing detaches the window from the static language event.
    /// </summary>
    private void WindowClosed(object? sender, EventArgs e) { closed = true; selectionVersion++; verification?.Cancel(); verification?.Dispose(); verification = null; timer.Stop(); media.Close(); media.Source = null; UiText.LanguageChanged -= LanguageChanged; }

    private sealed record Item(TutorialVideo Video, string Display)
    {
        /// <summary>
        /// The gallery shows this text, because a list displays an item without a template through
        /// its ToString.
        /// </summary>
        public override string ToString() => Display;
    }

    public async Task SelectVideoAsync(string id)
    {
        var video = catalog?.Videos.FirstOrDefault(v => v.Id == id);
        // An unknown id, a missing catalogue or a closed window is ignored silently.
        if (closed || catalog is null || video is null) return;
        var requestedLanguage = VideoLanguage;
        // Without narration in the current language, the Spanish assets are verified so the
        // transcript can still appear, but no media is loaded and failure becomes narration.
        var narrationAvailable = catalog.HasNarration(video, requestedLanguage);
        // Bumping the version and cancelling the previous token make an earlier, slower selection
        // lose to this one.
        var version = ++selectionVersion;
        verification?.Cancel(); verification?.Dispose(); verification = new();
        var token = verification.Token;
        // RefreshGallery runs under its guard, so highlighting the entry does not re-enter this
        // method.
        Pause(); failure = null; assets = null; selected = video; RefreshGallery();
        title.Text = video.Title[VideoLanguage]; summary.Text = video.Summary[VideoLanguage]; transcript.Text = "";
        status.Text = T("Preparando narración, subtítulos y transcripción…", "Preparing narration, captions and transcript…"); captions.Text = "";
        play.IsEnabled = restart.IsEnabled = seek.IsEnabled = false;
        try
        {
            // Verification runs on the thread pool; the token lets a newer selection or closing
            // abandon it.
            var verified = await Task.Run(() => catalog.Verify(video, narrationAvailable ? requestedLanguage : "es", token), token);
            // After the await, the window may be closed or another video chosen; stale results are
            // dropped without changing any labels.
            if (closed || !IsLoaded || version != selectionVersion || !ReferenceEquals(selected, video) || token.IsCancellationRequested) return;
            assets = verified;
            failure = narrationAvailable ? null : "narration";
            if (narrationAvailable)
            {
                // Closing first releases the previous media before the new absolute path is set;
                // nothing plays until Play is pressed.
                media.Close(); media.Source = new Uri(assets.MediaPath, UriKind.Absolute);
                play.IsEnabled = restart.IsEnabled = seek.IsEnabled = true;
            }
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (FileNotFoundException) { failure = "catalog"; }
        catch (InvalidDataException) { failure = "asset"; }
        catch (UnauthorizedAccessException) { failure = "asset"; }
        catch (IOException) { failure = "asset"; }
        catch (NotSupportedException) { failure = "asset"; }
        catch (System.Text.Json.JsonException) { failure = "catalog"; }
        catch (ArgumentException) { failure = "catalog"; }
        catch (ObjectDisposedException) { return; }
        catch (InvalidOperationException) { return; }
        finally { if (verification is not null && verification.Token == token) { verification.Dispose(); verification = null; } }
        RefreshLabels();
    }

    public void TogglePlayback()
    {
        if (!play.IsEnabled || assets is null || media.Source is null) return;
        if (playing) { Pause(); return; }
        // Within 0.1 s of the end, playback restarts from zero: with Maximum 95, a position of
        // 94.95 rewinds.
        if (media.Position.TotalSeconds >= seek.Maximum - .1) media.Position = TimeSpan.Zero;
        media.Play(); playing = true; poster.Visibility = Visibility.Collapsed; timer.Start(); RefreshLabels();
    }

    public void ToggleExpanded()
    {
        expanded = !expanded;
        // The prior state is saved only on entering, so leaving restores it instead of forcing
        // Normal.
        if (expanded) previousWindowState = WindowState;
        var v = expanded ? Visibility.Collapsed : Visibility.Visible;
        header.Visibility = note.Visibility = sidebar.Visibility = title.Visibility = summary.Visibility = status.Visibility = transcriptPanel.Visibility = v;
        // A zero-width first column hides the gallery column and gives the viewport the whole row;
        // 270 is its width in gallery view.
        layout.ColumnDefinitions[0].Width = expanded ? new GridLength(0) : new GridLength(270);
        if (expanded) { WindowState = WindowState.Maximized; viewport.Height = Math.Max(250, ActualHeight - 230); }
        else { WindowState = previousWindowState; viewport.Height = 390; }
        // Updates the enlarge button text for the new mode.
        RefreshLabels();
    }

    public void Pause()
    {
        media.Pause(); playing = false; timer.Stop(); play.Content = T("Reproducir", "Play");
        // A failure message stays visible; only a verified state without failure gets the paused
        // text.
        if (assets is not null && failure is null) status.Text = T("En pausa · archivos locales verificados.", "Paused · verified local files.");
    }
    private void Seek()
    {
        if (!seek.IsEnabled || media.Source == null) return;
        media.Position = TimeSpan.FromSeconds(seek.Value); UpdateCaption();
    }
    private void UpdateTime()
    {
        var current = Math.Max(0, media.Position.TotalSeconds);
        // updatingSeek marks this write so SeekValueChanged does not seek back to the value just
        // read; the clamp keeps the value inside the slider range.
        if (!seeking) { updatingSeek = true; seek.Value = Math.Min(seek.Maximum, current); updatingSeek = false; }
        // Example: 65 s into a 95 s video shows 1:05 / 1:35.
        clock.Text = TimeSpan.FromSeconds(current).ToString(@"m\:ss") + " / " + TimeSpan.FromSeconds(seek.Maximum).ToString(@"m\:ss");
        UpdateCaption();
    }
    private void UpdateCaption()
    {
        captions.Visibility = showCaptions.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        var time = media.Position.TotalSeconds;
        // A cue shows while Start <= time < End, so a cue from 2 to 5 s disappears at exactly 5 s;
        // overlapping cues are stacked on separate lines.
        captions.Text = assets == null || failure == "narration" ? "" : string.Join("\n", assets.Captions[VideoLanguage].Where(c => c.Start <= time && time < c.End).Select(c => c.Text));
        // The overlay is hidden whenever no cue is active, even with captions turned on.
        captionOverlay.Visibility = showCaptions.IsChecked == true && captions.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }
}
