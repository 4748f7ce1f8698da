/*
 * Describes what a command should do, as one nested record per case holding that case's arguments,
 * each reporting its protocol CommandKind through Kind.
 */
namespace SelroTro.Domain.Phone.Host;

using SelroTro.Domain.Phone.Protocol;

public abstract record IntendedEffect
{
    public sealed record CommitAction(long ChampionID) : IntendedEffect
    {
        public override CommandKind Kind => CommandKind.CommitAction;
    }

    public sealed record Spells(long Spell1ID, long Spell2ID) : IntendedEffect
    {
        public override CommandKind Kind => CommandKind.SetSpells;
    }

    public sealed record RuneCreate(string Name, Phone.Protocol.RunePageSpec Content) : IntendedEffect
    {
        public override CommandKind Kind => CommandKind.ApplyRunes;
    }

    /// <summary>
    /// RuneUpdate and RuneCreate both report ApplyRunes, so telling them apart needs a type check,
    /// not Kind.
    /// </summary>
    public sealed record RuneUpdate(
        long PageID,
        string Name,
        Phone.Protocol.RunePageSpec Content,
        Phone.Protocol.RunePageSpec PriorContent) : IntendedEffect
    {
        public override CommandKind Kind => CommandKind.ApplyRunes;
    }

    public sealed record AcceptReadyCheck(long? GameID) : IntendedEffect
    {
        public override CommandKind Kind => CommandKind.AcceptReadyCheck;
    }

    /// <summary>
    /// Each nested case overrides this with one fixed CommandKind.
    /// </summary>
    public abstract CommandKind Kind { get; }
}
