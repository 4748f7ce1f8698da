namespace SelroTro.Domain.PublicActions;

/// <summary>
/// Single-use rune-apply gate. Issuing a ticket replaces any previous pending
/// one; a ticket can be taken once, and only while it is still the newest.
/// </summary>
internal sealed class RuneApplyTickets
{
    private RuneApplyTicket? _current;
    private readonly object _sync = new object();

    public RuneApplyTicket Issue(string puuid, RuneApplyIntent intent)
    {
        // The Guid is created outside the lock so that the lock only guards the swap of _current.
        var ticket = new RuneApplyTicket(Guid.NewGuid(), puuid, intent);

        lock (_sync)
            _current = ticket; // newest wins; older unexecuted intent is retired

        return ticket;
    }

    // Returns the ticket only if it is still live; consumes it (single-use).
    public RuneApplyTicket? Take(RuneApplyTicket? ticket)
    {
        // A null ticket returns without locking and never clears the pending one.
        if (ticket is null)
            return null;

        lock (_sync)
        {
            // Matching is by Id alone, so a ticket object built elsewhere with the same Id would
            // also pass; the returned ticket is the stored one.
            if (_current is null || _current.Id != ticket.Id)
                return null; // stale (superseded by a newer ticket)

            var taken = _current;
            _current = null;
            return taken;
        }
    }
}
