/*
 * Keeps per-summoner rune-page ownership, pending-creation and update-consent entries as flat
 * top-level keys in one JSON object on disk. Every getter takes the lock, loads the whole file and
 * reads a single prefixed key. Every setter builds its new node and hands it to Write, which
 * reloads, merges or removes that one key, writes a temp file and swaps it in, then rereads from
 * disk and runs the setter's own verify callback. A file that fails to parse, or whose root is not
 * an object, makes reads conservative and makes every write return false.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SelroTro.Domain.PublicActions;

/// <summary>
/// JSON-file-backed <see cref="IRunePageOwnershipStore"/>: entries are
/// written into a JSON document under "runePush.*" keys; a merge-write
/// preserves every other key, and a corrupt or unreadable file is treated
/// as poisoned ownership — reads are conservative and no write touches the
/// bytes.
/// </summary>
public sealed class FileRunePageOwnershipStore : IRunePageOwnershipStore
{
    // The ownership-poisoned sentinel: no real token can equal the empty
    // string, so a corrupt/unreadable document can never match it.
    private static readonly RunePendingCreation PoisonedPending =
        new(string.Empty, Array.Empty<int>());

    /// <summary>
    /// Keys are prefix plus puuid, so puuid "abc" stores its page under "runePush.ownedPageID.abc".
    /// </summary>
    private const string OwnedPrefix = "runePush.ownedPageID.";
    private const string PendingPrefix = "runePush.pendingCreation.";
    private const string ConsentPrefix = "runePush.updateConsent.";

    private readonly string _path;
    /// <summary>
    /// Serializes loads and writes made through this instance so a read never interleaves with a
    /// merge-write.
    /// </summary>
    private readonly object _sync = new();

    public FileRunePageOwnershipStore(string path)
    {
        _path = path;
    }

    public int? GetOwnedPageId(string puuid)
    {
        lock (_sync)
        {
            JsonObject document = Load(out bool ok);
            // An absent key and a poisoned file both read as null.
            if (!ok || !document.TryGetPropertyValue(OwnedPrefix + puuid, out JsonNode? node))
                return null;
            // A stored value that is not an integer also reads as null.
            return AsInt(node);
        }
    }

    // A corrupt or unreadable file must never read as "no pending", which
    // would allow a second page to be created. Return the PoisonedPending
    // sentinel instead — no real token can equal it.
    public RunePendingCreation? GetPendingCreation(string puuid)
    {
        lock (_sync)
        {
            JsonObject document = Load(out bool ok);
            if (!ok)
                return PoisonedPending;
            // A present but malformed entry also becomes the sentinel; only an absent key in a
            // good file gives null.
            return document.TryGetPropertyValue(PendingPrefix + puuid, out JsonNode? node)
                ? ParsePending(node) ?? PoisonedPending
                : null;
        }
    }

    public bool? GetUpdateConsent(string puuid)
    {
        lock (_sync)
        {
            JsonObject document = Load(out bool ok);
            if (!ok || !document.TryGetPropertyValue(ConsentPrefix + puuid, out JsonNode? node))
                return null;
            // A stored value that is not a boolean reads as false rather than null.
            return node is JsonValue value && value.TryGetValue(out bool b) ? b : false;
        }
    }

    public bool SetOwnedPageId(string puuid, int? pageId)
    {
        string key = OwnedPrefix + puuid;
        // A null page id becomes a null node, which Write treats as removing the key.
        JsonNode? value = pageId.HasValue ? JsonValue.Create(pageId.Value) : null;
        return Write(key, value, reread =>
        {
            if (!reread.TryGetPropertyValue(key, out JsonNode? node))
                return pageId is null;
            // Verification passes only if the key is gone when clearing, or if it holds exactly
            // the requested id.
            return pageId is int expected && AsInt(node) == expected;
        });
    }

    public bool SetPendingCreation(string puuid, RunePendingCreation? pending)
    {
        string key = PendingPrefix + puuid;
        // The property names written here are the same ones ParsePending reads back.
        JsonNode? value = pending is null ? null : new JsonObject
        {
            ["token"] = pending.Token,
            ["baselineIDs"] = new JsonArray(pending.BaselineIds
                .Select(i => (JsonNode?)JsonValue.Create(i))
                .ToArray()),
        };
        return Write(key, value, reread =>
        {
            if (!reread.TryGetPropertyValue(key, out JsonNode? node))
                return pending is null;
            RunePendingCreation? parsed = ParsePending(node);
            // Baselines compare in order, so a written [1,2] that rereads as [2,1] fails.
            return pending is not null
                && parsed is not null
                && parsed.Token == pending.Token
                && parsed.BaselineIds.SequenceEqual(pending.BaselineIds);
        });
    }

    public bool SetUpdateConsent(string puuid, bool? consent)
    {
        string key = ConsentPrefix + puuid;
        JsonNode? value = consent.HasValue ? JsonValue.Create(consent.Value) : null;
        return Write(key, value, reread =>
        {
            if (!reread.TryGetPropertyValue(key, out JsonNode? node))
                return consent is null;
            return consent is bool expected
                && node is JsonValue json
                && json.TryGetValue(out bool actual)
                && actual == expected;
        });
    }

    private static int? AsInt(JsonNode? node)
    {
        if (node is not JsonValue value || !value.TryGetValue(out int v))
            return null;
        return v;
    }

    private static RunePendingCreation? ParsePending(JsonNode? node)
    {
        if (node is not JsonObject obj
            || !obj.TryGetPropertyValue("token", out JsonNode? tokenNode)
            || tokenNode is not JsonValue tokenValue
            || !tokenValue.TryGetValue(out string? token)
            || !obj.TryGetPropertyValue("baselineIDs", out JsonNode? baselineNode)
            || baselineNode is not JsonArray array)
        {
            return null;
        }

        var baseline = new List<int>();
        foreach (JsonNode? n in array)
        {
            int? i = AsInt(n);
            // One bad element rejects the whole entry, and GetPendingCreation then reports it as
            // poisoned.
            if (i is null)
                return null;
            baseline.Add(i.Value);
        }
        return new RunePendingCreation(token, baseline);
    }

    private JsonObject Load(out bool ok)
    {
        ok = true;
        try
        {
            // A missing file counts as a valid empty document, so ok stays true.
            if (!File.Exists(_path))
                return new JsonObject();

            // Text such as "null" or an array parses to a non-object and falls through to
            // poisoned.
            if (JsonNode.Parse(File.ReadAllText(_path)) is JsonObject obj)
                return obj;
        }
        catch (Exception)
        {
            // fall through to poisoned
        }

        ok = false;
        return new JsonObject();
    }

    private bool Write(string key, JsonNode? value, Func<JsonObject, bool> verify)
    {
        lock (_sync)
        {
            try
            {
                JsonObject document = Load(out bool ok);
                // The poisoned bytes are left untouched and the write reports failure.
                if (!ok)
                    return false;
                if (value is null)
                    document.Remove(key);
                else
                    document[key] = value;

                string? directory = Path.GetDirectoryName(_path);
                if (!string.IsNullOrEmpty(directory))
                    Directory.CreateDirectory(directory);

                // The unique temp file sits next to the target, so the swap replaces the whole
                // file and never leaves a half-written target.
                string temporaryPath = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    File.WriteAllText(temporaryPath, document.ToJsonString());
                    // File.Replace needs an existing destination, so a first write moves the temp
                    // file into place instead.
                    if (File.Exists(_path))
                        File.Replace(temporaryPath, _path, null);
                    else
                        File.Move(temporaryPath, _path, true);
                }
                finally
                {
                    // The temp file still exists only when writing or swapping it failed.
                    if (File.Exists(temporaryPath))
                    {
                        try
                        {
                            File.Delete(temporaryPath);
                        }
                        catch (IOException)
                        {
                            // Failed before consuming the temp or after a
                            // replace/move; either way the target is intact.
                        }
                    }
                }

                // Verifying against a fresh read means true reflects what is actually on disk, not
                // the in-memory document.
                JsonObject reread = Load(out bool readOk);
                return readOk && verify(reread);
            }
            catch (Exception)
            {
                // Any I/O or serialization failure is reported as false instead of being thrown.
                return false;
            }
        }
    }
}
