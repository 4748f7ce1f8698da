using System;
using System.Collections.Generic;

namespace SelroTro.Domain.Phone.Host;

// The lifecycle ids already acted on, newest last, so a stale result cannot be mistaken for
// the current attempt. Capped at Max ids to bound memory against a peer rotating ids; the
// oldest id is dropped first.
public sealed class ReadyCheckConsumedIDs
{
    public const int Max = 64;

    private readonly Queue<string> _order = new();
    private readonly HashSet<string> _ids = new(StringComparer.Ordinal);

    public int Count => _ids.Count;

    public bool IsConsumed(string lifecycleID)
    {
        ArgumentNullException.ThrowIfNull(lifecycleID);
        return _ids.Contains(lifecycleID);
    }

    public bool MarkConsumed(string lifecycleID)
    {
        ArgumentNullException.ThrowIfNull(lifecycleID);
        // A duplicate returns false and leaves the eviction order unchanged.
        if (!_ids.Add(lifecycleID)) return false;

        _order.Enqueue(lifecycleID);
        // Evicting the oldest first means an id 65 marks back can be reported as not consumed
        // again.
        while (_order.Count > Max)
        {
            _ids.Remove(_order.Dequeue());
        }

        return true;
    }
}
