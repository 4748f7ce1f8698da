namespace SelroTro.Domain.Phone.Host;

/// <summary>
/// The outcome of one read of the rune-pages store.
///
/// The outcomes stay apart so the caller decides policy.
/// </summary>
public abstract record RunePagesRead
{
    /// <summary>
    /// The private constructor closes the hierarchy, so Pages and Failed are the only outcomes a
    /// caller has to match.
    /// </summary>
    private RunePagesRead()
    {
    }

    /// <summary>The store was read: its capacity and its page records.</summary>
    public sealed record Pages(int Capacity, IReadOnlyList<RunePageRecord> Records) : RunePagesRead;

    /// <summary>The store could not be read.</summary>
    public sealed record Failed(string Detail) : RunePagesRead;
}

/// <summary>
/// The closed adapter contract.
///
/// <para><see cref="RefusalsAreDefinitive"/> states whether a refusal may be
/// treated as a definitive «no»; a refusal that only means «probably no»
/// must not be relied on, so the flag is part of the contract.</para>
/// </summary>
public sealed record AdapterContract(bool ApprovedForWrites, bool RefusalsAreDefinitive, string Reason);
