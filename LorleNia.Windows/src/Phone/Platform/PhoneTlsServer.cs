/*
 * Runs a TLS listener for incoming Phone connections and keeps each admitted socket, wrapped as a
 * PhoneServerConnection, in an id-keyed table guarded by one lock. Start binds the port once and
 * launches a background accept loop, which registers each new connection before starting its TLS
 * handshake with the protocol PhoneTlsPolicy chose at construction. Send, MarkAuthenticated and
 * Close look a connection up by id and hand the call to it. StopAsync moves the server to
 * Stopping, aborts the tracked connections, cancels the pending accept and stops the listener,
 * then waits up to a drain timeout.
 */
using System.Collections.Concurrent;
using System.Buffers;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace LorleNia.Windows.Phone.Platform;

public readonly record struct PhoneConnectionId(long Value)
{
    /// <summary>
    /// Invariant culture keeps the text free of locale formatting; Value 7 gives "c7".
    /// </summary>
    public override string ToString() => "c" + Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
}

public sealed class PhoneTlsServerOptions
{
    /// <summary>When set, the listener binds only to the loopback interface; otherwise it listens on all interfaces.</summary>
    public bool LoopbackOnly { get; init; }

    /// <summary>Zero requests an ephemeral port.</summary>
    public int Port { get; init; }

    /// <summary>The Windows release the TLS policy is chosen for; this machine's when unset.</summary>
    public Version? OsVersion { get; init; }
}

/// <summary>
/// One TLS listener for incoming Phone connections.
///
/// Incoming connections are tracked by an opaque connection id. A connection counts as a current
/// paired Phone only after it has been marked authenticated.
/// </summary>
public sealed class PhoneTlsServer
{
    /// <summary>
    /// Serves both as the listen backlog and as the cap on tracked connections.
    /// </summary>
    public const int MaxConnections = 16;
    public static readonly TimeSpan HandshakeTimeout = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan AuthenticationTimeout = TimeSpan.FromSeconds(10);
    public static readonly TimeSpan CloseDrainTimeout = TimeSpan.FromSeconds(2);

    private readonly PhoneHostIdentity identity;
    private readonly IPhoneTlsServerHandler handler;
    private readonly PhoneTlsServerOptions options;
    private readonly object gate = new();
    /// <summary>
    /// Keyed by PhoneConnectionId.Value and read or written only while holding gate.
    /// </summary>
    private readonly Dictionary<long, PhoneServerConnection> connections = [];
    /// <summary>
    /// Cancelled on stop to end the pending AcceptSocketAsync.
    /// </summary>
    private readonly CancellationTokenSource stopping = new();
    private readonly SslProtocols? serverProtocol;

    private ServerState state = ServerState.NotStarted;
    private TcpListener? listener;
    private Task? acceptLoop;
    private Task<bool>? stopTask;
    /// <summary>
    /// Advanced with Interlocked.Increment, so the first id handed out is 1.
    /// </summary>
    private long nextId;

    public PhoneTlsServer(
        PhoneHostIdentity identity,
        IPhoneTlsServerHandler handler,
        PhoneTlsServerOptions? options = null)
    {
        this.identity = identity ?? throw new ArgumentNullException(nameof(identity));
        this.handler = handler ?? throw new ArgumentNullException(nameof(handler));
        this.options = options ?? new();
        if (this.options.Port is < 0 or > 65535) throw new ArgumentOutOfRangeException(nameof(options));
        // Normalize turns a missing build of -1 into 0, so Version 10.0 gives null; 10.0.19045
        // gives Tls12 and 10.0.22631 gives Tls13.
        serverProtocol = PhoneTlsPolicy.ServerProtocol(this.options.OsVersion ?? Environment.OSVersion.Version);
    }

    /// <summary>Populated after Start, including a system-assigned ephemeral port.</summary>
    public int Port { get; private set; }

    public int ConnectionCount
    {
        get
        {
            lock (gate) return connections.Count;
        }
    }

    internal IPhoneTlsServerHandler Handler => handler;

    /// <summary>Returns the bound port. A TCP listener may be started only once.</summary>
    public int Start()
    {
        TcpListener? bound;
        lock (gate)
        {
            // A server that has been stopped cannot be restarted either.
            if (state != ServerState.NotStarted) throw new InvalidOperationException("A PhoneTlsServer can only be started once.");

            // ExclusiveAddressUse keeps other sockets from binding the same port.
            bound = new TcpListener(options.LoopbackOnly ? IPAddress.Loopback : IPAddress.Any, options.Port)
            {
                ExclusiveAddressUse = true,
            };

            try
            {
                bound.Start(MaxConnections);
            }
            catch
            {
                // On a bind failure state stays NotStarted, so Start may be called again.
                bound.Dispose();
                throw;
            }

            listener = bound;
            // Read from the bound endpoint so a requested port of 0 reports the port the system
            // assigned.
            Port = ((IPEndPoint)bound.LocalEndpoint).Port;
            state = ServerState.Running;
            // The loop takes gate only after an accept completes, so it waits until Start releases
            // the lock.
            acceptLoop = Task.Run(() => AcceptLoopAsync(bound));
            return Port;
        }
    }

    public PhoneSendResult Send(PhoneConnectionId id, ReadOnlySpan<byte> payload)
    {
        var connection = Find(id);
        // Ids that were never admitted or have been removed give NotOpen.
        return connection == null ? PhoneSendResult.NotOpen : connection.Send(payload);
    }

    /// <summary>Marks only the exact admitted connection as a current paired Phone.</summary>
    public bool MarkAuthenticated(PhoneConnectionId id)
    {
        var connection = Find(id);
        // Unknown ids give false; otherwise the connection decides.
        return connection != null && connection.MarkAuthenticated();
    }

    public void Close(PhoneConnectionId id)
    {
        Find(id)?.CloseGracefully();
    }

    public Task<bool> StopAsync(TimeSpan drainTimeout)
    {
        lock (gate)
        {
            // Later calls get the first call's task, so only the first drainTimeout applies.
            if (stopTask != null) return stopTask;

            // Stopping before Start leaves the server Stopped, so a later Start throws.
            if (state == ServerState.NotStarted)
            {
                state = ServerState.Stopped;
                stopTask = Task.FromResult(true);
                return stopTask;
            }

            // StopCoreAsync runs up to its first await while gate is still held here; the lock is
            // reentrant on this thread, so its own lock succeeds.
            state = ServerState.Stopping;
            stopTask = StopCoreAsync(drainTimeout);
            return stopTask;
        }
    }

    private async Task<bool> StopCoreAsync(TimeSpan drainTimeout)
    {
        var complete = true;
        Task[] tasks;

        lock (gate)
        {
            var all = new List<Task>(connections.Count + 1);
            foreach (var connection in connections.Values)
            {
                // Connections are aborted in the same lock hold that set Stopping, so the accept
                // loop cannot add one after this snapshot.
                connection.Abort(PhoneCloseReason.ServerStopping);
                all.Add(connection.Completion);
            }

            try
            {
                // Cancel can throw AggregateException when a registered callback throws.
                stopping.Cancel();
            }
            catch (AggregateException)
            {
                // Handler callback failure must not prevent listener shutdown.
            }

            try
            {
                listener?.Stop();
            }
            catch (SocketException)
            {
                // AcceptLoopAsync observes the shutdown cancellation.
            }

            // Awaiting the accept loop too makes a complete result mean it has exited.
            if (acceptLoop != null) all.Add(acceptLoop);
            tasks = all.ToArray();
        }

        try
        {
            // WaitAsync gives up after drainTimeout without stopping the tasks it waited on.
            await Task.WhenAll(tasks).WaitAsync(drainTimeout).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            complete = false;
        }
        catch
        {
            // Aborted connections report handler/socket teardown failures back through Completion.
        }

        lock (gate)
        {
            state = ServerState.Stopped;
            Port = 0;
        }

        return complete;
    }

    private async Task AcceptLoopAsync(TcpListener bound)
    {
        while (true)
        {
            Socket socket;

            try
            {
                socket = await bound.AcceptSocketAsync(stopping.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            catch (SocketException)
            {
                // A socket error after cancellation is part of stopping; any other ends the loop
                // after one handler notice.
                if (stopping.IsCancellationRequested) return;
                NotifyListenerFailed();
                return;
            }

            // The id is taken before admission, so rejected sockets leave gaps in the id sequence.
            var connection = new PhoneServerConnection(this, new PhoneConnectionId(Interlocked.Increment(ref nextId)), socket);
            lock (gate)
            {
                // Once stopping has begun, the new socket is closed and the loop ends.
                if (state != ServerState.Running)
                {
                    socket.Close();
                    return;
                }

                // With 16 connections tracked, the new socket is closed and accepting continues.
                if (connections.Count >= MaxConnections)
                {
                    socket.Close();
                    continue;
                }

                connections.Add(connection.Id.Value, connection);
            }

            // Started after registration so Find can already resolve the id while the handshake
            // runs.
            connection.Start(identity.CertificateContext, serverProtocol);
        }
    }

    private void NotifyListenerFailed()
    {
        try
        {
            handler.OnListenerFailed();
        }
        catch (Exception)
        {
            // A failing handler must not escape the accept loop.
        }
    }

    private PhoneServerConnection? Find(PhoneConnectionId id)
    {
        // Gives null for an unknown id.
        lock (gate) return connections.GetValueOrDefault(id.Value);
    }

    internal void Remove(PhoneServerConnection connection)
    {
        // Removing an id that is not present does nothing.
        lock (gate) connections.Remove(connection.Id.Value);
    }

    private enum ServerState
    {
        NotStarted,
        Running,
        Stopping,
        Stopped,
    }
}
