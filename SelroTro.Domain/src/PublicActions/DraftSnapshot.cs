using SelroTro.Domain.Builds;

namespace SelroTro.Domain.PublicActions;

/// <summary>One coherent read of draft state, made once per public draft action. It travels
/// with the context that snapshot showed so the action then guards against it rather than
/// re-reading pieces that have drifted apart. Lives in Core because the fields it carries are Domain concepts —
/// `Context` is a `DraftActionContext`, `Route` a `MetaModeRoute`.</summary>
public sealed record DraftSnapshot(
    bool InSelect,
    bool ModeConfirmed,
    RuneApplyTiming.Decision Timing,
    string? LoadingOpponent,
    bool Retrying,
    DraftActionContext? Context,
    bool AppAvailable = true,
    MetaModeRoute? Route = null);
