/*
 * Connects the Phone runtime to this Windows user's native stores and services, and creates
 * nothing at all in simulation or verification runs. The ports object creates its persistence,
 * account store, preset port and candidate provider lazily, each under one shared lock, and reuses
 * them afterwards. OpenPhoneOwner must come first, because OpenAccountStore refuses to run until
 * the owner store is ready, and CreateAccount needs the account store. The release methods dispose
 * whatever was created. ChampionTagLookup supplies champion tags for recommendations, refreshing a
 * stale catalog and backing off for a while after a failed refresh.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LorleNia.Windows.Phone.Account;
using LorleNia.Windows.Phone.Activation;
using LorleNia.Windows.Phone.League;
using LorleNia.Windows.Phone.Presets;
using LorleNia.Windows.Phone.Persistence;
using LorleNia.Windows.Phone.Platform;
using SelroTro.Domain;
using SelroTro.Domain.Account;
using SelroTro.Domain.Builds;
using SelroTro.Domain.Phone.Host;
using SelroTro.Domain.Phone.Presets;
using SelroTro.Domain.Phone.Recommendations;
using SelroTro.Domain.Phone.Protocol;
using SelroTro.Domain.Storage;
using SelroTro.Domain.Workspace;

namespace LorleNia.Windows.Phone.Runtime
{
    /// <summary>Immutable native dependencies for the single production Phone process.</summary>
    public sealed record PhoneRuntimeOptions
    {
        /// <summary>The Preferences store handed to the Phone runtime.</summary>
        public required IKeyValueStore Preferences { get; init; }
        /// <summary>The build summary provider used for recommendations.</summary>
        public required IMetaBuildProvider Meta { get; init; }
        /// <summary>The champion catalog store.</summary>
        public required ChampionCatalogStore Champions { get; init; }
        /// <summary>Schedules state updates on the UI thread.</summary>
        public required Action<Action> PostToUi { get; init; }
        /// <summary>True for window capture, simulation or verification. No ports are opened.</summary>
        public required bool SimulationOrVerify { get; init; }
        /// <summary>Display host name; defaults to the machine name.</summary>
        public string HostName { get; init; } = Environment.MachineName;
        /// <summary>Optional trace sink handed to the game client runtime.</summary>
        public Action<string>? SafeLog { get; init; }
        /// <summary>Optional item catalog cache path; a default path is used when unset.</summary>
        public string? ItemCachePath { get; init; }
    }

    /// <summary>Creates the native production controller only in the native application process.</summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static class PhoneRuntimeFactory
    {
        /// <summary>Returns null for simulation so no native port can even become constructible.</summary>
        public static PhoneRuntime? TryCreate(PhoneRuntimeOptions options)
        {
            ArgumentNullException.ThrowIfNull(options);
            // Returning here, before NativePhoneRuntimePorts is constructed, means no native
            // store, port or registrar is touched in simulation or verification.
            if (options.SimulationOrVerify) return null;
            return new PhoneRuntime(new NativePhoneRuntimePorts(options), options.Preferences, options.PostToUi);
        }
    }

    /// <summary>Binds the Phone controller to this Windows user's native stores.</summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    internal sealed class NativePhoneRuntimePorts : IPhoneRuntimePorts
    {
        private readonly PhoneRuntimeOptions _options;
        /// <summary>
        /// These four are created on first use and then reused; _gate guards only their creation
        /// and the reads of their references.
        /// </summary>
        private PhoneHostPersistence? _persistence;
        private NativeAccountStore? _accountStore;
        private NativePresetPort? _presets;
        private IPreparationCandidateProvider? _candidates;
        /// <summary>
        /// Read once at construction, so HostingSupported stays fixed for the life of this object.
        /// </summary>
        private readonly bool _hostingSupported = PhoneHostingSupport.IsSupported;
        private readonly object _gate = new();

        public NativePhoneRuntimePorts(PhoneRuntimeOptions options) => _options = options;

        public Func<long> ContinuousMilliseconds => WindowsContinuousClock.Source;
        public bool HostingSupported => _hostingSupported;
        public string HostName => _options.HostName;

        public PhoneStoreOpen OpenPhoneOwner()
        {
            PhoneHostPersistence persistence;
            // The persistence object is created once, under the lock. Initialize runs outside the
            // lock on every call, so a second call initializes the same instance again.
            lock (_gate)
            {
                persistence = _persistence ??= PhoneHostPersistence.ForThisBuild();
            }

            // Any status other than Ready, LeaseHeld or ForeignOrUnsafe is reported as IoError.
            return persistence.Initialize() switch
            {
                PhoneHostPersistenceStatus.Ready => PhoneStoreOpen.Opened,
                PhoneHostPersistenceStatus.LeaseHeld => PhoneStoreOpen.Busy,
                PhoneHostPersistenceStatus.ForeignOrUnsafe => PhoneStoreOpen.ForeignOrUnsafe,
                _ => PhoneStoreOpen.IoError
            };
        }

        public PhoneStoreOpen OpenAccountStore()
        {
            NativeAccountStore accountStore;
            lock (_gate)
            {
                PhoneHostPersistence? persistence = _persistence;
                // The account store opens only after OpenPhoneOwner has left a ready owner store.
                // Otherwise this returns IoError without creating the account store.
                if (persistence is null || !persistence.IsReady) return PhoneStoreOpen.IoError;
                accountStore = _accountStore ??= NativeAccountStore.ForThisBuild(RcAccountConfig.Phone.EnvironmentKey);
            }

            return accountStore.Initialize() switch
            {
                NativeAccountStoreStatus.Ready => PhoneStoreOpen.Opened,
                NativeAccountStoreStatus.LeaseHeld => PhoneStoreOpen.Busy,
                NativeAccountStoreStatus.ForeignOrUnsafe => PhoneStoreOpen.ForeignOrUnsafe,
                _ => PhoneStoreOpen.IoError
            };
        }

        public RcAccountController CreateAccount(Func<bool> hostingSupported)
        {
            // The field is read without the lock. This throws only when no account store object
            // exists, and one is created even when its Initialize later fails.
            var accountStore = _accountStore ?? throw new InvalidOperationException("The account store isn't open.");
            // The same clock drives both the controller and NativeAccountDelay, so timeouts and
            // waits are measured on one timeline.
            Func<long> clock = WindowsContinuousClock.Source;
            return new RcAccountController(
                RcAccountConfig.Phone,
                new RcHttpClientTransport(),
                accountStore.SessionStorage,
                accountStore.RestoreGate,
                clock,
                new NativeAccountDelay(clock),
                new NativeAccountBrowser(),
                hostingSupported,
                true,
                null);
        }

        /// <summary>
        /// Store throws only before OpenPhoneOwner has created the persistence object. It does not
        /// check IsReady, so the members below return the object even after a Busy or IoError open.
        /// </summary>
        private PhoneHostPersistence Store => _persistence ?? throw new InvalidOperationException("The Phone store isn't open.");
        public IHostPersistence Persistence => Store;
        public ILiveWriteJournal Journal => Store;
        public IPresetAckStore PresetAcks => Store;
        public IHostRecoveryPort Recovery => Store;
        public LiveActionPreferences LoadPreferences() => Store.LoadPreferences();
        public void SavePreferences(LiveActionPreferences preferences) => Store.SavePreferences(preferences);
        /// <summary>
        /// The discard arm maps PresetAcks, and any other value, to PhoneHostRecord.PresetAcks.
        /// </summary>
        public void PreserveUnreadable(PhoneRuntimeRecord record) => Store.PreserveUnreadable(record switch
        {
            PhoneRuntimeRecord.Devices => PhoneHostRecord.Devices,
            PhoneRuntimeRecord.Ledger => PhoneHostRecord.Ledger,
            PhoneRuntimeRecord.Journal => PhoneHostRecord.Journal,
            PhoneRuntimeRecord.Preferences => PhoneHostRecord.Preferences,
            _ => PhoneHostRecord.PresetAcks
        });

        public ILoadoutCatalog Catalog => PresetLoadoutCatalog.Shared;

        public IPreparationCandidateProvider Candidates
        {
            get
            {
                lock (_gate)
                {
                    // Built once. The provider is given the lookup's TagsAsync method as its tag
                    // source, and that lookup's clock is UTC wall time.
                    return _candidates ??= new SelroTroCandidateProvider(
                        _options.Meta,
                        new ChampionTagLookup(_options.Champions, () => DateTimeOffset.UtcNow).TagsAsync);
                }
            }
        }

        public IPhonePresetPort Presets
        {
            get
            {
                lock (_gate)
                {
                    // An explicitly set ItemCachePath wins; otherwise the default path is computed
                    // once, when the preset port is first created.
                    return _presets ??= new NativePresetPort(_options.Champions, _options.ItemCachePath ?? DefaultItemCachePath());
                }
            }
        }

        /// <summary>
        /// The ".." makes the item cache a sibling of the preset library folder. For a library
        /// folder ending in \Presets, GetFullPath yields the same parent folder followed by
        /// \PhoneItemCatalog\items.json.
        /// </summary>
        private static string DefaultItemCachePath() => Path.GetFullPath(Path.Combine(
            NativePresetLibraryStorage.DirectoryForThisBuild(), "..", "PhoneItemCatalog", "items.json"));

        public IPhoneLeagueRun CreateLeague(LiveWriteAuthority authority)
        {
            // Each call builds a new client runtime, and the returned run forwards its start, stop
            // and dispose calls to that client.
            return new LeagueRun(PhoneLcuRuntimeFactory.Create(authority, WindowsContinuousClock.Source, _options.SafeLog));
        }

        public IPhoneTransportRun CreateTransport(BridgeHost host, string hostID, Action changed)
            => new PhoneNativeTransport(host, hostID, changed, PhonePrivateStoreOptions.ForThisBuild());

        public bool ResetHostIdentity()
        {
            // A fresh private store is opened on every call. The method returns false if the store
            // won't initialize, and true only when the reset leaves the identity NotProvisioned.
            var store = new PhonePrivateStore(PhonePrivateStoreOptions.ForThisBuild());
            if (store.Initialize() != PhoneStoreStatus.Ok) return false;
            return new PhoneHostIdentityStore(store).ResetOwnedIdentity()
                == PhoneHostIdentityStatus.NotProvisioned;
        }

        public PhoneCallbackScheme CheckCallbackScheme()
        {
            AccountSchemeDecision? decision = AccountSchemeRegistrar.ForThisProcess().Check();
            // Register and UpdateOwned both mean the scheme still has to be written. A null
            // decision, or any other value, is reported as Failed.
            return decision switch
            {
                AccountSchemeDecision.AlreadyCurrent => PhoneCallbackScheme.Registered,
                AccountSchemeDecision.Register or AccountSchemeDecision.UpdateOwned => PhoneCallbackScheme.NeedsRegistration,
                AccountSchemeDecision.Foreign => PhoneCallbackScheme.Foreign,
                _ => PhoneCallbackScheme.Failed
            };
        }

        /// <summary>
        /// Registered, AlreadyRegistered and Updated all mean the scheme is now in place.
        /// </summary>
        public PhoneCallbackScheme RegisterCallbackScheme() => AccountSchemeRegistrar.ForThisProcess().Register() switch
        {
            AccountSchemeRegistrationStatus.Registered or AccountSchemeRegistrationStatus.AlreadyRegistered
                or AccountSchemeRegistrationStatus.Updated => PhoneCallbackScheme.Registered,
            AccountSchemeRegistrationStatus.Foreign => PhoneCallbackScheme.Foreign,
            _ => PhoneCallbackScheme.Failed
        };

        public Task DelayAsync(long milliseconds, CancellationToken cancellationToken)
            => Task.Delay(TimeSpan.FromMilliseconds(Math.Max(0, milliseconds)), cancellationToken);

        public void ReleaseAccountStore()
        {
            NativeAccountStore? accountStore;
            // The reference is copied under the lock and disposed outside it, so Dispose never
            // runs while holding _gate.
            lock (_gate)
            {
                accountStore = _accountStore;
            }

            accountStore?.Dispose();
        }

        public void ReleasePhoneOwner()
        {
            PhoneHostPersistence? persistence;
            NativePresetPort? presets;
            lock (_gate)
            {
                persistence = _persistence;
                presets = _presets;
            }

            // Presets are disposed before the persistence object.
            presets?.Dispose();
            persistence?.Dispose();
        }

        /// <summary>
        /// Adapts the game client to IPhoneLeagueRun; every member simply delegates to the client.
        /// </summary>
        private sealed class LeagueRun(PhoneLcuLeagueClient client) : IPhoneLeagueRun
        {
            public IClientPort Port => client;
            public void Start() => client.Start();
            public void Stop() => client.Stop();
            public ValueTask DisposeAsync() => client.DisposeAsync();
        }

        private sealed class NativePresetPort : IPhonePresetPort, IDisposable
        {
            private readonly PresetItemCatalogStore _items;
            /// <summary>
            /// The library storage object is created here, but its Initialize only runs when
            /// InitializeStorage is called.
            /// </summary>
            private readonly NativePresetLibraryStorage _storage = NativePresetLibraryStorage.ForThisBuild();

            public NativePresetPort(ChampionCatalogStore champions, string itemCachePath)
            {
                _items = new PresetItemCatalogStore(itemCachePath, null, null);
                Store = new PresetLibraryStore(_storage, null, null);
                // The catalog provider formats using the current culture and the local time zone
                // as they stand when this port is first created.
                Catalogs = new PresetCatalogProvider(champions, _items, CultureInfo.CurrentCulture, TimeZoneInfo.Local);
            }

            public PresetLibraryStore Store { get; }
            public PresetCatalogProvider Catalogs { get; }
            public void InitializeStorage() => _storage.Initialize();
            public void Dispose()
            {
                // Catalogs is disposed before the item store it was built over.
                Catalogs.Dispose();
                _items.Dispose();
            }
        }
    }

    internal sealed class ChampionTagLookup(ChampionCatalogStore champions, System.Func<System.DateTimeOffset> now)
    {
        /// <summary>
        /// A snapshot is refreshed once it is three hours old. After a failed refresh, no new
        /// attempt is made for sixty seconds.
        /// </summary>
        private static readonly System.TimeSpan RefreshAfter = System.TimeSpan.FromHours(3);
        private static readonly System.TimeSpan RetryFailedAfter = System.TimeSpan.FromSeconds(60);
        private readonly object _gate = new();
        /// <summary>
        /// Guarded by _gate. It is only ever overwritten with a later failure time, never cleared.
        /// </summary>
        private System.DateTimeOffset? _lastFailure;

        public async System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyCollection<string>?> TagsAsync(
            string championName,
            System.Threading.CancellationToken cancellationToken)
        {
            var known = champions.Available();
            // The refresh check runs on every call, before the lookup, so one tag request can
            // trigger a catalog download.
            if (NeedsRefresh(known))
            {
                try
                {
                    CatalogRefresh refresh = await champions.RefreshAsync(cancellationToken).ConfigureAwait(false);
                    if (refresh.RefreshFailed)
                        lock (_gate) { _lastFailure = now(); }
                    // A failed refresh may still return a snapshot. When none is returned, the
                    // previously available data is kept.
                    known = refresh.Snapshot ?? known;
                }
                catch (System.OperationCanceledException) { return null; }
                catch (System.Exception)
                {
                    lock (_gate) { _lastFailure = now(); }
                }
            }

            var catalog = known?.Catalog.ByName;
            // With no catalog at all, for example when the first refresh has failed, the result is
            // null.
            if (catalog is null) return null;
            // A lookup by the dictionary's own key comparer comes first. Failing that, a linear
            // scan matches Id without regard to case, so "abc" can find a champion whose Id is
            // "Abc".
            if (catalog.TryGetValue(championName, out var exact)) return exact.Tags.ToArray();
            foreach (var champion in catalog.Values)
                if (System.StringComparer.OrdinalIgnoreCase.Equals(champion.Id, championName)) return champion.Tags.ToArray();
            return null;
        }

        private bool NeedsRefresh(CatalogSnapshot? known)
        {
            var current = now();
            lock (_gate)
            {
                // Example: a refresh fails at t = 0 s. A call at t = 30 s skips the refresh even
                // with no snapshot, because 30 < 60. At t = 60 s the gap is not under 60, so the
                // staleness check runs again.
                if (_lastFailure is { } failedAt && current - failedAt < RetryFailedAfter) return false;
            }
            // A snapshot taken 2 h 59 m ago is still used as is; at exactly 3 h it is refreshed.
            return known is null || current - known.At >= RefreshAfter;
        }
    }
}
