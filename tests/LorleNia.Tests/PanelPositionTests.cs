/*
 * Checks that a dragged overlay panel is saved through PanelPositionStore to a JSON settings file
 * and read back. Each test uses its own temporary directory. Store() opens a new store over the
 * same file on every call, so a restored value has gone through the file. A second test checks the
 * gates that cancel a drag or keep a captured panel hidden, and that a cancelled drag saves
 * nothing.
 */
using SelroTro.Domain.Builds;
using SelroTro.Domain.Positioning;
using SelroTro.Domain.Storage;
using SelroTro.Domain.Telemetry;
using Xunit;

namespace LorleNia.Tests;

public class PanelPositionTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("panels").FullName;
    private static readonly Rect2D Frame = new(0, 0, 1920, 1080);
    private static readonly OverlayDragSnapshot Live = new(Frame, RepositionMode.SummonersRift, GameForeground: true, GameId: 7);

    /// <summary>
    /// xUnit builds a new instance for each test, so each test creates and removes its own
    /// directory.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private PanelPositionStore Store() => new(new JsonFileKeyValueStore(Path.Combine(_dir, "settings.json")));

    private static OverlayDragSession Grab()
    {
        var session = new OverlayDragSession();
        // The pointer grabs the 200 × 100 panel 10 px right of and below its origin.
        session.Begin(PanelId.Matchup, RepositionMode.SummonersRift, new Point2D(110, 60), new Point2D(100, 50),
            new Size2D(200, 100), Frame, gameId: 7);
        return session;
    }

    [Fact]
    public void ADraggedPanelKeepsItsPlaceAcrossLaunches()
    {
        var telemetry = new UsageTelemetry();
        // The telemetry hook is static, so the finally clears it for other tests.
        UsageTelemetryHooks.Current = telemetry;
        try
        {
            var session = Grab();
            // Pointer (1900, 1070) minus the 10 px grab gives (1890, 1060). The origin is held 8
            // px inside the frame: 1920 − 200 − 8 = 1712 and 1080 − 100 − 8 = 972.
            Assert.Equal(new Point2D(1712, 972), session.Move(new Point2D(1900, 1070), Frame, RepositionMode.SummonersRift).Origin);
            var release = session.Release(new Point2D(1000, 500), Live);
            // Releasing at (1000, 500) puts the origin at (990, 490) and the center at (1090,
            // 540).
            OverlayDragPersistence.Save(Store(), release.Commit!.Value);
            Assert.Equal(1, telemetry.TakeSnapshot().Features[TelemetryFeature.PanelDrag]);
        }
        finally { UsageTelemetryHooks.Current = null; }

        // A new store over the same file: the centre fraction comes back for the same mode only.
        var restored = OverlayDragPersistence.Restore(Store(), PanelId.Matchup, MetaModeRoute.SummonersRift)!.Value;
        // 1090 / 1920 and 540 / 1080 = 0.5.
        Assert.Equal(1090 / 1920.0, restored.X, 6);
        Assert.Equal(0.5, restored.Y, 6);
        // Another mode or another panel has no saved position.
        Assert.Null(OverlayDragPersistence.Restore(Store(), PanelId.Matchup, MetaModeRoute.Aram));
        Assert.Null(OverlayDragPersistence.Restore(Store(), PanelId.Combos, MetaModeRoute.SummonersRift));
    }

    [Fact]
    public void ABrokenGateCancelsTheDragAndNothingIsSaved()
    {
        var session = Grab();
        session.Move(new Point2D(400, 300), Frame, RepositionMode.SummonersRift);
        // Releasing with the game out of the foreground cancels with ForegroundLost and ends the
        // session.
        var release = session.Release(new Point2D(400, 300), Live with { GameForeground = false });
        Assert.Equal((null, OverlayDragCancelReason.ForegroundLost), (release.Commit, release.Cancelled));
        Assert.False(session.IsActive);

        session = Grab();
        // A frame size change cancels during Move, before any release.
        Assert.Equal(OverlayDragCancelReason.FrameChanged,
            session.Move(new Point2D(400, 300), Frame with { Width = 1600 }, RepositionMode.SummonersRift).Cancelled);

        // Every gate holds except GameForeground.
        var gates = new OverlayRetentionGates(true, true, true, GameForeground: false, true, true, true);
        Assert.True(OverlayDragRetention.ShouldCancel(dragActive: true, gates));
        Assert.False(OverlayDragRetention.ShouldShow(triggerWants: false, panelEligible: true, isCapturedPanel: true, gates));
        // With the game back in front, the captured panel stays shown although no trigger wants
        // it.
        Assert.True(OverlayDragRetention.ShouldShow(false, true, true, gates with { GameForeground = true }));
        // Neither cancelled drag wrote to the store.
        Assert.Null(Store().Fraction(PanelId.Matchup, RepositionMode.SummonersRift));
    }
}
