/*
 * Decides whether a rune write is allowed in a champion-select timer phase. PLANNING and BAN_PICK
 * are always allowed. FINALIZATION is allowed only when the timer is infinite or has at least
 * MinimumFinalizationSeconds left.
 */
namespace SelroTro.Domain.PublicActions;

public static class RuneApplyTiming
{
    public const double MinimumFinalizationSeconds = 25;
    public enum Decision { Allowed, FinalizationTooShort, GameStarting, StageUnknown }

    public static Decision Decide(string timerPhase, double? secondsRemaining, bool? isInfinite)
    {
        return timerPhase switch
        {
            "PLANNING" or "BAN_PICK" => Decision.Allowed,
            "FINALIZATION" when isInfinite == true => Decision.Allowed,
            "FINALIZATION" when secondsRemaining is { } s && double.IsFinite(s) && s >= MinimumFinalizationSeconds => Decision.Allowed,
            "FINALIZATION" => Decision.FinalizationTooShort,
            "GAME_STARTING" => Decision.GameStarting,
            _ => Decision.StageUnknown,
        };
    }

    public static bool AllowsWrite(string timerPhase, double? secondsRemaining, bool? isInfinite)
        => Decide(timerPhase, secondsRemaining, isInfinite) == Decision.Allowed;
}
