/*
 * Lets a later launch hand its activation to the running instance over a named pipe limited to the
 * current user. Start creates the first pipe instance synchronously, so a name already held
 * elsewhere surfaces as NameInUse. RunAsync then serves one connection at a time, disposing each
 * instance and recreating the next with a short retry. ServeAsync rate-limits connections, reads
 * one frame under a deadline, posts a decoded activation to the inbox and writes a single reply
 * byte, which the client maps to a send result.
 */
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using SelroTro.Domain.Account;
using LorleNia.Windows.Phone.Platform;

namespace LorleNia.Windows.Phone.Activation;

/// <summary>
/// The per-user pipe name, bound to the current user's SID.
/// </summary>
public static class AccountActivationPipeName
{
    /// <summary>
    /// The SID suffix gives each Windows user a distinct pipe name; a missing SID throws rather
    /// than falling back to a shared name.
    /// </summary>
    public static string ForCurrentUser()
    {
        using System.Security.Principal.WindowsIdentity identity = System.Security.Principal.WindowsIdentity.GetCurrent();
        string sid = identity.User?.Value ?? throw new System.InvalidOperationException("The current user has no SID.");
        return "LorleNia.Windows.PublicBeta.AccountActivation." + sid;
    }
}

/// <summary>
/// A supervised, currentuser-only single-instance server. One connection is bounded by a hard read deadline; an accepted callback
/// replies only after the bounded inbox accepts it.
/// </summary>
public sealed class AccountActivationPipeServer : IDisposable
{
    /// <summary>
    /// This one deadline covers the whole connection, because the rate-refusal reply, header read,
    /// payload read and final reply all share one linked token.
    /// </summary>
    public const int ReadDeadlineMilliseconds = 2000;
    /// <summary>
    /// Together with RateWindowMilliseconds, at most 10 connections are served in any rolling
    /// 10-second window, and further ones get Refused.
    /// </summary>
    public const int MaxFramesPerWindow = 10;
    public const int RateWindowMilliseconds = 10_000;

    private const int RecreateAttempts = 3;
    private const int RecreateBackoffMilliseconds = 200;

    private readonly AccountActivationInbox inbox;
    private readonly object gate = new object();
    /// <summary>
    /// Holds the timestamps of connections allowed in the current window, oldest first; only
    /// AllowConnection, running on the loop task, touches it.
    /// </summary>
    private readonly Queue<long> recent = new Queue<long>();
    private CancellationTokenSource stopping;
    private Task loop;
    private bool stopped;

    public AccountActivationPipeServer(AccountActivationInbox inbox)
    {
        this.inbox = inbox ?? throw new System.ArgumentNullException(nameof(inbox));
    }

    public bool IsListening
    {
        get
        {
            lock (gate)
                return loop is not null && !loop.IsCompleted;
        }
    }

    public AccountActivationPipeStartStatus Start()
    {
        string name;
        NamedPipeServerStream first;
        CancellationToken token;
        lock (gate)
        {
            if (stopped)
                return AccountActivationPipeStartStatus.Stopped;
            // Start runs once: a loop that has completed reports Failed instead of restarting, and
            // a running one reports Listening.
            if (loop is not null)
                return loop.IsCompleted ? AccountActivationPipeStartStatus.Failed : AccountActivationPipeStartStatus.Listening;
            try
            {
                name = AccountActivationPipeName.ForCurrentUser();
                // Creating the instance before the loop starts lets name conflicts come back
                // synchronously as a status.
                first = CreateInstance(name);
            }
            catch (System.UnauthorizedAccessException)
            {
                return AccountActivationPipeStartStatus.NameInUse;
            }
            catch (System.IO.IOException)
            {
                return AccountActivationPipeStartStatus.NameInUse;
            }
            catch (Exception)
            {
                return AccountActivationPipeStartStatus.Failed;
            }

            stopping = new CancellationTokenSource();
            token = stopping.Token;
            loop = Task.Run(() => RunAsync(name, first, token));
            return AccountActivationPipeStartStatus.Listening;
        }
    }

    public bool Stop(TimeSpan timeout)
    {
        Task task;
        lock (gate)
        {
            // Setting stopped first makes every later Start return Stopped.
            stopped = true;
            task = loop;
            try
            {
                stopping?.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        if (task is null)
            return true;
        try
        {
            // The wait is capped at five seconds whatever the caller passes; false means the loop
            // had not finished in time.
            return task.Wait(Clamp(timeout, 0, 5000));
        }
        catch (AggregateException)
        {
            return task.IsCompleted;
        }
    }

    public void Dispose()
    {
        Stop(TimeSpan.FromSeconds(1));
    }

    private static NamedPipeServerStream CreateInstance(string name)
    {
        // One instance, current-user access only, and FirstPipeInstance so that creation fails if
        // the name already exists; the inbound buffer is sized to one maximal frame.
        return new NamedPipeServerStream(
            name,
            PipeDirection.InOut,
            1,
            PipeTransmissionMode.Byte,
            PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous | PipeOptions.FirstPipeInstance,
            AccountActivationFrame.MaxFrameBytes,
            16);
    }

    private async Task RunAsync(string name, NamedPipeServerStream first, CancellationToken token)
    {
        NamedPipeServerStream current = first;
        while (true)
        {
            try
            {
                // Cancellation while waiting for a client throws into the catch below, and the
                // token check afterwards then ends the loop.
                await current.WaitForConnectionAsync(token).ConfigureAwait(false);
                await ServeAsync(current, token).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // A faulted connection only closes that connection. The supervised loop remains alive.
            }
            finally
            {
                // Each instance serves exactly one connection, so a fresh instance is needed for
                // the next client.
                current.Dispose();
            }

            if (token.IsCancellationRequested)
                return;

            NamedPipeServerStream next = null;
            int attempt = 0;
            // Creation is tried up to three times with 200 ms pauses; if every attempt fails, the
            // loop ends, IsListening turns false and Start then reports Failed.
            while (attempt < RecreateAttempts && next is null)
            {
                try
                {
                    next = CreateInstance(name);
                }
                catch (Exception) when (!token.IsCancellationRequested)
                {
                    try
                    {
                        await Task.Delay(RecreateBackoffMilliseconds, token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }
                }
                catch (Exception)
                {
                    return;
                }
                attempt++;
            }

            if (next is null)
                return;
            current = next;
        }
    }

    private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken token)
    {
        using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(ReadDeadlineMilliseconds);
        CancellationToken ct = deadline.Token;

        // The rate check runs before any bytes are read.
        if (!AllowConnection())
        {
            await ReplyAsync(pipe, AccountActivationFrame.Refused, ct).ConfigureAwait(false);
            return;
        }

        byte[] header = new byte[AccountActivationFrame.HeaderBytes];
        // The deadline token bounds a client that connects and then stalls.
        await pipe.ReadExactlyAsync(header, ct).ConfigureAwait(false);
        int payload = AccountActivationFrame.PayloadLength(header);
        if (payload < 0)
        {
            await ReplyAsync(pipe, AccountActivationFrame.Refused, ct).ConfigureAwait(false);
            return;
        }

        byte[] frame = new byte[AccountActivationFrame.HeaderBytes + payload];
        header.CopyTo(frame, 0);
        if (payload > 0)
            await pipe.ReadExactlyAsync(frame.AsMemory(AccountActivationFrame.HeaderBytes), ct).ConfigureAwait(false);

        AccountActivation activation = AccountActivationFrame.TryDecode(frame);
        // Checking the outer token keeps a frame that arrives during shutdown from being posted;
        // the client also sees Refused when Post returns false, for example after the inbox is
        // closed.
        bool accepted = activation is not null && !token.IsCancellationRequested && inbox.Post(activation);
        await ReplyAsync(pipe, accepted ? AccountActivationFrame.Accepted : AccountActivationFrame.Refused, ct).ConfigureAwait(false);
    }

    private static async Task ReplyAsync(NamedPipeServerStream pipe, byte reply, CancellationToken ct)
    {
        await pipe.WriteAsync(new[] { reply }, ct).ConfigureAwait(false);
        await pipe.FlushAsync(ct).ConfigureAwait(false);
    }

    private bool AllowConnection()
    {
        long now;
        try
        {
            now = WindowsContinuousClock.NowMilliseconds();
        }
        catch (Exception)
        {
            // A clock failure refuses the connection rather than admitting it without throttling.
            return false;
        }

        // Entries at least a window old are dropped; for example, an entry at 1000 is gone when
        // now is 11000. Any entry later than now is also dropped, so a clock reading that goes
        // backwards cannot leave stale future entries blocking the window.
        while (recent.Count > 0 && (now - recent.Peek() >= RateWindowMilliseconds || now < recent.Peek()))
            recent.Dequeue();
        if (recent.Count >= MaxFramesPerWindow)
            return false;
        recent.Enqueue(now);
        return true;
    }

    internal static TimeSpan Clamp(TimeSpan value, int minMilliseconds, int maxMilliseconds)
    {
        // For example, a 7-second timeout clamped to 100..5000 becomes 5000 ms, and a negative
        // TimeSpan becomes the minimum.
        double ms = System.Math.Clamp(value.TotalMilliseconds, minMilliseconds, maxMilliseconds);
        return TimeSpan.FromMilliseconds(ms);
    }
}

public static class AccountActivationPipeClient
{
    public static AccountActivationSendResult TrySend(AccountActivation activation, TimeSpan timeout)
    {
        System.ArgumentNullException.ThrowIfNull(activation);
        byte[] frame;
        try
        {
            frame = AccountActivationFrame.Encode(activation);
        }
        catch (System.ArgumentException)
        {
            // Encode throws for over-long or non-printable callback text, which is reported as
            // Failed without touching the pipe.
            return AccountActivationSendResult.Failed;
        }

        // The outer wait adds 250 ms, so SendAsync's own deadline normally fires first and returns
        // a more specific result.
        TimeSpan bounded = AccountActivationPipeServer.Clamp(timeout, 100, 5000);
        Task<AccountActivationSendResult> task = Task.Run(() => SendAsync(frame, bounded));
        try
        {
            return task.Wait(bounded + TimeSpan.FromMilliseconds(250)) ? task.Result : AccountActivationSendResult.Failed;
        }
        catch (AggregateException)
        {
            return AccountActivationSendResult.Failed;
        }
    }

    private static async Task<AccountActivationSendResult> SendAsync(byte[] frame, TimeSpan timeout)
    {
        using CancellationTokenSource deadline = new CancellationTokenSource(timeout);
        try
        {
            using NamedPipeClientStream pipe = new NamedPipeClientStream(
                ".",
                AccountActivationPipeName.ForCurrentUser(),
                PipeDirection.InOut,
                PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
            try
            {
                await pipe.ConnectAsync(deadline.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Not connecting before the deadline is read as no server listening under this
                // user's pipe name.
                return AccountActivationSendResult.NoListener;
            }
            catch (TimeoutException)
            {
                return AccountActivationSendResult.NoListener;
            }

            await pipe.WriteAsync(frame, deadline.Token).ConfigureAwait(false);
            await pipe.FlushAsync(deadline.Token).ConfigureAwait(false);
            byte[] reply = new byte[1];
            int count = await pipe.ReadAsync(reply, deadline.Token).ConfigureAwait(false);
            // Zero bytes read, because the server closed the pipe, or any byte other than Accepted
            // counts as Refused.
            return count == 1 && reply[0] == AccountActivationFrame.Accepted
                ? AccountActivationSendResult.Delivered
                : AccountActivationSendResult.Refused;
        }
        catch (Exception)
        {
            return AccountActivationSendResult.Failed;
        }
    }
}
