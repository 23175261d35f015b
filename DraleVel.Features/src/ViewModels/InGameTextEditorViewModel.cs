/*
 * Backs the text editor page, working directly on the ROM bytes and project data of the shell's
 * current session. The user picks a context, then an entry in that context's list. Each change of
 * context or entry first flushes the pending edit without prompting, then reloads the list, text,
 * pointer and free-byte count from the ROM. Programmatic loads run inside a depth-counted guard,
 * so only user changes mark the page dirty or enable Change Pointer. The Update, pointer, slot,
 * label and Find commands act on the selected slot, and OnCommit flushes the last edit before
 * saving the ROM and project data.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraleVel.Models;
using DraleVel.Services;
using DraleVel.Types;

namespace DraleVel.ViewModels;

// Edits the game's many small text blocks. One context at a time; a list of that context's
// entries; edit the selected entry's text. A context without a pointer table is a single
// fixed region, so it builds no list and the slot-management buttons are hidden.
public partial class InGameTextEditorViewModel : EditorPageViewModelBase
{
    /// <summary>
    /// Starts empty so that CurrentDefinition stays null when construction stops on an error.
    /// </summary>
    private readonly IReadOnlyList<InGameTextContextDefinition> _contexts = Array.Empty<InGameTextContextDefinition>();
    private readonly byte[]? _rom;
    private readonly ProjectData? _data;
    /// <summary>
    /// Set only by user edits outside a load, and cleared by every path of CommitCurrentEdit except
    /// a failed interactive write or a pending confirmation.
    /// </summary>
    private bool _isDirty;
    /// <summary>
    /// A counter rather than a flag because loads nest: LoadContext sets SelectedTextIndex, which
    /// runs LoadSelectedText. The inner decrement then leaves the outer guard in place.
    /// </summary>
    private int _loadGuardDepth;
    private bool IsLoading => _loadGuardDepth > 0;

    public override string DisplayName => "Text";
    public string ErrorMessage { get; } = string.Empty;
    /// <summary>
    /// Set only in the constructor, together with ErrorMessage.
    /// </summary>
    public bool HasError { get; }

    public ObservableCollection<string> ContextNames { get; } = new();

    /// <summary>
    /// -1 means no context. Assigning it runs the generated Changing hook, which commits, and then
    /// the Changed hook, which calls LoadContext.
    /// </summary>
    [ObservableProperty] private int _selectedContextIndex = -1;

    private InGameTextContextDefinition? CurrentDefinition =>
        SelectedContextIndex >= 0 && SelectedContextIndex < _contexts.Count ? _contexts[SelectedContextIndex] : null;

    public bool IsMultilineEdit => CurrentDefinition?.IsMultilineEdit == true;
    /// <summary>
    /// Defaults to true when no context is selected, while ShowFind treats the same case as false.
    /// </summary>
    public bool HasPointerTable => CurrentDefinition?.HasPointerTable ?? true;
    public bool ShowStoryControls => CurrentDefinition?.Context == InGameTextContext.Story;
    public bool ShowDialogueLabelButton => CurrentDefinition?.Context == InGameTextContext.Dialogue;
    // The Credits page editor replaces the flat-list + Update pane for that context alone;
    // every other context keeps the flat-list + Update layout.
    public bool ShowRunEditor => CurrentDefinition?.HasRunStructure == true;
    /// <summary>
    /// Enemies and Story are the two screen-text contexts.
    /// </summary>
    public bool IsScreenTextEdit => CurrentDefinition?.Context is InGameTextContext.Enemies or InGameTextContext.Story;
    // Two distinct multiline variants: the plain multiline editor, and the screen editor for
    // the screen-text contexts.
    public bool ShowSingleLineEditor => !IsMultilineEdit && !ShowRunEditor;
    /// <summary>
    /// This property and ShowScreenEditor split multiline contexts outside the run editor. A
    /// multiline Story context gets the screen editor; a multiline context that is not a
    /// screen-text context gets this one.
    /// </summary>
    public bool ShowMultilineEditor => IsMultilineEdit && !ShowRunEditor && !IsScreenTextEdit;
    public bool ShowScreenEditor => IsMultilineEdit && !ShowRunEditor && IsScreenTextEdit;
    public bool ShowDteToggle => !ShowRunEditor;
    // Removing a slot, Change Pointer, and New Slot assume a flat fixed-stride pointer table.
    // The Credits page editor has its own page structure, so they are unavailable there too.
    public bool ShowSlotManagement => HasPointerTable && !ShowRunEditor;
    // Find searches this context's flat fixed-stride entry list, so it's available exactly
    // where those buttons are.
    public bool ShowFind => (CurrentDefinition?.HasPointerTable ?? false) && !ShowRunEditor;

    /// <summary>
    /// The attributes re-raise CanNewSlot and KabDisplay whenever the free-byte count is reassigned
    /// by a load or commit.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanNewSlot))] [NotifyPropertyChangedFor(nameof(KabDisplay))] private int _kabFreeBytes;
    /// <summary>
    /// Requires at least one free byte, the same minimum that NewSlot checks.
    /// </summary>
    public bool CanNewSlot => ShowSlotManagement && KabFreeBytes > 0;
    public string KabDisplay => $"{KabFreeBytes} byte(s) free";

    // Nothing to edit when a context's pointer table has zero slots (e.g. Battle Enemies in a
    // ROM with no extra enemies) - the text box is then hidden/disabled.
    public bool HasSelectedText =>
        CurrentDefinition is { HasPointerTable: false } || (SelectedTextIndex >= 0 && SelectedTextIndex < TextEntries.Count);

    // The context name and the 1-based slot number; dialogue entries add their label.
    public string ListIndexDisplay
    {
        get
        {
            // Also covers no selected context, because the null-conditional comparison is then not
            // true.
            if (CurrentDefinition?.HasPointerTable != true || SelectedTextIndex < 0)
            {
                return "No selection";
            }

            if (CurrentDefinition.Context == InGameTextContext.Dialogue)
            {
                // For example, index 4 shows "# 5" followed by the label from GetDialogueLabel(4).
                return $"{CurrentDefinition.DisplayName} # {SelectedTextIndex + 1} ({GetDialogueLabel(SelectedTextIndex)})";
            }

            return $"{CurrentDefinition.DisplayName} # {SelectedTextIndex + 1}";
        }
    }

    // Rendering convention only: the stored bytes and the pointer table never change.
    public bool ViewDte
    {
        // Reads the per-context setting, falling back to the context's own default.
        get => CurrentDefinition is { } def && GetViewDte(def.Context);
        set
        {
            // Exits when the value is unchanged, so a binding that re-sets the same value triggers
            // no commit or reload.
            if (_data is null || CurrentDefinition is not { } def || GetViewDte(def.Context) == value)
            {
                return;
            }

            if (_rom is not null)
            {
                // Commits before the setting changes, so the pending text is stored under the
                // convention it was typed in.
                CommitCurrentEdit(false);
            }

            _data.EditorSettings.SetBool("text", def.Context.DteSettingKey(), value);
            // Re-read and re-display under the new convention; the raw bytes are untouched.
            var index = SelectedTextIndex;
            OnPropertyChanged(nameof(ViewDte));
            RebuildTextEntries(SelectedContextIndex);
            LoadSelectedText();
            SelectedTextIndex = index;
        }
    }

    /// <summary>
    /// With no project data, the context default applies.
    /// </summary>
    private bool GetViewDte(InGameTextContext context) =>
        _data?.EditorSettings.GetBool("text", context.DteSettingKey(), context.DefaultViewDte())
        ?? context.DefaultViewDte();

    protected override string SettingsEditorName => "text";

    /// <summary>
    /// Flushes the pending text before the settings dialog opens, because a settings change reloads
    /// the context and would overwrite the text box.
    /// </summary>
    protected override void OnEditorSettingsOpening()
    {
        if (_rom is not null)
        {
            CommitCurrentEdit(false);
        }
    }

    /// <summary>
    /// Reloads the whole context under the new settings, such as preview length or DTE. The
    /// previous index is restored only if the rebuilt list still has that many entries.
    /// </summary>
    protected override void OnEditorSettingsChanged()
    {
        var index = SelectedTextIndex;
        LoadContext(SelectedContextIndex);
        if (index < TextEntries.Count)
        {
            SelectedTextIndex = index;
        }
    }

    /// <summary>
    /// Index-aligned with the pointer-table slots; SelectedTextIndex indexes this list.
    /// </summary>
    public ObservableCollection<string> TextEntries { get; } = new();

    /// <summary>
    /// Filled only for run-structured contexts, one row per run on the selected page.
    /// </summary>
    public ObservableCollection<CreditRunRowViewModel> CreditRunRows { get; } = new();

    [ObservableProperty] private int _selectedTextIndex = -1;
    [ObservableProperty] private string _editText = "";
    /// <summary>
    /// Holds the resolved ROM offset as hex digits with no prefix.
    /// </summary>
    [ObservableProperty] private string _pointerText = "";
    /// <summary>
    /// Set true by a user edit of PointerText, and reset to false by each load.
    /// </summary>
    [ObservableProperty] private bool _isChangePointerEnabled;
    public RenamePromptViewModel DialogueLabelPrompt { get; } = new();
    [ObservableProperty] private string _findTerm = "";
    public ConfirmPromptViewModel ConfirmPrompt { get; } = new();

    /// <summary>
    /// Assigning SelectedContextIndex = 0 runs LoadContext(0) through the generated change hook, so
    /// the first context is shown on open.
    /// </summary>
    public InGameTextEditorViewModel(ShellViewModel shell) : base(shell)
    {
        // Either no session or an empty ROM. Every ROM-dependent member then sees null _rom/_data
        // and does nothing.
        if (Shell.CurrentSession?.Project.Rom is not { Length: > 0 } rom)
        {
            HasError = true;
            ErrorMessage = Shell.CurrentSession is null
                ? "No project is currently loaded."
                : "Project has no ROM data loaded.";
            return;
        }

        _rom = rom;
        _data = Shell.CurrentSession.Data;
        _contexts = InGameTextContextDefinition.BuildAll(_data);

        foreach (var ctx in _contexts)
        {
            ContextNames.Add(ctx.DisplayName);
        }

        if (ContextNames.Count > 0)
        {
            SelectedContextIndex = 0;
        }
    }

    /// <summary>
    /// Rebuilds the entry list and refreshes every context-dependent binding inside the load guard,
    /// so none of these assignments count as user edits.
    /// </summary>
    private void LoadContext(int index)
    {
        if (_rom is null || _data is null || index < 0 || index >= _contexts.Count)
        {
            return;
        }

        _loadGuardDepth++;
        try
        {
            var ctx = _contexts[index];
            RebuildTextEntries(index);
            OnPropertyChanged(nameof(IsMultilineEdit));
            OnPropertyChanged(nameof(HasPointerTable));
            OnPropertyChanged(nameof(ShowStoryControls));
            OnPropertyChanged(nameof(ShowDialogueLabelButton));
            OnPropertyChanged(nameof(ShowRunEditor));
            OnPropertyChanged(nameof(ShowSingleLineEditor));
            OnPropertyChanged(nameof(ShowMultilineEditor));
            OnPropertyChanged(nameof(ShowScreenEditor));
            OnPropertyChanged(nameof(ShowDteToggle));
            OnPropertyChanged(nameof(ShowSlotManagement));
            OnPropertyChanged(nameof(ShowFind));
            OnPropertyChanged(nameof(ViewDte));
            OnPropertyChanged(nameof(EnforceCreditsTextCrc));
            OnPropertyChanged(nameof(NasirCrcDisplay));
            OnPropertyChanged(nameof(CanNewSlot));

            if (ctx.Context == InGameTextContext.Story)
            {
                // Assigned while guarded, so OnPrologueLastPageChanged does not write the value it
                // just read back into the ROM.
                PrologueLastPage = _rom[_data.RomValues.GetOffset("PrologueLastPageOffset")];
                EpilogueDisplay = $"Epilogue Last Page: {_rom[_data.RomValues.GetOffset("EpilogueLastPageOffset")]}";
            }

            // Contexts without a pointer table build no list, so they land on -1; LoadSelectedText
            // then reads their single region at index 0.
            SelectedTextIndex = TextEntries.Count > 0 ? 0 : -1;
        }
        finally
        {
            _loadGuardDepth--;
        }

        // Called explicitly because the assignment above fires no change hook when the index is
        // already the target value, for example 0 to 0 on a context switch.
        LoadSelectedText();
    }

    /// <summary>
    /// Fills the editor from the ROM in one of three cases: no context, an out-of-range slot in a
    /// pointer-table context, or a readable entry.
    /// </summary>
    private void LoadSelectedText()
    {
        if (_rom is null || _data is null)
        {
            return;
        }

        _loadGuardDepth++;
        try
        {
            if (CurrentDefinition is not { } ctx)
            {
                EditText = "";
                PointerText = "";
                KabFreeBytes = 0;
                CreditRunRows.Clear();
            }
            else if (ctx.HasPointerTable && (SelectedTextIndex < 0 || SelectedTextIndex >= ctx.Count))
            {
                // Zero-slot pointer table (e.g. Battle Enemies in an enemy-less ROM): nothing
                // to read or write pointer-wise; the text editor is hidden via HasSelectedText.
                EditText = "";
                PointerText = "";
                // The free-byte count is still refreshed even when there is no slot to show.
                KabFreeBytes = InGameTextEngine.FindKab(_rom, ctx);
                CreditRunRows.Clear();
            }
            else
            {
                // A context without a pointer table is a single region, read as entry 0.
                var index = ctx.HasPointerTable ? SelectedTextIndex : 0;
                var offset = InGameTextEngine.ResolveOffset(_rom, ctx, index);
                PointerText = offset.ToString("X");
                CreditRunRows.Clear();

                if (ctx.HasRunStructure)
                {
                    // No single text to show here: the run rows below carry every editable
                    // string individually.
                    EditText = "";
                    foreach (var run in CreditTextEngine.ReadPage(_rom, ctx, index))
                    {
                        var (x, y) = CreditTextEngine.SplitPpuAddress(run.PpuAddress);
                        var runViewModel = new CreditRunRowViewModel { PpuX = x, PpuY = y, Text = run.Text };
                        // The handler marks the page dirty only outside a load. Rows are discarded
                        // on the next load, which replaces them along with their handlers.
                        runViewModel.PropertyChanged += (_, _) =>
                        {
                            if (!IsLoading)
                            {
                                _isDirty = true;
                            }
                        };
                        CreditRunRows.Add(runViewModel);
                    }
                }
                else
                {
                    // Decodes through the project text tables under the current DTE view.
                    var rawText = InGameTextEngine.ReadRawText(_rom, offset, _data.TextTables, ViewDte);
                    // Multiline contexts show their stored line breaks expanded for the text box.
                    EditText = ctx.IsMultilineEdit ? InGameTextEngine.ExpandNewlines(rawText) : rawText;
                }

                KabFreeBytes = InGameTextEngine.FindKab(_rom, ctx);
            }

            // After a load the pointer box matches the ROM, and the guarded PointerText assignment
            // above did not enable the button.
            IsChangePointerEnabled = false;
        }
        finally
        {
            _loadGuardDepth--;
        }

        // Raised after the guard is released, since both values depend on the now-final selection.
        OnPropertyChanged(nameof(HasSelectedText));
        OnPropertyChanged(nameof(ListIndexDisplay));
    }

    /// <summary>
    /// Clears the list and its search mirror together, so both stay the same length and aligned
    /// with slot indices. Any early return leaves both empty.
    /// </summary>
    private void RebuildTextEntries(int contextIndex)
    {
        TextEntries.Clear();
        _findEntries.Clear();
        if (_rom is null || _data is null || contextIndex < 0 || contextIndex >= _contexts.Count)
        {
            return;
        }

        var ctx = _contexts[contextIndex];

        if (!ctx.HasPointerTable)
        {
            return; // no flat list to build
        }

        if (ctx.HasRunStructure)
        {
            for (int p = 0; p < ctx.Count; p++)
            {
                TextEntries.Add($"Page {p + 1}"); // no single representative string to preview here
            }
            return;
        }

        // Preview settings apply only to Dialogue entries; they default to shown and 50
        // characters.
        var showDialogue = _data.EditorSettings.GetBool("text", "ShowInGameDialogue", defaultValue: true);
        var previewLength = _data.EditorSettings.GetInt("text", "ShowInGameDialogueLength", defaultValue: 50);
        var viewDte = GetViewDte(ctx.Context);

        for (int i = 0; i < ctx.Count; i++)
        {
            // Follows slot i of the table described by PtrOffset and PtrAdd to the entry's text
            // offset.
            var textOffset = InGameTextEngine.ReadPointerOffset(_rom, ctx.PtrOffset, ctx.PtrAdd, i);
            var entryText = InGameTextEngine.ReadRawText(_rom, textOffset, _data.TextTables, viewDte);

            if (ctx.Context != InGameTextContext.Dialogue)
            {
                TextEntries.Add(entryText);
                _findEntries.Add(entryText);
            }
            else
            {
                var label = GetDialogueLabel(i);
                TextEntries.Add(DialogueTextPreview.Format(label, entryText, showDialogue, previewLength));
                // Matched against the label too, unlike every other (labelless) context.
                _findEntries.Add(label + " " + entryText);
            }
        }
    }

    /// <summary>
    /// The fallback name is zero-based while ListIndexDisplay is one-based. For example, index 7
    /// without a stored label shows "# 8 (Dialogue 7)".
    /// </summary>
    private string GetDialogueLabel(int index)
    {
        if (_data is not null && index >= 0 && index < _data.Labels.DialogueText.Count)
        {
            return _data.Labels.DialogueText[index];
        }

        return $"Dialogue {index}";
    }

    // Writes the current text area's content back into the ROM model and re-reads the affected
    // entry. Shared by the autoupdate-on-switch path and the manual Update button;
    // `interactive` controls whether a will-grow-past-its-block conflict raises the overwrite
    // prompt (true, manual Update) or is just discarded (false, autoupdate).
    private void CommitCurrentEdit(bool interactive)
    {
        // The dirty flag is cleared on every early exit, so a stale flag cannot trigger a write
        // against a later selection.
        if (!_isDirty || _rom is null || _data is null || CurrentDefinition is not { } ctx)
        {
            _isDirty = false;
            return;
        }

        if (ctx.HasPointerTable && (SelectedTextIndex < 0 || SelectedTextIndex >= ctx.Count))
        {
            _isDirty = false;
            return;
        }

        var index = ctx.HasPointerTable ? SelectedTextIndex : 0;
        // Captured now so the local Write function and the confirm callback use this text even if
        // the editor changes afterwards.
        var text = EditText;

        IReadOnlyList<CreditTextEngine.CreditRun>? runs = null;
        if (ctx.HasRunStructure)
        {
            // Rebuilds the page's runs from the editable rows, recombining each X/Y pair into a
            // PPU address.
            var built = new List<CreditTextEngine.CreditRun>();
            foreach (var row in CreditRunRows)
            {
                built.Add(new CreditTextEngine.CreditRun(
                    CreditTextEngine.CombinePpuAddress(row.PpuX, row.PpuY), row.Text));
            }

            runs = built;
        }

        // A local function so the confirmation callback can retry the same write with force set,
        // using the same captured index, text and runs.
        InGameTextResult Write(bool force) => ctx.HasRunStructure
            ? CreditTextEngine.WritePage(_rom, ctx, index, runs!, force)
            : InGameTextEngine.StoreText(_rom, ctx, index, text, _data.TextTables, ViewDte, force);

        var result = Write(false);

        switch (result.Kind)
        {
            case InGameTextResultKind.Ok:
                _isDirty = false;
                // Rebuilds the list so the previews reflect the newly stored text.
                RebuildTextEntries(SelectedContextIndex);
                KabFreeBytes = InGameTextEngine.FindKab(_rom, ctx);
                if (ctx.HasRunStructure)
                {
                    // Only run-structured (Credits) writes recompute the CRC byte.
                    RecomputeNasirCrcIfEnabled(_rom, _data);
                    OnPropertyChanged(nameof(NasirCrcDisplay));
                }
                break;
            case InGameTextResultKind.Failed:
                Shell.ShowToast(result.Message ?? "Could not save this text.");
                // In interactive use the flag stays set, so the user can correct the text and
                // press Update again.
                if (!interactive)
                {
                    _isDirty = false;
                }
                break;
            case InGameTextResultKind.NeedsConfirmation:
                // Only the manual Update path may grow the entry after the user confirms; the
                // callback retries with force.
                if (interactive)
                {
                    ConfirmPrompt.Open("Confirm Save", result.Message ?? "",
                        () =>
                        {
                            var forced = Write(true);
                            if (forced.Kind == InGameTextResultKind.Ok)
                            {
                                _isDirty = false;
                                RebuildTextEntries(SelectedContextIndex);
                                KabFreeBytes = InGameTextEngine.FindKab(_rom, ctx);
                                if (ctx.HasRunStructure)
                                {
                                    RecomputeNasirCrcIfEnabled(_rom, _data);
                                }
                            }
                            else
                            {
                                Shell.ShowToast(forced.Message ?? "Could not save this text.");
                            }
                        });
                }
                else
                {
                    // The autoupdate path never forces the write; it drops the edit and reports it
                    // instead.
                    Shell.ShowToast("An unsaved edit outside the normal text block was discarded (use Update to confirm growing it).");
                    _isDirty = false;
                }
                break;
        }
    }

    // The stored Nasir's Quest CRC byte compared with the sum of the current credits text.
    public string NasirCrcDisplay
    {
        // Recomputed on every read from the credit text at CreditTextPtrOffset and the stored byte
        // at NasirCrcOffset.
        get
        {
            if (_rom is null || _data is null)
            {
                return "";
            }

            var baseOffset = _data.RomValues.GetOffset("CreditTextPtrOffset");
            var crcOffset = _data.RomValues.GetOffset("NasirCrcOffset");
            var stored = _rom[crcOffset];
            var computed = CreditTextEngine.ComputeNasirCrc(_rom, baseOffset);
            // Both values are shown as two hex digits; equal values give, for example, "CRC: 3A
            // (matches)".
            return stored == computed
                ? $"CRC: {stored:X2} (matches)"
                : $"CRC: {stored:X2} (current text sums to {computed:X2})";
        }
    }

    // On by default: after a Credits edit the Nasir's Quest CRC byte is recomputed from the
    // current text.
    public bool EnforceCreditsTextCrc
    {
        get => _data?.EditorSettings.GetBool("text", "EnforceCreditsTextCRC", defaultValue: true) ?? true;
        set
        {
            if (_data is null || EnforceCreditsTextCrc == value)
            {
                return;
            }

            _data.EditorSettings.SetBool("text", "EnforceCreditsTextCRC", value);
            OnPropertyChanged(nameof(EnforceCreditsTextCrc));
        }
    }

    /// <summary>
    /// Overwrites the CRC byte with the sum computed from the current credit text, unless the
    /// setting is off.
    /// </summary>
    private static void RecomputeNasirCrcIfEnabled(byte[] rom, ProjectData data)
    {
        if (!data.EditorSettings.GetBool("text", "EnforceCreditsTextCRC", defaultValue: true))
        {
            return;
        }

        var baseOffset = data.RomValues.GetOffset("CreditTextPtrOffset");
        var crcOffset = data.RomValues.GetOffset("NasirCrcOffset");
        rom[crcOffset] = CreditTextEngine.ComputeNasirCrc(rom, baseOffset);
    }

    /// <summary>
    /// Saves and restores the index because the commit's rebuild clears TextEntries; reassigning
    /// the index reloads the selected entry.
    /// </summary>
    [RelayCommand]
    private void UpdateEdit()
    {
        var index = SelectedTextIndex;
        CommitCurrentEdit(true);
        SelectedTextIndex = index;
    }

    /// <summary>
    /// Repoints the selected slot to the offset typed in the pointer box.
    /// </summary>
    [RelayCommand]
    private void ChangePointer()
    {
        if (_rom is null || CurrentDefinition is not { HasPointerTable: true } ctx
            || SelectedTextIndex < 0)
        {
            return;
        }

        // HexNumber accepts bare hex digits without a "0x" prefix; for example, "1A2F0" parses to
        // 107248.
        if (!int.TryParse(PointerText, NumberStyles.HexNumber, null, out var newOffset))
        {
            Shell.ShowToast("Invalid pointer - enter a hex ROM offset.");
            return;
        }

        var result = InGameTextEngine.ChangePointer(_rom, ctx, SelectedTextIndex, newOffset);
        if (result.Kind != InGameTextResultKind.Ok)
        {
            Shell.ShowToast(result.Message ?? "Could not change pointer.");
            LoadSelectedText(); // restore the displayed pointer to the unchanged value
            return;
        }

        // Rebuilds the list and reloads, so both the preview and the editor show the text at the
        // new offset.
        RebuildTextEntries(SelectedContextIndex);
        LoadSelectedText();
    }

    /// <summary>
    /// Repoints the selected slot into the free space at the end of the context's text block.
    /// </summary>
    [RelayCommand]
    private void NewSlot()
    {
        if (_rom is null || CurrentDefinition is not { HasPointerTable: true } ctx
            || SelectedTextIndex < 0)
        {
            return;
        }

        if (KabFreeBytes < 1)
        {
            Shell.ShowToast("Not enough space in ROM.\nYou must have at least 1 byte free.");
            return;
        }

        // Treats the free bytes as the tail of the block ending at TextEnd; for example, TextEnd
        // 0x8000 with 12 free gives 0x7FF4.
        var freeOffset = ctx.TextEnd - KabFreeBytes;
        var result = InGameTextEngine.ChangePointer(_rom, ctx, SelectedTextIndex, freeOffset);
        if (result.Kind != InGameTextResultKind.Ok)
        {
            Shell.ShowToast(result.Message ?? "Could not create a new slot.");
            return;
        }

        RebuildTextEntries(SelectedContextIndex);
        LoadSelectedText();
    }

    /// <summary>
    /// The index is captured before the prompt opens, so the callback deletes the slot that was
    /// selected when Delete was pressed.
    /// </summary>
    [RelayCommand]
    private void DeleteSlot()
    {
        if (_rom is null || CurrentDefinition is not { HasPointerTable: true } ctx
            || SelectedTextIndex < 0)
        {
            return;
        }

        var index = SelectedTextIndex;
        ConfirmPrompt.Open("Delete Slot", "Really remove current slot?\nThis text will be deleted.",
            () =>
            {
                var result = InGameTextEngine.DeleteSlot(_rom, ctx, index);
                if (result.Kind != InGameTextResultKind.Ok)
                {
                    Shell.ShowToast(result.Message ?? "Could not delete this slot.");
                    return;
                }

                RebuildTextEntries(SelectedContextIndex);
                LoadSelectedText();
            });
    }

    [RelayCommand]
    private void RenameDialogueLabel()
    {
        if (_data is null || CurrentDefinition?.Context != InGameTextContext.Dialogue)
        {
            return;
        }

        var index = SelectedTextIndex;
        if (index < 0 || index >= _data.Labels.DialogueText.Count)
        {
            return;
        }

        // The prompt limits the name to 30 and, on accept, replaces the stored label, rebuilds the
        // list and restores the selection.
        DialogueLabelPrompt.Open("Rename Dialogue Label", _data.Labels.DialogueText[index], 30,
            newName =>
            {
                _data.Labels.DialogueText[index] = newName;
                RebuildTextEntries(SelectedContextIndex);
                SelectedTextIndex = index;
                OnPropertyChanged(nameof(ListIndexDisplay));
            });
    }

    [RelayCommand]
    private void FindNext() => Find(1);

    [RelayCommand]
    private void FindPrevious() => Find(-1);

    private readonly List<string> _findEntries = new();

    /// <summary>
    /// Searches case-insensitively through the entries mirrored in _findEntries, wrapping around
    /// and starting just after the current selection in the chosen direction.
    /// </summary>
    private void Find(int direction)
    {
        if (CurrentDefinition?.HasPointerTable != true || string.IsNullOrWhiteSpace(FindTerm) || _findEntries.Count == 0)
        {
            return;
        }

        var term = FindTerm.ToLowerInvariant();
        var count = _findEntries.Count;
        // With no selection, a forward search starts at the first entry and a backward search at
        // the last.
        var start = SelectedTextIndex < 0 ? (direction > 0 ? 0 : count - 1) : SelectedTextIndex + direction;

        for (int step = 0; step < count; step++)
        {
            // The double modulo keeps negative positions in range. For example, with count 5 and
            // entry 0 selected, searching backwards visits 4, 3, 2, 1 and finally 0, so the
            // current entry is checked last.
            var candidate = ((start + direction * step) % count + count) % count;
            if (_findEntries[candidate].ToLowerInvariant().Contains(term))
            {
                SelectedTextIndex = candidate;
                return;
            }
        }

        Shell.ShowToast("Not found.");
    }

    protected override void OnCommit()
    {
        if (HasError)
        {
            base.OnCommit();
            return;
        }

        // Flush any pending edit first - an edit still in the text box at commit time would
        // otherwise never reach the ROM bytes being saved.
        CommitCurrentEdit(false);

        // Safe to dereference because HasError is false only when the constructor found a session
        // with a ROM.
        var session = Shell.CurrentSession!;
        session.Serialization.Save(
            session.Project, session.Data, _rom!,
            new[] { "Bank0ATextPointers", "EnemyTextOffset", "BattleMessageTextStart",
                "ShopTextOffset", "StatusMenuTextOffset", "StoryTextOffset", "IntroTextOffset",
                "PrologueLastPageOffset", "CreditTextPtrOffset", "NasirCrcOffset" });
        // Saves the project data file after serializing the ROM, then marks the session as saved.
        ProjectFileService.SaveData(session.Project, session.Data);
        MarkSessionSaved();
        base.OnCommit();
    }

    [ObservableProperty] private string _epilogueDisplay = "";

    /// <summary>
    /// Prologue/Epilogue context only: the prologue's last page index, written straight back
    /// into the ROM when changed; the epilogue's is shown read-only in EpilogueDisplay.
    /// </summary>
    [ObservableProperty] private int _prologueLastPage;

    /// <summary>
    /// Runs before the field changes, so CurrentDefinition and SelectedTextIndex still point at the
    /// old selection the pending edit belongs to.
    /// </summary>
    partial void OnSelectedContextIndexChanging(int oldValue, int newValue)
    {
        if (_rom is not null)
        {
            CommitCurrentEdit(false);
        }
    }

    partial void OnSelectedContextIndexChanged(int oldValue, int newValue) => LoadContext(newValue);

    /// <summary>
    /// Runs before the index changes, so the pending text is written to the entry it was typed for.
    /// </summary>
    partial void OnSelectedTextIndexChanging(int oldValue, int newValue)
    {
        if (_rom is not null)
        {
            CommitCurrentEdit(false);
        }
    }

    partial void OnSelectedTextIndexChanged(int oldValue, int newValue) => LoadSelectedText();

    /// <summary>
    /// Only user edits set the dirty flag; loads assign EditText inside the guard.
    /// </summary>
    partial void OnEditTextChanged(string value)
    {
        if (!IsLoading)
        {
            _isDirty = true;
        }
    }

    partial void OnPointerTextChanged(string value)
    {
        if (!IsLoading)
        {
            IsChangePointerEnabled = true;
        }
    }

    /// <summary>
    /// Writes the value back to the ROM immediately, clamped to a byte: 300 stores 255 and -1
    /// stores 0.
    /// </summary>
    partial void OnPrologueLastPageChanged(int value)
    {
        if (IsLoading || _rom is null || _data is null || CurrentDefinition?.Context != InGameTextContext.Story)
        {
            return;
        }

        _rom[_data.RomValues.GetOffset("PrologueLastPageOffset")] = (byte)Math.Clamp(value, 0, 255);
    }
}
