/*
 * Holds a preset-sync snapshot for the host, along with the fixed sentences the host shows for
 * each device sync state. PresetSyncStatus is a plain record: its constructor assigns each
 * argument to an init-only property, so callers build it once and derive changed copies with
 * `with`. PresetSyncHostText.Text turns a PresetDeviceSyncState into one of the constant messages.
 * Counts, problem strings and the device list all come from the caller.
 */
using System.Collections.Generic;
using System.Linq;
using SelroTro.Domain.Phone.Protocol;

namespace SelroTro.Domain.Phone.Host;

/// <summary>
/// A safe, host-neutral preset-sync projection carrying counts, problem text and per-device statuses.
/// </summary>
public sealed record PresetSyncStatus
{
    /// <summary>
    /// Parameters share the property names, so `this.` is needed on each assignment. Devices keeps
    /// the list reference it is given.
    /// </summary>
    public PresetSyncStatus(
        bool ProviderAvailable,
        PresetSyncTriple CurrentTriple,
        int EntryCount,
        string? LibraryProblem,
        string? ReceiptStoreProblem,
        IReadOnlyList<PresetDeviceSyncStatus> Devices)
    {
        this.ProviderAvailable = ProviderAvailable;
        this.CurrentTriple = CurrentTriple;
        this.EntryCount = EntryCount;
        this.LibraryProblem = LibraryProblem;
        this.ReceiptStoreProblem = ReceiptStoreProblem;
        this.Devices = Devices;
    }

    public bool ProviderAvailable { get; init; }
    public PresetSyncTriple CurrentTriple { get; init; }
    public int EntryCount { get; init; }
    public string? LibraryProblem { get; init; }
    public string? ReceiptStoreProblem { get; init; }
    public IReadOnlyList<PresetDeviceSyncStatus> Devices { get; init; }
}

/// <summary>Fixed host vocabulary for preset-sync states.</summary>
public static class PresetSyncHostText
{
    /// <summary>
    /// Because these are const, other assemblies compile the text into themselves, so changing a
    /// sentence only reaches them after they are rebuilt.
    /// </summary>
    public const string NoProvider = "Preset sync isn't available on this PC.";
    public const string UpdateRequired = "Update LorleNia on your iPhone to receive presets from this PC.";
    public const string NotConnected = "Not connected.";
    public const string Sending = "Sending presets…";
    public const string Synced = "Presets are up to date on this phone.";
    public const string Rejected = "The phone refused this preset library. Edit it or retry.";
    public const string PhoneStorageFailed = "The phone couldn't save the presets. Retry when ready.";
    public const string TimedOut = "The phone didn't confirm the presets in time. Retry when ready.";
    public const string ReceiptNotSaved = "The phone saved the presets, but this PC couldn't record that.";
    public const string LibraryUnreadable = "This PC couldn't read the preset library.";
    public const string ReceiptsUnreadable = "This PC couldn't read its preset receipts.";

    /// <summary>
    /// Any state without its own arm falls to the default and reads as ReceiptNotSaved, including
    /// any member added to the enum later. A new state therefore needs an explicit arm to show
    /// different text. Unavailable reuses NoProvider rather than having a sentence of its own.
    /// </summary>
    public static string Text(PresetDeviceSyncState state) =>
        state switch
        {
            PresetDeviceSyncState.NotConnected => NotConnected,
            PresetDeviceSyncState.UpdateRequired => UpdateRequired,
            PresetDeviceSyncState.Unavailable => NoProvider,
            PresetDeviceSyncState.Sending => Sending,
            PresetDeviceSyncState.Synced => Synced,
            PresetDeviceSyncState.Rejected => Rejected,
            PresetDeviceSyncState.PhoneStorageFailed => PhoneStorageFailed,
            PresetDeviceSyncState.TimedOut => TimedOut,
            _ => ReceiptNotSaved
        };
}
