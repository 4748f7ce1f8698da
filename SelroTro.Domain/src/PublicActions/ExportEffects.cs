using SelroTro.Domain.Builds;

namespace SelroTro.Domain.PublicActions;

/// <summary>The effect boundary the App wires: current-context read, the legality check,
/// the destination choice, and the file write.</summary>
public sealed class ExportEffects
{
    /// <summary>
    /// This is read again at export time, so a result can report ContextChanged when the context
    /// has moved on.
    /// </summary>
    public required Func<DraftActionContext?> CurrentContext { get; init; }

    /// <summary>The export request for a context, or null when there is nothing to export.</summary>
    public required Func<DraftActionContext, ItemSetImportRequest?> RequestFor { get; init; }

    public required Func<ItemSetImportRequest, Task<bool>> Legality { get; init; }

    /// <summary>
    /// A null destination is the case the Cancelled result stands for.
    /// </summary>
    public required Func<ItemSetImportRequest, Task<string?>> ChooseDestination { get; init; }

    public required Action<byte[], string> Write { get; init; }
}
