using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SelroTro.Domain.Diagnostics;
using SelroTro.Domain.Settings;
using SelroTro.Domain.Storage;
using SelroTro.Domain.Telemetry;

namespace LorleNia.Windows;

/// <summary>
/// The anonymous usage ping: what <see cref="UsageTelemetryHooks"/> counted (features used,
/// source outcomes, app ticks per game phase) goes to the ping endpoint, a while after start and
/// then at a fixed interval, tagged with the install id that feedback shares. Nothing is sent
/// while the user has turned the ping off in Setup; counts made meanwhile are dropped.
/// </summary>
public sealed class UsagePing : IDisposable
{
    public static readonly Uri DefaultEndpoint = new("https://feedback-service.example/api/usage");
    public static readonly TimeSpan DefaultFirstDelay = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan DefaultInterval = TimeSpan.FromHours(6);

    // The same key FeedbackSender reads, so feedback and pings share one install id.
    private const string InstallIdKey = "usagePing.installID";

    private readonly IKeyValueStore _store;
    private readonly OverlaySettingsStore _settings;
    private readonly string _appVersion;
    private readonly string _channel;
    private readonly HttpClient _http;
    private readonly Uri _endpoint;
    private readonly TimeSpan _firstDelay;
    private readonly TimeSpan _interval;
    private CancellationTokenSource? _loop;

    public UsagePing(IKeyValueStore store, string appVersion,
        HttpMessageHandler? handler = null, Uri? endpoint = null,
        TimeSpan? firstDelay = null, TimeSpan? interval = null,
        string? channel = null)
    {
        _store = store;
        _settings = new OverlaySettingsStore(store);
        _appVersion = appVersion;
        _channel = string.IsNullOrWhiteSpace(channel) ? "public" : channel;
        _http = handler is null ? new HttpClient() : new HttpClient(handler);
        _http.Timeout = TimeSpan.FromSeconds(15);
        _endpoint = endpoint ?? DefaultEndpoint;
        _firstDelay = firstDelay ?? DefaultFirstDelay;
        _interval = interval ?? DefaultInterval;
    }

    /// <summary>The counts the next ping sends; AppShell makes it <see cref="UsageTelemetryHooks.Current"/>.</summary>
    public UsageTelemetry Telemetry { get; } = new();

    public void Start()
    {
        if (_loop is not null) return;
        var loop = new CancellationTokenSource();
        _loop = loop;
        _ = RunAsync(loop.Token);
    }

    public void Stop()
    {
        var loop = Interlocked.Exchange(ref _loop, null);
        loop?.Cancel();
        loop?.Dispose();
    }

    public void Dispose()
    {
        Stop();
        _http.Dispose();
    }

    private async Task RunAsync(CancellationToken ct)
    {
        try
        {
            await Task.Delay(_firstDelay, ct).ConfigureAwait(false);
            while (!ct.IsCancellationRequested)
            {
                await SendAsync(ct).ConfigureAwait(false);
                await Task.Delay(_interval, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // Stopped.
        }
    }

    /// <summary>Sends the counts gathered since the last ping. True when the endpoint accepted them.</summary>
    internal async Task<bool> SendAsync(CancellationToken ct = default)
    {
        var snapshot = Telemetry.TakeSnapshot();
        if (!_settings.UsagePingEnabled) return false;
        try
        {
            var payload = new Dictionary<string, object>
            {
                ["v"] = _appVersion,
                ["os"] = "windows",
                ["p"] = "windows",
                ["ch"] = _channel,
                ["id"] = InstallId(),
                ["features"] = snapshot.Features.ToDictionary(kv => kv.Key.ToString(), kv => kv.Value),
                ["sources"] = snapshot.Sources.ToDictionary(kv => $"{kv.Key.Source}.{kv.Key.Outcome}", kv => kv.Value),
                ["phaseTicks"] = snapshot.PhaseTicks.ToDictionary(kv => kv.Key.ToString(), kv => kv.Value),
            };
            using var request = new HttpRequestMessage(HttpMethod.Post, _endpoint)
            {
                Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json"),
            };
            using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                FileLog.Write($"UsagePing: endpoint answered {(int)response.StatusCode}");
                return false;
            }
            return true;
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            FileLog.Write("UsagePing: send failed: " + exception.GetType().Name);
            return false;
        }
    }

    private string InstallId()
    {
        var existing = _store.GetString(InstallIdKey);
        if (existing is not null) return existing;
        var id = Guid.NewGuid().ToString();
        _store.SetString(InstallIdKey, id);
        return id;
    }
}
