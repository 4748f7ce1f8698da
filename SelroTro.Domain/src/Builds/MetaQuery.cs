using SelroTro.Domain.ChampSelect;

namespace SelroTro.Domain.Builds;

/// <summary>Which meta type a query is for, and the parameters that mode carries.</summary>
/// <remarks>
///     A discriminated union: a <see cref="SummonersRiftQuery" /> has a <see cref="MetaRole" />; an
///     <see cref="AramQuery" /> carries no role at all, since ARAM has none — which is what lets its OP.GG
///     position be a fixed <c>mid</c> per the spec, rather than derived from anything optional.
/// </remarks>
public abstract record MetaQuery
{
    /// <summary>
    /// The private constructor means the only subclasses are the nested records, so the switches
    /// below cover every case and their default arms stay unreachable.
    /// </summary>
    private MetaQuery() { }

    /// <summary><c>Normal</c> → <c>ranked</c>; <c>ARAM</c> → <c>aram</c> — OP.GG's own <c>game_mode</c> query parameter.</summary>
    public string OpggGameMode => this switch
    {
        SummonersRiftQuery => "ranked",
        AramQuery => "aram",
        _ => throw new InvalidOperationException($"unreachable {nameof(MetaQuery)} case"),
    };

    /// <summary>
    ///     OP.GG's own <c>position</c> query parameter value. <c>SummonersRiftQuery</c> needs a role already
    ///     mapped by this point (a SR detection always produces one — see <see cref="MetaRole" />); ARAM is
    ///     always <c>mid</c> per the spec, since that's how OP.GG files it.
    /// </summary>
    public string OpggPosition => this switch
    {
        SummonersRiftQuery { Role: var role } => role.OpggPosition(),
        AramQuery => "mid",
        _ => throw new InvalidOperationException($"unreachable {nameof(MetaQuery)} case"),
    };

    /// <summary>
    /// The role is required even when inferred; roleInferred only records where it came from and
    /// does not change OpggPosition.
    /// </summary>
    public static MetaQuery SummonersRift(MetaRole role, bool roleInferred) => new SummonersRiftQuery(role, roleInferred);

    /// <summary>
    /// A single shared instance, since AramQuery has no fields and record equality makes every
    /// instance equal anyway.
    /// </summary>
    public static readonly MetaQuery Aram = new AramQuery();

    /// <summary>For <see cref="MetaMode.SummonersRift" />. Always carries a concrete <see cref="MetaRole" /> (inferred when unset).</summary>
    public sealed record SummonersRiftQuery(MetaRole Role, bool RoleInferred) : MetaQuery;

    /// <summary>For <see cref="MetaMode.Aram" />. No role to carry — see this type's remarks.</summary>
    public sealed record AramQuery : MetaQuery;
}
