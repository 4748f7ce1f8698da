/*
 * Asks a remote status document whether this app build may keep running and turns the answer into
 * a notice to show the user. CheckAsync fails open: an error, a non-OK reply or an empty body all
 * count as available. CheckStrictAsync races the same request against a time budget and reports
 * CheckFailed instead. Both build the same query and send it through a replaceable Transport
 * delegate. Both deserialize into Payload and pass the result through IsDisabled, then
 * BuildNotice, which applies the Default texts wherever the payload leaves a field blank.
 */
using System.Net;
using System.Text.Json;
using SelroTro.Domain.Diagnostics;
using SelroTro.Domain.Storage;

namespace SelroTro.Domain.Availability;

public static class AppAvailability
{
    public const string StatusUrl = "https://app.example/app-status.json";

    /// <summary>
    /// ActionUrl is null when the payload's link is not an absolute http or https address, so
    /// callers must handle a notice without a link.
    /// </summary>
    public sealed record Notice(
        string Title,
        string Message,
        string ActionLabel,
        Uri? ActionUrl);

    /// <summary>
    /// Selects which payload fields IsDisabled reads: Legacy uses the unprefixed fields, Windows
    /// uses the Windows-prefixed ones.
    /// </summary>
    public enum Scope
    {
        Legacy,
        Windows,
    }

    public static class Default
    {
        public const string Title = "Update Required";
        public const string Message =
            "This version of LorleNia is no longer supported. Please download the latest version to continue using the app.";
        public const string ActionLabel = "Download Latest Version";
        public const string ActionUrl = "https://app.example/download";
    }

    /// <summary>
    /// The private constructor allows only the nested records to derive, so a Status is always
    /// either Available or a DisabledStatus carrying its notice.
    /// </summary>
    public abstract record Status
    {
        private Status()
        {
        }

        /// <summary>
        /// One shared instance, and record value equality makes comparisons against it work either
        /// way.
        /// </summary>
        public static readonly Status Available = new AvailableStatus();

        public static Status Disabled(Notice notice) => new DisabledStatus(notice);

        public sealed record AvailableStatus : Status;

        public sealed record DisabledStatus(Notice Notice) : Status;
    }

    /// <summary>
    /// Same closed shape as Status plus a third outcome, which lets strict callers tell a refused
    /// check apart from a confirmed Available.
    /// </summary>
    public abstract record StrictStatus
    {
        private StrictStatus()
        {
        }

        public static readonly StrictStatus Available = new StrictAvailable();

        public static readonly StrictStatus CheckFailed = new StrictCheckFailed();

        public static StrictStatus Disabled(Notice notice) => new StrictDisabled(notice);

        public sealed record StrictAvailable : StrictStatus;

        public sealed record StrictDisabled(Notice Notice) : StrictStatus;

        public sealed record StrictCheckFailed : StrictStatus;
    }

    /// <summary>
    /// Lets callers substitute the sender; a null transport falls back to LiveTransport.
    /// </summary>
    public delegate Task<HttpResponseMessage> Transport(HttpRequestMessage request);

    /// <summary>
    /// The 8-second timeout applies only through LiveTransport; a custom Transport sets its own
    /// limits.
    /// </summary>
    private static readonly HttpClient SharedHttpClient = new() { Timeout = TimeSpan.FromSeconds(8) };

    public static readonly Transport LiveTransport =
        request => SharedHttpClient.SendAsync(request);

    public static async Task<Status> CheckAsync(
        Transport? transport = null,
        string? appVersion = null,
        IKeyValueStore? devFlagStore = null,
        string? channel = null,
        Scope scope = Scope.Legacy)
    {
        transport ??= LiveTransport;
        string version = appVersion?.Trim() ?? "";
        // A fresh GUID per call makes every URL unique, which keeps caches from serving an old
        // answer.
        var query = new List<string> { "cb=" + Uri.EscapeDataString(Guid.NewGuid().ToString()) };
        // The version parameter is omitted when the trimmed version is empty, e.g. "  " sends no
        // v=.
        if (version.Length > 0)
        {
            query.Add("v=" + Uri.EscapeDataString(version));
        }

        query.Add("p=windows");
        query.Add("ch=" + Uri.EscapeDataString(channel ?? "public"));

        // dev=1 is added only when the store exists and holds usagePing.dev as true; a null store
        // never adds it.
        if (ExcludeFromLaunchCount(devFlagStore))
        {
            query.Add("dev=1");
        }

        var builder = new UriBuilder(StatusUrl) { Query = string.Join("&", query) };

        using var request = new HttpRequestMessage(HttpMethod.Get, builder.Uri);

        try
        {
            HttpResponseMessage response = await transport(request).ConfigureAwait(false);
            if (response.StatusCode != HttpStatusCode.OK)
            {
                return Status.Available; // fail-open
            }

            string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            var json = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            Payload? payload = JsonSerializer.Deserialize<Payload>(text, json);
            // A body that deserializes to null, such as the literal null, is treated like an
            // enabled app.
            if (payload == null || !IsDisabled(payload, version, scope))
            {
                return Status.Available;
            }

            return Status.Disabled(BuildNotice(payload));
        }
        catch (Exception ex)
        {
            FileLog.Write("AppAvailability: status check failed (fail-open): " + ex.Message);
            return Status.Available;
        }
    }

    /// <summary>
    /// Returns whether pings should be excluded from launch counts
    /// </summary>
    internal static bool ExcludeFromLaunchCount(IKeyValueStore? store) =>
        store?.GetBool("usagePing.dev") == true;

    /// <summary>
    /// Awaits the launch status within an explicit time budget; returns CheckFailed when
    /// the status service does not answer in time or the check fails
    /// </summary>
    public static async Task<StrictStatus> CheckStrictAsync(
        Transport? transport = null,
        string? appVersion = null,
        IKeyValueStore? devFlagStore = null,
        TimeSpan? timeout = null,
        string? channel = null,
        Scope scope = Scope.Legacy)
    {
        // Without a timeout the budget is 3 seconds; zero or negative budgets fail at once without
        // sending anything.
        TimeSpan limit = timeout ?? TimeSpan.FromSeconds(3);
        if (limit <= TimeSpan.Zero)
        {
            return StrictStatus.CheckFailed;
        }

        transport ??= LiveTransport;
        string version = appVersion?.Trim() ?? "";

        var query = new List<string> { "cb=" + Uri.EscapeDataString(Guid.NewGuid().ToString()) };
        if (version.Length > 0)
        {
            query.Add("v=" + Uri.EscapeDataString(version));
        }

        query.Add("p=windows");

        query.Add("ch=" + Uri.EscapeDataString(channel ?? "public"));

        if (ExcludeFromLaunchCount(devFlagStore))
        {
            query.Add("dev=1");
        }

        Uri uri;
        try
        {
            uri = new UriBuilder(StatusUrl) { Query = string.Join("&", query) }.Uri;
        }
        catch (Exception)
        {
            return StrictStatus.CheckFailed; // fail-open
        }

        var clock = System.Diagnostics.Stopwatch.StartNew();
        // Task.Run starts the request on the thread pool, so a transport that blocks before
        // returning its task still cannot hold up the deadline race.
        var network = Task.Run(async () =>
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, uri);
                using HttpResponseMessage response = await transport(request).ConfigureAwait(false);
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    return StrictStatus.CheckFailed;
                }

                string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                var json = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                Payload? payload = JsonSerializer.Deserialize<Payload>(text, json);
                if (payload == null)
                {
                    return StrictStatus.CheckFailed;
                }

                var outcome = IsDisabled(payload, version, scope)
                    ? StrictStatus.Disabled(BuildNotice(payload))
                    : StrictStatus.Available;

                // An answer that arrives after the budget on the stopwatch is discarded, even if
                // the network task wins the race below by a narrow margin.
                return clock.Elapsed < limit ? outcome : StrictStatus.CheckFailed;
            }
            catch (Exception)
            {
                return StrictStatus.CheckFailed;
            }
        });

        // WhenAny returns whichever task finishes first; if the delay wins, the result is
        // CheckFailed whatever the request later returns.
        Task deadline = Task.Delay(limit);
        return await Task.WhenAny(network, deadline).ConfigureAwait(false) == network
            ? await network.ConfigureAwait(false)
            : StrictStatus.CheckFailed;
    }

    /// <summary>
    /// Shared by the strict and non-strict checks; the Windows scope uses the platform-specific version fields
    /// </summary>
    private static bool IsDisabled(Payload payload, string ownVersion, Scope scope = Scope.Legacy)
    {
        // An explicit Disabled true switches off every version in both scopes, even when the app
        // version is unknown.
        if (payload.Disabled == true)
        {
            return true;
        }

        if (scope == Scope.Windows)
        {
            return IsWindowsDisabled(payload, ownVersion);
        }

        // With no version of its own the app cannot match a list or a cutoff, so it stays enabled.
        if (ownVersion.Length == 0)
        {
            return false;
        }

        // Legacy list entries must equal the trimmed version exactly; "1.2" does not match
        // "1.2.0".
        if (payload.DisabledVersions is { } versions &&
            versions.Any(v => v.Trim() == ownVersion))
        {
            return true;
        }

        string? minimum = payload.MinimumVersion?.Trim();
        // Disabled when this version is strictly older than the minimum, e.g. 1.4 against 1.5.
        if (!string.IsNullOrEmpty(minimum) && IsVersion(ownVersion, minimum))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Matches the version as given and in its three-part numeric form
    /// </summary>
    private static bool IsWindowsDisabled(Payload payload, string ownVersion)
    {
        if (payload.WindowsDisabled == true)
        {
            return true;
        }

        if (ownVersion.Length == 0)
        {
            return false;
        }

        // Core is null when the version does not parse; then only the exact-text list match can
        // disable, and the minimum rule is skipped.
        string? core = NumericCore(ownVersion);

        if (payload.WindowsDisabledVersions is { } versions &&
            versions.Any(v => v is not null && (v.Trim() == ownVersion || (core is not null && v.Trim() == core))))
        {
            return true;
        }

        string? minimum = payload.WindowsMinimumVersion?.Trim();
        if (core is not null && !string.IsNullOrEmpty(minimum) && IsVersion(core, minimum))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Strips the build component when one is present, so 1.1.44.0 and 1.1.44 normalize to the same core
    /// </summary>
    internal static string? NumericCore(string version)
    {
        // Parsing is delegated to UpdateVersion; only its Major, Minor and Patch survive into the
        // result.
        if (!Updates.UpdateVersion.TryParse(version, out Updates.UpdateVersion parsed))
        {
            return null;
        }

        return $"{parsed.Major}.{parsed.Minor}.{parsed.Patch}";
    }

    /// <summary>
    /// Dotted numeric compare of `own` against `olderThan` ("is my app older than the
    /// announced cutoff"): 0.11.46 vs 0.11.46.0 are equal, 0.9 &lt; 0.10. Non-numeric parts
    /// make the comparison unknown, and we fail open.
    /// </summary>
    internal static bool IsVersion(string own, string olderThan)
    {
        // Empty segments are dropped, so "1..2" compares as 1.2 and "." yields no parts and
        // returns false.
        string[] left = own.Split('.', StringSplitOptions.RemoveEmptyEntries);
        string[] right = olderThan.Split('.', StringSplitOptions.RemoveEmptyEntries);
        if (left.Length == 0 || right.Length == 0)
        {
            return false;
        }

        var leftParts = new int[left.Length];
        for (int i = 0; i < left.Length; i++)
        {
            // NumberStyles.None rejects signs, spaces and separators, and values beyond int range
            // fail too, so "-1" or "99999999999" give false.
            if (!int.TryParse(left[i], System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out leftParts[i]))
            {
                return false;
            }
        }

        var rightParts = new int[right.Length];
        for (int i = 0; i < right.Length; i++)
        {
            if (!int.TryParse(right[i], System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out rightParts[i]))
            {
                return false;
            }
        }

        // Missing trailing parts count as zero. For "0.9" against "0.10", index 0 is 0 versus 0,
        // index 1 is 9 versus 10, so the result is true.
        int count = Math.Max(leftParts.Length, rightParts.Length);
        for (int i = 0; i < count; i++)
        {
            int a = i < leftParts.Length ? leftParts[i] : 0;
            int b = i < rightParts.Length ? rightParts[i] : 0;
            if (a != b)
            {
                // The first differing part decides; later parts are never read, e.g. 2.0.9 against
                // 1.9.9 stops at 2 versus 1 and returns false.
                return a < b;
            }
        }

        return false; // equal, not older
    }

    private static Notice BuildNotice(Payload payload)
    {
        string? rawUrl = payload.ActionURL?.Trim();
        Uri? actionUri = null;
        bool valid = Uri.TryCreate(
                string.IsNullOrEmpty(rawUrl) ? Default.ActionUrl : rawUrl,
                UriKind.Absolute,
                out Uri? parsed) &&
            (parsed.Scheme == Uri.UriSchemeHttp || parsed.Scheme == Uri.UriSchemeHttps);
        if (valid)
        {
            actionUri = parsed;
        }

        return new Notice(
            Title: Sanitize(payload.Title, Default.Title),
            Message: Sanitize(payload.Message, Default.Message),
            ActionLabel: Sanitize(payload.ActionLabel, Default.ActionLabel),
            ActionUrl: actionUri);
    }

    /// <summary>
    /// Whitespace-only text trims to empty and is replaced, e.g. "   " becomes the fallback, while
    /// " Hi " becomes "Hi".
    /// </summary>
    internal static string Sanitize(string? raw, string fallback)
    {
        string? value = raw?.Trim();
        return string.IsNullOrEmpty(value) ? fallback : value;
    }

    /// <summary>
    /// The JSON is matched case-insensitively, so keys like "actionUrl" or "disabled" bind to these
    /// properties; absent keys stay null.
    /// </summary>
    private sealed class Payload
    {
        /// <summary>
        /// Nullable so that a missing flag counts as not disabled; only an explicit true disables.
        /// </summary>
        public bool? Disabled { get; set; }

        public List<string> DisabledVersions { get; set; }

        public string MinimumVersion { get; set; }

        public bool? WindowsDisabled { get; set; }

        public List<string> WindowsDisabledVersions { get; set; }

        public string WindowsMinimumVersion { get; set; }

        public string Title { get; set; }

        public string Message { get; set; }

        public string ActionLabel { get; set; }

        public string ActionURL { get; set; }
    }
}
