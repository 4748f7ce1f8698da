using SelroTro.Domain.Phone.Protocol;

namespace SelroTro.Domain.Phone.Presets;

/// <summary>
/// Result of a preset edit: the edited preset plus any notes.
/// </summary>
public sealed record PresetEdit(BuildPreset Preset, IReadOnlyList<string> Notes)
{
    /// <summary>No-change edit: the preset as given, with no notes.</summary>
    public static PresetEdit Unchanged(BuildPreset preset) =>
        new(preset, Array.Empty<string>());
}

/// <summary>
/// Error is null when the edit succeeded; Preset holds the result either way.
/// </summary>
public sealed record PresetItemEdit(BuildPreset Preset, PresetItemEditError? Error = null)
{
    /// <summary>
    /// The text comes from the edit error's own description mapping, and stays null whenever there
    /// is no error.
    /// </summary>
    public string? ErrorDescription => Error is { } value
        ? PresetEditing.Description(value)
        : null;
}
