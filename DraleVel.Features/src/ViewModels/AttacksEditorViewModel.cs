/*
 * Builds the Special Attacks page by reading every attack from the session's ROM into row view
 * models. On commit it writes the edited records back into the ROM and saves the project. With no
 * session or an empty ROM, the constructor only sets HasError and a message, and commit goes
 * straight to the base behaviour. Saving is refused while any row reports a field error.
 */
using System.Collections.ObjectModel;
using System.Linq;
using DraleVel.Models;
using DraleVel.Services;
using System.Drawing;
using DraleVel.Extensions;

namespace DraleVel.ViewModels;

public class AttacksEditorViewModel : EditorPageViewModelBase
{
    public override string DisplayName => "Special Attacks";
    public override string BackgroundColorHex => Color.FromArgb(64, Color.Red).ToHex();

    public bool HasError { get; }
    public string ErrorMessage { get; } = string.Empty;

    public ObservableCollection<AttackRowViewModel> Attacks { get; } = new();

    public AttacksEditorViewModel(ShellViewModel shell) : base(shell)
    {
        var rom = Shell.CurrentSession?.Project.Rom;
        if (rom is null || rom.Length == 0)
        {
            HasError = true;
            ErrorMessage = Shell.CurrentSession is null
                ? "No project is currently loaded."
                : "Project has no ROM data loaded.";
            return;
        }

        // A session must exist here, since the ROM came from it and passed the null check.
        var data = Shell.CurrentSession!.Data;
        var ailmentLabels = data.Labels.Ailments;

        foreach (var attack in AttackRomReader.ReadAll(rom, data))
        {
            Attacks.Add(new AttackRowViewModel(attack, ailmentLabels));
        }
    }

    protected override void OnCommit()
    {
        if (HasError)
        {
            base.OnCommit();
            return;
        }

        // Returns without calling base.OnCommit, so the page is not committed.
        if (Attacks.Any(row => row.HasErrors))
        {
            Shell.ShowToast("Fix the highlighted field(s) before saving.");
            return;
        }

        var session = Shell.CurrentSession!;
        var rom = session.Project.Rom;

        // The rows wrap the same records that were read, so their Record values already carry
        // every edit.
        AttackRomWriter.WriteAll(rom, Attacks.Select(row => row.Record).ToList(), session.Data);
        session.Serialization.Save(session.Project, session.Data, rom, new[] { "AttackOffset" });

        MarkSessionSaved();
        base.OnCommit();
    }
}
