/*
 * Represents a spell recommendation result as spells, no coverage or failure, and converts to and
 * from the older nullable-list shape.
 */
using SelroTro.Domain.ChampSelect;

namespace SelroTro.Domain.Builds;


public abstract record SpellRecOutcome
{
    private SpellRecOutcome() { }

    public static readonly SpellRecOutcome NoCoverage = new NoCoverageCase();

    public sealed record SpellsCase(IReadOnlyList<SpellRec> Spells) : SpellRecOutcome;

    public sealed record NoCoverageCase : SpellRecOutcome;

    public sealed record FailedCase(string Reason) : SpellRecOutcome;
    public static SpellRecOutcome Failed(string reason) => new FailedCase(reason);

    /// <summary>
    /// Null and empty lists both become NoCoverage, so only a non-empty list produces a SpellsCase.
    /// </summary>
    public static SpellRecOutcome FromLegacy(IReadOnlyList<SpellRec>? spells) =>
        spells is { Count: > 0 } list ? new SpellsCase(list) : NoCoverage;

    /// <summary>
    /// ConfigureAwait(false) lets the conversion resume without returning to the caller's
    /// synchronization context.
    /// </summary>
    public static async Task<SpellRecOutcome> FromLegacyAsync(Task<IReadOnlyList<SpellRec>?> legacy) =>
        FromLegacy(await legacy.ConfigureAwait(false));

    /// <summary>
    /// Collapses the typed outcome back to the legacy “spells or null” shape.
    /// </summary>
    public IReadOnlyList<SpellRec>? SpellsOrNull =>
        this is SpellsCase { Spells: var spells } ? spells : null;
}
