/*
 * Adapts a preset library controller and a catalog provider to WPF controls, on the dispatcher
 * thread captured at construction. Each library command prepares an operation on the UI thread and
 * runs the controller's storage work on the thread pool. The result is then marshalled back to the
 * dispatcher to be completed. Controller and catalog notifications become the Changed,
 * DraftTextChanged and SyncChanged events. Sync status is pushed in from outside through
 * UpdateSync, and Dispose unhooks every handler and cancels the shared lifetime token.
 */
namespace LorleNia.Windows.Phone.UI.Presets;

using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows.Threading;
using LorleNia.Windows.Phone.Presets;
using LorleNia.Windows.Phone.Runtime;
using SelroTro.Domain.Phone.Presets;
using SelroTro.Domain.Phone.Protocol;

public sealed record PresetSyncDeviceLine(
    string Id,
    string Name,
    string Label,
    string Detail,
    PresetSyncTone Tone,
    bool CanRetry = false);

/// <summary>
/// Current is compared against the loaded library's triple by the Sync getter, so a presentation
/// built for an older library state is held back.
/// </summary>
public sealed record PresetSyncPresentation(
    string Summary,
    IReadOnlyList<PresetSyncDeviceLine> Devices,
    bool CanRetry = false,
    PresetSyncTriple? Current = null);

/// <summary>Owns presentation state and Phone command handlers for the manual preset workspace.</summary>
[SuppressMessage(
    "Maintainability",
    "CA1506:Avoid excessive class coupling",
    Justification = "Presentation state adapts Phone workflow ports onto WPF controls.")]
public sealed class PresetLibraryViewModel : IDisposable
{
    private readonly PresetLibraryController controller;
    private readonly PresetCatalogProvider catalogs;
    /// <summary>
    /// Captured at construction, so the instance must be created on the UI thread; the VerifyAccess
    /// calls below throw when made from any other thread.
    /// </summary>
    private readonly Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
    /// <summary>
    /// Cancelled in Dispose; its token is passed to every catalog download, and cancellations it
    /// causes are swallowed rather than surfaced.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private readonly Action<PresetLibrarySnapshot> publish;
    private readonly Func<string, Task<string?>>? retrySync;
    private readonly CancellationToken cancellationToken;
    private Task? prepare;
    private bool disposed;
    private bool retryingSync;
    /// <summary>
    /// Compared by reference with the controller's LastOutcome, so a newer outcome instance shows
    /// again even after an earlier one was dismissed.
    /// </summary>
    private PresetSaveOutcome? dismissedOutcome;
    private string? syncError;
    private string? itemNote;
    private string? unconfirmedLibraryError;
    private string? commandError;
    /// <summary>
    /// Set only while EditText runs, so OnChanged raises DraftTextChanged instead of the full
    /// Changed event.
    /// </summary>
    private bool updatingText;
    /// <summary>
    /// Sticky once a save hits a conflict; it is cleared only when OnChanged sees that no draft is
    /// open.
    /// </summary>
    private bool hadConflict;
    private PresetSyncPresentation sync = new(
        "Presets are saved on this PC.",
        []);

    public PresetLibraryViewModel(
        IPhonePresetPort port,
        Action<PresetLibrarySnapshot> publish,
        Func<string, Task<string?>>? retrySync = null)
    {
        this.catalogs = port.Catalogs;
        this.publish = publish;
        this.retrySync = retrySync;
        this.cancellationToken = this.lifetime.Token;
        // The controller is built over the port's store and the catalog name lookup; all three
        // subscriptions below are removed again in Dispose.
        this.controller = new(port.Store, this.catalogs.NameLookup);
        this.controller.Changed += this.OnChanged;
        this.controller.DurableLibraryChanged += this.OnDurableLibraryChanged;
        this.catalogs.Changed += this.OnCatalogChanged;
    }

    internal event Action? Changed;

    internal event Action? DraftTextChanged;

    internal event Action? SyncChanged;

    internal PresetLibraryLoadState LoadState
        => this.controller.LoadState;

    internal IReadOnlyList<BuildPreset> Entries
        => this.controller.Library?.Entries ?? ProtocolList<BuildPreset>.Empty;

    internal PresetCatalogMetadata? SavedNames
        => this.controller.Library?.Snapshot.Catalog;

    internal PresetDraft? Draft
        => this.controller.Draft;

    internal bool IsWorking
        => this.controller.IsWorking;

    internal bool IsFull
        => this.Entries.Count >= PresetLibraryStore.MaxPresets;

    /// <summary>
    /// A missing draft or a null Issues list makes the comparison null == 0, which is false, so
    /// saving needs a draft with an empty issue list.
    /// </summary>
    internal bool CanSave
        => !this.IsWorking
            && this.LoadState == PresetLibraryLoadState.Ready
            && this.Draft?.Issues?.Count == 0;

    internal bool CanRetrySync
        => this.retrySync is not null && !this.retryingSync;

    /// <summary>
    /// Hides the outcome only while it is the same instance the user dismissed.
    /// </summary>
    internal PresetSaveOutcome? Outcome
        => ReferenceEquals(this.dismissedOutcome, this.controller.LastOutcome)
            ? null
            : this.controller.LastOutcome;

    internal Guid? LastChangedID
        => this.controller.LastChangedID;

    /// <summary>
    /// Precedence: an unconfirmed storage state first, then a failed command, then the controller's
    /// own message.
    /// </summary>
    internal string? Error
        => this.unconfirmedLibraryError ?? this.commandError ?? this.controller.ErrorMessage;

    internal string? CommandError
        => this.commandError;

    internal bool HasConflict
        => this.hadConflict || this.controller.DraftIsBehind;

    internal IReadOnlyList<string> Notes
        => this.controller.Notes;

    internal string? ItemNote
        => this.itemNote;

    internal string? SyncError
        => this.syncError;

    internal PresetCatalogState Catalog
        => this.catalogs.State;

    internal PresetSyncPresentation Sync
    {
        get
        {
            // If a presentation was tagged with a library triple and the loaded library has since
            // moved on, a placeholder with no devices is shown until a matching presentation
            // arrives.
            var observedLibrary = this.sync.Current;
            var library = this.controller.Library;
            return observedLibrary is not null && library is not null && observedLibrary != library.Triple
                ? new(
                    "Updating iPhone sync…",
                    [])
                : this.sync;
        }
    }

    /// <summary>Loads the durable library above reference data that may start a download.</summary>
    public Task PrepareAsync()
    {
        this.dispatcher.VerifyAccess();
        if (this.disposed)
        {
            return Task.CompletedTask;
        }

        // A running or completed preparation is shared by all callers; only a faulted or cancelled
        // one is started again.
        if (this.prepare is null || this.prepare.IsFaulted || this.prepare.IsCanceled)
        {
            this.prepare = this.PrepareCoreAsync();
        }

        return this.prepare;
    }

    private async Task PrepareCoreAsync()
    {
        // The library load starts before the champion catalog request, and both are awaited
        // together; a cancellation is ignored only when it comes from disposal.
        var libraryLoad = this.LoadAsync();
        try
        {
            await Task.WhenAll(
                libraryLoad,
                this.catalogs.PrepareChampionCatalogAsync(this.cancellationToken));
        }
        catch (OperationCanceledException) when (this.cancellationToken.IsCancellationRequested)
        {
        }
    }

    public void UpdateSync(PresetSyncPresentation presentation)
    {
        this.dispatcher.VerifyAccess();
        if (this.disposed)
        {
            return;
        }

        // Records compare by value, so an identical presentation raises no SyncChanged event.
        if (this.sync.Summary == presentation.Summary
            && this.sync.CanRetry == presentation.CanRetry
            && this.sync.Current == presentation.Current
            && this.sync.Devices.SequenceEqual(presentation.Devices))
        {
            return;
        }

        // The device list is copied into a read-only array, so later changes to the caller's list
        // cannot alter the stored state.
        this.sync = presentation with
        {
            Devices = Array.AsReadOnly([.. presentation.Devices]),
        };
        this.SyncChanged?.Invoke();
    }

    internal async Task RetrySyncAsync(string? deviceId)
    {
        if (!this.CanRetrySync || this.disposed)
        {
            return;
        }

        // The flag disables CanRetrySync for the duration, and the first SyncChanged lets the UI
        // show the retry in progress with the old error cleared.
        this.retryingSync = true;
        this.syncError = null;
        this.SyncChanged?.Invoke();
        try
        {
            // The delegate's result becomes the new sync error; if it throws, the finally block
            // still clears the flag and the exception reaches the caller.
            this.syncError = await this.retrySync!(deviceId!);
        }
        finally
        {
            this.retryingSync = false;
            if (!this.disposed)
            {
                this.SyncChanged?.Invoke();
            }
        }
    }

    internal Task LoadAsync()
        => this.RunAsync(this.controller.PrepareLoad);

    internal Task ResetAsync()
        => this.RunAsync(this.controller.PrepareReset);

    internal Task DeleteAsync(Guid id)
        => this.RunAsync(() => this.controller.PrepareDelete(id));

    internal Task SaveAsync()
        => this.CanSave ? this.RunAsync(this.controller.PrepareSave) : Task.CompletedTask;

    internal async Task RunCommandAsync(Func<Task> command)
    {
        if (this.disposed)
        {
            return;
        }

        // A stale error is cleared and announced before the new command runs.
        if (this.commandError is not null)
        {
            this.commandError = null;
            this.OnChanged();
        }

        try
        {
            await command();
        }
        catch (Exception)
        {
            // Any exception is swallowed and replaced by one fixed message; nothing is reported
            // after disposal.
            if (!this.disposed)
            {
                this.commandError = "This preset action couldn’t be completed. Try again.";
                this.OnChanged();
            }
        }
    }

    private async Task RunAsync(Func<PresetLibraryOperation?> prepareOperation)
    {
        this.dispatcher.VerifyAccess();
        if (this.disposed)
        {
            return;
        }

        // Preparation runs on the UI thread; a null operation means there is nothing to do, and
        // the method returns without starting any work.
        if (prepareOperation() is not { } operation)
        {
            return;
        }

        var unconfirmed = false;
        PresetLibraryOperationResult result;
        try
        {
            // ConfigureAwait(false) lets the continuation run off the UI thread, which is why
            // every state change below goes through dispatcher.InvokeAsync.
            result = await Task.Run(() => this.controller.Run(operation)).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // A thrown exception leaves the store's state unknown, so it is reported as a read
            // failure and flagged so the reload message is shown.
            unconfirmed = true;
            result = new(null, PresetLibraryError.StorageReadFailed);
        }

        await this.dispatcher.InvokeAsync(() =>
        {
            if (this.disposed)
            {
                return;
            }

            if (operation.Kind == PresetLibraryOperationKind.Save
                && result.Error?.Kind == PresetLibraryErrorKind.Conflict)
            {
                this.hadConflict = true;
            }

            var previousUnconfirmed = this.unconfirmedLibraryError;
            this.unconfirmedLibraryError = unconfirmed
                ? "The preset library’s current state couldn’t be confirmed. " +
                    "Reload the library to see what was saved."
                : null;
            // When the controller declines the result, the previous unconfirmed message is
            // restored, so a result that was not applied cannot clear or replace it.
            if (!this.controller.Complete(operation, result))
            {
                this.unconfirmedLibraryError = previousUnconfirmed;
            }
        });
    }

    internal bool BeginNew()
        => this.Begin(() => !this.IsFull && this.controller.BeginNew());

    internal bool BeginTemplate(Guid id)
        => this.Begin(() => !this.IsFull && this.controller.BeginTemplate(id));

    internal bool BeginEdit(Guid id)
        => this.Begin(() => this.controller.BeginEdit(id));

    /// <summary>
    /// Once the draft opens, item catalog preparation starts without being awaited; any failure
    /// surfaces as CommandError through RunCommandAsync.
    /// </summary>
    private bool Begin(Func<bool> open)
    {
        if (!open())
        {
            return false;
        }

        _ = this.RunCommandAsync(this.PrepareItemsAsync);
        return true;
    }

    private async Task PrepareItemsAsync()
    {
        try
        {
            await this.catalogs.PrepareItemCatalogAsync(ct: this.cancellationToken);
        }
        catch (OperationCanceledException) when (this.cancellationToken.IsCancellationRequested)
        {
        }
    }

    internal async Task RetryItemsAsync()
    {
        try
        {
            await this.catalogs.RetryItemCatalogAsync(this.cancellationToken);
        }
        catch (OperationCanceledException) when (this.cancellationToken.IsCancellationRequested)
        {
        }
    }

    internal void DismissOutcome()
    {
        // Only the current outcome instance is remembered; see the Outcome property.
        this.dismissedOutcome = this.controller.LastOutcome;
        this.OnChanged();
    }

    internal void Cancel()
    {
        this.itemNote = null;
        this.controller.Cancel();
    }

    internal void Edit(Func<BuildPreset, BuildPreset> change)
    {
        this.itemNote = null;
        this.controller.Update(change);
    }

    internal void EditRunes(RunePageSpec runes, IReadOnlyList<string> notes)
    {
        this.itemNote = null;
        this.controller.UpdateWithNotes(
            preset => new PresetEdit(preset with { Runes = runes }, notes));
    }

    internal void EditText(Func<BuildPreset, BuildPreset> change)
    {
        this.updatingText = true;
        try
        {
            this.Edit(change);
        }
        finally
        {
            this.updatingText = false;
        }
    }

    internal bool EditItems(Func<BuildPreset, PresetItemEdit> change)
    {
        // A null note means the change was applied; otherwise the note explains the rejection and
        // is kept until the next edit or cancel.
        this.itemNote = this.controller.TryUpdate(change);
        this.OnChanged();
        return this.itemNote is null;
    }

    private void OnChanged()
    {
        // With no open draft, conflict and item notes from the previous draft are discarded.
        if (this.Draft is null)
        {
            this.hadConflict = false;
            this.itemNote = null;
        }

        if (this.updatingText)
        {
            this.DraftTextChanged?.Invoke();
        }
        else
        {
            this.Changed?.Invoke();
        }
    }

    private void OnDurableLibraryChanged(PresetLibrary library)
        => this.publish(library.Snapshot);

    /// <summary>
    /// Catalog changes may be raised on another thread, so they are posted to the dispatcher and
    /// dropped if disposal happened first.
    /// </summary>
    private void OnCatalogChanged(object? _, PresetCatalogState state)
        => _ = this.dispatcher.InvokeAsync(() =>
        {
            if (!this.disposed)
            {
                this.Changed?.Invoke();
            }
        });

    public void Dispose()
    {
        this.dispatcher.VerifyAccess();
        if (this.disposed)
        {
            return;
        }

        // Setting the flag first makes any dispatcher callbacks that are already queued return
        // early; cancelling the token then stops catalog work that is still running.
        this.disposed = true;
        this.catalogs.Changed -= this.OnCatalogChanged;
        this.controller.Changed -= this.OnChanged;
        this.controller.DurableLibraryChanged -= this.OnDurableLibraryChanged;
        this.lifetime.Cancel();
        this.lifetime.Dispose();
    }
}
