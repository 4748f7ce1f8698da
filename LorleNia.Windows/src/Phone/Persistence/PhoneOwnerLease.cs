/*
 * Claims ownership by holding an open handle on a fixed lease file inside an absolute directory,
 * so a second opener gets a sharing violation that is reported as LeaseHeld. Acquire opens the
 * file through PhonePrivateFile.OpenLease and maps its result to a lease status. Dispose clears
 * the stored handle and closes it. One lock guards the shared stream and disposed flag.
 */
using System;
using System.IO;
using LorleNia.Windows.Phone.Platform;

namespace LorleNia.Windows.Phone.Persistence
{
    /// <summary>Owner lease: an exclusive handle on a file that is harmless to leave behind.</summary>
    public sealed class PhoneOwnerLease : IDisposable
    {
        public const string FileName = "host.lease";

        private readonly string path;
        private FileStream? stream;
        private bool disposed;
        private readonly object gate = new object();

        public PhoneOwnerLease(string directory)
        {
            if (string.IsNullOrEmpty(directory) || !Path.IsPathFullyQualified(directory))
            {
                throw new ArgumentException("The lease folder must be an absolute path.", nameof(directory));
            }

            path = Path.Combine(directory, FileName);
        }

        public bool IsHeld
        {
            get
            {
                lock (gate)
                {
                    return stream is not null && !disposed;
                }
            }
        }

        /// <summary>Takes the exclusive claim. A handle that is already held is not troubled.</summary>
        public PhoneOwnerLeaseStatus Acquire()
        {
            lock (gate)
            {
                // Once disposed, Acquire never reopens the file, and a repeat call while the lease
                // is held returns Ready without opening it again.
                return disposed ? PhoneOwnerLeaseStatus.Disposed
                    : stream is not null ? PhoneOwnerLeaseStatus.Ready
                    : Open(out stream);
            }
        }

        /// <summary>Releases the claim cleanly. The file stays: only the share mode is the lock.</summary>
        public void Dispose()
        {
            FileStream? handle;
            lock (gate)
            {
                disposed = true;
                handle = stream;
                stream = null;
            }

            // The fields are cleared inside the lock and the handle is closed after it, so IsHeld
            // already reads false while the close runs.
            handle?.Dispose();
        }

        private PhoneOwnerLeaseStatus Open(out FileStream? opened)
        {
            var result = PhonePrivateFile.OpenLease(path, out opened);

            // Any open status other than the three named ones maps to IoError.
            return result switch
            {
                PhonePrivateFile.OpenStatus.Ready => PhoneOwnerLeaseStatus.Ready,
                PhonePrivateFile.OpenStatus.SharingViolation => PhoneOwnerLeaseStatus.LeaseHeld,
                PhonePrivateFile.OpenStatus.ForeignOrUnsafe => PhoneOwnerLeaseStatus.ForeignOrUnsafe,
                _ => PhoneOwnerLeaseStatus.IoError,
            };
        }
    }
}
