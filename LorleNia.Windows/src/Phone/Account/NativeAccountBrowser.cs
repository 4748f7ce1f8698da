using System.Diagnostics;
using SelroTro.Domain.Account;

namespace LorleNia.Windows.Phone.Account;

/// <summary>Opens only the fixed hosted billing pages, echoing the exact reconstructed URI.</summary>
public sealed class NativeAccountBrowser : IRcBrowser
{
    public bool Open(Uri url)
    {
        string? vetted = VettedText(url);
        if (vetted is null)
        {
            return false;
        }

        try
        {
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = vetted,
                UseShellExecute = true
            });
            return true;
        }
        catch (Exception)
        {
            // Any launch failure is reported as not opened rather than thrown.
            return false;
        }
    }

    /// <summary>The URL text, only when it is exactly one of the fixed hosted pages.</summary>
    internal static string? VettedText(Uri url)
    {
        if (url is null || !url.IsAbsoluteUri)
        {
            return null;
        }

        // The original text must round-trip exactly, so no normalization by Uri can hide a
        // different string.
        string text = url.OriginalString;
        foreach (string host in Hosts)
        {
            Uri? hosted = RcBillingClient.HostedUrl(text, host);
            // Both the core's reconstruction and this Uri's own form must equal the original text
            // character for character.
            if (hosted is not null &&
                string.Equals(hosted.AbsoluteUri, text, StringComparison.Ordinal) &&
                string.Equals(url.AbsoluteUri, text, StringComparison.Ordinal))
            {
                return text;
            }
        }

        return null;
    }

    // Fixed hosted destinations only, checked by the core's own parse.
    private static readonly string[] Hosts = { "checkout.stripe.com", "billing.stripe.com" };
}

/// <summary>Waits in slices, re-reading the clock after each.</summary>
public sealed class NativeAccountDelay(Func<long> clock) : IRcDelay
{
    public const int MaxSliceMilliseconds = 1000;

    private readonly Func<long> clock = clock ?? throw new ArgumentNullException(nameof(clock));

    public async Task DelayAsync(long milliseconds, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (milliseconds <= 0)
        {
            return;
        }

        // No readable start means no deadline; one bounded slice of at most a second is waited
        // instead.
        if (!TryRead(out long start))
        {
            await Task.Delay(Slice(milliseconds), cancellationToken).ConfigureAwait(false);
            return;
        }

        // Clock resets can only shorten the wait, never extend past the
        // saturated end of the requested window.
        long deadline = milliseconds > long.MaxValue - start ? long.MaxValue : start + milliseconds;
        long last = start;
        while (true)
        {
            long remaining = deadline - last;
            if (remaining <= 0)
            {
                return;
            }

            await Task.Delay(Slice(remaining), cancellationToken).ConfigureAwait(false);
            if (!TryRead(out long now) || now < last)
            {
                return; // an unreadable or backwards clock ends the wait
            }

            last = now;
        }
    }

    /// <summary>
    /// Clamped to 1..1000 ms so each wait is short and fits in an int even for very large requests.
    /// </summary>
    private static int Slice(long milliseconds) =>
        (int)Math.Clamp(milliseconds, 1, MaxSliceMilliseconds);

    private bool TryRead(out long value)
    {
        try
        {
            value = clock();
            // A negative reading counts as unreadable.
            return value >= 0;
        }
        catch (Exception)
        {
            value = 0;
            return false;
        }
    }
}

/// <summary>Status-only store failures (the format text carries no identifiers or bodies).</summary>
public sealed class NativeAccountStoreException(Platform.PhoneStoreStatus status) :
    IOException("Account store operation failed (" + status + ").")
{
    public Platform.PhoneStoreStatus Status { get; } = status;
}
