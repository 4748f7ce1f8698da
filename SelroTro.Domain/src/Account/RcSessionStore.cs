using System.Buffers.Binary;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace SelroTro.Domain.Account;

/// <summary>
/// The desktop client's sign-in session, kept between launches.
///
/// **Bytes, and nothing else.** This type owns the file's format and its validation; where those
/// bytes live, and how a write is made durable, belongs to IRcSessionStorage. It never touches
/// the network.
///
/// A newer build's version, an incomplete record, or another environment's session is
/// DISCARDED and removed rather than fought. A read that fails is not discarded but left in
/// place for another run, which preserves whatever was there.
/// </summary>
public sealed class RcSessionStore
{
    /// <summary>The record version; a newer one discards the file rather than misreading it.</summary>
    public const int Version = 1;

    /// <summary>
    /// The replacement a cleanup writes when the file cannot be removed: a value with nothing
    /// usable in it, which Load discards.
    /// </summary>
    internal static readonly byte[] Tombstone =
        Encoding.UTF8.GetBytes("{\"revoked\":true}");

    /// <summary>
    /// Supplies the bytes only; validation and format stay in this class.
    /// </summary>
    private readonly IRcSessionStorage _storage;

    public RcSessionStore(IRcSessionStorage storage, string environment)
    {
        // Both are checked here so Load and Save never meet a null storage or a null environment
        // to compare against.
        _storage = storage ?? throw new ArgumentNullException(nameof(storage));
        Environment = environment ?? throw new ArgumentNullException(nameof(environment));
    }

    /// <summary>The environment this store accepts, fixed at construction.</summary>
    public string Environment { get; }

    /// <summary>
    /// Reads the session, discarding anything unusable. Never throws: a read that fails is
    /// reported as Unreadable and the file is left in place for a later run.
    /// </summary>
    public RcSessionLoad Load()
    {
        // Any exception from Read is taken to mean the file may still be intact, so it is reported
        // rather than cleared.
        byte[]? data;
        try
        {
            data = _storage.Read();
        }
        catch (Exception)
        {
            return new RcSessionLoad(RcSessionLoadKind.Unreadable);
        }
        // Null means nothing is stored, which is distinct from stored bytes that fail to decode.
        if (data == null)
        {
            return new RcSessionLoad(RcSessionLoadKind.Empty);
        }

        // Wrong version, oversized, malformed or invalid records all decode to null and are
        // handled the same way.
        var session = Decode(data);
        // A well-formed session from another environment is treated like a bad record and removed,
        // not returned.
        if (session == null || session.Environment != Environment)
        {
            // The outcome of Clear is not checked here; Discarded is returned even when the clear
            // failed.
            Clear();
            return new RcSessionLoad(RcSessionLoadKind.Discarded);
        }
        return new RcSessionLoad(RcSessionLoadKind.Session, session);
    }

    /// <summary>
    /// Writes the session. Throws RcSessionStoreException when the session does not belong here,
    /// is not valid, or its bytes cannot be stored.
    /// </summary>
    public void Save(RcStoredSession session)
    {
        // This throws ArgumentNullException, not RcSessionStoreException, so callers catching only
        // the store exception will not see it.
        ArgumentNullException.ThrowIfNull(session);
        if (session.Environment != Environment)
        {
            throw new RcSessionStoreException("Session belongs to another environment.");
        }
        // These are the same checks Decode applies, so anything saved can be loaded back.
        if (!RcAuthClient.IsRefreshToken(session.RefreshToken) ||
            !RcAuthClient.IsAccountId(session.Account.Id) ||
            RcAuthClient.NormalizedEmail(session.Account.Email) != session.Account.Email)
        {
            throw new RcSessionStoreException("Session is not valid.");
        }

        // Encoding happens outside the try block, so only storage failures are wrapped as "could
        // not be saved".
        var data = Encode(session);
        try
        {
            _storage.Write(data);
        }
        catch (Exception e)
        {
            throw new RcSessionStoreException("Session could not be saved.", e);
        }
    }

    /// <summary>
    /// Removes the stored session: deleting the value itself where possible, and otherwise
    /// replacing it with a tombstone, which Load discards.
    /// </summary>
    public RcSessionClearResult Clear()
    {
        bool removed;
        try
        {
            // A throwing Delete is treated like one that reports the value still present, and the
            // tombstone is tried next.
            removed = _storage.Delete();
        }
        catch (Exception)
        {
            removed = false;
        }
        if (removed)
        {
            return RcSessionClearResult.Removed;
        }

        try
        {
            // The tombstone has no version, so Decode rejects it and Load discards it again on the
            // next run.
            _storage.Write(Tombstone);
            return RcSessionClearResult.Tombstoned;
        }
        catch (Exception)
        {
            // Neither the removal nor the tombstone could be made; the session may survive.
            return RcSessionClearResult.Failed;
        }
    }

    // --- codec ---

    internal static byte[] Encode(RcStoredSession session)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        }))
        {
            writer.WriteStartObject();
            writer.WriteStartObject("account");
            writer.WriteString("email", session.Account.Email);
            writer.WriteString("id", session.Account.Id);
            writer.WriteEndObject();
            writer.WriteString("environment", session.Environment);
            writer.WriteString("refreshToken", session.RefreshToken);
            // This is always the current Version, which Decode demands exactly.
            writer.WriteNumber("version", Version);
            writer.WriteEndObject();
        }
        return stream.ToArray();
    }

    internal static RcStoredSession? Decode(byte[] data)
    {
        // Records over 8 KiB are rejected before parsing, which limits the work done on a damaged
        // or foreign file.
        const int MaxSize = 8 * 1024;
        if (data.Length > MaxSize)
        {
            return null;
        }

        var root = RcJson.TryParseObject(data);
        if (root == null)
        {
            return null;
        }

        // The version is required and exact: a newer store misread by an older build is the
        // failure this check exists to prevent.
        if (!root.Value.TryGetProperty("version", out var versionValue) ||
            !RcJson.TryGetStrictInt64(versionValue, out var version) ||
            version != Version)
        {
            return null;
        }

        // Only the presence of a string is checked here; Load compares its value with this store's
        // environment.
        if (!RcJson.TryGetString(root.Value, "environment", out var environment))
        {
            return null;
        }
        if (!RcJson.TryGetString(root.Value, "refreshToken", out var refreshToken) ||
            !RcAuthClient.IsRefreshToken(refreshToken))
        {
            return null;
        }
        if (!root.Value.TryGetProperty("account", out var accountValue) ||
            accountValue.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        if (!RcJson.TryGetString(accountValue, "id", out var id) ||
            !RcAuthClient.IsAccountId(id))
        {
            return null;
        }
        // A stored address must already be normal.
        if (!RcJson.TryGetString(accountValue, "email", out var email) ||
            RcAuthClient.NormalizedEmail(email) != email)
        {
            return null;
        }

        // Field order in the file does not matter; each field is looked up by name.
        return new RcStoredSession(environment, new RcAccountIdentity(id, email), refreshToken);
    }
}

/// <summary>Failure to store or remove a session.</summary>
public sealed class RcSessionStoreException : Exception
{
    public RcSessionStoreException(string message) : base(message) { }
    public RcSessionStoreException(string message, Exception inner) : base(message, inner) { }
}
