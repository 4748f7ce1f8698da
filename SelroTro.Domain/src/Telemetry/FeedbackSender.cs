/*
 * Trims a feedback message and optional contact, caps each by grapheme count, and posts them as
 * one JSON object with the app version, fixed platform fields, the channel and an install id. The
 * install id comes from the key-value store, and is created and saved there on the first send that
 * finds none, so later sends reuse it. Blank messages throw SendException with Empty, and non-2xx
 * replies throw it with Server and the status code. Exceptions from HttpClient itself pass through
 * unchanged.
 */
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using SelroTro.Domain.Storage;

namespace SelroTro.Domain.Telemetry;

/// <summary>
/// Sends manual feedback to the feedback endpoint, tagged with the same
/// install identity as the usage ping. A contact is optional.
/// </summary>
public sealed class FeedbackSender
{
    /// <summary>
    /// Both limits count text elements (grapheme clusters) through PrefixByTextElements, not UTF-16
    /// units.
    /// </summary>
    public const int MaxMessage = 4000;
    public const int MaxContact = 120;

    public sealed class SendException(SendErrorKind kind, int? statusCode = null) : Exception
    {
        public SendErrorKind Kind { get; } = kind;
        public int? StatusCode { get; } = statusCode;
    }

    public enum SendErrorKind { Empty, BadResponse, Server }

    private static readonly Uri Endpoint = new("https://feedback-service.example/api/feedback");
    private const string InstallIdKey = "usagePing.installID";

    private readonly IKeyValueStore _store;
    private readonly HttpClient _http;
    private readonly string _appVersion;
    private readonly string _channel;

    public FeedbackSender(IKeyValueStore store, string appVersion = "dev",
            HttpClient? httpClient = null, string? channel = null)
    {
            _store = store;
            // A null, empty or whitespace-only channel falls back to "public".
            _channel = string.IsNullOrWhiteSpace(channel) ? "public" : channel;
            _appVersion = appVersion;
            // Only the default client gets the 15-second timeout; a supplied client keeps its own
            // settings.
            _http = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
    }

    private string InstallId
    {
            get
            {
                    // Any non-null stored value is returned as it is; otherwise a new GUID is
                    // saved so that later reads return the same id.
                    var existing = _store.GetString(InstallIdKey);
                    if (existing is not null) return existing;
                    var id = Guid.NewGuid().ToString();
                    _store.SetString(InstallIdKey, id);
                    return id;
            }
    }

    /// <summary>Prefixes up to N Unicode grapheme clusters.</summary>
    public static string PrefixByTextElements(string text, int maxElements)
    {
            // A string of N UTF-16 units holds at most N text elements, so it needs no cut.
            if (text.Length <= maxElements) return text; // <= N units => <= N elements
            var e = StringInfo.GetTextElementEnumerator(text);
            var count = 0;
            var end = 0;
            while (count < maxElements && e.MoveNext())
            {
                    count++;
                    // end points just past the last element taken: for "ab👍c" with a limit of 3,
                    // the emoji starts at 2 and is two units long, so end is 4 and the result is
                    // "ab👍".
                    end = e.ElementIndex + e.GetTextElement().Length;
            }
            return text[..end];
    }

    public static int TextElementCount(string text) =>
            new StringInfo(text).LengthInTextElements;

    public async Task SendAsync(string message, string? contact)
    {
            var trimmed = message.Trim();
            // Trimming comes before the check, so a whitespace-only message counts as Empty.
            if (trimmed.Length == 0) throw new SendException(SendErrorKind.Empty);

            var payload = new Dictionary<string, string>
            {
                    ["message"] = PrefixByTextElements(trimmed, MaxMessage),
                    ["v"] = _appVersion,
                    ["os"] = "windows",
                    ["p"] = "windows",
                    ["ch"] = _channel,
                    ["id"] = InstallId,
            };
            // A null or blank contact leaves the "contact" key out of the payload.
            var trimmedContact = (contact ?? string.Empty).Trim();
            if (trimmedContact.Length > 0)
                    payload["contact"] = PrefixByTextElements(trimmedContact, MaxContact);

            using var request = new HttpRequestMessage(HttpMethod.Post, Endpoint)
            {
                    Content = new StringContent(JsonSerializer.Serialize(payload),
                            Encoding.UTF8, "application/json"),
            };
            using var response = await _http.SendAsync(request).ConfigureAwait(false);
            // Only 200–299 succeeds; since Ambiguous is 300, any redirect that reaches here is
            // reported as Server with its code.
            if (response.StatusCode is < HttpStatusCode.OK or >= HttpStatusCode.Ambiguous)
                    throw new SendException(SendErrorKind.Server, (int)response.StatusCode);
    }
}
