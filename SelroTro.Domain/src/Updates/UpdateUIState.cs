/*
 * Models the update UI as a closed set of states. The private constructor lets only the nested
 * records derive, so a switch over them covers every case.
 */
namespace SelroTro.Domain.Updates;

public abstract record UpdateUIState
{
    private UpdateUIState()
    {
    }

    public sealed record IdleState : UpdateUIState;
    public sealed record UpdateReadyState(bool IsCritical) : UpdateUIState;
    public sealed record AwaitingSafePhaseState(bool IsCritical) : UpdateUIState;
    public sealed record UpdatingState(string Version) : UpdateUIState;
    public sealed record FailedState(string Message) : UpdateUIState;

    /// <summary>
    /// Idle is one shared instance, while each factory builds a new record and returns it typed as
    /// the base.
    /// </summary>
    public static readonly UpdateUIState Idle = new IdleState();

    public static UpdateUIState UpdateReady(bool isCritical)
            => new UpdateReadyState(isCritical);
    public static UpdateUIState AwaitingSafePhase(bool isCritical)
            => new AwaitingSafePhaseState(isCritical);
    public static UpdateUIState Updating(string version)
            => new UpdatingState(version);
    public static UpdateUIState Failed(string message)
            => new FailedState(message);
}
