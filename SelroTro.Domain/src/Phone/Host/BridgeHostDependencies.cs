/*
 * Bundles what a bridge host depends on into one immutable record. Configuration, persistence,
 * journal, a continuous millisecond clock and the live-write gate must be set; every other port
 * and callback is optional and set through init.
 */
using SelroTro.Domain.Phone.Protocol;
using System.Diagnostics.CodeAnalysis;

namespace SelroTro.Domain.Phone.Host;

public sealed record BridgeHostDependencies
{
    public required HostConfiguration Configuration { get; init; }
    public IClientPort? Client { get; init; }
    /// <summary>
    /// Builds a client port from a LiveWriteAuthority. This is an alternative to Client; both are
    /// nullable, so the record itself requires neither.
    /// </summary>
    public Func<LiveWriteAuthority, IClientPort>? ClientFactory { get; init; }
    public required IHostPersistence Persistence { get; init; }
    public required ILiveWriteJournal Journal { get; init; }
    public required Func<long> ContinuousMilliseconds { get; init; }
    public required Func<
        CommandKind,
        LiveWriteRefusal
    > LiveGate
    {
        get;
        init;
    }

    public Func<DateTimeOffset>? WallClock { get; init; }
    public ILoadoutCatalog? Catalog { get; init; }
    public IPreparationCandidateProvider? Candidates { get; init; }
    public IPresetLibraryProvider? PresetLibrary { get; init; }
    public IPresetAckStore? PresetAcks { get; init; }
    public IHostRecoveryPort? Recovery { get; init; }
    public LiveActionPreferences Preferences { get; init; }
    public Action<HostStatus>? StatusChanged { get; init; }
}
