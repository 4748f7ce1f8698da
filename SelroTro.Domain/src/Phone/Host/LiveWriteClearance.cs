using SelroTro.Domain.Phone.Protocol;

namespace SelroTro.Domain.Phone.Host;

/// <summary>
/// The structural parameter of the only legal live rune-write call. There is no
/// "enabled" boolean that could be omitted, defaulted, or copied between gates:
/// a caller must name one of the legal clearance cases. The three cases are the
/// whole vocabulary on purpose. SubscriptionActive is deliberately NOT one of
/// them: a valid iPhone subscription cannot clear a live League write by itself.
/// </summary>
public abstract record LiveWriteClearance
{
    /// <summary>
    /// Clearance backed by an authoritative settlement of the connected client's
    /// state.
    /// </summary>
    public sealed record AuthoritativeSettlement : LiveWriteClearance;

    /// <summary>
    /// Clearance for an attempt that is proven not to have been submitted.
    /// </summary>
    public sealed record ProvenNoSubmission : LiveWriteClearance;

    /// <summary>
    /// Manual confirmation, reduced to exactly what it proves: the user confirmed
    /// they were not in a League game at the recorded time.
    /// </summary>
    public sealed record ManualSelfAttested(DateTimeOffset UserCheckedLeagueAt) : LiveWriteClearance;

    /// <summary>
    /// The private constructor keeps every subclass nested here, so the three cases stay the only
    /// clearances; code outside this record cannot derive a fourth case.
    /// </summary>
    private LiveWriteClearance()
    {
    }
}
