/*
 * Keys that identify a per-account resource, where each nested record maps to exactly one
 * CommandKind through Kind. Record value equality means two keys are equal when their type and all
 * fields match.
 */
using SelroTro.Domain.Phone.Protocol;

namespace SelroTro.Domain.Phone.Host;

public abstract record ResourceKey(string AccountKey)
{
    public abstract CommandKind Kind { get; }
    /// <summary>
    /// Each override returns its own nested type (a covariant return) by cloning itself with an
    /// empty `with`.
    /// </summary>
    public abstract ResourceKey Copy();

    /// <summary>
    /// Equal only when account, client generation, game and action IDs all match.
    /// </summary>
    public sealed record DraftAction(
        string AccountKey, string ClientGeneration, long GameID, long ActionID)
        : ResourceKey(AccountKey)
    {
        public override CommandKind Kind => CommandKind.CommitAction;
        public override DraftAction Copy() => this with { };
    }

    public sealed record Spells(string AccountKey) : ResourceKey(AccountKey)
    {
        public override CommandKind Kind => CommandKind.SetSpells;
        public override Spells Copy() => this with { };
    }

    public sealed record Runes(string AccountKey) : ResourceKey(AccountKey)
    {
        public override CommandKind Kind => CommandKind.ApplyRunes;
        public override Runes Copy() => this with { };
    }

    /// <summary>
    /// Also compares client generation and lifecycle ID, not just the account.
    /// </summary>
    public sealed record ReadyCheck(
        string AccountKey, string ClientGeneration, string LifecycleID)
        : ResourceKey(AccountKey)
    {
        public override CommandKind Kind => CommandKind.AcceptReadyCheck;
        public override ReadyCheck Copy() => this with { };
    }
}
