/*
 * Holds the chip centers for one session of editing panel positions, one mode at a time, and loads
 * and saves them through PanelPositionStore as fractions of the game size. A drag runs BeginDrag,
 * then UpdateDrag for each move, then EndDrag. Updates are offsets from the centers captured at
 * BeginDrag, and EndDrag pushes the pre-drag layout onto the active mode's undo stack if the
 * dragged chip moved. SwitchMode and Done save the current mode, while Reset clears the store and
 * restores the default centers.
 */
namespace SelroTro.Domain.Positioning;

public sealed class RepositionSession
{
    private readonly PanelPositionStore _store;
    private readonly Size2D _gameSize;
    private readonly Dictionary<PanelId, Size2D> _panelSizes;
    private readonly Dictionary<PanelId, Point2D> _chipCenters = new();
    /// <summary>
    /// Holds the centers captured at BeginDrag and is null when no drag is in progress; EndDrag,
    /// SwitchMode, Undo and Reset all clear it.
    /// </summary>
    private Dictionary<PanelId, Point2D>? _preDragCenters;
    /// <summary>
    /// Undo history is kept per mode and stored as fractions, so each snapshot maps back through
    /// the game size.
    /// </summary>
    private readonly Dictionary<RepositionMode, List<RepositionSnapshot>> _undoStacks = new();

    public RepositionMode ActiveMode { get; private set; }
    public bool TwoBuildLinked { get; private set; }

    public RepositionSession(
        PanelPositionStore store,
        Size2D gameSize,
        IReadOnlyDictionary<PanelId, Size2D> panelSizes,
        bool twoBuildLinked,
        RepositionMode initialMode = RepositionMode.SummonersRift)
    {
        _store = store;
        _gameSize = gameSize;
        _panelSizes = new Dictionary<PanelId, Size2D>(panelSizes);
        TwoBuildLinked = twoBuildLinked;
        ActiveMode = initialMode;
        LoadInto(_chipCenters, initialMode);
    }

    public IReadOnlyDictionary<PanelId, Point2D> ChipCenters => _chipCenters;

    public Size2D PanelSize(PanelId id) => _panelSizes.TryGetValue(id, out var s) ? s : RepositionMath.DefaultChipSize;

    public int UndoCount =>
        _undoStacks.TryGetValue(ActiveMode, out var stack) ? stack.Count : 0;

    public void BeginDrag()
    {
        // The ??= keeps the first capture if BeginDrag is called again before EndDrag, so
        // translations stay relative to where the drag started.
        _preDragCenters ??= new Dictionary<PanelId, Point2D>(_chipCenters);
    }

    public void UpdateDrag(PanelId id, double translationX, double translationY)
    {
        var pre = _preDragCenters;
        // A move is ignored unless a drag has begun and the chip existed when it began.
        if (pre is null || !pre.TryGetValue(id, out var origin)) return;

        var size = PanelSize(id);
        // Translation is cumulative from the drag start: an origin of (100, 50) with a translation
        // of (20, -10) gives (120, 40) before clamping.
        var next = new Point2D(origin.X + translationX, origin.Y + translationY);
        _chipCenters[id] = RepositionMath.ClampCenter(next, size, _gameSize);

        // While linked, moving the popular build chip also places the matchup chip relative to its
        // clamped center.
        if (TwoBuildLinked && id == PanelId.PopularBuild)
        {
            var champSize = PanelSize(PanelId.PopularBuild);
            var matchupSize = PanelSize(PanelId.Matchup);
            _chipCenters[PanelId.Matchup] = RepositionMath.LinkedMatchupCenter(
                _chipCenters[PanelId.PopularBuild], champSize, matchupSize);
        }

        // Dragging the matchup chip itself breaks the link for the rest of the session unless
        // SetTwoBuildLinked restores it.
        if (TwoBuildLinked && id == PanelId.Matchup)
            TwoBuildLinked = false;
    }

    public void EndDrag(PanelId id)
    {
        var pre = _preDragCenters;
        if (pre is null) return;

        if (pre.TryGetValue(id, out var origin) && _chipCenters.TryGetValue(id, out var current))
        {
            // A drag that ends where it started adds no undo entry.
            if (origin != current)
            {
                // The snapshot holds every chip's pre-drag position, so undoing also restores a
                // matchup chip that moved with a linked drag.
                GetOrCreateUndoStack(ActiveMode).Add(
                    new RepositionSnapshot(ToFractions(pre)));
            }
        }
        _preDragCenters = null;
    }

    public void SwitchMode(RepositionMode mode)
    {
        // The outgoing mode is saved before the new one loads; undo stacks stay attached to their
        // own modes.
        SaveCurrentPositions(ActiveMode);
        ActiveMode = mode;
        _chipCenters.Clear();
        LoadInto(_chipCenters, mode);
        _preDragCenters = null;
    }

    public void SetTwoBuildLinked(bool linked) => TwoBuildLinked = linked;

    public bool Undo()
    {
        if (!_undoStacks.TryGetValue(ActiveMode, out var stack) || stack.Count == 0)
            return false;

        var snapshot = stack[^1];
        stack.RemoveAt(stack.Count - 1);

        // Only the chips present in the snapshot are overwritten.
        foreach (var (chip, fraction) in snapshot.CenterFractions)
            _chipCenters[chip] = RepositionMath.FractionToCenter(fraction, _gameSize);

        _preDragCenters = null;
        return true;
    }

    public void Reset()
    {
        // Clearing the store means later loads of this mode also use defaults until positions are
        // saved again.
        _store.Clear(ActiveMode);
        _undoStacks[ActiveMode] = new List<RepositionSnapshot>();
        _chipCenters.Clear();
        foreach (var id in PanelIdExtensions.AllCases)
            _chipCenters[id] = RepositionMath.DefaultChipCenter(id, _gameSize, PanelSize(id));
        _preDragCenters = null;
    }

    public (IReadOnlyDictionary<PanelId, Point2D> centers, RepositionMode mode) Done()
    {
        SaveCurrentPositions(ActiveMode);
        // After saving, the active mode's undo history is discarded; other modes keep theirs.
        _undoStacks[ActiveMode] = new List<RepositionSnapshot>();
        return (new Dictionary<PanelId, Point2D>(_chipCenters), ActiveMode);
    }

    private void SaveCurrentPositions(RepositionMode mode)
    {
        foreach (var (chip, center) in _chipCenters)
        {
            var fraction = RepositionMath.CenterToFraction(center, _gameSize);
            _store.SetFraction(fraction, chip, mode);
        }
    }

    private void LoadInto(Dictionary<PanelId, Point2D> target, RepositionMode mode)
    {
        foreach (var id in PanelIdExtensions.AllCases)
        {
            // A chip with no stored fraction gets its default center for the current game size.
            target[id] = _store.Fraction(id, mode) is { } fraction
                ? RepositionMath.FractionToCenter(fraction, _gameSize)
                : RepositionMath.DefaultChipCenter(id, _gameSize, PanelSize(id));
        }
    }

    private Dictionary<PanelId, Point2D> ToFractions(IReadOnlyDictionary<PanelId, Point2D> centers)
    {
        var result = new Dictionary<PanelId, Point2D>(centers.Count);
        foreach (var (chip, center) in centers)
            result[chip] = RepositionMath.CenterToFraction(center, _gameSize);
        return result;
    }

    private List<RepositionSnapshot> GetOrCreateUndoStack(RepositionMode mode)
    {
        if (!_undoStacks.TryGetValue(mode, out var stack))
        {
            stack = new List<RepositionSnapshot>();
            _undoStacks[mode] = stack;
        }
        return stack;
    }
}
