namespace SelroTro.Domain.Phone.Host;

using SelroTro.Domain.Phone.Protocol;
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Per-account rune ownership durability: the last confirmed persisted content, latched state, and evidence that
/// caused the latch.
/// </summary>
public sealed record RuneOwnership(
    long? PageID = null,
    string? PageName = null,
    RunePageSpec? LastConfirmedContent = null,
    LatchReason? Latched = null,
    RunePageSpec? Evidence = null);

/// <summary>
/// The host's durable recovery state, canonical as a *record*: the crash-recovery ledger and the per-account rune
/// ownership ledger. They move together, so they're one record, and every transition is a pure function returning a
/// new record.
/// </summary>
public sealed class RecoveryLedger
{
    /// <summary>
    /// Upper bound on pending intents; the constructor rejects a larger set and Adding refuses once
    /// this count is reached.
    /// </summary>
    public const int MaxIntents = 64;

    private readonly RecoveryIntent[] _intents;
    private readonly Dictionary<string, RuneOwnership> _runeOwnership;

    public RecoveryLedger(
        IEnumerable<RecoveryIntent> intents,
        IReadOnlyDictionary<string, RuneOwnership> runeOwnership)
    {
        ArgumentNullException.ThrowIfNull(intents);
        ArgumentNullException.ThrowIfNull(runeOwnership);
        // Copies the sequence into a private array so later changes to the caller's collection
        // can't alter this record.
        _intents = [.. intents];
        if (_intents.Length > MaxIntents)
            throw new ArgumentException("The recovery record holds too many intents.", nameof(intents));
        // Ids compare ordinally, so ids differing only in case count as distinct.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        var resources = new HashSet<ResourceKey>();
        foreach (var intent in _intents)
        {
            ArgumentNullException.ThrowIfNull(intent);
            // Each intent must have a unique id and a unique resource: at most one pending write
            // per resource.
            if (!ids.Add(intent.Id) || !resources.Add(intent.Resource))
                throw new ArgumentException("The recovery record names a resource or intent twice.", nameof(intents));
            // An effect of a different kind than its resource can't be replayed against it, so
            // such a record is rejected up front.
            if (intent.Resource.Kind != intent.Effect.Kind)
                throw new ArgumentException("A recovery intent's effect doesn't match its resource.", nameof(intents));
        }
        // Rebuilt with ordinal keys so lookups don't depend on the comparer of the caller's
        // dictionary.
        _runeOwnership = new Dictionary<string, RuneOwnership>(runeOwnership, StringComparer.Ordinal);
    }

    public static RecoveryLedger Empty { get; } = new([], new Dictionary<string, RuneOwnership>());

    public IReadOnlyList<RecoveryIntent> Intents => _intents;
    /// <summary>Durable ownership/latch facts keyed by account.</summary>
    public IReadOnlyDictionary<string, RuneOwnership> RuneOwnershipByAccount => _runeOwnership;
    /// <summary>
    /// With 64 intents held, the ledger is full and Adding returns null.
    /// </summary>
    public bool IsFull => _intents.Length >= MaxIntents;

    public RecoveryIntent? IntentFor(ResourceKey resource) => _intents.FirstOrDefault(i => i.Resource == resource);
    public RecoveryIntent? IntentWithID(string id) => _intents.FirstOrDefault(i => i.Id == id);
    public RuneOwnership? OwnershipFor(string accountKey) => _runeOwnership.GetValueOrDefault(accountKey);

    /// <summary>True while a rune intent for the account is still pending.</summary>
    public bool HasUnconfirmedRuneChange(string accountKey) =>
        _intents.Any(i => i.Resource is ResourceKey.Runes r && r.AccountKey == accountKey);

    // ——— Pure transitions ———

    /// Adding a new intent. Null if one is already pending *for the same resource* or with the same id,
    /// or if the record is full.
    public RecoveryLedger? Adding(RecoveryIntent intent)
    {
        ArgumentNullException.ThrowIfNull(intent);
        // Checks the resource and the id separately; the constructor would otherwise throw on a
        // duplicate.
        if (IsFull || IntentFor(intent.Resource) is not null || IntentWithID(intent.Id) is not null) return null;
        return new RecoveryLedger([.. _intents, intent], _runeOwnership);
    }

    /// Overwriting an existing intent in place.
    /// Null only if no intent carries that id.
    public RecoveryLedger? Replacing(RecoveryIntent intent)
    {
        ArgumentNullException.ThrowIfNull(intent);
        // Matches by id only; the new intent may name a different resource, and the constructor
        // still rejects it if another intent holds that resource.
        var index = Array.FindIndex(_intents, i => i.Id == intent.Id);
        if (index < 0) return null;
        // Cloning keeps this ledger's array unchanged, since transitions return new records.
        var replaced = (RecoveryIntent[])_intents.Clone();
        replaced[index] = intent;
        return new RecoveryLedger(replaced, _runeOwnership);
    }

    /// Clearing an intent. Null if it was already gone.
    public RecoveryLedger? Removing(string intentID)
    {
        if (IntentWithID(intentID) is null) return null;
        // Passes a lazy filter, which the new ledger's constructor materializes.
        return new RecoveryLedger(_intents.Where(i => i.Id != intentID), _runeOwnership);
    }

    /// Records durable ownership facts for an account; a null ownership clears them.
    public RecoveryLedger WithOwnership(string accountKey, RuneOwnership? ownership)
    {
        ArgumentNullException.ThrowIfNull(accountKey);
        var map = new Dictionary<string, RuneOwnership>(_runeOwnership, StringComparer.Ordinal);
        // Removing an absent account is a no-op, so clearing twice yields an equal map.
        if (ownership is null) map.Remove(accountKey); else map[accountKey] = ownership;
        return new RecoveryLedger(_intents, map);
    }
}
