/*
 * Runs one accepted socket from TLS handshake to teardown and reports it to the server's handler.
 * RunAsync does the handshake and the negotiated-policy check, marks the connection open and calls
 * OnOpened. It then runs WriteLoopAsync alongside ReadLoopAsync until something calls Abort. Send,
 * CloseGracefully and WriteLoopAsync share the queue, the pending counts and the open and closing
 * flags under sendGate. Abort stores a single close reason and cancels lifetime, which disposes
 * the socket and ends both loops. TeardownAsync then releases everything and calls server.Remove,
 * and OnClosed is reported only when OnOpened was attempted.
 */
using System.Buffers;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using SelroTro.Domain.Phone.Protocol;

namespace LorleNia.Windows.Phone.Platform;

/// <summary>
/// One accepted socket: its own executor (a reader and a writer), an ordered bounded send queue,
/// and a single abortive teardown.
///
/// Close discipline: a module-driven close tells the writer to drain what was already accepted and
/// then end gracefully, with a short deadline after which the close turns abortive so nothing can
/// pin the executor or lose the completion callback. Protocol faults, deadline expiry, and
/// overflow always abort immediately.
/// </summary>
internal sealed class PhoneServerConnection
{
    /// <summary>
    /// Size of a single ReadAsync; frames larger than this or split across reads are reassembled by
    /// the decoder.
    /// </summary>
    private const int ReadBufferBytes = 16 * 1024;
    /// <summary>
    /// Sentinel meaning no close reason yet; IsEnding and Abort's compare-exchange test against it.
    /// </summary>
    private const int NoReason = -1;
    /// <summary>
    /// The cast truncates fractional milliseconds, so a 2.5 s timeout becomes 2500.
    /// </summary>
    private static readonly int CloseDrainTimeoutMs = (int)PhoneTlsServer.CloseDrainTimeout.TotalMilliseconds;

    // TCP keepalive on listener-accepted sockets. Downed link (AP reset, cable pull, laptop
    // suspend) never delivers FIN; keepalive probes let the reader's pending ReadAsync fault with
    // a SocketException within about 90 s, so the phone server stops counting the owner as connected.
    private const int KeepAliveIdleSeconds = 60;
    private const int KeepAliveIntervalSeconds = 10;
    private const int KeepAliveProbeCount = 3;

    /// <summary>
    /// Guards sendQueue, pendingFrames, pendingBytes, open, closing and drainTimer; reason,
    /// authenticated and authTimer use Interlocked or Volatile instead.
    /// </summary>
    private readonly object sendGate = new();
    private readonly Queue<byte[]> sendQueue = new();
    /// <summary>
    /// One permit per enqueued frame, so each WaitAsync in the writer matches exactly one queued
    /// frame.
    /// </summary>
    private readonly SemaphoreSlim sendSignal = new(0);
    private readonly PhoneTlsServer server;
    private readonly Socket socket;
    /// <summary>
    /// Cancelled by the first Abort; this stops reads, writes and signal waits, and its
    /// registration disposes the socket.
    /// </summary>
    private readonly CancellationTokenSource lifetime;
    /// <summary>
    /// Counts include the frame currently being written, because the writer dequeues only after the
    /// write returns.
    /// </summary>
    private int pendingFrames;
    private long pendingBytes;
    private bool open;
    /// <summary>
    /// Once set, Send refuses new frames and the read loop discards inbound frames instead of
    /// delivering them.
    /// </summary>
    private bool closing;
    /// <summary>
    /// An int rather than a bool so Interlocked.Exchange can flip it once.
    /// </summary>
    private int authenticated;
    private int reason = NoReason;
    private Timer? authTimer;
    private Timer? drainTimer;
    /// <summary>
    /// Completed until Start replaces it with the lifecycle task.
    /// </summary>
    private Task completion = Task.CompletedTask;

    public PhoneServerConnection(PhoneTlsServer server, PhoneConnectionId id, Socket socket)
    {
        this.server = server;
        Id = id;
        this.socket = socket;
        lifetime = new CancellationTokenSource();
    }

    public PhoneConnectionId Id { get; }

    public Task Completion => completion;

    private bool IsEnding => Volatile.Read(ref reason) != NoReason;

    /// <summary>Run the connection's whole lifecycle on its own background task.</summary>
    public void Start(SslStreamCertificateContext certificate, SslProtocols? protocol) =>
        completion = Task.Run(() => RunAsync(certificate, protocol));

    /// <summary>Enqueue one payload, taking ownership synchronously in submission order.</summary>
    public PhoneSendResult Send(ReadOnlySpan<byte> payload)
    {
        byte[] frame;
        try
        {
            // Encoding runs before the lock is taken; a FrameException means the payload cannot be
            // framed within MaxFrameBytes.
            frame = FrameEncoder.Encode(payload, RiftProtocol.MaxFrameBytes);
        }
        catch (FrameException)
        {
            // A bad payload on a connection that is not open, or is already closing, is reported
            // as NotOpen without aborting anything.
            lock (sendGate)
            {
                if (!open || closing)
                {
                    return PhoneSendResult.NotOpen;
                }
            }

            Abort(PhoneCloseReason.ProtocolViolation);
            return PhoneSendResult.InvalidPayload;
        }

        lock (sendGate)
        {
            if (!open || closing || IsEnding)
            {
                return PhoneSendResult.NotOpen;
            }

            // Admission limits: for example, with a byte limit of 1000 and 900 bytes pending, a
            // 200-byte frame overflows even if the frame count is low.
            if (pendingFrames + 1 > WireLimits.MaxQueuedFrames
                || pendingBytes + frame.Length > WireLimits.MaxPendingSendBytes)
            {
                // Set under the lock so concurrent Sends see NotOpen and the reader stops
                // delivering before Abort runs.
                closing = true;
            }
            else
            {
                sendQueue.Enqueue(frame);
                pendingFrames++;
                pendingBytes += frame.Length;
                sendSignal.Release();
                return PhoneSendResult.Queued;
            }
        }

        // The overflowing frame is never queued; the whole connection aborts instead.
        Abort(PhoneCloseReason.SendBacklogOverflow);
        return PhoneSendResult.Overflow;
    }

    /// <summary>
    /// Returns false when the connection already ended, in which case the library must not report
    /// an authenticated connection to the module at all.
    /// </summary>
    public bool MarkAuthenticated()
    {
        lock (sendGate)
        {
            if (!open || IsEnding)
            {
                return false;
            }
        }

        // Only the first call disposes the auth timer. If the timer does not exist yet, RunAsync
        // re-checks authenticated after creating it.
        if (Interlocked.Exchange(ref authenticated, 1) == 0)
        {
            Interlocked.Exchange(ref authTimer, null)?.Dispose();
        }

        return true;
    }

    /// <summary>
    /// Module-driven close. Queued, already-accepted frames are written first; when there are none
    /// (or the connection is not open) the close is immediate.
    /// </summary>
    public void CloseGracefully()
    {
        lock (sendGate)
        {
            // A second close, or a close after any abort, does nothing.
            if (closing || IsEnding)
            {
                return;
            }

            closing = true;
            // With a backlog, the writer ends the connection after the last pending frame, or the
            // drain timer aborts first; whichever Abort runs first sets the reason.
            if (open && pendingFrames > 0)
            {
                drainTimer = new Timer(_ => Abort(PhoneCloseReason.LocalClose), null, CloseDrainTimeoutMs, Timeout.Infinite);
                return;
            }
        }

        // If the connection is not yet open, RunAsync later sees closing after the handshake and
        // returns without calling OnOpened.
        Abort(PhoneCloseReason.LocalClose);
    }

    /// <summary>First caller wins; its reason is the one reported.</summary>
    public void Abort(PhoneCloseReason closeReason)
    {
        // Compare-exchange lets exactly one reason win; later calls return without cancelling
        // again.
        if (Interlocked.CompareExchange(ref reason, (int)closeReason, NoReason) != NoReason)
        {
            return;
        }

        lifetime.CancelAsync();
    }

    /// <summary>
    /// Failures from these TCP options are ignored, leaving the plain keepalive set earlier in
    /// RunAsync in effect.
    /// </summary>
    private static void TuneKeepAlive(Socket socket)
    {
        try
        {
            socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, KeepAliveIdleSeconds);
            socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveInterval, KeepAliveIntervalSeconds);
            socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveRetryCount, KeepAliveProbeCount);
        }
        catch (SocketException)
        {
        }
    }

    private async Task RunAsync(SslStreamCertificateContext certificate, SslProtocols? protocol)
    {
        // Disposing the socket on cancellation breaks any pending handshake, read or write on it.
        CancellationTokenRegistration abortRegistration = lifetime.Token.Register(
            static state => DisposeQuietly((Socket)state!),
            socket);

        SslProtocols protocolPolicy;
        // Without a protocol policy the connection is torn down before any handshake, and the
        // handler is never called.
        if (protocol is SslProtocols requested)
        {
            protocolPolicy = requested;
        }
        else
        {
            Abort(PhoneCloseReason.ProtocolViolation);
            await TeardownAsync(null, Task.CompletedTask, abortRegistration).ConfigureAwait(false);
            return;
        }

        SslStream? tls = null;
        Task writer = Task.CompletedTask;
        bool opened = false;
        try
        {
            socket.NoDelay = true;
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
            TuneKeepAlive(socket);
            // Ownership chain: disposing tls disposes the NetworkStream and through it the socket.
            tls = new SslStream(new NetworkStream(socket, ownsSocket: true), leaveInnerStreamOpen: false);

            // Linked so that either an abort or the handshake deadline cancels the handshake; the
            // resulting exception lands in the catch below as IoError, unless a reason is already
            // set.
            using (var handshakeDeadline = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token))
            {
                handshakeDeadline.CancelAfter(PhoneTlsServer.HandshakeTimeout);
                await tls.AuthenticateAsServerAsync(
                        new SslServerAuthenticationOptions
                        {
                            ServerCertificateContext = certificate,
                            EnabledSslProtocols = protocolPolicy,
                            ClientCertificateRequired = false,
                            CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
                            AllowRenegotiation = false,
                        },
                        handshakeDeadline.Token)
                    .ConfigureAwait(false);
            }

            // Checks the version and cipher suite the handshake actually negotiated, not just the
            // ones that were offered.
            if (!PhoneTlsPolicy.IsAcceptable(protocolPolicy, tls.SslProtocol, tls.NegotiatedCipherSuite))
            {
                Abort(PhoneCloseReason.ProtocolViolation);
                return;
            }

            var remote = socket.RemoteEndPoint as IPEndPoint;
            lock (sendGate)
            {
                // A close or abort during the handshake ends here, before open is set, so neither
                // OnOpened nor OnClosed runs.
                if (IsEnding || closing)
                {
                    return;
                }

                open = true;
            }

            // Set before OnOpened so OnClosed is still reported if OnOpened throws.
            opened = true;
            try
            {
                server.Handler.OnOpened(Id, remote);
            }
            catch (Exception)
            {
                Abort(PhoneCloseReason.HandlerFault);
                return;
            }

            // The writer starts here, after OnOpened, so a response can never pass the
            // greeting in line order. Frames accepted meanwhile simply wait in the queue.
            Volatile.Write(ref authTimer, new Timer(
                _ => AuthDeadline(),
                this,
                (int)PhoneTlsServer.AuthenticationTimeout.TotalMilliseconds,
                Timeout.Infinite));
            // Covers MarkAuthenticated being called inside OnOpened, before the timer existed.
            if (Volatile.Read(ref authenticated) == 1)
            {
                Interlocked.Exchange(ref authTimer, null)?.Dispose();
            }

            // The writer runs concurrently; this task continues into the read loop.
            writer = WriteLoopAsync(tls);
            await ReadLoopAsync(tls).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Also catches cancellation caused by an earlier Abort, whose reason is kept.
            Abort(PhoneCloseReason.IoError);
        }
        finally
        {
            // Ends the writer on every path; a reason set earlier still wins.
            Abort(PhoneCloseReason.IoError);
            await TeardownAsync(tls, writer, abortRegistration).ConfigureAwait(false);
            if (opened)
            {
                try
                {
                    // The reason is always set here, because Abort ran at the start of finally.
                    server.Handler.OnClosed(Id, (PhoneCloseReason)Volatile.Read(ref reason));
                }
                catch (Exception)
                {
                }
            }
        }
    }

    private async Task ReadLoopAsync(SslStream tls)
    {
        byte[] buffer = new byte[ReadBufferBytes];
        // The decoder keeps partial frames between reads.
        var decoder = new FrameDecoder(RiftProtocol.MaxFrameBytes);
        CancellationToken token = lifetime.Token;
        while (true)
        {
            int received = await tls.ReadAsync(buffer, token).ConfigureAwait(false);
            // Zero bytes means the peer finished its side of the stream.
            if (received == 0)
            {
                Abort(PhoneCloseReason.RemoteClosed);
                return;
            }

            IReadOnlyList<byte[]> frames;
            try
            {
                frames = decoder.Append(buffer.AsSpan(0, received));
            }
            catch (FrameException)
            {
                Abort(PhoneCloseReason.ProtocolViolation);
                return;
            }

            foreach (byte[] frame in frames)
            {
                bool deliver;
                lock (sendGate)
                {
                    // Checked per frame so that an abort by an earlier handler call stops the rest
                    // of the batch.
                    if (IsEnding)
                    {
                        return;
                    }

                    // During a graceful close, frames are still read, which keeps the socket
                    // drained, but they are dropped.
                    deliver = !closing;
                }

                if (!deliver)
                {
                    continue;
                }

                try
                {
                    server.Handler.OnFrame(Id, frame);
                }
                catch (Exception)
                {
                    Abort(PhoneCloseReason.HandlerFault);
                    return;
                }
            }
        }
    }

    private async Task WriteLoopAsync(SslStream tls)
    {
        CancellationToken token = lifetime.Token;
        try
        {
            while (true)
            {
                await sendSignal.WaitAsync(token).ConfigureAwait(false);
                byte[] frame;
                lock (sendGate)
                {
                    // Peeked, not dequeued; the queue is non-empty because a permit was taken.
                    frame = sendQueue.Peek();
                }

                // Not consumed until this write has fully returned, so pending counts stay
                // accurate, which is what admission control relies on.
                await tls.WriteAsync(frame, token).ConfigureAwait(false);
                bool drained;
                lock (sendGate)
                {
                    sendQueue.Dequeue();
                    pendingFrames--;
                    pendingBytes -= frame.Length;
                    // Drain completes when a close was requested and this write emptied the
                    // backlog.
                    drained = closing && pendingFrames == 0;
                }

                // After a module-driven close only the already-accepted backlog is written.
                if (drained)
                {
                    break;
                }
            }

            // Reached only after a drained graceful close.
            Abort(PhoneCloseReason.LocalClose);
        }
        catch (Exception)
        {
            Abort(PhoneCloseReason.IoError);
        }
    }

    /// <summary>
    /// Timer callback; if authentication happened in the meantime, nothing happens.
    /// </summary>
    private void AuthDeadline()
    {
        if (Volatile.Read(ref authenticated) == 0)
        {
            Abort(PhoneCloseReason.AuthenticationTimeout);
        }
    }

    private async Task TeardownAsync(
        SslStream? tls,
        Task writer,
        CancellationTokenRegistration abortRegistration)
    {
        // Leaves closing true, so later Sends return NotOpen and CloseGracefully becomes a no-op.
        lock (sendGate)
        {
            open = false;
            closing = true;
            sendQueue.Clear();
            pendingFrames = 0;
            pendingBytes = 0;
        }

        Interlocked.Exchange(ref authTimer, null)?.Dispose();
        Timer? drain;
        // drainTimer is read under the lock because CloseGracefully writes it there.
        lock (sendGate)
        {
            drain = drainTimer;
            drainTimer = null;
        }

        drain?.Dispose();

        try
        {
            // The writer has already been cancelled by the Abort before teardown, so this await
            // ends; its exception is discarded.
            await writer.ConfigureAwait(false);
        }
        catch (Exception)
        {
        }

        // Disposing the registration waits for a running socket-disposal callback before tls is
        // disposed.
        await abortRegistration.DisposeAsync().ConfigureAwait(false);

        if (tls is not null)
        {
            try
            {
                await tls.DisposeAsync().ConfigureAwait(false);
            }
            catch (Exception)
            {
            }
        }

        // Covers paths where tls is null or its disposal threw.
        DisposeQuietly(socket);
        server.Remove(this);
        // Disposed after open is false, so no Send can release it afterwards.
        sendSignal.Dispose();
    }

    private static void DisposeQuietly(Socket socket)
    {
        try
        {
            socket.Dispose();
        }
        catch (Exception)
        {
        }
    }
}
