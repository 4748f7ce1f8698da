/*
 * Describes a fixed set of League client endpoints and the outcomes of calling them. Callers
 * obtain a PhoneLcuEndpoint from a static property or one of the two ID factories, then check it
 * with IsAllowed. For an allowed pair, HttpMethodOf gives the verb, Path gives the request path
 * and MaxResponseBytes gives the byte cap for that route. PhoneLcuTimeouts carries two time spans,
 * and PhoneLcuResponse is a closed set of result kinds.
 */
using System.Globalization;
using System.Net.Http;

namespace LorleNia.Windows.Phone.League;

/// <summary>
/// Values compare by Route and ID. The private constructor limits creation to the members below,
/// but default(PhoneLcuEndpoint) still exists and equals GameflowPhase, because that route is 0 and
/// the ID is 0.
/// </summary>
internal readonly record struct PhoneLcuEndpoint : IEquatable<PhoneLcuEndpoint>
{
    private PhoneLcuEndpoint(PhoneLcuRoute route, long id)
    {
        Route = route;
        ID = id;
    }

    public static PhoneLcuEndpoint GameflowPhase { get; } = new(PhoneLcuRoute.GameflowPhase, 0);
    public static PhoneLcuEndpoint GameflowSession { get; } = new(PhoneLcuRoute.GameflowSession, 0);
    public static PhoneLcuEndpoint CurrentSummoner { get; } = new(PhoneLcuRoute.CurrentSummoner, 0);
    public static PhoneLcuEndpoint ChampSelectSession { get; } = new(PhoneLcuRoute.ChampSelectSession, 0);
    public static PhoneLcuEndpoint PickableChampionIDs { get; } = new(PhoneLcuRoute.PickableChampionIDs, 0);
    public static PhoneLcuEndpoint BannableChampionIDs { get; } = new(PhoneLcuRoute.BannableChampionIDs, 0);
    public static PhoneLcuEndpoint ChampionSummary { get; } = new(PhoneLcuRoute.ChampionSummary, 0);
    public static PhoneLcuEndpoint MySelection { get; } = new(PhoneLcuRoute.MySelection, 0);
    public static PhoneLcuEndpoint PerkPages { get; } = new(PhoneLcuRoute.PerkPages, 0);
    public static PhoneLcuEndpoint PerkInventory { get; } = new(PhoneLcuRoute.PerkInventory, 0);
    public static PhoneLcuEndpoint ReadyCheck { get; } = new(PhoneLcuRoute.ReadyCheck, 0);
    public static PhoneLcuEndpoint ReadyCheckAccept { get; } = new(PhoneLcuRoute.ReadyCheckAccept, 0);

    public PhoneLcuRoute Route { get; }

    public long ID { get; }

    /// <summary>
    /// Zero is accepted as an action ID and only negative IDs give null. For example, 7 yields the
    /// path "/lol-champ-select/v1/session/actions/7".
    /// </summary>
    public static PhoneLcuEndpoint? ChampSelectAction(long actionID) =>
        actionID >= 0 ? new PhoneLcuEndpoint(PhoneLcuRoute.ChampSelectAction, actionID) : null;

    /// <summary>
    /// Unlike ChampSelectAction, zero is rejected here, so only page IDs of 1 or more produce an
    /// endpoint.
    /// </summary>
    public static PhoneLcuEndpoint? PerkPage(long pageID) =>
        pageID > 0 ? new PhoneLcuEndpoint(PhoneLcuRoute.PerkPage, pageID) : null;

    /// <summary>
    /// Invariant culture keeps the ID as plain digits whatever the thread culture is. Every
    /// declared route has an arm, so the throw is reached only by an undeclared numeric route
    /// value.
    /// </summary>
    public string Path =>
        Route switch
        {
            PhoneLcuRoute.GameflowPhase => "/lol-gameflow/v1/gameflow-phase",
            PhoneLcuRoute.GameflowSession => "/lol-gameflow/v1/session",
            PhoneLcuRoute.CurrentSummoner => "/lol-summoner/v1/current-summoner",
            PhoneLcuRoute.ChampSelectSession => "/lol-champ-select/v1/session",
            PhoneLcuRoute.PickableChampionIDs => "/lol-champ-select/v1/pickable-champion-ids",
            PhoneLcuRoute.BannableChampionIDs => "/lol-champ-select/v1/bannable-champion-ids",
            PhoneLcuRoute.ChampionSummary => "/lol-game-data/assets/v1/champion-summary.json",
            PhoneLcuRoute.ChampSelectAction =>
                "/lol-champ-select/v1/session/actions/" + ID.ToString(CultureInfo.InvariantCulture),
            PhoneLcuRoute.MySelection => "/lol-champ-select/v1/session/my-selection",
            PhoneLcuRoute.PerkPages => "/lol-perks/v1/pages",
            PhoneLcuRoute.PerkPage => "/lol-perks/v1/pages/" + ID.ToString(CultureInfo.InvariantCulture),
            PhoneLcuRoute.PerkInventory => "/lol-perks/v1/inventory",
            PhoneLcuRoute.ReadyCheck => "/lol-matchmaking/v1/ready-check",
            PhoneLcuRoute.ReadyCheckAccept => "/lol-matchmaking/v1/ready-check/accept",
            _ => throw new InvalidOperationException("Unknown League endpoint."),
        };

    /// <summary>
    /// The cap depends only on Route. Small lists, the summoner, the inventory and the ready check
    /// get 64 KiB; the gameflow session, champ-select session and champion summary get 2 MiB; and
    /// perk pages get 1 MiB. The four write routes (ChampSelectAction, MySelection, PerkPage,
    /// ReadyCheckAccept) fall to the 256 KiB default.
    /// </summary>
    public int MaxResponseBytes =>
        Route switch
        {
            PhoneLcuRoute.GameflowPhase => 1024,
            PhoneLcuRoute.CurrentSummoner =>
                65536,
            PhoneLcuRoute.PickableChampionIDs or PhoneLcuRoute.BannableChampionIDs =>
                65536,
            PhoneLcuRoute.PerkInventory =>
                65536,
            PhoneLcuRoute.ReadyCheck =>
                65536,
            PhoneLcuRoute.GameflowSession or PhoneLcuRoute.ChampSelectSession
                or PhoneLcuRoute.ChampionSummary =>
                2097152,
            PhoneLcuRoute.PerkPages => 1048576,
            _ => 262144,
        };

    /// <summary>
    /// This is an allow-list keyed only on method and route, so the ID is not checked. PerkPages
    /// accepts both Get and Post, PerkPage only Put, and every pair not listed, including any with
    /// Unknown, is false.
    /// </summary>
    public static bool IsAllowed(PhoneLcuMethod method, PhoneLcuEndpoint endpoint) =>
        (method, endpoint.Route) switch
        {
            (PhoneLcuMethod.Get, PhoneLcuRoute.GameflowPhase) => true,
            (PhoneLcuMethod.Get, PhoneLcuRoute.GameflowSession) => true,
            (PhoneLcuMethod.Get, PhoneLcuRoute.CurrentSummoner) => true,
            (PhoneLcuMethod.Get, PhoneLcuRoute.ChampSelectSession) => true,
            (PhoneLcuMethod.Get, PhoneLcuRoute.PickableChampionIDs) => true,
            (PhoneLcuMethod.Get, PhoneLcuRoute.BannableChampionIDs) => true,
            (PhoneLcuMethod.Get, PhoneLcuRoute.ChampionSummary) => true,
            (PhoneLcuMethod.Patch, PhoneLcuRoute.ChampSelectAction
                or PhoneLcuRoute.MySelection) => true,
            (PhoneLcuMethod.Get, PhoneLcuRoute.PerkPages) => true,
            (PhoneLcuMethod.Put, PhoneLcuRoute.PerkPage) => true,
            (PhoneLcuMethod.Post, PhoneLcuRoute.PerkPages) => true,
            (PhoneLcuMethod.Get, PhoneLcuRoute.PerkInventory) => true,
            (PhoneLcuMethod.Get, PhoneLcuRoute.ReadyCheck) => true,
            (PhoneLcuMethod.Post, PhoneLcuRoute.ReadyCheckAccept) => true,
            _ => false,
        };

    /// <summary>
    /// IsAllowed never passes Unknown, so an endpoint that passed it never reaches the throw here.
    /// </summary>
    public static HttpMethod HttpMethodOf(PhoneLcuMethod method) =>
        method switch
        {
            PhoneLcuMethod.Get => HttpMethod.Get,
            PhoneLcuMethod.Patch => HttpMethod.Patch,
            PhoneLcuMethod.Post => HttpMethod.Post,
            PhoneLcuMethod.Put => HttpMethod.Put,
            _ => throw new InvalidOperationException("Unknown method."),
        };
}

internal sealed record PhoneLcuTimeouts(TimeSpan Resource, TimeSpan Idle)
{
    /// <summary>
    /// The resource span is twice the idle span: 5 s against 2.5 s.
    /// </summary>
    public static PhoneLcuTimeouts Default { get; } =
        new(TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(2.5));
}

internal abstract record PhoneLcuResponse
{
    /// <summary>
    /// A private constructor means only the nested records can derive from this type, so the five
    /// cases below are the complete set a switch must handle.
    /// </summary>
    private PhoneLcuResponse()
    {
    }

    public sealed record Status(int Code, byte[] Body) : PhoneLcuResponse;
    public sealed record ConnectionRefused : PhoneLcuResponse;
    public sealed record TrustFailed : PhoneLcuResponse;
    public sealed record TimedOut : PhoneLcuResponse;
    public sealed record Failed(string Detail) : PhoneLcuResponse;
}

/// <summary>The HTTP methods the League client may use; Unknown is never allowed.</summary>
internal enum PhoneLcuMethod
{
    /// <summary>
    /// Unknown is 0, so an unset or default method value falls on the one member that IsAllowed
    /// rejects.
    /// </summary>
    Unknown,
    Get,
    Post,
    Put,
    Patch,
}

/// <summary>The League client routes the phone part reads and writes (paths in <see cref="PhoneLcuEndpoint.Path"/>).</summary>
internal enum PhoneLcuRoute
{
    GameflowPhase,
    GameflowSession,
    CurrentSummoner,
    ChampSelectSession,
    ChampSelectAction,
    MySelection,
    PickableChampionIDs,
    BannableChampionIDs,
    ChampionSummary,
    PerkInventory,
    PerkPages,
    PerkPage,
    ReadyCheck,
    ReadyCheckAccept,
}
