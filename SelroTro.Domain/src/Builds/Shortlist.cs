namespace SelroTro.Domain.Builds;

/// <summary>
/// The chosen item build, or the explicit fact it could not be made. An empty
/// shortlist is never a success state.
/// </summary>
public abstract record Shortlist
{
    /// <summary>
    /// The private constructor keeps the three nested cases as the only kinds of Shortlist, so a
    /// switch over them can be complete.
    /// </summary>
    private Shortlist() { }

    public sealed record ItemsCase(IReadOnlyList<RankedItem> Items) : Shortlist;
    public sealed record UnavailableCase(string Reason) : Shortlist;

    /// <summary>A doctrine flag — the build is not a usable recommendation.</summary>
    public sealed record ReadoutOnlyCase() : Shortlist;

    /// <summary>
    /// Only ItemsCase counts as a result; Unavailable and ReadoutOnly both read false.
    /// </summary>
    public bool IsItems => this is ItemsCase;

    /// <summary>
    /// One shared instance serves every readout-only result, since the case carries no data.
    /// </summary>
    public static readonly Shortlist ReadoutOnly = new ReadoutOnlyCase();
    public static Shortlist FromItems(IReadOnlyList<RankedItem> items) => new ItemsCase(items);
    public static Shortlist Unavailable(string reason) => new UnavailableCase(reason);
}
