/*
 * A fixed set of record cases, some carrying a label, opponent name or timing decision, that
 * callers can tell apart by type.
 */
namespace SelroTro.Domain.PublicActions;

/// <summary>Structured reason why a public rune-apply was declined.</summary>
public abstract record RuneApplyBlock
{
    /// <summary>
    /// The private constructor lets only the nested records below derive from this type, so no
    /// other cases can be added elsewhere.
    /// </summary>
    private RuneApplyBlock() { }

    public sealed record AppUnavailable : RuneApplyBlock
    {
        public AppUnavailable() : base() { }
    }

    public sealed record NotInSelect : RuneApplyBlock
    {
        public NotInSelect() : base() { }
    }

    public sealed record ModeUnconfirmed : RuneApplyBlock
    {
        public ModeUnconfirmed() : base() { }
    }

    public sealed record UnsupportedRoute(string Label) : RuneApplyBlock;

    public sealed record WaitingForMatchup(string Opponent) : RuneApplyBlock;

    public sealed record RetryingMatchup : RuneApplyBlock
    {
        public RetryingMatchup() : base() { }
    }

    public sealed record NoRunePage(string MatchupOpponent) : RuneApplyBlock;

    /// <summary>
    /// Wraps a RuneApplyTiming decision; record equality compares that decision.
    /// </summary>
    public sealed record Timing(RuneApplyTiming.Decision Decision) : RuneApplyBlock;
}
