/*
 * Holds the UI state of one phone action as a request-and-confirm toggle. Writes to IsOn go to the
 * change callback and are not stored. The shown value, the paused reason and editability change
 * only when the owner calls Project. SetBusy blocks editing while busy is set.
 */
using System;
using LorleNia.Windows.Shell;
using SelroTro.Domain.Phone.Host;
using SelroTro.Domain.Phone.Protocol;

namespace LorleNia.Windows.Phone.UI;

/// <summary>
/// One configurable iPhone action. Toggling hands the requested value to the
/// change callback; the displayed state follows the next projection.
/// </summary>
public sealed class PhoneActionRow : ObservableObject
{
    /// <summary>
    /// Receives the row and the requested value each time the user toggles.
    /// </summary>
    private readonly Action<PhoneActionRow, bool> change;
    private bool enabled;
    private string? pausedReason;
    private bool busy;

    public PhoneActionRow(CommandKind kind, Action<PhoneActionRow, bool> change)
    {
        this.change = change;
        Kind = kind;
    }

    public CommandKind Kind { get; }

    public string KindKey => Kind.ToString();

    public string Title => LiveActionPreferences.Title(Kind);

    public string Detail => Kind switch
    {
        CommandKind.CommitAction => "Lock in a champion or confirm a ban from iPhone.",
        CommandKind.SetSpells => "Apply the selected summoner spells from iPhone.",
        CommandKind.ApplyRunes => "Apply runes to the page LorleNia owns.",
        _ => "Accept a verified ready check from iPhone."
    };

    public bool IsOn
    {
        get => enabled;
        set
        {
            // Only a differing value reaches the callback. Because enabled is left untouched, the
            // binding keeps the old state until Project confirms the new one.
            if (value != enabled)
            {
                change(this, value);
            }
        }
    }

    public bool CanEdit { get; private set; }

    public bool IsPaused => PausedReason is not null;

    public string? PausedReason => pausedReason;

    internal void Project(bool isOn, string? reason, bool editable)
    {
        SetProperty(ref enabled, isOn, nameof(IsOn));
        // IsPaused is derived from PausedReason, so it is notified only when the reason actually
        // changed.
        if (SetProperty(ref pausedReason, reason, nameof(PausedReason)))
        {
            OnPropertyChanged(nameof(IsPaused));
        }

        SetEditable(editable);
    }

    internal void SetBusy(bool value, bool editable)
    {
        busy = value;
        SetEditable(editable);
    }

    private void SetEditable(bool editable)
    {
        // Busy always wins: editable true with busy true gives CanEdit false. CanEdit is raised
        // only when this result flips.
        var effective = editable && !busy;
        if (effective == CanEdit)
        {
            return;
        }

        CanEdit = effective;
        OnPropertyChanged(nameof(CanEdit));
    }

    /// <summary>
    /// Re-raises IsOn so a bound toggle that flipped locally snaps back to the stored value.
    /// </summary>
    internal void RestoreDisplayedValue() => OnPropertyChanged(nameof(IsOn));
}
