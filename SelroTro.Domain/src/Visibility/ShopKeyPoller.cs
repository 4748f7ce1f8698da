/*
 * Turns polled key states into a shop latch. A shop-key edge toggles the latch only when the
 * modifier chord matches, an Escape edge clears it, and leaving the game clears it.
 */
using System;
using SelroTro.Domain.Combos;

namespace SelroTro.Domain.Visibility;

public sealed class ShopKeyPoller
{
    /// <summary>
    /// Kept as a mutable field, not readonly, so the struct's mutating calls change the stored
    /// latch instead of a copy.
    /// </summary>
    ShopLatch _latch;
    readonly ComboEdgeDetector _edges = new(2);
    public bool IsLatched => _latch.IsLatched;

    public void Poll(bool inGame, bool shopKeyDown, bool chordMatches, bool escapeDown,
        Func<bool>? canDispatch = null)
    {
        if (!inGame)
        {
            _edges.FiredEdges([false, false]);
            _latch.LeftGame();
            return;
        }
        var fired = _edges.FiredEdges([shopKeyDown, escapeDown]);
        if (fired.Count == 0) return;
        // When dispatch is refused, the edges found in this poll are not applied.
        if (canDispatch is not null && !canDispatch()) return;
        foreach (var index in fired)
        {
            if (index == 1) _latch.EscEdge();
            else if (chordMatches) _latch.ShopKeyEdge();
        }
    }
}

public struct ShopLatch
{
    public bool IsLatched { get; private set; }
    public ShopLatch() { IsLatched = false; }
    public void ShopKeyEdge() { IsLatched = !IsLatched; }
    public void EscEdge() { IsLatched = false; }
    public void LeftGame() { IsLatched = false; }
}
