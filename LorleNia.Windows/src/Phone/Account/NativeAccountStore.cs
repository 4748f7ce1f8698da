/*
 * Gives the account client two narrow views over one private store directory: SessionStorage for
 * the sealed session record, and RestoreGate for an inhibit marker that blocks restoring. Record
 * names and marker bytes are derived once from the environment key in the constructor, which opens
 * nothing. Initialize must run first: it prepares the private store and then opens a lease file.
 * Adapter calls reach the store only while that lease is held and the instance is not disposed,
 * and every operation runs under one lock, so Initialize and Dispose cannot interleave with reads
 * or writes.
 */
#nullable enable

using System;
using System.IO;
using LorleNia.Windows.Phone.Platform;
using SelroTro.Domain.Account;

namespace LorleNia.Windows.Phone.Account;

/// <summary>
/// The native Windows account platform surface: private storage for the session record
/// and the restore gate.
///
/// Thin adapter only: every store operation goes through the private store and runs only
/// while this instance holds the store lease.
///
/// One process may own the store lease at a time, held until disposal. A second app
/// instance cannot bind the store while the lease is held.
/// </summary>
public sealed class NativeAccountStore : IDisposable
{
    // The largest record the account store accepts.
    private const int StoreMaxRecordBytes = 16 * 1024;

    // The store owner lease file.
    private const string LeaseFileName = "account.lease";

    /// <summary>
    /// Shared by both adapters and reached only through WithLease.
    /// </summary>
    private readonly PhonePrivateStore store;
    private readonly string sessionRecord;
    private readonly string inhibitRecord;
    /// <summary>
    /// The exact bytes Inhibit writes, then compares against on read-back.
    /// </summary>
    private readonly byte[] inhibitMarker;
    /// <summary>
    /// Guards lease and disposed and serializes every store operation.
    /// </summary>
    private readonly object gate = new();

    /// <summary>
    /// Non-null only between a successful Initialize and Dispose; keeping the file open is what
    /// makes another instance's open fail with a sharing violation.
    /// </summary>
    private FileStream? lease;
    private bool disposed;

    /// <summary>
    /// A store over the private account store directory with the client's record names,
    /// which depend on the account environment.
    /// </summary>
    public NativeAccountStore(PhonePrivateStoreOptions options, string environmentKey)
    {
        ArgumentNullException.ThrowIfNull(options);
        // An invalid key is rejected here, so record names are never built from it.
        if (!AccountRecordNames.IsValidEnvironmentKey(environmentKey))
        {
            throw new ArgumentException("The account environment key is not valid.", nameof(environmentKey));
        }

        store = new PhonePrivateStore(options);
        sessionRecord = AccountRecordNames.SessionRecord(environmentKey);
        inhibitRecord = AccountRecordNames.InhibitRecord(environmentKey);
        inhibitMarker = AccountRecordNames.InhibitMarker(environmentKey);
        SessionStorage = new SessionStorageAdapter(this);
        RestoreGate = new RestoreGateAdapter(this);
    }

    /// <summary>A store for this OS build, in an "Account" folder beside the app's data folder.</summary>
    public static NativeAccountStore ForThisBuild(string environmentKey)
    {
        var baseOptions = PhonePrivateStoreOptions.ForThisBuild();
        // Takes the parent of the build's default directory and appends Account, keeping the
        // variant and capping records at 16 KiB; a default directory of X\Data gives X\Account.
        var accountOptions = new PhonePrivateStoreOptions(
            Path.Combine(
                Path.GetDirectoryName(baseOptions.Directory)
                    ?? throw new InvalidOperationException("The app data folder could not be resolved."),
                "Account"),
            baseOptions.Variant,
            StoreMaxRecordBytes);
        return new NativeAccountStore(accountOptions, environmentKey);
    }

    /// <summary>The store slot the client stores and restores its sealed session in.</summary>
    public IRcSessionStorage SessionStorage { get; }

    /// <summary>The gate that keeps a session revoked elsewhere from being restored here.</summary>
    public IRcRestoreGate RestoreGate { get; }

    /// <summary>Whether the store is bound and operations will reach the private store.</summary>
    public bool IsReady
    {
        get
        {
            lock (gate)
            {
                // False before Initialize, after Dispose, and when the lease could not be taken.
                return lease != null && !disposed;
            }
        }
    }

    /// <summary>
    /// Initializes the private store and takes the store lease.
    /// The constructor opens nothing, so composing the host cannot fail.
    /// </summary>
    public NativeAccountStoreStatus Initialize()
    {
        lock (gate)
        {
            // Once disposed, an instance can never be initialized again.
            if (disposed)
            {
                return NativeAccountStoreStatus.Disposed;
            }

            // Repeated calls return Ready without reopening anything while the lease is held.
            if (lease != null)
            {
                return NativeAccountStoreStatus.Ready;
            }

            var status = store.Initialize();
            if (status != PhoneStoreStatus.Ok)
            {
                // Every failure other than ForeignOrUnsafe collapses to IoError, and no lease is
                // attempted.
                return status == PhoneStoreStatus.ForeignOrUnsafe
                    ? NativeAccountStoreStatus.ForeignOrUnsafe
                    : NativeAccountStoreStatus.IoError;
            }

            // The lease is assigned through the out parameter, so it changes only inside the lock.
            return TakeLease(out lease);
        }
    }

    public void Dispose()
    {
        FileStream? taken;
        lock (gate)
        {
            // The flag is set and the stream detached under the lock, so no operation can start
            // against it afterwards; the stream itself is closed outside the lock.
            disposed = true;
            taken = lease;
            lease = null;
        }

        // A second Dispose finds nothing to close because lease is already null.
        taken?.Dispose();
    }

    private NativeAccountStoreStatus TakeLease(out FileStream? taken)
    {
        switch (PhonePrivateFile.OpenLease(Path.Combine(store.Options.Directory, LeaseFileName), out taken))
        {
            case PhonePrivateFile.OpenStatus.Ready:
                return NativeAccountStoreStatus.Ready;
            // A sharing violation means another process still holds the lease file open.
            case PhonePrivateFile.OpenStatus.SharingViolation:
                return NativeAccountStoreStatus.LeaseHeld;
            case PhonePrivateFile.OpenStatus.ForeignOrUnsafe:
                return NativeAccountStoreStatus.ForeignOrUnsafe;
            default:
                return NativeAccountStoreStatus.IoError;
        }
    }

    // Every store operation holds the gate for its whole duration, so none can run
    // while the lease is being taken or released.

    private T WithLease<T>(Func<T> operation, T whenNotReady)
    {
        lock (gate)
        {
            // Without a lease, or after disposal, the fallback is returned and the operation never
            // runs.
            return lease == null || disposed ? whenNotReady : operation();
        }
    }

    private sealed class SessionStorageAdapter : IRcSessionStorage
    {
        private readonly NativeAccountStore owner;

        public SessionStorageAdapter(NativeAccountStore owner) => this.owner = owner;

        /// <summary>null: no session stored. Throws for every other failure.</summary>
        public byte[]? Read()
        {
            // Reads are bounded at 8192 bytes, the same limit Write enforces.
            var result = owner.WithLease(
                () => owner.store.Read(owner.sessionRecord, 8192),
                new PhoneStoreReadResult(PhoneStoreStatus.NotInitialized, null));
            // Only non-empty data counts as a session; an Ok read with empty or null data falls
            // through and throws with status Ok.
            if (result.Status == PhoneStoreStatus.Ok && result.Data is { Length: > 0 } data)
            {
                return data;
            }

            if (result.Status == PhoneStoreStatus.Missing)
            {
                return null;
            }

            // When not ready, the status is NotInitialized, so the caller gets an exception rather
            // than an apparently absent session.
            throw new NativeAccountStoreException(result.Status);
        }

        public void Write(byte[] data)
        {
            ArgumentNullException.ThrowIfNull(data);
            // Empty and oversized payloads are refused before the lock is taken; 8192 bytes
            // passes, 8193 throws.
            if (data.Length == 0 || data.Length > 8192)
            {
                throw new NativeAccountStoreException(PhoneStoreStatus.InvalidArgument);
            }

            var status = owner.WithLease(() => owner.store.Write(owner.sessionRecord, data), PhoneStoreStatus.NotInitialized);
            if (status != PhoneStoreStatus.Ok)
            {
                throw new NativeAccountStoreException(status);
            }
        }

        /// <summary>
        /// Unlike Read and Write, Delete reports every failure, including not being ready, as false
        /// instead of throwing.
        /// </summary>
        public bool Delete() => owner.WithLease(() => owner.store.Delete(owner.sessionRecord), PhoneStoreStatus.NotInitialized) == PhoneStoreStatus.Ok;
    }

    private sealed class RestoreGateAdapter : IRcRestoreGate
    {
        private readonly NativeAccountStore owner;

        public RestoreGateAdapter(NativeAccountStore owner) => this.owner = owner;

        /// <summary>True when the marker exists. Unreadable state reports true, fail-closed.</summary>
        public bool IsInhibited
        {
            get
            {
                var result = owner.WithLease(
                    () => owner.store.Read(owner.inhibitRecord, 512),
                    new PhoneStoreReadResult(PhoneStoreStatus.NotInitialized, null));
                // Only a confirmed Missing means not inhibited; NotInitialized, I/O errors, or a
                // present but damaged marker all read as inhibited.
                return result.Status != PhoneStoreStatus.Missing;
            }
        }

        /// <summary>No return without a confirmed marker.</summary>
        public void Inhibit()
        {
            var status = owner.WithLease(
                () =>
                {
                    // The write and its read-back run inside one hold of the gate, so no other
                    // operation can slip between them.
                    var wrote = owner.store.Write(owner.inhibitRecord, owner.inhibitMarker);
                    if (wrote != PhoneStoreStatus.Ok)
                    {
                        return wrote;
                    }

                    // Confirm the bytes actually landed before returning success.
                    var confirm = owner.store.Read(owner.inhibitRecord, 512);
                    // Ok on an exact byte match, Corrupt when the read succeeded but the bytes
                    // differ or are null, otherwise the read's own failure status.
                    return confirm.Status == PhoneStoreStatus.Ok
                           && confirm.Data is { } data
                           && data.AsSpan().SequenceEqual(owner.inhibitMarker)
                        ? PhoneStoreStatus.Ok
                        : confirm.Status == PhoneStoreStatus.Ok ? PhoneStoreStatus.Corrupt : confirm.Status;
                },
                PhoneStoreStatus.NotInitialized);
            if (status != PhoneStoreStatus.Ok)
            {
                throw new NativeAccountStoreException(status);
            }
        }

        public void Release()
        {
            // Every non-Ok status, including not being ready, throws, so the gate is known to be
            // open only once this returns.
            var status = owner.WithLease(() => owner.store.Delete(owner.inhibitRecord), PhoneStoreStatus.NotInitialized);
            if (status != PhoneStoreStatus.Ok)
            {
                throw new NativeAccountStoreException(status);
            }
        }
    }
}
