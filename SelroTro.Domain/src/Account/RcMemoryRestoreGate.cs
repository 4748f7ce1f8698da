/*
 * Holds an in-memory inhibit flag that Inhibit sets and Release clears; volatile makes each write
 * visible to other threads.
 */
namespace SelroTro.Domain.Account;

public sealed class RcMemoryRestoreGate : IRcRestoreGate
{
    private volatile bool _inhibited;

    public RcMemoryRestoreGate(bool inhibited = false)
    {
        _inhibited = inhibited;
    }

    public bool IsInhibited => _inhibited;

    public void Inhibit() => _inhibited = true;

    public void Release() => _inhibited = false;
}
