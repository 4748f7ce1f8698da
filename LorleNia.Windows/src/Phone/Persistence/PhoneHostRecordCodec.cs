/*
 * Converts the phone host's stored records to compact JSON bytes and back, and validates them
 * strictly in both directions. The records are host identity, paired devices, the recovery ledger,
 * the write journal, action preferences and preset acknowledgements. Most public Encode methods
 * validate their input first, throwing PhoneRecordCodecException, then give a body writer to
 * Encode, which adds the schema and record header and enforces the byte ceiling. Each Decode
 * method passes a body to Decode, which checks size, schema, record name and exact field sets.
 * Body code throws the private Refusal, which Decode turns into a failed PhoneRecordResult.
 * Several validators serve both directions and differ only in which exception follows.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using SelroTro.Domain.Phone.Host;
using SelroTro.Domain.Phone.Protocol;

namespace LorleNia.Windows.Phone.Persistence;

/// <summary>
/// Exact bytes and strict validation for the private phone-host records.
///
/// Each file carries schema 1, the fixed record name, and the fields that record requires — no
/// others. Unknown fields, duplicate keys, malformed values and out-of-range counts are refused;
/// a wrong schema or record name is reported as such. Decoding never repairs a record.
/// </summary>
public static class PhoneHostRecordCodec
{
    // Schema and records.
    public const int SchemaVersion = 1;

    /// <summary>
    /// Record names written into each file's "record" field. Decode compares the stored value with
    /// ==, which is ordinal, so a name that differs even in case is reported as WrongRecord rather
    /// than parsed.
    /// </summary>
    public const string HostInfoRecord = "host-info";
    public const string DevicesRecord = "devices";
    public const string LedgerRecord = "ledger";
    public const string JournalRecord = "journal";
    /// <summary>
    /// Start of every journal backup name that a recovery acknowledgement may reference.
    /// IsJournalBackupName requires exactly this 17-character prefix, followed by a 14-digit
    /// timestamp, a hyphen and 8 lowercase hex digits.
    /// </summary>
    internal const string JournalBackupPrefix = "host-journal-old-";
    public const string PreferencesRecord = "preferences";
    public const string PresetAcksRecord = "preset-acks";

    // Serialized-byte ceilings.
    public const int MaxHostInfoBytes = 4 * 1024;
    public const int MaxDevicesBytes = 256 * 1024;
    public const int MaxLedgerBytes = 1024 * 1024;
    public const int MaxJournalBytes = 256 * 1024;
    public const int MaxPreferencesBytes = 4 * 1024;
    public const int MaxPresetAcksBytes = 64 * 1024;

    // Structural ceilings.
    public const int MaxDevices = 64;
    public const int MaxIntents = 64;
    public const int MaxRuneOwnerships = 64;
    public const int MaxPendingMarkers = 64;
    public const int MaxAcknowledgements = 16;
    public const int MaxPresetAcks = 64;
    public const int MaxPerks = 16;

    // Limits the identifier and text validators enforce.
    public const int MaxIdentifierLength = 128;
    /// <summary>
    /// A name must meet both limits: at most 256 UTF-16 code units and at most 64 graphemes. Notes
    /// are bounded only by code units.
    /// </summary>
    public const int MaxNameGraphemes = 64;
    public const int MaxNameChars = 256;
    public const int MaxNoteChars = 1024;

    /// <summary>
    /// A host salt must decode to exactly 32 bytes, and an account key to between 16 and 32 bytes
    /// inclusive. MinAccountKeyBytes is also the bound passed when checking the host ID.
    /// </summary>
    public const int HostSaltBytes = 32;
    public const int MinAccountKeyBytes = 16;
    public const int MaxAccountKeyBytes = 32;

    // Our own structural ceiling. Real records never approach this; it stops a deliberately
    // bracket-nested file from reaching the parser's recursion.
    private const int MaxDepth = 16;

    // ------------------------------------------------------------------
    // HostInfo
    //
    // { schema, record: "host-info", hostID, accountSalt }
    // ------------------------------------------------------------------

    public static byte[] EncodeHostInfo(HostInfo info)
    {
        // Validation runs before anything is written, so an invalid HostInfo throws
        // PhoneRecordCodecException with Malformed and never yields a partial buffer.
        ArgumentNullException.ThrowIfNull(info);
        Require(IsValidHostInfo(info));

        // Only these two members follow the header, and DecodeHostInfo demands exactly these
        // names. A member added here must also be added to its required list, or every file
        // written afterwards will be refused.
        return Encode(HostInfoRecord, MaxHostInfoBytes, w =>
        {
            w.WriteString("hostID", info.HostID);
            w.WriteString("accountSalt", info.AccountSalt);
        });
    }

    /// <summary>
    /// Reverses EncodeHostInfo. hostID must first pass the ASCII identifier check, while
    /// accountSalt only needs to be a string. IsValidHostInfo then requires canonical base64url for
    /// both and a 32-byte salt, and any failure becomes a Malformed result.
    /// </summary>
    public static PhoneRecordResult<HostInfo?> DecodeHostInfo(ReadOnlySpan<byte> data) =>
        Decode<HostInfo?>(data, HostInfoRecord, MaxHostInfoBytes, new[] { "hostID", "accountSalt" }, fields =>
        {
            // The Identifier and Text readers only check JSON type and character set; the
            // byte-level rules come from the IsValidHostInfo check that follows.
            HostInfo info = new(Identifier(fields["hostID"]), Text(fields["accountSalt"]));
            Check(IsValidHostInfo(info));
            return info;
        });

    // ------------------------------------------------------------------
    // Devices
    //
    // { schema, record: "devices", devices: [ { deviceID, name, verifier, pairedAt,
    //   generation } ] }
    //
    // Array order is preserved.
    // ------------------------------------------------------------------

    public static byte[] EncodeDevices(IReadOnlyList<DeviceRecord> devices)
    {
        ArgumentNullException.ThrowIfNull(devices);
        // DevicesProblem refuses, before any writing starts: more than 64 devices, a null entry, a
        // bad ID, a bad name, a verifier that is not 64 lowercase hex characters, and a repeated
        // deviceID.
        RequireDevices(devices);

        return Encode(DevicesRecord, MaxDevicesBytes, w =>
        {
            // The array's property name reuses the record name "devices". That is why
            // DecodeDevices passes DevicesRecord as its single required field.
            w.WriteStartArray(DevicesRecord);
            foreach (DeviceRecord device in devices)
            {
                w.WriteStartObject();
                w.WriteString("deviceID", device.DeviceID);
                w.WriteString("name", device.Name);
                w.WriteString("verifier", device.VerifierHex);
                // Dates are written in the round-trip "O" format, the only format Date accepts
                // when reading.
                WriteDate(w, "pairedAt", device.PairedAt);
                // AuthorizationGeneration is written as a plain integer. UInt reads back only
                // digit-only literals that fit in a ulong.
                w.WriteNumber("generation", device.AuthorizationGeneration);
                w.WriteEndObject();
            }
            w.WriteEndArray();
        });
    }

    /// <summary>
    /// Items caps the array at MaxDevices before any element is read, and each element must carry
    /// exactly the five fields. The verifier is read here as plain text. CheckDevices then applies
    /// the lowercase-hex rule and the duplicate-ID check to the whole list.
    /// </summary>
    public static PhoneRecordResult<IReadOnlyList<DeviceRecord>> DecodeDevices(ReadOnlySpan<byte> data) =>
        Decode<IReadOnlyList<DeviceRecord>>(data, DevicesRecord, MaxDevicesBytes, new[] { DevicesRecord },
            fields =>
            {
                List<DeviceRecord> devices = new();
                foreach (JsonElement item in Items(fields[DevicesRecord], MaxDevices))
                {
                    Dictionary<string, JsonElement> f = Fields(item,
                        new[] { "deviceID", "name", "verifier", "pairedAt", "generation" });
                    devices.Add(new DeviceRecord(
                        Identifier(f["deviceID"]),
                        Name(f["name"]),
                        Text(f["verifier"]),
                        Date(f["pairedAt"]),
                        UInt(f["generation"])));
                }
                CheckDevices(devices);
                // The list keeps file order, which is the order EncodeDevices wrote.
                return devices.AsReadOnly();
            }
        );

    // ------------------------------------------------------------------
    // Ledger
    //
    // { schema, record: "ledger", intents: [ ... ], runes: [ ... ] }
    //
    // Intents keep their recorded order; runes are written in ordinal account-key order.
    // ------------------------------------------------------------------

    public static byte[] EncodeLedger(RecoveryLedger ledger)
    {
        ArgumentNullException.ThrowIfNull(ledger);
        // Counts are checked before entries, so an oversized ledger reports TooMany even if its
        // entries are also bad.
        Require(ledger.Intents.Count <= MaxIntents, PhoneRecordError.TooMany);
        Require(ledger.RuneOwnershipByAccount.Count <= MaxRuneOwnerships, PhoneRecordError.TooMany);
        // RequireIntent checks the intent's identifiers, note, status, resource and effect, and
        // that resource and effect kinds agree. It throws PhoneRecordCodecException at the first
        // failure.
        foreach (RecoveryIntent intent in ledger.Intents) RequireIntent(intent);
        foreach ((string key, RuneOwnership ownership) in ledger.RuneOwnershipByAccount)
        {
            // Each key must be canonical base64url of 16 to 32 bytes, the same test AccountKey
            // applies when decoding.
            Require(IsAccountKey(key));
            RequireOwnership(ownership);
        }

        return Encode(LedgerRecord, MaxLedgerBytes, w =>
        {
            w.WriteStartArray("intents");
            foreach (RecoveryIntent intent in ledger.Intents)
            {
                w.WriteStartObject();
                w.WriteString("id", intent.Id);
                w.WritePropertyName("resource");
                WriteResource(w, intent.Resource);
                w.WritePropertyName("operation");
                w.WriteStartObject();
                w.WriteString("deviceID", intent.Operation.DeviceID);
                w.WriteString("epoch", intent.Operation.Epoch);
                w.WriteString("commandID", intent.Operation.CommandID);
                w.WriteEndObject();
                w.WritePropertyName("effect");
                WriteEffect(w, intent.Effect);
                // StatusName names only Reserved and Unknown; any other status throws UnknownKind
                // from inside the writer callback and aborts the encode.
                w.WriteString("status", StatusName(intent.Status));
                WriteDate(w, "createdAt", intent.CreatedAt);
                // The note is always written, even when empty, because the decoder requires the
                // member; IsNote allows blank text.
                w.WriteString("note", intent.Note);
                w.WriteEndObject();
            }
            w.WriteEndArray();

            w.WriteStartArray("runes");
            // Sorting by ordinal key makes the bytes independent of the dictionary's enumeration
            // order, so the same ledger always serializes identically.
            foreach ((string key, RuneOwnership ownership) in ledger.RuneOwnershipByAccount
                .OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                w.WriteStartObject();
                w.WriteString("accountKey", key);
                // Optional ownership parts are omitted when null rather than written as JSON null.
                // The decoder treats a missing member as null but refuses an explicit null for
                // each of them, because Long, Name, Text and ReadSpec all reject a JSON null.
                WriteOptionalLong(w, "pageID", ownership.PageID);
                WriteOptionalString(w, "pageName", ownership.PageName);
                WriteOptionalSpec(w, "lastConfirmed", ownership.LastConfirmedContent);
                WriteOptionalString(w, "latched", ownership.Latched is { } latched ? LatchName(latched) : null);
                WriteOptionalSpec(w, "evidence", ownership.Evidence);
                w.WriteEndObject();
            }
            w.WriteEndArray();
        });
    }

    /// <summary>
    /// Rebuilds intents and rune ownerships under the rules EncodeLedger enforces, plus uniqueness.
    /// Intent IDs are compared ordinally, and resources by ResourceKey's own equality.
    /// </summary>
    public static PhoneRecordResult<RecoveryLedger> DecodeLedger(ReadOnlySpan<byte> data) =>
        Decode(data, LedgerRecord, MaxLedgerBytes, new[] { "intents", "runes" }, fields =>
        {
            List<RecoveryIntent> intents = new();
            HashSet<string> ids = new(StringComparer.Ordinal);
            HashSet<ResourceKey> resources = new();
            foreach (JsonElement item in Items(fields["intents"], MaxIntents))
            {
                Dictionary<string, JsonElement> f = Fields(item,
                    new[] { "id", "resource", "operation", "effect", "status", "createdAt", "note" });
                Dictionary<string, JsonElement> op = Fields(f["operation"],
                    new[] { "deviceID", "epoch", "commandID" });
                RecoveryIntent intent = new(
                    Identifier(f["id"]),
                    ReadResource(f["resource"]),
                    new OperationRef(Identifier(op["deviceID"]), Identifier(op["epoch"]),
                        Identifier(op["commandID"])),
                    ReadEffect(f["effect"]),
                    ParseStatus(Text(f["status"])),
                    Date(f["createdAt"]),
                    Note(f["note"]));
                // The || short-circuits, so a repeated ID is reported without adding its resource.
                // Either kind of repeat refuses the whole file as Duplicate.
                if (!ids.Add(intent.Id) || !resources.Add(intent.Resource)) throw new Refusal(PhoneRecordError.Duplicate);
                // Resource and effect must report the same Kind, the same rule RequireIntent
                // applies before encoding.
                if (intent.Resource.Kind != intent.Effect.Kind) throw new Refusal(PhoneRecordError.KindMismatch);
                // ReadEffect has checked only shape and JSON types. EffectProblem adds the value
                // rules, such as positive and distinct spell IDs and a valid name and spec for
                // rune effects.
                PhoneRecordError effectProblem = EffectProblem(intent.Effect);
                Check(effectProblem is PhoneRecordError.None, effectProblem);
                intents.Add(intent);
            }

            Dictionary<string, RuneOwnership> runes = new(StringComparer.Ordinal);
            foreach (JsonElement item in Items(fields["runes"], MaxRuneOwnerships))
            {
                // accountKey is the only required member; the other five may be absent, and any
                // other member name is refused.
                Dictionary<string, JsonElement> f = Fields(item, new[] { "accountKey" },
                    new[] { "pageID", "pageName", "lastConfirmed", "latched", "evidence" });
                string accountKey = AccountKey(f["accountKey"]);
                long? pageID = OptionalLong(f, "pageID");
                string? pageName = f.TryGetValue("pageName", out JsonElement pageName_)
                    ? Name(pageName_)
                    : null;
                RunePageSpec? lastConfirmed = f.TryGetValue("lastConfirmed", out JsonElement lc)
                    ? ReadSpec(lc)
                    : null;
                // latched must be one of the four names ParseLatch knows; any other string is
                // UnknownKind rather than Malformed.
                LatchReason? latched = f.TryGetValue("latched", out JsonElement l)
                    ? ParseLatch(Text(l))
                    : null;
                RunePageSpec? evidence = f.TryGetValue("evidence", out JsonElement e)
                    ? ReadSpec(e)
                    : null;
                RuneOwnership ownership = new(pageID, pageName, lastConfirmed, latched, evidence);
                // TryAdd on an ordinal dictionary refuses a second entry for the same account key,
                // even if both entries are identical.
                if (!runes.TryAdd(accountKey, ownership)) throw new Refusal(PhoneRecordError.Duplicate);
            }

            // Invariants checked by the RecoveryLedger constructor surface as ArgumentException
            // and are mapped to Malformed here, so the caller still receives a result instead of
            // an exception.
            try
            {
                return new RecoveryLedger(intents, runes);
            }
            catch (ArgumentException)
            {
                throw new Refusal(PhoneRecordError.Malformed);
            }
        });

    // ------------------------------------------------------------------
    // Journal
    //
    // Unacknowledged markers and the acknowledgements still answering them:
    // { schema, record: "journal", pending: [ { operationID, intentID, effect } ],
    // acknowledgements: [ { operationID, kind: "manualSelfAttested", userCheckedLeagueAt,
    // recordedAt } ], optional recoveryAcknowledgement: { kind: "manualSelfAttested",
    // backupRecordName, userCheckedLeagueAt, recordedAt } }
    //
    // Limits: pending ≤ 64 and acknowledgements ≤ 16. Per-record sanity: identifiers,
    // supported effects, unique operations.
    // ------------------------------------------------------------------

    public static byte[] EncodeJournal(PhoneJournalRecord journal)
    {
        ArgumentNullException.ThrowIfNull(journal);
        // JournalProblem is the public check shared with callers. On failure its error becomes a
        // PhoneRecordCodecException before any bytes are written.
        RequireJournal(journal);

        return Encode(JournalRecord, MaxJournalBytes, w =>
        {
            w.WriteStartArray("pending");
            foreach (LiveWriteMarker marker in journal.Pending)
            {
                w.WriteStartObject();
                w.WriteString("operationID", marker.OperationID);
                w.WriteString("intentID", marker.IntentID);
                w.WritePropertyName("effect");
                WriteEffect(w, marker.Effect);
                w.WriteEndObject();
            }
            w.WriteEndArray();

            w.WriteStartArray("acknowledgements");
            foreach (PhoneJournalAcknowledgement ack in journal.Acknowledgements)
            {
                w.WriteStartObject();
                w.WriteString("operationID", ack.OperationID);
                // manualSelfAttested is the only kind, so it is written as a constant. The decoder
                // checks that it is present and refuses any other value with UnknownKind.
                w.WriteString("kind", "manualSelfAttested");
                WriteDate(w, "userCheckedLeagueAt", ack.UserCheckedLeagueAt);
                WriteDate(w, "recordedAt", ack.RecordedAt);
                w.WriteEndObject();
            }
            w.WriteEndArray();

            PhoneJournalRecoveryAcknowledgement? recovery = journal.RecoveryAcknowledgement;
            // A missing recovery acknowledgement is omitted rather than written as null.
            // DecodeJournal lists it as optional and refuses an explicit null, because Fields
            // requires an object.
            if (recovery is not null)
            {
                w.WriteStartObject("recoveryAcknowledgement");
                w.WriteString("kind", "manualSelfAttested");
                w.WriteString("backupRecordName", recovery.BackupRecordName);
                WriteDate(w, "userCheckedLeagueAt", recovery.UserCheckedLeagueAt);
                WriteDate(w, "recordedAt", recovery.RecordedAt);
                w.WriteEndObject();
            }
        });
    }

    /// <summary>
    /// Reads pending markers (up to 64) and acknowledgements (up to 16) in file order, plus an
    /// optional recovery acknowledgement. It then runs JournalProblem on the assembled record, so
    /// decoding applies the same limits, identifier rules, effect rules, backup-name format and
    /// unique-operation check as encoding.
    /// </summary>
    public static PhoneRecordResult<PhoneJournalRecord?> DecodeJournal(ReadOnlySpan<byte> data) =>
        Decode<PhoneJournalRecord?>(data, JournalRecord, MaxJournalBytes,
            new[] { "pending", "acknowledgements" }, fields =>
            {
                List<LiveWriteMarker> pending = new();
                foreach (JsonElement item in Items(fields["pending"], MaxPendingMarkers))
                {
                    Dictionary<string, JsonElement> f = Fields(item,
                        new[] { "operationID", "intentID", "effect" });
                    pending.Add(new LiveWriteMarker(
                        Identifier(f["operationID"]),
                        Identifier(f["intentID"]),
                        ReadEffect(f["effect"])));
                }

                List<PhoneJournalAcknowledgement> acks = new();
                foreach (JsonElement item in Items(fields["acknowledgements"], MaxAcknowledgements))
                {
                    Dictionary<string, JsonElement> f = Fields(item,
                        new[] { "operationID", "kind", "userCheckedLeagueAt", "recordedAt" });
                    // kind is checked but not stored in the model object; a missing kind fails as
                    // a missing required member before this line.
                    if (Text(f["kind"]) != "manualSelfAttested")
                        throw new Refusal(PhoneRecordError.UnknownKind);
                    acks.Add(new PhoneJournalAcknowledgement(
                        Identifier(f["operationID"]),
                        Date(f["userCheckedLeagueAt"]),
                        Date(f["recordedAt"])));
                }

                PhoneJournalRecoveryAcknowledgement? recovery = null;
                // recoveryAcknowledgement is the journal's only optional top-level member and is
                // listed in the optional argument passed to Decode below.
                if (fields.TryGetValue("recoveryAcknowledgement", out JsonElement recoveryElement))
                {
                    Dictionary<string, JsonElement> f = Fields(recoveryElement,
                        new[] { "kind", "backupRecordName", "userCheckedLeagueAt", "recordedAt" });
                    if (Text(f["kind"]) != "manualSelfAttested")
                        throw new Refusal(PhoneRecordError.UnknownKind);
                    recovery = new PhoneJournalRecoveryAcknowledgement(
                        Text(f["backupRecordName"]),
                        Date(f["userCheckedLeagueAt"]),
                        Date(f["recordedAt"]));
                }

                PhoneJournalRecord journal = new(pending.AsReadOnly(), acks.AsReadOnly()) { RecoveryAcknowledgement = recovery };
                PhoneRecordError problem = JournalProblem(journal);
                if (problem is not PhoneRecordError.None) throw new Refusal(problem);
                return journal;
            }
            , optional: new[] { "recoveryAcknowledgement" }
        );

    /// <summary>
    /// Returns the first problem found instead of throwing, so encoding, decoding and outside
    /// callers can each map it their own way. TooMany covers oversized lists; Malformed covers a
    /// null or bad marker, acknowledgement or backup name. Duplicate covers two pending markers
    /// with the same operationID, and uniqueness is checked only among pending markers. An empty
    /// journal is valid.
    /// </summary>
    public static PhoneRecordError JournalProblem(PhoneJournalRecord journal)
    {
        if (journal.Pending.Count > MaxPendingMarkers ||
            journal.Acknowledgements.Count > MaxAcknowledgements)
            return PhoneRecordError.TooMany;

        HashSet<string> operations = new(StringComparer.Ordinal);
        foreach (LiveWriteMarker marker in journal.Pending)
        {
            if (marker is null ||
                !IsIdentifier(marker.OperationID) ||
                !IsIdentifier(marker.IntentID) ||
                EffectProblem(marker.Effect) is not PhoneRecordError.None)
                return PhoneRecordError.Malformed;
            if (!operations.Add(marker.OperationID)) return PhoneRecordError.Duplicate;
        }
        foreach (PhoneJournalAcknowledgement ack in journal.Acknowledgements)
        {
            if (ack is null || !IsIdentifier(ack.OperationID)) return PhoneRecordError.Malformed;
        }
        PhoneJournalRecoveryAcknowledgement? recovery = journal.RecoveryAcknowledgement;
        if (recovery is not null && !IsJournalBackupName(recovery.BackupRecordName))
            return PhoneRecordError.Malformed;
        return PhoneRecordError.None;
    }

    /// <summary>
    /// Accepts only the prefix, a 14-digit yyyyMMddHHmmss timestamp, a hyphen and 8 lowercase hex
    /// digits. The prefix is 17 characters, so the total length must be 17 + 14 + 1 + 8 = 40. The
    /// timestamp must be a real calendar time, so a month of 13 fails TryParseExact. Uppercase hex
    /// fails IndexOfAnyExcept.
    /// </summary>
    private static bool IsJournalBackupName(string name)
    {
        if (name == null || name.Length != JournalBackupPrefix.Length + 14 + 1 + 8 ||
            !name.StartsWith(JournalBackupPrefix, StringComparison.Ordinal))
            return false;
        ReadOnlySpan<char> rest = name.AsSpan(JournalBackupPrefix.Length);
        return rest[14] == '-'
            && DateTimeOffset.TryParseExact(rest[..14], "yyyyMMddHHmmss",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out _)
            && rest[15..].IndexOfAnyExcept("0123456789abcdef") < 0;
    }

    // ------------------------------------------------------------------
    // Preferences: the disabled set.
    // ------------------------------------------------------------------

    public static byte[] EncodePreferences(LiveActionPreferences preferences)
    {
        ArgumentNullException.ThrowIfNull(preferences);
        // Only kinds in SupportedKinds are written, in SupportedKinds' order. Unsupported entries
        // in Disabled are dropped, and the output does not depend on the set's iteration order.
        CommandKind[] disabled = LiveActionPreferences.SupportedKinds
            .Where(preferences.Disabled.Contains).ToArray();

        return Encode(PreferencesRecord, MaxPreferencesBytes, w =>
        {
            w.WriteStartArray("disabled");
            // CommandKindName throws UnknownKind for a kind it has no name for, which aborts the
            // encode.
            foreach (CommandKind kind in disabled) w.WriteStringValue(CommandKindName(kind));
            w.WriteEndArray();
        });
    }

    /// <summary>
    /// Each entry must be a known command name that is also supported. Unknown names give
    /// UnknownKind, known but unsupported kinds give Malformed, and a repeat gives Duplicate. An
    /// empty array decodes to preferences with nothing disabled.
    /// </summary>
    public static PhoneRecordResult<LiveActionPreferences?> DecodePreferences(ReadOnlySpan<byte> data) =>
        Decode<LiveActionPreferences?>(data, PreferencesRecord, MaxPreferencesBytes, new[] { "disabled" },
            fields =>
            {
                HashSet<CommandKind> kinds = new();
                // Bounded by the vocabulary: a longer array necessarily repeats a kind.
                foreach (JsonElement item in Items(fields["disabled"], LiveActionPreferences.SupportedKinds.Count))
                {
                    CommandKind kind = ParseCommandKind(Text(item));
                    if (!LiveActionPreferences.IsSupported(kind))
                        throw new Refusal(PhoneRecordError.Malformed);
                    if (!kinds.Add(kind)) throw new Refusal(PhoneRecordError.Duplicate);
                }
                return new LiveActionPreferences(kinds);
            }
        );

    // ------------------------------------------------------------------
    // PresetAcks: the preset-sync acknowledgement cache, keyed by deviceID.
    //
    // { schema, record: "preset-acks", acks: [ { deviceID, libraryID, revision, digest,
    //   ackedAt } ] }
    // ------------------------------------------------------------------

    public static byte[] EncodePresetAcks(IReadOnlyList<PresetAckRecord> acks)
    {
        ArgumentNullException.ThrowIfNull(acks);
        // PresetAcksProblem refuses more than 64 acks, a null entry, a bad deviceID, a negative
        // revision, a digest that is not 64 lowercase hex characters, and a repeated deviceID.
        RequirePresetAcks(acks);

        return Encode(PresetAcksRecord, MaxPresetAcksBytes, w =>
        {
            w.WriteStartArray("acks");
            foreach (PresetAckRecord ack in acks)
            {
                w.WriteStartObject();
                w.WriteString("deviceID", ack.DeviceID);
                // The library ID is written in UuidString's form, the only spelling
                // DecodePresetAcks accepts.
                w.WriteString("libraryID", ProtocolText.UuidString(ack.LibraryID));
                w.WriteNumber("revision", ack.Revision);
                w.WriteString("digest", ack.Digest);
                WriteDate(w, "ackedAt", ack.AckedAt);
                w.WriteEndObject();
            }
            w.WriteEndArray();
        });
    }

    public static PhoneRecordResult<IReadOnlyList<PresetAckRecord>> DecodePresetAcks(ReadOnlySpan<byte> data) =>
        Decode<IReadOnlyList<PresetAckRecord>>(data, PresetAcksRecord, MaxPresetAcksBytes, new[] { "acks" },
            fields =>
            {
                List<PresetAckRecord> acks = new();
                foreach (JsonElement item in Items(fields["acks"], MaxPresetAcks))
                {
                    Dictionary<string, JsonElement> f = Fields(item,
                        new[] { "deviceID", "libraryID", "revision", "digest", "ackedAt" });
                    string library = Text(f["libraryID"]);
                    // The round trip through TryParseUuid and UuidString admits only one spelling
                    // per library ID. Text that parses to a Guid but formats back differently is
                    // refused as Malformed.
                    if (!ProtocolText.TryParseUuid(library, out Guid libraryId) ||
                        ProtocolText.UuidString(libraryId) != library)
                        throw new Refusal(PhoneRecordError.Malformed);
                    // Revision may be any long here. PresetAcksProblem then refuses negative
                    // revisions, a digest that is not 64 lowercase hex characters, and repeated
                    // device IDs.
                    acks.Add(new PresetAckRecord(
                        Identifier(f["deviceID"]),
                        libraryId,
                        Long(f["revision"]),
                        Text(f["digest"]),
                        Date(f["ackedAt"])));
                }
                PhoneRecordError problem = PresetAcksProblem(acks);
                if (problem is not PhoneRecordError.None) throw new Refusal(problem);
                return acks.AsReadOnly();
            });

    // ------------------------------------------------------------------
    // Shared token vocabulary
    // ------------------------------------------------------------------

    public static bool IsIdentifier(string? text)
    {
        // Identifiers are 1 to 128 ASCII characters drawn from letters, digits and - . _ :. Null,
        // empty, spaces and any non-ASCII character are refused.
        if (string.IsNullOrEmpty(text) || text.Length > MaxIdentifierLength) return false;
        foreach (char c in text)
        {
            bool ok = c is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9')
                or '-' or '.' or '_' or ':';
            if (!ok) return false;
        }
        return true;
    }

    public static bool IsAccountKey(string? text)
    {
        // The length guard runs before base64url decoding. The decoded key must then be 16 to 32
        // bytes and re-encode to exactly the same text, so only one spelling of each key is
        // accepted.
        if (text is null || text.Length > 64) return false;
        byte[]? raw = ProtocolBytes.FromBase64Url(text);
        return raw is not null &&
               raw.Length is >= MinAccountKeyBytes and <= MaxAccountKeyBytes &&
               ProtocolBytes.Base64Url(raw) == text;
    }

    /// <summary>One non-blank line of at most 64 graphemes: no control and no forbidden
    /// characters; well-formed UTF-16.</summary>
    public static bool IsName(string? text) =>
        !string.IsNullOrWhiteSpace(text) && text.Length <= MaxNameChars &&
        IsWellFormed(text) &&
        ProtocolText.GraphemeCount(text) <= MaxNameGraphemes &&
        !ProtocolText.ContainsControl(text) &&
        !ProtocolText.ContainsForbidden(text);

    /// <summary>Free text up to the note limit: forbidden characters are refused, blank is
    /// allowed.</summary>
    public static bool IsNote(string? text) =>
        text is not null && text.Length <= MaxNoteChars &&
        IsWellFormed(text) &&
        !ProtocolText.ContainsForbidden(text);

    /// <summary>Lowercase hex, exactly 64 characters and nothing else (no whitespace, no case).</summary>
    public static bool IsLowerHex64(string? text) =>
        text is not null && text.Length == 64 &&
        text.All(c => c is (>= '0' and <= '9') or (>= 'a' and <= 'f'));

    // ------------------------------------------------------------------
    // Encoding
    // ------------------------------------------------------------------

    private static byte[] Encode(string record, int maxBytes, Action<Utf8JsonWriter> body)
    {
        // Writes the schema and record header, then the record-specific body, into a growable
        // buffer. The writer validates token structure, so mismatched start and end calls in a
        // body throw InvalidOperationException.
        ArrayBufferWriter<byte> buffer = new(1024);
        using (Utf8JsonWriter writer = new(buffer, WriterOptions))
        {
            writer.WriteStartObject();
            writer.WriteNumber("schema", SchemaVersion);
            writer.WriteString("record", record);
            body(writer);
            writer.WriteEndObject();
            writer.Flush();
        }
        // The byte ceiling is checked only after the whole record is serialized. An oversized
        // record throws TooLarge as PhoneRecordCodecException and returns no bytes.
        if (buffer.WrittenCount > maxBytes) throw new PhoneRecordCodecException(PhoneRecordError.TooLarge);
        return buffer.WrittenSpan.ToArray();
    }

    // ------------------------------------------------------------------
    // Requirements
    // ------------------------------------------------------------------

    private static void Require(bool condition, PhoneRecordError error = PhoneRecordError.Malformed)
    {
        // This is the encode-side guard: failures leave the codec as PhoneRecordCodecException.
        // Check is the decode-side twin that throws Refusal, which Decode catches.
        if (!condition) throw new PhoneRecordCodecException(error);
    }

    /// <summary>
    /// RequireDevices and CheckDevices share DevicesProblem and differ only in the exception.
    /// Encoding throws PhoneRecordCodecException to the caller; decoding throws Refusal, which
    /// Decode turns into a failed result.
    /// </summary>
    private static void RequireDevices(IReadOnlyList<DeviceRecord> devices)
    {
        PhoneRecordError problem = DevicesProblem(devices);
        if (problem is not PhoneRecordError.None) throw new PhoneRecordCodecException(problem);
    }

    private static void CheckDevices(IReadOnlyList<DeviceRecord> devices)
    {
        PhoneRecordError problem = DevicesProblem(devices);
        if (problem is not PhoneRecordError.None) throw new Refusal(problem);
    }

    /// <summary>
    /// Returns TooMany before looking at entries. Otherwise the first bad device gives Malformed,
    /// and a repeated deviceID gives Duplicate; IDs are compared ordinally, so case matters. An
    /// empty list is valid.
    /// </summary>
    private static PhoneRecordError DevicesProblem(IReadOnlyList<DeviceRecord> devices)
    {
        if (devices.Count > MaxDevices) return PhoneRecordError.TooMany;
        HashSet<string> ids = new(StringComparer.Ordinal);
        foreach (DeviceRecord device in devices)
        {
            if (device is null ||
                !IsIdentifier(device.DeviceID) ||
                !IsName(device.Name) ||
                !IsLowerHex64(device.VerifierHex))
                return PhoneRecordError.Malformed;
            if (!ids.Add(device.DeviceID)) return PhoneRecordError.Duplicate;
        }
        return PhoneRecordError.None;
    }

    /// <summary>
    /// Checks run in a fixed order, and an intent with several problems reports the first. The
    /// order is basic shape (Malformed), then the resource's error, then the effect's error, then
    /// KindMismatch. Enum.IsDefined rejects statuses cast from out-of-range integers.
    /// </summary>
    private static void RequireIntent(RecoveryIntent intent)
    {
        Require(intent is not null &&
                IsIdentifier(intent.Id) &&
                intent.Operation is not null &&
                IsIdentifier(intent.Operation.DeviceID) &&
                IsIdentifier(intent.Operation.Epoch) &&
                IsIdentifier(intent.Operation.CommandID) &&
                IsNote(intent.Note) &&
                Enum.IsDefined(intent.Status));
        PhoneRecordError resourceProblem = ResourceProblem(intent.Resource);
        Require(resourceProblem is PhoneRecordError.None, resourceProblem);
        PhoneRecordError effectProblem = EffectProblem(intent.Effect);
        Require(effectProblem is PhoneRecordError.None, effectProblem);
        Require(intent.Resource.Kind == intent.Effect.Kind, PhoneRecordError.KindMismatch);
    }

    /// <summary>
    /// Every ownership part is optional. Each part that is present must pass the same test the
    /// decoder applies, and a latched value must be a defined LatchReason.
    /// </summary>
    private static void RequireOwnership(RuneOwnership ownership)
    {
        Require(ownership is not null &&
                (ownership.PageName is null || IsName(ownership.PageName)) &&
                (ownership.LastConfirmedContent is null || IsSpec(ownership.LastConfirmedContent)) &&
                (ownership.Evidence is null || IsSpec(ownership.Evidence)) &&
                (ownership.Latched is null || Enum.IsDefined(ownership.Latched.Value)));
    }

    private static void RequireJournal(PhoneJournalRecord journal)
    {
        PhoneRecordError problem = JournalProblem(journal);
        if (problem is not PhoneRecordError.None) throw new PhoneRecordCodecException(problem);
    }

    private static void RequirePresetAcks(IReadOnlyList<PresetAckRecord> acks)
    {
        PhoneRecordError problem = PresetAcksProblem(acks);
        if (problem is not PhoneRecordError.None) throw new PhoneRecordCodecException(problem);
    }

    /// <summary>
    /// Shared by encode and decode in the same way as DevicesProblem. An empty list is valid, and
    /// the first problem found is returned.
    /// </summary>
    private static PhoneRecordError PresetAcksProblem(IReadOnlyList<PresetAckRecord> acks)
    {
        if (acks.Count > MaxPresetAcks) return PhoneRecordError.TooMany;
        // Keyed by deviceID: duplicates are refused exactly as they are in devices.
        HashSet<string> ids = new(StringComparer.Ordinal);
        foreach (PresetAckRecord ack in acks)
        {
            if (ack is null ||
                !IsIdentifier(ack.DeviceID) ||
                ack.Revision < 0 ||
                !IsLowerHex64(ack.Digest))
                return PhoneRecordError.Malformed;
            if (!ids.Add(ack.DeviceID)) return PhoneRecordError.Duplicate;
        }
        return PhoneRecordError.None;
    }

    // ------------------------------------------------------------------
    // HostInfo validity
    // ------------------------------------------------------------------

    private static bool IsValidHostInfo(HostInfo info)
    {
        // The host ID must pass ProtocolBytes' identifier test with the account-key minimum. It
        // must also be canonical base64url, decoding and re-encoding to exactly the stored text.
        if (!ProtocolBytes.IsIdentifier(info.HostID, MinAccountKeyBytes)) return false;
        byte[]? hostID = ProtocolBytes.FromBase64Url(info.HostID);
        if (hostID is null || ProtocolBytes.Base64Url(hostID) != info.HostID) return false;

        // A null salt short-circuits to null and fails. Otherwise the salt must decode to exactly
        // 32 bytes and re-encode to the same text.
        byte[]? salt = info.AccountSalt is null ? null : ProtocolBytes.FromBase64Url(info.AccountSalt);
        return salt is not null && salt.Length == HostSaltBytes &&
               ProtocolBytes.Base64Url(salt) == info.AccountSalt;
    }

    /// <summary>
    /// Arms are tried top to bottom: null first, then the account-key check for every kind, then
    /// the per-kind identifier checks, then the list of known kinds, which pass. Any other
    /// ResourceKey subtype is UnknownKind, unless its account key has already failed, which reports
    /// Malformed.
    /// </summary>
    private static PhoneRecordError ResourceProblem(ResourceKey resource) => resource switch
    {
        null => PhoneRecordError.Malformed,
        _ when !IsAccountKey(resource.AccountKey) => PhoneRecordError.Malformed,
        ResourceKey.DraftAction d when !IsIdentifier(d.ClientGeneration) => PhoneRecordError.Malformed,
        ResourceKey.ReadyCheck c when !IsIdentifier(c.ClientGeneration) ||
                                      !IsIdentifier(c.LifecycleID) => PhoneRecordError.Malformed,
        ResourceKey.DraftAction or ResourceKey.Spells or ResourceKey.Runes or ResourceKey.ReadyCheck =>
            PhoneRecordError.None,
        _ => PhoneRecordError.UnknownKind,
    };

    /// <summary>
    /// Guarded arms catch bad values of known effects, the unguarded list passes the rest, and
    /// anything else is UnknownKind. For example, Spells(4, 4) passes both positivity tests but
    /// fails Spell1ID == Spell2ID, giving Malformed. AcceptReadyCheck with a null GameID passes,
    /// while a GameID of 0 fails.
    /// </summary>
    private static PhoneRecordError EffectProblem(IntendedEffect effect) => effect switch
    {
        null => PhoneRecordError.Malformed,
        IntendedEffect.CommitAction c when c.ChampionID <= 0 => PhoneRecordError.Malformed,
        IntendedEffect.Spells s when s.Spell1ID <= 0 ||
                                     s.Spell2ID <= 0 ||
                                     s.Spell1ID == s.Spell2ID => PhoneRecordError.Malformed,
        IntendedEffect.RuneCreate c when !IsName(c.Name) || !IsSpec(c.Content) => PhoneRecordError.Malformed,
        IntendedEffect.RuneUpdate u when !IsName(u.Name) || !IsSpec(u.Content) ||
                                         !IsSpec(u.PriorContent) => PhoneRecordError.Malformed,
        IntendedEffect.AcceptReadyCheck a when a.GameID is not null && a.GameID <= 0 =>
            PhoneRecordError.Malformed,
        IntendedEffect.CommitAction or IntendedEffect.Spells or IntendedEffect.RuneCreate
            or IntendedEffect.RuneUpdate or IntendedEffect.AcceptReadyCheck => PhoneRecordError.None,
        _ => PhoneRecordError.UnknownKind,
    };

    /// <summary>
    /// A spec passes when it and its perk list are non-null and the list holds at most MaxPerks
    /// entries. ReadSpec applies the same cap when decoding through Items.
    /// </summary>
    private static bool IsSpec(RunePageSpec spec)
    {
        // The page's own bound: at most MaxPerks perks.
        return spec is not null &&
               spec.PerkIDs is not null &&
                !(spec.PerkIDs.Count > MaxPerks);
    }

    // ------------------------------------------------------------------
    // Serialization
    // ------------------------------------------------------------------

    private static void WriteResource(Utf8JsonWriter w, ResourceKey resource)
    {
        // Each kind writes its kind tag first, then exactly the members that ReadResource's
        // matching branch requires. The default branch throws UnknownKind before the object is
        // closed, which aborts the whole encode.
        w.WriteStartObject();
        switch (resource)
        {
            case ResourceKey.DraftAction d:
                w.WriteString("kind", "draftAction");
                w.WriteString("accountKey", d.AccountKey);
                w.WriteString("clientGeneration", d.ClientGeneration);
                // gameID and actionID are written as plain numbers, and Long reads them back as
                // any integer literal that fits a long.
                w.WriteNumber("gameID", d.GameID);
                w.WriteNumber("actionID", d.ActionID);
                break;
            case ResourceKey.Spells s:
                w.WriteString("kind", "spells");
                w.WriteString("accountKey", s.AccountKey);
                break;
            case ResourceKey.Runes r:
                w.WriteString("kind", "runes");
                w.WriteString("accountKey", r.AccountKey);
                break;
            case ResourceKey.ReadyCheck c:
                w.WriteString("kind", "readyCheck");
                w.WriteString("accountKey", c.AccountKey);
                w.WriteString("clientGeneration", c.ClientGeneration);
                w.WriteString("lifecycleID", c.LifecycleID);
                break;
            default:
                throw new PhoneRecordCodecException(PhoneRecordError.UnknownKind);
        }
        w.WriteEndObject();
    }

    /// <summary>
    /// Kind tags here match ReadEffect's switch, and rune effects nest full specs through
    /// WriteSpec.
    /// </summary>
    private static void WriteEffect(Utf8JsonWriter w, IntendedEffect effect)
    {
        w.WriteStartObject();
        switch (effect)
        {
            case IntendedEffect.CommitAction c:
                w.WriteString("kind", "commitAction");
                w.WriteNumber("championID", c.ChampionID);
                break;
            case IntendedEffect.Spells s:
                w.WriteString("kind", "spells");
                w.WriteNumber("spell1ID", s.Spell1ID);
                w.WriteNumber("spell2ID", s.Spell2ID);
                break;
            case IntendedEffect.RuneCreate c:
                w.WriteString("kind", "runeCreate");
                w.WriteString("name", c.Name);
                w.WritePropertyName("content");
                WriteSpec(w, c.Content);
                break;
            case IntendedEffect.RuneUpdate u:
                w.WriteString("kind", "runeUpdate");
                w.WriteNumber("pageID", u.PageID);
                w.WriteString("name", u.Name);
                w.WritePropertyName("content");
                WriteSpec(w, u.Content);
                w.WritePropertyName("priorContent");
                WriteSpec(w, u.PriorContent);
                break;
            case IntendedEffect.AcceptReadyCheck a:
                w.WriteString("kind", "acceptReadyCheck");
                // gameID is always present: a missing value is written as explicit null.
                // ReadEffect lists gameID as required and maps JSON null back to null.
                if (a.GameID is { } gameId) w.WriteNumber("gameID", gameId);
                else w.WriteNull("gameID");
                break;
            default:
                throw new PhoneRecordCodecException(PhoneRecordError.UnknownKind);
        }
        w.WriteEndObject();
    }

    /// <summary>
    /// Perk IDs are written in list order. Before writing, IsSpec establishes a non-null spec and
    /// perk list through RequireIntent, RequireOwnership or JournalProblem.
    /// </summary>
    private static void WriteSpec(Utf8JsonWriter w, RunePageSpec spec)
    {
        w.WriteStartObject();
        w.WriteNumber("primaryStyleID", spec.PrimaryStyleID);
        w.WriteNumber("subStyleID", spec.SubStyleID);
        w.WriteStartArray("perkIDs");
        foreach (long perk in spec.PerkIDs) w.WriteNumberValue(perk);
        w.WriteEndArray();
        w.WriteEndObject();
    }

    /// <summary>
    /// The "O" format keeps the offset and full tick precision, and Date parses only that exact
    /// format, so a value written here reads back equal.
    /// </summary>
    private static void WriteDate(Utf8JsonWriter w, string name, DateTimeOffset value) =>
        w.WriteString(name, value.ToString("O", CultureInfo.InvariantCulture));

    /// <summary>
    /// The optional writers omit the member entirely when the value is null, matching the optional
    /// member list in DecodeLedger.
    /// </summary>
    private static void WriteOptionalLong(Utf8JsonWriter w, string name, long? value)
    {
        if (value is { } v) w.WriteNumber(name, v);
    }

    private static void WriteOptionalString(Utf8JsonWriter w, string name, string? value)
    {
        if (value is not null) w.WriteString(name, value);
    }

    private static void WriteOptionalSpec(Utf8JsonWriter w, string name, RunePageSpec? spec)
    {
        if (spec is not null) { w.WritePropertyName(name); WriteSpec(w, spec); }
    }

    // ------------------------------------------------------------------
    // Parsing
    // ------------------------------------------------------------------

    /// <summary>Parses one record file: size, schema and record name first, then exactly the
    /// record's fields.</summary>
    private static PhoneRecordResult<T?> Decode<T>(
        ReadOnlySpan<byte> data,
        string record,
        int maxBytes,
        string[] required,
        Func<Dictionary<string, JsonElement>, T?> body,
        string[]? optional = null) where T : class
    {
        // Size is checked before parsing, so an oversized file is never parsed; an empty span is
        // Malformed.
        if (data.Length > maxBytes) return PhoneRecordResult<T?>.Fail(PhoneRecordError.TooLarge);
        if (data.IsEmpty) return PhoneRecordResult<T?>.Fail(PhoneRecordError.Malformed);

        JsonDocument document;
        try
        {
            // The span is copied because this Parse overload takes memory rather than a span.
            // Parse errors, including comments, trailing commas and nesting deeper than MaxDepth,
            // become Malformed.
            document = JsonDocument.Parse(data.ToArray(), DocumentOptions);
        }
        catch (JsonException)
        {
            return PhoneRecordResult<T?>.Fail(PhoneRecordError.Malformed);
        }

        // The document is disposed on every path out. Only strings, numbers and domain objects
        // built from its elements leave the body.
        using (document)
        {
            try
            {
                JsonElement root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object) return PhoneRecordResult<T?>.Fail(PhoneRecordError.Malformed);

                // The first pass allows other members, so schema and record are judged before the
                // field set. A file from another schema or record is reported as
                // UnsupportedVersion or WrongRecord rather than Malformed. A missing schema or
                // record member is still Malformed.
                Dictionary<string, JsonElement> f = Fields(root, new[] { "schema", "record" }, allowOthers: true);
                long schema;
                // schema must be a JSON number that fits a long. The string "1" is Malformed,
                // while the number 2 is UnsupportedVersion.
                if (f["schema"].ValueKind != JsonValueKind.Number || !f["schema"].TryGetInt64(out schema))
                    return PhoneRecordResult<T?>.Fail(PhoneRecordError.Malformed);
                if (schema != SchemaVersion) return PhoneRecordResult<T?>.Fail(PhoneRecordError.UnsupportedVersion);
                if (Text(f["record"]) != record) return PhoneRecordResult<T?>.Fail(PhoneRecordError.WrongRecord);

                // The second pass is strict: only schema, record, the required members and any
                // listed optional ones. Any other member, a missing required one or a repeated
                // name refuses the file.
                Dictionary<string, JsonElement> fields = Fields(root, ["schema", "record", .. required], optional);
                return PhoneRecordResult<T?>.Ok(body(fields));
            }
            catch (Refusal refusal)
            {
                // The Refusal carries the specific error chosen by body code, such as Duplicate,
                // TooMany or UnknownKind.
                return PhoneRecordResult<T?>.Fail(refusal.Error);
            }
            catch (Exception exception) when (exception is InvalidOperationException or FormatException
                or OverflowException or ArgumentException or KeyNotFoundException)
            {
                // Other exceptions from the helpers and domain constructors are reported as
                // Malformed. Examples are KeyNotFoundException when ReadResource finds no kind
                // member and InvalidOperationException from a JsonElement accessor. Exception
                // types not listed here propagate.
                return PhoneRecordResult<T?>.Fail(PhoneRecordError.Malformed);
            }
        }
    }

    /// <summary>Every member exactly once with a known name; nothing else.</summary>
    private static Dictionary<string, JsonElement> Fields(
        JsonElement element,
        string[] required,
        string[]? optional = null)
        => Fields(element, required, optional, allowOthers: false);

    private static Dictionary<string, JsonElement> Fields(
        JsonElement element,
        string[] required,
        bool allowOthers)
        => Fields(element, required, null, allowOthers);

    /// <summary>
    /// Fails on a non-object, on a member name that appears twice, on an unknown member unless
    /// allowOthers is set, and on a missing required member. The parsed document keeps duplicate
    /// names, so this is where they are caught. Names compare ordinally, and the returned
    /// dictionary holds every member seen, including optional ones.
    /// </summary>
    private static Dictionary<string, JsonElement> Fields(
        JsonElement element,
        string[] required,
        string[]? optional,
        bool allowOthers)
    {
        if (element.ValueKind != JsonValueKind.Object) throw new Refusal(PhoneRecordError.Malformed);

        // Every member is checked against `required` and `optional` below, so nothing
        // unexpected survives.
        Dictionary<string, JsonElement> seen = new(StringComparer.Ordinal);
        foreach (JsonProperty property in element.EnumerateObject())
        {
            if (!seen.TryAdd(property.Name, property.Value)) throw new Refusal(PhoneRecordError.Malformed);
            if (!allowOthers && !required.Contains(property.Name))
            {
                bool isOptional = optional is not null && optional.Contains(property.Name);
                if (!isOptional) throw new Refusal(PhoneRecordError.Malformed);
            }
        }
        foreach (string name in required)
        {
            if (!seen.ContainsKey(name)) throw new Refusal(PhoneRecordError.Malformed);
        }
        return seen;
    }

    /// <summary>
    /// The length is checked before enumeration, so an oversized array fails with TooMany before
    /// its elements are read. A non-array is Malformed.
    /// </summary>
    private static List<JsonElement> Items(JsonElement element, int max)
    {
        if (element.ValueKind != JsonValueKind.Array) throw new Refusal(PhoneRecordError.Malformed);
        if (element.GetArrayLength() > max) throw new Refusal(PhoneRecordError.TooMany);
        return element.EnumerateArray().ToList();
    }

    /// <summary>
    /// Only JSON strings are accepted, so numbers, booleans and null fail with Malformed instead of
    /// being converted.
    /// </summary>
    private static string Text(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.String) throw new Refusal(PhoneRecordError.Malformed);

        string? text = element.GetString();
        if (text is null) throw new Refusal(PhoneRecordError.Malformed);

        // No unpaired surrogates reach the validators downstream.
        if (!IsWellFormed(text)) throw new Refusal(PhoneRecordError.Malformed);

        return text;
    }

    /// <summary>
    /// The typed string readers share one pattern: Text first, then the matching Is* validator
    /// through Check. A wrong JSON type and a bad value both give Malformed.
    /// </summary>
    private static string Identifier(JsonElement element)
    {
        string text = Text(element);
        Check(IsIdentifier(text));
        return text;
    }

    private static string AccountKey(JsonElement element)
    {
        string text = Text(element);
        Check(IsAccountKey(text));
        return text;
    }

    private static string Name(JsonElement element)
    {
        string text = Text(element);
        Check(IsName(text));
        return text;
    }

    private static string Note(JsonElement element)
    {
        string text = Text(element);
        Check(IsNote(text));
        return text;
    }

    private static long Long(JsonElement element)
    {
        // No decimals and no fractions: "1.0", "1e2" and "0.5" are not exact integer bytes.
        if (element.ValueKind != JsonValueKind.Number || !IsIntegerLiteral(element) ||
            !element.TryGetInt64(out long value))
            throw new Refusal(PhoneRecordError.Malformed);
        return value;
    }

    /// <summary>
    /// Uses the same literal check as Long, so a literal such as -5 passes IsIntegerLiteral but
    /// fails TryGetUInt64 and is Malformed.
    /// </summary>
    private static ulong UInt(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Number || !IsIntegerLiteral(element) ||
            !element.TryGetUInt64(out ulong value))
            throw new Refusal(PhoneRecordError.Malformed);
        return value;
    }

    /// <summary>
    /// Inspects the raw token text. Only digits and '-' are allowed, which excludes '.', 'e', 'E'
    /// and '+'. The 21-character bound is checked first, and TryGetInt64 or TryGetUInt64 then
    /// rejects values that do not fit.
    /// </summary>
    private static bool IsIntegerLiteral(JsonElement element)
    {
        string raw = element.GetRawText();
        return raw.Length is > 0 and <= 21 && raw.All(c => c is (>= '0' and <= '9') or '-');
    }

    /// <summary>
    /// An absent member gives null; a member present as JSON null fails in Long as Malformed.
    /// </summary>
    private static long? OptionalLong(Dictionary<string, JsonElement> fields, string name) =>
        fields.TryGetValue(name, out JsonElement value) ? Long(value) : null;

    /// <summary>
    /// Text longer than 40 characters is refused before parsing. The exact "O" pattern rejects
    /// other date spellings, such as a date with no time part.
    /// </summary>
    private static DateTimeOffset Date(JsonElement element)
    {
        string text = Text(element);
        if (text.Length > 40 || !DateTimeOffset.TryParseExact(text, "O",
                CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTimeOffset value))
            throw new Refusal(PhoneRecordError.Malformed);
        return value;
    }

    private static void Check(bool condition, PhoneRecordError error = PhoneRecordError.Malformed)
    {
        if (!condition) throw new Refusal(error);
    }

    /// <summary>A decoding refusal carrying the record error it reports.</summary>
    private sealed class Refusal : Exception
    {
        /// <summary>
        /// Decode catches every Refusal thrown during decoding and returns its Error as a failed
        /// result.
        /// </summary>
        public Refusal(PhoneRecordError error) => Error = error;

        public PhoneRecordError Error { get; }
    }

    /// <summary>
    /// Makes two passes over the object. A lenient pass reads only kind; a missing kind raises
    /// KeyNotFoundException, which Decode reports as Malformed. A strict pass for that kind then
    /// requires exactly the members WriteResource writes. An unrecognized kind is UnknownKind.
    /// </summary>
    private static ResourceKey ReadResource(JsonElement element)
    {
        string kind = Text(Fields(element, Array.Empty<string>(), allowOthers: true)["kind"]);
        switch (kind)
        {
            case "draftAction":
            {
                Dictionary<string, JsonElement> f = Fields(element,
                    new[] { "kind", "accountKey", "clientGeneration", "gameID", "actionID" });
                return new ResourceKey.DraftAction(
                    AccountKey(f["accountKey"]),
                    Identifier(f["clientGeneration"]),
                    Long(f["gameID"]),
                    Long(f["actionID"]));
            }
            case "spells":
            {
                Dictionary<string, JsonElement> f = Fields(element, new[] { "kind", "accountKey" });
                return new ResourceKey.Spells(AccountKey(f["accountKey"]));
            }
            case "runes":
            {
                Dictionary<string, JsonElement> f = Fields(element, new[] { "kind", "accountKey" });
                return new ResourceKey.Runes(AccountKey(f["accountKey"]));
            }
            case "readyCheck":
            {
                Dictionary<string, JsonElement> f = Fields(element,
                    new[] { "kind", "accountKey", "clientGeneration", "lifecycleID" });
                return new ResourceKey.ReadyCheck(
                    AccountKey(f["accountKey"]),
                    Identifier(f["clientGeneration"]),
                    Identifier(f["lifecycleID"]));
            }
            default:
                throw new Refusal(PhoneRecordError.UnknownKind);
        }
    }

    /// <summary>
    /// Uses the same two-pass pattern as ReadResource. Value rules such as positive IDs are left to
    /// EffectProblem, which DecodeLedger and JournalProblem apply afterwards.
    /// </summary>
    private static IntendedEffect ReadEffect(JsonElement element)
    {
        string kind = Text(Fields(element, Array.Empty<string>(), allowOthers: true)["kind"]);
        switch (kind)
        {
            case "commitAction":
            {
                Dictionary<string, JsonElement> f = Fields(element, new[] { "kind", "championID" });
                return new IntendedEffect.CommitAction(Long(f["championID"]));
            }
            case "spells":
            {
                Dictionary<string, JsonElement> f = Fields(element, new[] { "kind", "spell1ID", "spell2ID" });
                return new IntendedEffect.Spells(Long(f["spell1ID"]), Long(f["spell2ID"]));
            }
            case "runeCreate":
            {
                Dictionary<string, JsonElement> f = Fields(element, new[] { "kind", "name", "content" });
                return new IntendedEffect.RuneCreate(Name(f["name"]), ReadSpec(f["content"]));
            }
            case "runeUpdate":
            {
                Dictionary<string, JsonElement> f = Fields(element,
                    new[] { "kind", "pageID", "name", "content", "priorContent" });
                return new IntendedEffect.RuneUpdate(
                    Long(f["pageID"]), Name(f["name"]), ReadSpec(f["content"]), ReadSpec(f["priorContent"]));
            }
            case "acceptReadyCheck":
            {
                Dictionary<string, JsonElement> f = Fields(element, new[] { "kind", "gameID" });
                return new IntendedEffect.AcceptReadyCheck(
                    f["gameID"].ValueKind == JsonValueKind.Null ? null : Long(f["gameID"]));
            }
            default:
                throw new Refusal(PhoneRecordError.UnknownKind);
        }
    }

    /// <summary>
    /// Perk IDs are capped at MaxPerks before conversion, and each must be an integer literal. The
    /// array is wrapped in ProtocolList in file order.
    /// </summary>
    private static RunePageSpec ReadSpec(JsonElement element)
    {
        Dictionary<string, JsonElement> f = Fields(element, new[] { "primaryStyleID", "subStyleID", "perkIDs" });
        long[] perks = Items(f["perkIDs"], MaxPerks).Select(Long).ToArray();
        return new RunePageSpec(Long(f["primaryStyleID"]), Long(f["subStyleID"]), new ProtocolList<long>(perks));
    }

    /// <summary>
    /// The name tables come in encode/decode pairs. The encode side throws
    /// PhoneRecordCodecException and the decode side throws Refusal, both with UnknownKind. A value
    /// must appear in both tables to round-trip.
    /// </summary>
    private static string StatusName(RecoveryIntentStatus status) => status switch
    {
        RecoveryIntentStatus.Reserved => "reserved",
        RecoveryIntentStatus.Unknown => "unknown",
        _ => throw new PhoneRecordCodecException(PhoneRecordError.UnknownKind),
    };

    private static RecoveryIntentStatus ParseStatus(string text) => text switch
    {
        "reserved" => RecoveryIntentStatus.Reserved,
        "unknown" => RecoveryIntentStatus.Unknown,
        _ => throw new Refusal(PhoneRecordError.UnknownKind),
    };

    private static string LatchName(LatchReason reason) => reason switch
    {
        LatchReason.ChangedOutsideApp => "changedOutsideApp",
        LatchReason.PostWriteMismatch => "postWriteMismatch",
        LatchReason.AmbiguousRecovery => "ambiguousRecovery",
        LatchReason.ManualResolution => "manualResolution",
        _ => throw new PhoneRecordCodecException(PhoneRecordError.UnknownKind),
    };

    private static LatchReason ParseLatch(string text) => text switch
    {
        "changedOutsideApp" => LatchReason.ChangedOutsideApp,
        "postWriteMismatch" => LatchReason.PostWriteMismatch,
        "ambiguousRecovery" => LatchReason.AmbiguousRecovery,
        "manualResolution" => LatchReason.ManualResolution,
        _ => throw new Refusal(PhoneRecordError.UnknownKind),
    };

    /// <summary>
    /// Preferences are stored by these names rather than by enum values, so the stored text does
    /// not depend on CommandKind's numeric values.
    /// </summary>
    private static string CommandKindName(CommandKind kind) => kind switch
    {
        CommandKind.CommitAction => "commitAction",
        CommandKind.SetSpells => "setSpells",
        CommandKind.ApplyRunes => "applyRunes",
        CommandKind.AcceptReadyCheck => "acceptReadyCheck",
        CommandKind.DeclareChampion => "declareChampion",
        _ => throw new PhoneRecordCodecException(PhoneRecordError.UnknownKind),
    };

    private static CommandKind ParseCommandKind(string text) => text switch
    {
        "commitAction" => CommandKind.CommitAction,
        "setSpells" => CommandKind.SetSpells,
        "applyRunes" => CommandKind.ApplyRunes,
        "acceptReadyCheck" => CommandKind.AcceptReadyCheck,
        "declareChampion" => CommandKind.DeclareChampion,
        _ => throw new Refusal(PhoneRecordError.UnknownKind),
    };

    /// <summary>Strict encoder used to detect unpaired surrogates: a string it cannot encode is
    /// not a well-formed record value.</summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, throwOnInvalidBytes: true);

    /// <summary>
    /// Counting bytes is enough: with throwOnInvalidBytes set, the strict encoder throws
    /// EncoderFallbackException on an unpaired surrogate, and no bytes are produced.
    /// </summary>
    private static bool IsWellFormed(string text)
    {
        try
        {
            StrictUtf8.GetByteCount(text);
            return true;
        }
        catch (EncoderFallbackException)
        {
            return false;
        }
    }

    /// <summary>
    /// Parsing accepts strict JSON only: comments and trailing commas fail, and nesting beyond
    /// MaxDepth makes Parse throw JsonException, which Decode reports as Malformed.
    /// </summary>
    private static readonly System.Text.Json.JsonDocumentOptions DocumentOptions = new()
    {
        AllowTrailingCommas = false,
        CommentHandling = System.Text.Json.JsonCommentHandling.Disallow,
        MaxDepth = MaxDepth,
    };

    /// <summary>
    /// Output is compact with structural validation on. The writer uses the same depth limit that
    /// Decode enforces when reading.
    /// </summary>
    private static readonly JsonWriterOptions WriterOptions = new()
    {
        Indented = false,
        SkipValidation = false,
        MaxDepth = MaxDepth,
    };
}
