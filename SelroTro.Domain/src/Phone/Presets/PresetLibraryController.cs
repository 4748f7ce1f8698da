/*
 * Tracks the loaded preset library, its load state, at most one open draft and at most one pending
 * store operation. Each store call goes through three steps: a Prepare method checks state and
 * records the operation as pending, Run calls the store and turns a PresetLibraryException into a
 * result, and Complete applies that result only if it belongs to the pending operation. Load,
 * Reset, Save and Delete run all three steps at once. A draft generation counter advances whenever
 * a draft is opened, cancelled or closed, so a save that finishes late cannot close a newer draft.
 * Changed fires after each state change; DurableLibraryChanged fires only after a successful
 * operation.
 */
using System;
using System.Collections.Generic;
using SelroTro.Domain.Phone.Protocol;

namespace SelroTro.Domain.Phone.Presets;

public sealed class PresetLibraryController
{
    readonly PresetLibraryStore store;
    readonly Func<PresetNameLookup> names;
    /// <summary>
    /// The single in-flight operation; Complete matches it by reference, so only the object
    /// returned by a Prepare call can finish it.
    /// </summary>
    PresetLibraryOperation? pending;
    /// <summary>
    /// Stamped into each operation at Prepare time and compared again at completion to tell whether
    /// the draft is still the one the operation started with.
    /// </summary>
    long draftGeneration;

    public PresetLibraryController(
        PresetLibraryStore store,
        Func<PresetNameLookup>? names = null)
    {
        this.store = store ?? throw new ArgumentNullException(nameof(store));
        // The default lookup is rebuilt from the bundled catalog on every call, at each Save or
        // Delete preparation.
        this.names = names ?? (() => PresetEditing.EditorLookup(PresetChampionCatalog.Bundled, null));
    }

    public event Action<PresetLibrary>? DurableLibraryChanged;
    public event Action? Changed;

    public PresetLibraryLoadState LoadState { get; private set; }
    public PresetLibrary? Library { get; private set; }
    public PresetDraft? Draft { get; private set; }
    public IReadOnlyList<string> Notes { get; private set; } = Array.Empty<string>();
    public PresetSaveOutcome? LastOutcome { get; private set; }
    public Guid? LastChangedID { get; private set; }
    public PresetLibraryError? LastError { get; private set; }
    public string? ErrorMessage => LastError?.Description;
    public bool IsWorking => pending is not null;
    /// <summary>
    /// True when the library was replaced after the draft opened, for example by a Load that
    /// returned a newer library while the draft stayed based on the old one.
    /// </summary>
    public bool DraftIsBehind => Draft is { } d && Library is { } l && d.Base.Triple != l.Triple;

    public bool BeginNew()
    {
        if (!CanBegin(out var library)) return false;
        return Open(new(store.NewDraft(library), new PresetDraftOrigin.New(), library));
    }

    public bool BeginTemplate(Guid sourceID)
    {
        if (!CanBegin(out var library))
        {
            return false;
        }

        var source = library.Entry(sourceID);
        if (source is null)
        {
            return false;
        }

        var draft = store.TemplateDraft(source, library);
        return Open(new(draft, new PresetDraftOrigin.Template(source.Name), library));
    }

    public bool BeginEdit(Guid id)
    {
        // Editing starts from the stored entry itself, so the draft keeps the entry's id and a
        // save updates that entry.
        if (!CanBegin(out var library) || library.Entry(id) is not { } entry) return false;
        return Open(new(entry, new PresetDraftOrigin.Edit(entry.Name), library));
    }

    public void Update(Func<BuildPreset, BuildPreset> change)
    {
        UpdateWithNotes(preset => PresetEdit.Unchanged(change(preset)));
    }

    public void UpdateWithNotes(Func<BuildPreset, PresetEdit> change)
    {
        // Edits are refused only while a Save is pending; they are still accepted during a Load,
        // Reset or Delete.
        if (Draft is not { } draft || pending?.Kind == PresetLibraryOperationKind.Save) return;

        var edit = change(draft.Preset);
        Draft = draft with { Preset = edit.Preset };
        Notes = edit.Notes;
        // An error is cleared only when the library is Ready, so a load or reset failure message
        // stays visible while the user types.
        if (LoadState == PresetLibraryLoadState.Ready) LastError = null;
        Changed?.Invoke();
    }

    /// <summary>
    /// Returns the edit's error description; a rejected edit leaves the draft and notes untouched
    /// but still fires Changed. Null is also returned when the edit is skipped because there is no
    /// draft or a save is pending.
    /// </summary>
    public string? TryUpdate(Func<BuildPreset, PresetItemEdit> change)
    {
        if (Draft is not { } draft || pending?.Kind == PresetLibraryOperationKind.Save) return null;

        var edit = change(draft.Preset);
        if (!edit.Error.HasValue)
        {
            Draft = draft with { Preset = edit.Preset };
            Notes = Array.Empty<string>();
        }
        Changed?.Invoke();
        return edit.ErrorDescription;
    }

    public void Cancel()
    {
        if (Draft is null) return;
        Draft = null;
        Notes = Array.Empty<string>();
        // Advancing the generation means a save still running for the cancelled draft will not
        // close a draft opened after it.
        draftGeneration++;
        if (LoadState == PresetLibraryLoadState.Ready) LastError = null;
        Changed?.Invoke();
    }

    public PresetLibraryOperation? PrepareLoad()
    {
        if (pending is not null) return null;
        // With a library already loaded the state is kept, so the current library stays usable
        // while it reloads.
        LoadState = Library is null ? PresetLibraryLoadState.Loading : LoadState;
        return Start(new(PresetLibraryOperationKind.Load, draftGeneration));
    }

    public PresetLibraryOperation? PrepareReset()
    {
        // Reset is offered only after a load reported the file as unreadable.
        if (pending is not null || LoadState != PresetLibraryLoadState.Unreadable) return null;
        return Start(new(PresetLibraryOperationKind.Reset, draftGeneration));
    }

    public PresetLibraryOperation? PrepareSave()
    {
        if (pending is not null ||
            LoadState != PresetLibraryLoadState.Ready ||
            Draft is not { } draft) return null;
        // Captures everything the store needs now: the prepared preset, the library the draft was
        // opened from or last rebased onto rather than the current Library, and the name lookup.
        return Start(new(
            PresetLibraryOperationKind.Save,
            draftGeneration,
            preset: PresetEditing.Prepared(draft.Preset),
            baseLibrary: draft.Base,
            id: draft.Preset.Id,
            names: names()));
    }

    public PresetLibraryOperation? PrepareDelete(Guid id)
    {
        if (pending is not null ||
            LoadState != PresetLibraryLoadState.Ready ||
            Library is not { } library ||
            library.Entry(id) is null) return null;
        // The entry is captured here so its name can still be reported after it has been removed.
        return Start(new(
            PresetLibraryOperationKind.Delete,
            draftGeneration,
            preset: library.Entry(id),
            baseLibrary: library,
            id: id,
            names: names()));
    }

    /// <summary>
    /// Reads only the operation and the store and changes no controller state; other exception
    /// types are not caught and propagate. Any kind other than Load, Reset or Save is run as a
    /// delete.
    /// </summary>
    public PresetLibraryOperationResult Run(PresetLibraryOperation operation)
    {
        try
        {
            var library = operation.Kind switch
            {
                PresetLibraryOperationKind.Load => store.Load(),
                PresetLibraryOperationKind.Reset => store.ResetUnreadableLibrary(),
                PresetLibraryOperationKind.Save => store.Commit(
                    operation.Preset!,
                    operation.Base!,
                    operation.Names),
                _ => store.Delete(operation.Id, operation.Base!, operation.Names)
            };
            return new(library, null);
        }
        catch (PresetLibraryException error)
        {
            return new(null, error.Error);
        }
    }

    public bool Complete(PresetLibraryOperation operation, PresetLibraryOperationResult result)
    {
        // A stale or unknown operation changes nothing and returns false.
        if (!ReferenceEquals(operation, pending)) return false;
        pending = null;
        if (result.Library is { } library)
        {
            Succeeded(operation, library);
        }
        else
        {
            // A result carrying neither a library nor an error is treated as a storage failure
            // with reason "unknown".
            Failed(operation, result.Error ?? PresetLibraryError.StorageFailed("unknown"));
        }
        Changed?.Invoke();
        return true;
    }

    public bool Load() => RunNow(PrepareLoad());
    public bool Reset() => RunNow(PrepareReset());
    public bool Save() => RunNow(PrepareSave());
    public bool Delete(Guid id) => RunNow(PrepareDelete(id));

    bool RunNow(PresetLibraryOperation? operation)
    {
        if (operation is null) return false;
        var result = Run(operation);
        Complete(operation, result);
        // True only when the store returned a library; Complete cannot refuse here because the
        // operation was just made pending.
        return result.Library is not null;
    }

    PresetLibraryOperation Start(PresetLibraryOperation operation)
    {
        pending = operation;
        LastError = null;
        Changed?.Invoke();
        return operation;
    }

    bool CanBegin(out PresetLibrary? library)
    {
        library = Library;
        // A draft can open only from a loaded, Ready library with no draft already open and
        // nothing pending.
        return LoadState == PresetLibraryLoadState.Ready && Library is not null && Draft is null && pending is null;
    }

    bool Open(PresetDraft draft)
    {
        draftGeneration++;
        Draft = draft;
        Notes = Array.Empty<string>();
        LastError = null;
        LastOutcome = null;
        Changed?.Invoke();
        return true;
    }

    void Succeeded(PresetLibraryOperation operation, PresetLibrary library)
    {
        Library = library;
        LoadState = PresetLibraryLoadState.Ready;
        LastError = null;
        switch (operation.Kind)
        {
            case PresetLibraryOperationKind.Save:
                var entry = library.Entry(operation.Id);
                // Created vs Updated depends on whether the id was in the base the save started
                // from, not in the library that was returned.
                LastOutcome = new(
                    operation.Base!.Entry(operation.Id) is null ? PresetSaveOutcomeKind.Created : PresetSaveOutcomeKind.Updated,
                    entry?.Name);
                LastChangedID = operation.Id;
                // The draft closes only if its generation is unchanged, meaning it was not
                // cancelled or replaced while the save ran.
                if (operation.DraftGeneration == draftGeneration)
                {
                    Draft = null;
                    Notes = Array.Empty<string>();
                    draftGeneration++;
                }
                break;
            case PresetLibraryOperationKind.Delete:
                LastOutcome = new(PresetSaveOutcomeKind.Deleted, operation.Preset?.Name);
                LastChangedID = null;
                // Deleting the preset being edited closes its draft; any other draft based on the
                // same library the delete started from is rebased onto the result so DraftIsBehind
                // stays false.
                if (Draft is { } deletedDraft && deletedDraft.Preset.Id == operation.Id)
                {
                    Draft = null;
                    Notes = Array.Empty<string>();
                    draftGeneration++;
                }
                else if (Draft is { } currentDraft && currentDraft.Base.Triple == operation.Base!.Triple)
                {
                    Draft = currentDraft with { Base = library };
                }
                break;
            // A reset keeps any draft and the last changed id as they are.
            case PresetLibraryOperationKind.Reset:
                LastOutcome = new(PresetSaveOutcomeKind.Reset, null);
                break;
        }
        DurableLibraryChanged?.Invoke(library);
    }

    void Failed(PresetLibraryOperation operation, PresetLibraryError error)
    {
        LastError = error;
        // On Conflict the store's current library is adopted, and a draft whose save conflicted is
        // rebased onto it with its edits kept, so the next save targets that library.
        if (error.Kind == PresetLibraryErrorKind.Conflict && error.Current is { } current)
        {
            Library = current;
            LoadState = PresetLibraryLoadState.Ready;
            if (operation.Kind == PresetLibraryOperationKind.Save &&
                operation.DraftGeneration == draftGeneration &&
                Draft is { } draft)
            {
                Draft = draft with { Base = current };
            }
        }
        else
        {
            // Unreadable enables PrepareReset; storage and reset problems mark the load Failed.
            // Other errors keep the current state once a library is loaded: a TooLarge save with a
            // Ready library stays Ready, but with no library the state becomes Failed.
            LoadState = error.Kind switch
            {
                PresetLibraryErrorKind.Unreadable => PresetLibraryLoadState.Unreadable,
                PresetLibraryErrorKind.StorageUnsafe or
                    PresetLibraryErrorKind.StorageReadFailed or
                    PresetLibraryErrorKind.ResetIncomplete => PresetLibraryLoadState.Failed,
                PresetLibraryErrorKind.ResetNotNeeded => PresetLibraryLoadState.Failed,
                _ => Library is null ? PresetLibraryLoadState.Failed : LoadState
            };
        }
        // After a half-finished reset, earlier save or delete outcomes no longer describe the
        // library on disk, so both are cleared.
        if (error.Kind == PresetLibraryErrorKind.ResetIncomplete)
        {
            LastOutcome = null;
            LastChangedID = null;
        }
    }
}
