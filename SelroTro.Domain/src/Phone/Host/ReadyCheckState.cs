/*
 * Models the ready-check as read from the client and decides whether the host may act on it.
 * ReadyCheckClientState has four outcomes. Its extensions collapse them to the coarser
 * ReadyCheckProgress and convert them to and from the string form used on the wire. ReadyCheckRead
 * holds one observation, and ReadyCheckState wraps it with lifecycle identity and continuity,
 * which IsActionable combines into a single go/no-go check. ReadyCheckExpectation records the
 * account, client generation and lifecycle an action has to match.
 */
using SelroTro.Domain.Phone.Protocol;

namespace SelroTro.Domain.Phone.Host;

/// <summary>The host's ready-check client vocabulary.</summary>
public enum ReadyCheckClientState
{
    InProgress,
    EveryoneReady,
    PartyNotReady,
    StrangerNotReady
}

public static class ReadyCheckClientStateExtensions
{
    /// <summary>
    /// PartyNotReady and StrangerNotReady both become NotEveryoneReady, so the coarse progress no
    /// longer says who was not ready. The default arm also catches any value outside the four
    /// members.
    /// </summary>
    public static ReadyCheckProgress Progress(this ReadyCheckClientState state) =>
        state switch
        {
            ReadyCheckClientState.InProgress => ReadyCheckProgress.InProgress,
            ReadyCheckClientState.EveryoneReady => ReadyCheckProgress.EveryoneReady,
            _ => ReadyCheckProgress.NotEveryoneReady
        };

    /// <summary>
    /// Wire strings equal the member names. The default arm writes "PartyNotReady", so an
    /// out-of-range value cast to the enum is sent as PartyNotReady rather than throwing.
    /// </summary>
    public static string WireValue(this ReadyCheckClientState state) =>
        state switch
        {
            ReadyCheckClientState.InProgress => "InProgress",
            ReadyCheckClientState.EveryoneReady => "EveryoneReady",
            ReadyCheckClientState.StrangerNotReady => "StrangerNotReady",
            _ => "PartyNotReady"
        };

    /// <summary>
    /// Matching is exact and case-sensitive: "inprogress" or an empty string returns null, so
    /// callers must handle an unrecognised value. Each of the four strings WireValue produces reads
    /// back to the same member.
    /// </summary>
    public static ReadyCheckClientState? FromWire(string value) =>
        value switch
        {
            "InProgress" => ReadyCheckClientState.InProgress,
            "EveryoneReady" => ReadyCheckClientState.EveryoneReady,
            "StrangerNotReady" => ReadyCheckClientState.StrangerNotReady,
            "PartyNotReady" => ReadyCheckClientState.PartyNotReady,
            _ => null
        };
}

/// <summary>Ready-check read state.</summary>
public sealed record ReadyCheckRead
{
    public ReadyCheckRead(
        ReadyCheckClientState State,
        ReadyCheckResponse PlayerResponse,
        long? ElapsedMs,
        long? GameID)
    {
        this.State = State;
        this.PlayerResponse = PlayerResponse;
        this.ElapsedMs = ElapsedMs;
        this.GameID = GameID;
    }

    public ReadyCheckClientState State { get; init; }
    public ReadyCheckResponse PlayerResponse { get; init; }

    public long? ElapsedMs { get; init; }

    public long? GameID { get; init; }
}

public sealed record ReadyCheckState
{
    public ReadyCheckState(
        ReadyCheckRead Read,
        string? LifecycleID,
        ReadyCheckContinuity Continuity,
        string? UnverifiableReason,
        long? LifecycleGameID)
    {
        this.Read = Read;
        this.LifecycleID = LifecycleID;
        this.Continuity = Continuity;
        this.UnverifiableReason = UnverifiableReason;
        this.LifecycleGameID = LifecycleGameID;
    }

    public ReadyCheckRead Read { get; init; }

    /// <summary>Lifecycle identity; absent means non-actionable.</summary>
    public string? LifecycleID { get; init; }

    public ReadyCheckContinuity Continuity { get; init; }
    public string? UnverifiableReason { get; init; }

    public long? LifecycleGameID { get; init; }

    /// <summary>
    /// All four conditions must hold. For example, a Stable, InProgress read with PlayerResponse
    /// None is still not actionable when LifecycleID is null. Once the player has answered, the
    /// state is not actionable either.
    /// </summary>
    public bool IsActionable =>
        LifecycleID is not null
        && Continuity is ReadyCheckContinuity.Stable
        && Read.State is ReadyCheckClientState.InProgress
        && Read.PlayerResponse is ReadyCheckResponse.None;

    /// <summary>
    /// A superseded state is never actionable, because IsActionable requires Stable continuity.
    /// </summary>
    public bool IsSuperseded => Continuity is ReadyCheckContinuity.Superseded;
}

/// <summary>The account, client generation and lifecycle an action must match.</summary>
public sealed record ReadyCheckExpectation
{
    /// <summary>
    /// GameID defaults to null, so an expectation can be built from account, client generation and
    /// lifecycle alone.
    /// </summary>
    public ReadyCheckExpectation(AccountIdentity Account, string ClientGeneration, string LifecycleID, long? GameID = null)
    {
        this.Account = Account;
        this.ClientGeneration = ClientGeneration;
        this.LifecycleID = LifecycleID;
        this.GameID = GameID;
    }

    public AccountIdentity Account { get; init; }
    public string ClientGeneration { get; init; }
    public string LifecycleID { get; init; }
    public long? GameID { get; init; }
}
