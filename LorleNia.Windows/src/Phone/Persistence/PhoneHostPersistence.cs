using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using LorleNia.Windows.Phone.Platform;
using SelroTro.Domain.Phone.Host;

namespace LorleNia.Windows.Phone.Persistence
{
    /// <summary>The closed reason a phone host record was refused. None is success.</summary>
    public enum PhoneRecordError
    {
        None,
        Malformed,
        TooLarge,
        TooMany,
        Duplicate,
        KindMismatch,
        UnknownKind,
        UnsupportedVersion,
        WrongRecord,
    }

    /// <summary>The state of the owner lease; same values as the account store's status.</summary>
    public enum PhoneOwnerLeaseStatus
    {
        Ready,
        LeaseHeld,
        ForeignOrUnsafe,
        IoError,
        Disposed,
    }

    /// <summary>The outcome of opening the host store.</summary>
    public enum PhoneHostPersistenceStatus
    {
        Ready,
        LeaseHeld,
        ForeignOrUnsafe,
        IoError,
        Disposed,
    }

    /// <summary>A host record the owner can preserve and reset from recovery.</summary>
    public enum PhoneHostRecord
    {
        Devices,
        Ledger,
        Journal,
        Preferences,
        PresetAcks,
    }

    /// <summary>
    /// The phone host's durable state in this user's private store: host info, paired devices,
    /// the recovery ledger, the live-write journal, the live-action preferences and the preset
    /// receipts, each one sealed record checked by <see cref="PhoneHostRecordCodec"/>. One process
    /// owns it at a time through the owner lease. A record that cannot be read is never
    /// overwritten: reads and writes of it fail until the owner preserves it from recovery, which
    /// moves it aside under a backup name and starts a fresh record.
    /// </summary>
    public sealed class PhoneHostPersistence : IHostPersistence, ILiveWriteJournal, IPresetAckStore, IHostRecoveryPort, IDisposable
    {
        private readonly PhonePrivateStore store;
        private readonly PhoneOwnerLease lease;
        private readonly Func<DateTimeOffset> now;
        private readonly object gate = new();
        private readonly HashSet<string> unreadable = new(StringComparer.Ordinal);
        private PhoneJournalRecord? journal;
        private bool disposed;

        public PhoneHostPersistence(PhonePrivateStore store, Func<DateTimeOffset>? now = null)
        {
            this.store = store ?? throw new ArgumentNullException(nameof(store));
            lease = new PhoneOwnerLease(store.Options.Directory);
            this.now = now ?? (() => DateTimeOffset.UtcNow);
        }

        /// <summary>The host store of this build.</summary>
        public static PhoneHostPersistence ForThisBuild() =>
            new(new PhonePrivateStore(PhonePrivateStoreOptions.ForThisBuild()));

        public bool IsReady
        {
            get
            {
                lock (gate) return !disposed && lease.IsHeld;
            }
        }

        /// <summary>Opens the store folder and takes the owner lease; repeatable while held.</summary>
        public PhoneHostPersistenceStatus Initialize()
        {
            lock (gate)
            {
                if (disposed) return PhoneHostPersistenceStatus.Disposed;
                var status = store.Initialize();
                if (status != PhoneStoreStatus.Ok)
                {
                    return status == PhoneStoreStatus.ForeignOrUnsafe
                        ? PhoneHostPersistenceStatus.ForeignOrUnsafe
                        : PhoneHostPersistenceStatus.IoError;
                }
                return lease.Acquire() switch
                {
                    PhoneOwnerLeaseStatus.Ready => PhoneHostPersistenceStatus.Ready,
                    PhoneOwnerLeaseStatus.LeaseHeld => PhoneHostPersistenceStatus.LeaseHeld,
                    PhoneOwnerLeaseStatus.ForeignOrUnsafe => PhoneHostPersistenceStatus.ForeignOrUnsafe,
                    PhoneOwnerLeaseStatus.Disposed => PhoneHostPersistenceStatus.Disposed,
                    _ => PhoneHostPersistenceStatus.IoError,
                };
            }
        }

        public void Dispose()
        {
            lock (gate)
            {
                disposed = true;
                journal = null;
            }
            lease.Dispose();
        }

        // ----- IHostPersistence -----

        public HostInfo LoadHostInfo()
        {
            lock (gate)
            {
                var info = Load(PhoneHostRecordCodec.HostInfoRecord, PhoneHostRecordCodec.MaxHostInfoBytes,
                    d => PhoneHostRecordCodec.DecodeHostInfo(d), "This PC's iPhone host identity");
                if (info is not null) return info;
                // A first start creates the host's identity and keeps it from then on.
                var fresh = HostInfo.Fresh();
                Save(PhoneHostRecordCodec.HostInfoRecord, PhoneHostRecordCodec.EncodeHostInfo(fresh), "This PC's iPhone host identity");
                return fresh;
            }
        }

        public IReadOnlyList<DeviceRecord> LoadDevices()
        {
            lock (gate)
            {
                return Load(PhoneHostRecordCodec.DevicesRecord, PhoneHostRecordCodec.MaxDevicesBytes,
                    d => PhoneHostRecordCodec.DecodeDevices(d), "This PC's paired iPhone list") ?? Array.Empty<DeviceRecord>();
            }
        }

        public void SaveDevices(IReadOnlyList<DeviceRecord> devices)
        {
            lock (gate) SaveChecked(PhoneHostRecordCodec.DevicesRecord, () => PhoneHostRecordCodec.EncodeDevices(devices), "This PC's paired iPhone list");
        }

        public RecoveryLedger LoadLedger()
        {
            lock (gate)
            {
                return Load(PhoneHostRecordCodec.LedgerRecord, PhoneHostRecordCodec.MaxLedgerBytes,
                    d => PhoneHostRecordCodec.DecodeLedger(d), "This PC's action history") ?? RecoveryLedger.Empty;
            }
        }

        public void SaveLedger(RecoveryLedger ledger)
        {
            lock (gate) SaveChecked(PhoneHostRecordCodec.LedgerRecord, () => PhoneHostRecordCodec.EncodeLedger(ledger), "This PC's action history");
        }

        // ----- ILiveWriteJournal -----

        public IReadOnlyList<LiveWriteMarker> LoadPending()
        {
            lock (gate) return JournalLocked().Pending;
        }

        /// <summary>Records a marker before its write; saved before this returns.</summary>
        public void PreparePending(LiveWriteMarker marker)
        {
            ArgumentNullException.ThrowIfNull(marker);
            lock (gate)
            {
                var current = JournalLocked();
                var pending = current.Pending.Where(m => m.OperationID != marker.OperationID).Append(marker).ToList();
                // A full journal is refused as full (the authority reports it apart from an unreadable store).
                if (pending.Count > PhoneHostRecordCodec.MaxPendingMarkers)
                    throw new LiveWriteJournalException(LiveWriteJournalErrorKind.Full, "This PC's shared safety record is full.");
                SaveJournalLocked(current with { Pending = pending });
            }
        }

        /// <summary>Clears a marker after its write settled; a manual clearance is kept as an acknowledgement.</summary>
        public void Resolve(string operationID, LiveWriteClearance clearance)
        {
            ArgumentNullException.ThrowIfNull(clearance);
            lock (gate)
            {
                var current = JournalLocked();
                var pending = current.Pending.Where(m => m.OperationID != operationID).ToList();
                var acknowledgements = current.Acknowledgements.ToList();
                if (clearance is LiveWriteClearance.ManualSelfAttested manual)
                {
                    acknowledgements.Add(new PhoneJournalAcknowledgement(operationID, manual.UserCheckedLeagueAt, now()));
                    // Only the newest acknowledgements are kept.
                    if (acknowledgements.Count > PhoneHostRecordCodec.MaxAcknowledgements)
                        acknowledgements.RemoveRange(0, acknowledgements.Count - PhoneHostRecordCodec.MaxAcknowledgements);
                }
                SaveJournalLocked(current with { Pending = pending, Acknowledgements = acknowledgements });
            }
        }

        // ----- IPresetAckStore -----

        public IReadOnlyList<PresetAckRecord> Load()
        {
            lock (gate)
            {
                return Load(PhoneHostRecordCodec.PresetAcksRecord, PhoneHostRecordCodec.MaxPresetAcksBytes,
                    d => PhoneHostRecordCodec.DecodePresetAcks(d), "This PC's preset receipts") ?? Array.Empty<PresetAckRecord>();
            }
        }

        public void Save(IReadOnlyList<PresetAckRecord> records)
        {
            lock (gate) SaveChecked(PhoneHostRecordCodec.PresetAcksRecord, () => PhoneHostRecordCodec.EncodePresetAcks(records), "This PC's preset receipts");
        }

        // ----- preferences -----

        /// <summary>The saved live-action choices; every action is on until the owner saves a choice.</summary>
        public LiveActionPreferences LoadPreferences()
        {
            lock (gate)
            {
                return Load(PhoneHostRecordCodec.PreferencesRecord, PhoneHostRecordCodec.MaxPreferencesBytes,
                    d => PhoneHostRecordCodec.DecodePreferences(d), "This PC's iPhone action settings") ?? LiveActionPreferences.DefaultOn;
            }
        }

        public void SavePreferences(LiveActionPreferences preferences)
        {
            lock (gate) SaveChecked(PhoneHostRecordCodec.PreferencesRecord, () => PhoneHostRecordCodec.EncodePreferences(preferences), "This PC's iPhone action settings");
        }

        // ----- recovery -----

        public void PreserveUnreadableLedger() => PreserveUnreadable(PhoneHostRecord.Ledger);

        public void PreserveUnreadableJournal() => PreserveUnreadable(PhoneHostRecord.Journal);

        /// <summary>Moves a record aside under a backup name, so the next read starts fresh.</summary>
        public void PreserveUnreadable(PhoneHostRecord record)
        {
            var (name, label) = record switch
            {
                PhoneHostRecord.Devices => (PhoneHostRecordCodec.DevicesRecord, "This PC's paired iPhone list"),
                PhoneHostRecord.Ledger => (PhoneHostRecordCodec.LedgerRecord, "This PC's action history"),
                PhoneHostRecord.Journal => (PhoneHostRecordCodec.JournalRecord, "This PC's shared safety record"),
                PhoneHostRecord.Preferences => (PhoneHostRecordCodec.PreferencesRecord, "This PC's iPhone action settings"),
                _ => (PhoneHostRecordCodec.PresetAcksRecord, "This PC's preset receipts"),
            };
            lock (gate)
            {
                RequireReady();
                var prefix = record == PhoneHostRecord.Journal ? PhoneHostRecordCodec.JournalBackupPrefix : name + "-old-";
                var backup = prefix + now().UtcDateTime.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)
                    + "-" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(4));
                var status = store.Move(name, backup);
                if (status != PhoneStoreStatus.Ok && status != PhoneStoreStatus.Missing)
                    throw new HostPersistenceException(label + " couldn't be set aside. Nothing was changed.");
                unreadable.Remove(name);
                if (record == PhoneHostRecord.Journal) journal = null;
            }
        }

        // ----- helpers (callers hold the gate) -----

        private PhoneJournalRecord JournalLocked()
        {
            if (journal is not null) return journal;
            journal = Load(PhoneHostRecordCodec.JournalRecord, PhoneHostRecordCodec.MaxJournalBytes,
                d => PhoneHostRecordCodec.DecodeJournal(d), "This PC's shared safety record") ?? PhoneJournalRecord.Empty;
            return journal;
        }

        private void SaveJournalLocked(PhoneJournalRecord next)
        {
            SaveChecked(PhoneHostRecordCodec.JournalRecord, () => PhoneHostRecordCodec.EncodeJournal(next), "This PC's shared safety record");
            journal = next;
        }

        private void RequireReady()
        {
            if (disposed || !lease.IsHeld)
                throw new HostPersistenceException("This PC's private iPhone companion data isn't open.");
        }

        /// <summary>Null when the record doesn't exist yet; throws when it exists and can't be read.</summary>
        private T? Load<T>(string name, int maxBytes, Func<byte[], PhoneRecordResult<T>> decode, string label) where T : class?
        {
            RequireReady();
            var read = store.Read(name, maxBytes);
            switch (read.Status)
            {
                case PhoneStoreStatus.Missing:
                    unreadable.Remove(name);
                    return null;
                case PhoneStoreStatus.Ok:
                    var result = decode(read.Data!);
                    if (result.IsOk)
                    {
                        unreadable.Remove(name);
                        return result.Value;
                    }
                    unreadable.Add(name);
                    throw new HostPersistenceException(label + " couldn't be read (" + result.Error + ").");
                case PhoneStoreStatus.Corrupt:
                case PhoneStoreStatus.TooLarge:
                    unreadable.Add(name);
                    throw new HostPersistenceException(label + " couldn't be read.");
                default:
                    throw new HostPersistenceException(label + " couldn't be opened (" + read.Status + ").");
            }
        }

        /// <summary>Writes a record, unless it is known unreadable: that one waits for recovery.</summary>
        private void SaveChecked(string name, Func<byte[]> encode, string label)
        {
            RequireReady();
            if (unreadable.Contains(name))
                throw new HostPersistenceException(label + " couldn't be read, so it wasn't overwritten. Reset it from recovery.");
            byte[] data;
            try
            {
                data = encode();
            }
            catch (PhoneRecordCodecException exception)
            {
                throw new HostPersistenceException(label + " couldn't be saved (" + exception.Error + ").", exception);
            }
            Save(name, data, label);
        }

        private void Save(string name, byte[] data, string label)
        {
            var status = store.Write(name, data);
            if (status != PhoneStoreStatus.Ok)
                throw new HostPersistenceException(label + " couldn't be saved (" + status + ").");
        }
    }
}
