namespace SelroTro.Domain.Cooldowns;

/// <summary>
/// Per (enemy, spell-slot) cooldown tracking. A mark records when a cooldown started and how
/// long it lasts; remaining = Cd - (now - At). A gameTime regression of more than the
/// epsilon (default 3s) flushes every mark.
/// </summary>
public sealed class CooldownTracker
{
    /// <summary>
    /// Enemy and Slot are plain indices chosen by the caller; the tracker places no range limits on
    /// them.
    /// </summary>
    public readonly record struct Key(int Enemy, int Slot);

    // Cd is the slot's cooldown at the time the mark was stamped, so a later change
    // can't re-time a running countdown.
    private readonly record struct Mark(double At, double Cd);

    /// <summary>
    /// Expired marks are not removed; they stay in the map until they are toggled, cleared or
    /// flushed.
    /// </summary>
    private readonly Dictionary<Key, Mark> _marks = new();
    private double _lastGameTime;

    /// <summary>True iff the enemy's slot is still showing a live countdown.</summary>
    private bool IsCounting(Key key, double now) =>
        _marks.TryGetValue(key, out Mark m) && m.Cd - (now - m.At) > 0;

    /// <summary>Toggle transition: a counting mark is removed; otherwise a new mark
    /// (now, effectiveCd) is stamped.</summary>
    public void Toggle(Key key, double now, double effectiveCd)
    {
        // A second toggle during a countdown cancels it. Toggling an expired mark restarts it at
        // now.
        if (IsCounting(key, now)) _marks.Remove(key);
        else _marks[key] = new Mark(now, effectiveCd);
    }

    public double? Remaining(Key key, double now)
    {
        if (!_marks.TryGetValue(key, out Mark m)) return null;
        // For example, a mark at 100 s with Cd 300 gives 300 − (250 − 100) = 150 at now = 250.
        double r = m.Cd - (now - m.At);
        return r > 0 ? r : null;
    }

    /// <summary>Called once per successful poll with the raw gameTime.</summary>
    public void Observe(double gameTime, double epsilon = 3.0)
    {
        // Small backward jitter within the epsilon is tolerated. A larger drop counts as a new or
        // reset game, because marks stamped at a later game time would otherwise read wrong.
        if (gameTime < _lastGameTime - epsilon) _marks.Clear();
        // The latest time is stored even when it moved backwards, so each check compares against
        // the previous poll.
        _lastGameTime = gameTime;
    }

    /// <summary>Removes every mark.</summary>
    public void FlushAll() => _marks.Clear();

    /// <summary>Removes the mark of one slot.</summary>
    public void Clear(Key key) => _marks.Remove(key);
}
