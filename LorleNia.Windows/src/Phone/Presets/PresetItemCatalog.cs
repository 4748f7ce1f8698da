/*
 * Describes item catalog failures as values and reports the catalog's load state. A
 * PresetItemCatalogError pairs a kind with optional detail text and a number and turns them into a
 * user-facing message. PresetItemCatalogException carries one such error through throw paths.
 * PresetItemCatalogStatus bundles the phase, the snapshot if any and the last error, and its
 * shortcuts read through to the snapshot.
 */
namespace LorleNia.Windows.Phone.Presets;

/// <summary>
/// Detail appears only in the Network, MalformedPayload, CacheCorrupt and CacheWriteFailed
/// messages. Number appears only in the HttpStatus, EligibleCountOutOfBounds and
/// CacheUnsupportedFormat messages, so other kinds ignore both.
/// </summary>
public sealed record PresetItemCatalogError(PresetItemCatalogErrorKind Kind, string Detail = "", int Number = 0)
{
    public static PresetItemCatalogError Malformed(string detail) => new(PresetItemCatalogErrorKind.MalformedPayload, detail);

    public static PresetItemCatalogError Network(string detail) => new(PresetItemCatalogErrorKind.Network, detail);

    public static PresetItemCatalogError Http(int code) => new(PresetItemCatalogErrorKind.HttpStatus, Number: code);

    /// <summary>
    /// Numbers use the invariant culture, so a status of 404 reads the same in every locale. Any
    /// kind without its own arm falls back to the generic unavailable text.
    /// </summary>
    public string Message => Kind switch
    {
        PresetItemCatalogErrorKind.InvalidPatch => "Data Dragon returned an invalid patch version.",
        PresetItemCatalogErrorKind.DisallowedUrl => "Refused a non-official item catalog address.",
        PresetItemCatalogErrorKind.InsecureRedirect => "Refused an insecure redirect.",
        PresetItemCatalogErrorKind.OffHostRedirect => "Refused a redirect away from Data Dragon.",
        PresetItemCatalogErrorKind.TooManyRedirects => "Too many redirects.",
        PresetItemCatalogErrorKind.HttpStatus => "Data Dragon answered HTTP " + Number.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".",
        PresetItemCatalogErrorKind.ResponseTooLarge => "The item catalog download was too large.",
        PresetItemCatalogErrorKind.Network => "Network error: " + Detail,
        PresetItemCatalogErrorKind.MalformedPayload => "The item catalog was malformed: " + Detail,
        PresetItemCatalogErrorKind.EligibleCountOutOfBounds =>
            "The item catalog had " + Number.ToString(System.Globalization.CultureInfo.InvariantCulture) + " usable items.",
        PresetItemCatalogErrorKind.CacheCorrupt => "The saved item catalog is unreadable: " + Detail,
        PresetItemCatalogErrorKind.CacheUnsupportedFormat =>
            "The saved item catalog has unknown format " + Number.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".",
        PresetItemCatalogErrorKind.CacheWriteFailed => "Saving the item catalog failed: " + Detail,
        _ => "The item catalog is unavailable.",
    };
}

public sealed class PresetItemCatalogException : Exception
{
    /// <summary>
    /// The base message is read before the null check runs, hence the null-conditional; a null
    /// error still ends in ArgumentNullException.
    /// </summary>
    public PresetItemCatalogException(PresetItemCatalogError error)
        : base(error?.Message) => Error = error ?? throw new ArgumentNullException(nameof(error));

    public PresetItemCatalogError Error { get; }
}

public sealed record PresetItemCatalogStatus(
    PresetItemCatalogPhase Phase,
    PresetItemCatalogSnapshot? Snapshot,
    PresetItemCatalogError? LastError)
{
    public static readonly PresetItemCatalogStatus Initial = new(PresetItemCatalogPhase.NotLoaded, null, null);

    /// <summary>False only when no catalog is available.</summary>
    public bool IsItemEditingAvailable => Snapshot is not null;

    /// <summary>
    /// A snapshot whose origin is the cache counts as stale even when LastError is null.
    /// </summary>
    public bool IsStale => Snapshot is { Origin: PresetCatalogOrigin.Cached };

    public string? PatchLabel => Snapshot?.PatchLabel;

    public DateTimeOffset? FetchDate => Snapshot?.FetchDate;

    public string? LastErrorMessage => LastError?.Message;
}
