namespace SelroTro.Domain.PublicActions;

/// <summary>Terminal outcome of an export. `Saved` carries the written path.</summary>
public abstract record ExportResult
{
    /// <summary>
    /// The private constructor means only the nested records can derive, so the set of outcomes is
    /// closed.
    /// </summary>
    private ExportResult()
    {
    }

    public sealed record Saved(string Path) : ExportResult;

    public sealed record Cancelled : ExportResult;

    public sealed record NotLegal : ExportResult;

    public sealed record ContextChanged : ExportResult;

    public sealed record WriteFailed : ExportResult;
}
