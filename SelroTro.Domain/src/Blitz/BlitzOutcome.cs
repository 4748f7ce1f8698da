namespace SelroTro.Domain.Blitz;

/// <summary>
/// One Blitz read: the data, the precise reason there is none, or a
/// failure of the request itself.
/// </summary>
public abstract record BlitzOutcome<T>
{
    /// <summary>
    /// The private constructor means the three nested records are the only possible cases.
    /// </summary>
    private BlitzOutcome() { }

    public sealed record OkCase(T Value) : BlitzOutcome<T>;

    public sealed record NoCoverageCase(string Reason) : BlitzOutcome<T>;

    public sealed record ErrorCase(string Reason) : BlitzOutcome<T>;

    public bool IsOk => this is OkCase;
    public T? ValueOrDefault => this is OkCase o ? o.Value : default;
    /// <summary>
    /// Empty for OkCase; both failure kinds share this one reason string.
    /// </summary>
    public string FailureReason => this switch
    {
        NoCoverageCase n => n.Reason,
        ErrorCase e => e.Reason,
        _ => ""
    };
}
