namespace SelroTro.Domain.Phone.Presets;

using System;
using System.Collections.Generic;
using SelroTro.Domain.Phone.Protocol;

/// <summary>
/// The identity a draft was opened from. <c>Template</c> carries the built-in's name: the draft
/// saves as a new user preset. <c>Edit</c> carries the user preset's name.
/// </summary>
public abstract record PresetDraftOrigin
{
    /// <summary>
    /// The private constructor closes the hierarchy: only the nested New, Template and Edit records
    /// can derive, so a switch over those three cases covers every origin.
    /// </summary>
    private PresetDraftOrigin()
    {
    }

    /// <summary>A blank draft, saved new.</summary>
    public sealed record New : PresetDraftOrigin;

    /// <summary>A draft opened from a built-in preset.</summary>
    /// <param name="SourceName">The built-in's name.</param>
    public sealed record Template(string SourceName) : PresetDraftOrigin;

    /// <summary>A draft opened from a user preset reserved under its current name.</summary>
    /// <param name="OriginalName">The user preset's name when the draft was claimed.</param>
    public sealed record Edit(string OriginalName) : PresetDraftOrigin;
}

/// <summary>One staged editing session: the preset being edited, its origin, and the snapshot it
/// was taken from.</summary>
/// <param name="Preset">The staged preset.</param>
/// <param name="Origin">Which identity it was opened from.</param>
/// <param name="Base">The library snapshot it was staged from.</param>
public sealed record PresetDraft(
    SelroTro.Domain.Phone.Protocol.BuildPreset Preset,
    PresetDraftOrigin Origin,
    PresetLibrary Base)
{
    /// <summary>Whether the draft is a new preset rather than an edit of a reserved one.</summary>
    public bool IsNew => Origin is not PresetDraftOrigin.Edit;

    /// <summary>The specific save-blocking issues, always computed on demand.</summary>
    public IReadOnlyList<string> Issues => PresetEditing.Issues(Preset);
}

/// <summary>How a staged save went, for the notice its caller shows.</summary>
/// <param name="Kind">What happened.</param>
/// <param name="Name">The preset's name for the confirmation; null when the save was blocked.</param>
public sealed record PresetSaveOutcome(PresetSaveOutcomeKind Kind, string? Name);

/// <summary>One preset-library operation with the draft generation its queued work was
/// accepted under.</summary>
public sealed class PresetLibraryOperation
{
    /// <summary>
    /// Internal, so operations are built only inside this assembly; callers receive them but cannot
    /// forge one. Optional arguments default to null or Guid.Empty when an operation kind does not
    /// use them.
    /// </summary>
    internal PresetLibraryOperation(
        PresetLibraryOperationKind kind,
        long draftGeneration,
        SelroTro.Domain.Phone.Protocol.BuildPreset? preset = null,
        PresetLibrary? baseLibrary = null,
        Guid id = default,
        SelroTro.Domain.Phone.Protocol.PresetNameLookup? names = null)
    {
        Kind = kind;
        // Recorded so that work queued under an older draft generation can be told apart from the
        // current draft when it completes.
        DraftGeneration = draftGeneration;
        Preset = preset;
        Base = baseLibrary;
        Id = id;
        Names = names;
    }

    /// <summary>The library operation requested.</summary>
    public PresetLibraryOperationKind Kind { get; }

    /// <summary>
    /// Internal, like the members below: only this assembly reads the queued payload, while callers
    /// see just Kind.
    /// </summary>
    internal long DraftGeneration { get; }

    internal SelroTro.Domain.Phone.Protocol.BuildPreset? Preset { get; }

    internal PresetLibrary? Base { get; }

    /// <summary>
    /// Guid.Empty when not supplied, so an operation that needs an identity must pass one
    /// explicitly.
    /// </summary>
    internal Guid Id { get; }

    internal SelroTro.Domain.Phone.Protocol.PresetNameLookup? Names { get; }
}

/// <summary>Pairs the committed library with a typed operation failure.</summary>
/// <param name="Library">The committed or unchanged library.</param>
/// <param name="Error">The typed operation failure, if any.</param>
public sealed record PresetLibraryOperationResult(
    PresetLibrary Library,
    PresetLibraryError? Error);
