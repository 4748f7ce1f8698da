/*
 * Applies a rune recommendation to exactly one client rune page owned by this writer, and never
 * edits or deletes the account's other pages. PreviewAsync runs the same checks as ApplyCoreAsync
 * without writing anything and issues a ticket recording either Create or Update intent.
 * ApplyAsync must consume that ticket and re-derives the same decision from fresh page, inventory
 * and store reads. Creation is made crash-recoverable by a persisted pending record (a unique
 * token name plus baseline page ids): the record is written before the POST, the owned id after
 * it, the managed name via PUT, and only then is the record cleared. Every failure surfaces as a
 * private Stop exception, which the two public entry points translate into Refused or Failed
 * results.
 */
namespace SelroTro.Domain.PublicActions;

using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using SelroTro.Domain.Availability;

/// <summary>The managed single-owner rune-page writer.</summary>
/// <remarks>
/// One page is named exactly "LorleNia" and its id persists outside
/// the client; the account's other pages are never modified or removed. A
/// crash between a create and its persisted id leaves a unique
/// "LorleNia Pending {uuid}" page whose list delta finalizes the name.
/// </remarks>
public sealed partial class LcuRuneWriter
{
    /// The single managed page's name; records without it are never touched.
    public const string PageName = "LorleNia";

    /// Prefix of a potential create awaiting name finalization (unique per attempt).
    internal const string PendingPrefix = "LorleNia Pending ";

    /// The LCU page endpoints this writer changes.
    public const string PagesPath = "/lol-perks/v1/pages";
    /// <summary>
    /// The PUT to this path sends the bare page id as its body, not a JSON object, and
    /// ReadBackAsync expects a GET here to return the selected page in full.
    /// </summary>
    public const string CurrentPagePath = "/lol-perks/v1/currentpage";

    /// <summary>
    /// Strict app-availability probe; StrictGrantAsync turns anything but StrictAvailable,
    /// including a thrown exception, into a refusal.
    /// </summary>
    private readonly Func<CancellationToken, Task<AppAvailability.StrictStatus>> _availability;
    private readonly IRuneLcuTransport _transport;
    /// <summary>
    /// Per-account (puuid) persistence of the owned page id, the pending creation record and the
    /// update-consent flag; each Set call reports success as a bool, which most callers turn into a
    /// failure when false.
    /// </summary>
    private readonly IRunePageOwnershipStore _store;
    /// <summary>
    /// Clock read by Grant to bound how long one availability check authorizes an effect.
    /// </summary>
    private readonly Func<DateTimeOffset> _now;
    /// <summary>
    /// Tickets issued by the preview and consumed once by an apply; a ticket carries the puuid and
    /// the intent that the preview chose.
    /// </summary>
    private readonly RuneApplyTickets _tickets = new();

    public LcuRuneWriter(
        Func<CancellationToken, Task<AppAvailability.StrictStatus>> availabilityCheck,
        IRuneLcuTransport transport,
        IRunePageOwnershipStore store,
        Func<DateTimeOffset>? now = null)
    {
        _availability = availabilityCheck;
        _transport = transport;
        _store = store;
        // UTC wall clock unless a test clock is injected.
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Never lets a Stop escape: a Stop carrying a Failure becomes Failed, otherwise Refused with
    /// its reason, and any cancellation is reported as DraftChanged.
    /// </summary>
    public async Task<RuneApplyPreview> PreviewAsync(
        bool modeConfirmed,
        CancellationToken ct = default)
    {
        try { return await PlannedActionAsync(modeConfirmed, ct).ConfigureAwait(false); }
        catch (Stop stop) { return stop.Failure is { } failure ? new RuneApplyPreview.Failed(failure) : new RuneApplyPreview.Refused(stop.Reason!.Value); }
        catch (OperationCanceledException) { return new RuneApplyPreview.Refused(RuneRefusalReason.DraftChanged); }
    }

    /// <summary>
    /// Decides Create or Update with the same branch order as ApplyCoreAsync, but performs no store
    /// writes and sends no mutation; its only side effect is issuing a ticket.
    /// </summary>
    private async Task<RuneApplyPreview> PlannedActionAsync(
        bool modeConfirmed,
        CancellationToken ct)
    {
        if (!modeConfirmed) throw new Stop(RuneRefusalReason.ModeUnconfirmed);
        await StrictGrantAsync(ct).ConfigureAwait(false);
        await DiscoverAsync(ct).ConfigureAwait(false);
        var puuid = await PuuidAsync(ct).ConfigureAwait(false);
        var pages = await PagesAsync(ct).ConfigureAwait(false);
        // Two pages carrying the managed name cannot be told apart, so nothing is chosen.
        if (pages.Count(p => p.Name == PageName) > 1) throw new Stop(RuneRefusalReason.AmbiguousOwnedPage);
        var owned = _store.GetOwnedPageId(puuid);
        var pending = _store.GetPendingCreation(puuid);
        // An unfinished creation from an earlier run takes precedence over the stored owned id.
        if (pending is not null)
        {
            // The earlier creation already got its owned id and managed name, so only the pending
            // record remains to clear, which counts as an update.
            if (FinalizedPendingId(pending, owned, pages) is not null)
                return new RuneApplyPreview.Update(_tickets.Issue(puuid, RuneApplyIntent.Update));
            // The result is discarded; this only proves that exactly one editable token-named page
            // exists, otherwise it throws CreationOutcomeUnknown or PageNotEditable. Apply then
            // adopts that page along the create path.
            Reconcile(pending, pages);
            return new RuneApplyPreview.Create(_tickets.Issue(puuid, RuneApplyIntent.Create));
        }
        // The stored id only counts if that page still carries the managed name; a renamed page is
        // treated as no longer owned.
        if (owned is { } ownedId &&
            pages.FirstOrDefault(p => p.Id == ownedId && p.Name == PageName) is { } page)
        {
            if (!page.IsEditable || page.IsTemporary || !page.IsValid) throw new Stop(RuneRefusalReason.PageNotEditable);
            return new RuneApplyPreview.Update(_tickets.Issue(puuid, RuneApplyIntent.Update));
        }
        // The managed name exists on a page whose id is not the stored one, so adopting it could
        // overwrite a page this writer never created.
        if (pages.Any(p => p.Name == PageName)) throw new Stop(RuneRefusalReason.AmbiguousOwnedPage);
        // Inventory is read only on the create path, because an update needs no free slot.
        var inv = await InventoryAsync(ct).ConfigureAwait(false);
        if (!inv.Unlocked) throw new Stop(RuneRefusalReason.CustomPagesLocked);
        if (!inv.CanAdd) throw new Stop(RuneRefusalReason.CapFullNoOwnedPage);
        return new RuneApplyPreview.Create(_tickets.Issue(puuid, RuneApplyIntent.Create));
    }

    /// <summary>
    /// Same Stop and cancellation mapping as PreviewAsync, applied to the apply result.
    /// </summary>
    public async Task<RuneApplyOutcome> ApplyAsync(
        RuneRecommendation recommendation,
        bool modeConfirmed,
        RuneApplyTicket ticket,
        ContextValidity contextIsValid,
        CancellationToken ct = default)
    {
        try { return await ApplyCoreAsync(recommendation, modeConfirmed, ticket, contextIsValid, ct).ConfigureAwait(false); }
        catch (Stop stop) { return stop.Failure is { } failure ? new RuneApplyOutcome.Failed(failure) : new RuneApplyOutcome.Refused(stop.Reason!.Value); }
        catch (OperationCanceledException) { return new RuneApplyOutcome.Refused(RuneRefusalReason.DraftChanged); }
    }

    /// <summary>
    /// Every read and check happens before any write, so a refusal up to the ticket check leaves
    /// the client and the store untouched. Writes then follow a fixed order: store state, then
    /// POST, then owned id, then rename PUT, then clearing pending, then current-page PUT, then
    /// read-back, then consent.
    /// </summary>
    private async Task<RuneApplyOutcome> ApplyCoreAsync(
        RuneRecommendation recommendation,
        bool modeConfirmed,
        RuneApplyTicket ticket,
        ContextValidity contextIsValid,
        CancellationToken ct)
    {
        if (!modeConfirmed) throw new Stop(RuneRefusalReason.ModeUnconfirmed);
        await StrictGrantAsync(ct).ConfigureAwait(false);
        if (!recommendation.HasValidShape()) throw new Stop(RuneRefusalReason.MalformedRecommendation);
        await DiscoverAsync(ct).ConfigureAwait(false);
        var puuid = await PuuidAsync(ct).ConfigureAwait(false);
        // The recommendation is resolved into concrete style and perk ids before any page is
        // touched.
        var selection = await SelectionAsync(recommendation, ct).ConfigureAwait(false);
        var pages = await PagesAsync(ct).ConfigureAwait(false);
        var inventory = await InventoryAsync(ct).ConfigureAwait(false);
        // Checked before taking the ticket, so a stale draft refuses here without consuming a
        // ticket that is still valid.
        await RequireCurrentDraftAsync(contextIsValid, ct).ConfigureAwait(false);
        // Take removes the ticket, so each preview authorizes at most one apply; an unknown or
        // already-used ticket yields null.
        var action = _tickets.Take(ticket) ?? throw new Stop(RuneRefusalReason.ConfirmationStale);
        // The account logged in now must be the one the preview ran for.
        if (action.Puuid != puuid) throw new Stop(RuneRefusalReason.AccountChanged);
        if (pages.Count(p => p.Name == PageName) > 1) throw new Stop(RuneRefusalReason.AmbiguousOwnedPage);
        var owned = _store.GetOwnedPageId(puuid);
        var pending = _store.GetPendingCreation(puuid);
        // True whenever pageId comes from a creation, whether new or reconciled; it selects the
        // extra owned-id, rename and pending-clearing steps below.
        var created = false;
        int pageId;
        if (pending is not null)
        {
            // Same decision as the preview; any mismatch with the ticket's intent means the state
            // moved since the preview.
            if (FinalizedPendingId(pending, owned, pages) is { } finalizedId)
            {
                if (action.Intent != RuneApplyIntent.Update)
                    throw new Stop(RuneRefusalReason.ConfirmationStale);
                await RequireCurrentDraftAsync(contextIsValid, ct).ConfigureAwait(false);
                // Clearing the record is the only thing left from the earlier creation; the page
                // is then updated like an owned one.
                if (!_store.SetPendingCreation(puuid, null))
                    throw new Stop(RuneApplyFailure.ClientMessage("Rune page creation state could not be cleared."));
                pageId = finalizedId;
            }
            else
            {
                if (action.Intent != RuneApplyIntent.Create) throw new Stop(RuneRefusalReason.ConfirmationStale);
                // Adopts the page a previous run created but never renamed; created stays true so
                // it receives its owned id and its managed name below.
                pageId = Reconcile(pending, pages);
                created = true;
            }
        }
        else if (owned is { } ownedId &&
                 pages.FirstOrDefault(p => p.Id == ownedId && p.Name == PageName) is { } page)
        {
            if (action.Intent != RuneApplyIntent.Update) throw new Stop(RuneRefusalReason.ConfirmationStale);
            if (!page.IsEditable || page.IsTemporary || !page.IsValid)
                throw new Stop(RuneRefusalReason.PageNotEditable);
            pageId = ownedId;
        }
        else
        {
            if (action.Intent != RuneApplyIntent.Create) throw new Stop(RuneRefusalReason.ConfirmationStale);
            // The stored id no longer points to a managed page, so it is dropped before a new page
            // replaces it.
            if (owned is not null)
            {
                await RequireCurrentDraftAsync(contextIsValid, ct).ConfigureAwait(false);
                if (!_store.SetOwnedPageId(puuid, null))
                    throw new Stop(RuneApplyFailure.ClientMessage("Rune page ownership state could not be saved."));
            }
            // Rechecked on this path because owned may have been null, and a foreign page carrying
            // the managed name blocks creation.
            if (pages.Any(p => p.Name == PageName)) throw new Stop(RuneRefusalReason.AmbiguousOwnedPage);
            if (!inventory.Unlocked) throw new Stop(RuneRefusalReason.CustomPagesLocked);
            if (!inventory.CanAdd) throw new Stop(RuneRefusalReason.CapFullNoOwnedPage);
            await RequireCurrentDraftAsync(contextIsValid, ct).ConfigureAwait(false);
            // Consent is withdrawn before the create and restored only at the very end, after a
            // verified read-back.
            if (!_store.SetUpdateConsent(puuid, false))
                throw new Stop(RuneApplyFailure.ClientMessage("Rune page consent state could not be saved."));
            // Token is the prefix plus an upper-case hyphenated GUID; the baseline holds every
            // current page id. For example, with a baseline of [10, 11], a later list holding page
            // 42 named with the token identifies 42 as the created page.
            var record = new RunePendingCreation(
                PendingPrefix + Guid.NewGuid().ToString("D").ToUpperInvariant(),
                pages.Select(p => p.Id).ToList());
            await RequireCurrentDraftAsync(contextIsValid, ct).ConfigureAwait(false);
            // Persisted before the effect: a crash anywhere after the write
            // leaves this record for later conservative reconciliation.
            if (!_store.SetPendingCreation(puuid, record))
                throw new Stop(RuneApplyFailure.ClientMessage("Rune page creation state could not be saved."));
            // Last availability, account and draft check before the POST; on refusal the
            // just-saved record is removed, and the result of that removal is not checked.
            try { await AuthorizeEffectAsync(puuid, contextIsValid, ct).ConfigureAwait(false); }
            catch
            {
                // A refusal before the create means nothing was sent, so the
                // record must not strand the next run in unknown reconciliation.
                _store.SetPendingCreation(puuid, null);
                throw;
            }
            // Returns the id that reconciliation found by token, even when the POST reply itself
            // was lost.
            pageId = await CreateOnceAsync(record, selection, puuid, contextIsValid, ct).ConfigureAwait(false);
            created = true;
        }
        // The owned id is persisted before the rename. If the run crashes now, the page still
        // carries the token name, so the next run reconciles it again by token and takes this same
        // path.
        if (created)
        {
            await RequireCurrentDraftAsync(contextIsValid, ct).ConfigureAwait(false);
            if (!_store.SetOwnedPageId(puuid, pageId))
                throw new Stop(RuneApplyFailure.PageNameFinalizationFailed);
        }
        // The full payload carrying PageName both renames the token page and writes the selection.
        // For a created page, the refusals filtered below come from the pre-effect authorization
        // and keep their reason, while any other Stop becomes PageNameFinalizationFailed.
        try
        {
            await GuardedPutAsync(
                $"{PagesPath}/{pageId.ToString(CultureInfo.InvariantCulture)}",
                Payload(PageName, selection), puuid, contextIsValid, ct).ConfigureAwait(false);
        }
        catch (Stop stop) when (created && stop.Reason is
            RuneRefusalReason.AppDisabled or RuneRefusalReason.AvailabilityUnknown or
            RuneRefusalReason.AccountChanged or RuneRefusalReason.DraftChanged or
            RuneRefusalReason.PhoneRuneChangeUnconfirmed)
        {
            // These refusals stop before the body is accepted; the pending
            // record is kept for later reconciliation.
            throw;
        }
        catch (Stop) when (created)
        {
            // The page exists under its token name with the owned id saved, so the next run can
            // still finalize it.
            throw new Stop(RuneApplyFailure.PageNameFinalizationFailed);
        }
        // The managed name is now on the page; a leftover record would later make
        // FinalizedPendingId and Reconcile examine this page again.
        if (created)
        {
            await RequireCurrentDraftAsync(contextIsValid, ct).ConfigureAwait(false);
            // Name proof is complete; retaining it can only create an
            // unnecessary account-page ambiguity on a later login.
            if (!_store.SetPendingCreation(puuid, null))
                throw new Stop(RuneApplyFailure.PageNameFinalizationFailed);
        }
        // Makes the page the current selection; its body is the page id as plain text.
        await GuardedPutAsync(CurrentPagePath, pageId.ToString(CultureInfo.InvariantCulture), puuid, contextIsValid, ct).ConfigureAwait(false);
        // Success means the client itself reports the page and selection.
        await ReadBackAsync(pageId, selection, ct).ConfigureAwait(false);
        // The draft must still be current before consent is renewed; the return value of the
        // consent write is not checked.
        await RequireCurrentDraftAsync(contextIsValid, ct).ConfigureAwait(false);
        // A user-initiated apply of this exact shape is the renewed consent
        // that later runs may update again.
        _store.SetUpdateConsent(puuid, true);
        // The result reports whether the page was created or updated, based on the created flag.
        return created ? new RuneApplyOutcome.Created(pageId) : new RuneApplyOutcome.Updated(pageId);
    }

    /// <summary>Sends the one create. A client 4xx is a definite no, so the
    /// pending record is cleared; 5xx and transport loss are answered only by
    /// name reconciliation.</summary>
    private async Task<int> CreateOnceAsync(
        RunePendingCreation pending,
        Selection selection,
        string puuid,
        ContextValidity contextIsValid,
        CancellationToken ct)
    {
        // Stays null when the POST throws for a reason other than a dispatch refusal; such a case
        // is resolved by the page list below.
        RuneLcuReply? reply = null;
        // The page is created under the unique token name rather than PageName, so it can be
        // identified afterwards by name.
        try { reply = await SendAsync("POST", PagesPath, Payload(pending.Token, selection), ct).ConfigureAwait(false); }
        catch (RuneLcuMutationRefusedException dispatchRefusal)
        {
            // A refused dispatch never reached the client, so the pending
            // record is cleared. Connection loss stays pending below for
            // later name reconciliation.
            _store.SetPendingCreation(puuid, null);
            throw new Stop(dispatchRefusal.Reason);
        }
        catch (Exception ex) when (ex is not Stop)
        {
            // After cancellation, the record stays in place and the next run reconciles the
            // creation.
            if (ct.IsCancellationRequested) throw new Stop(RuneRefusalReason.DraftChanged);
            // Best-effort rediscovery before the list read; a failure here is ignored, and
            // ReadAsync retries discovery itself.
            try { await _transport.DiscoverAsync(ct).ConfigureAwait(false); } catch (Exception) { }
        }
        // A 4xx reply means the client rejected the create, so the record is cleared and the
        // client's message is reported.
        if (reply is { } received && received.Status is >= 400 and < 500)
        {
            await RequireCurrentDraftAsync(contextIsValid, ct).ConfigureAwait(false);
            if (!_store.SetPendingCreation(puuid, null))
                throw new Stop(RuneApplyFailure.ClientMessage("Rune page creation state could not be cleared."));
            throw new Stop(RuneApplyFailure.ClientMessage(Message(received)));
        }
        // A 5xx reply says nothing certain about whether the page was created, so it is handled
        // like a lost connection.
        if (reply is { } answered && answered.Status >= 500)
        {
            // Rediscover before the pending-token list pass, just as
            // transport loss does.
            try { await _transport.DiscoverAsync(ct).ConfigureAwait(false); } catch (Exception) { }
        }
        // The list is only meaningful for the same account, because baseline ids belong to that
        // account.
        await CheckAccountAsync(puuid, ct).ConfigureAwait(false);
        var after = await PagesAsync(ct).ConfigureAwait(false);
        // Throws CreationOutcomeUnknown unless exactly one new page carries the token, leaving the
        // record for the next run.
        return Reconcile(pending, after);
    }

    /// <summary>
    /// Returns a Grant stamped with the current time; Disabled maps to AppDisabled, and any other
    /// status or a thrown exception maps to AvailabilityUnknown.
    /// </summary>
    private async Task<Grant> StrictGrantAsync(CancellationToken ct)
    {
        AppAvailability.StrictStatus status;
        // Only cancellation of this call's own token propagates, and the public wrappers report it
        // as DraftChanged.
        try { status = await _availability(ct).ConfigureAwait(false); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception) { throw new Stop(RuneRefusalReason.AvailabilityUnknown); }
        return status switch
        {
            AppAvailability.StrictStatus.StrictAvailable => new Grant(_now),
            AppAvailability.StrictStatus.StrictDisabled => throw new Stop(RuneRefusalReason.AppDisabled),
            _ => throw new Stop(RuneRefusalReason.AvailabilityUnknown),
        };
    }

    /// <summary>
    /// Cancellation is tested both before and after the async validity check, so a cancellation
    /// that arrives during the check is not missed. A throwing check counts as a changed draft.
    /// </summary>
    private async Task RequireCurrentDraftAsync(
        ContextValidity contextIsValid,
        CancellationToken ct)
    {
        if (ct.IsCancellationRequested) throw new Stop(RuneRefusalReason.DraftChanged);
        bool same;
        try { same = await contextIsValid().ConfigureAwait(false); }
        catch (Exception) { throw new Stop(RuneRefusalReason.DraftChanged); }
        if (!same || ct.IsCancellationRequested) throw new Stop(RuneRefusalReason.DraftChanged);
    }

    /// <summary>
    /// Used before every mutation, meaning the create POST and each PUT attempt.
    /// </summary>
    private async Task AuthorizeEffectAsync(
        string expectedPuuid,
        ContextValidity contextIsValid,
        CancellationToken ct)
    {
        // Re-grant and re-check account and context immediately before this
        // local effect, so an exit, consent change, account change or draft
        // change stops it.
        var grant = await StrictGrantAsync(ct).ConfigureAwait(false);
        await CheckAccountAsync(expectedPuuid, ct).ConfigureAwait(false);
        // The account read can be slow, so the grant's age is checked after it and again after the
        // draft check.
        grant.Check();
        await RequireCurrentDraftAsync(contextIsValid, ct).ConfigureAwait(false);
        grant.Check();
    }

    /// How long one availability grant authorizes an effect.
    internal static readonly TimeSpan GrantLifetime = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Proof that availability was confirmed recently, measured against the writer's injected
    /// clock.
    /// </summary>
    private sealed class Grant
    {
        private readonly DateTimeOffset _grantedAt;
        private readonly Func<DateTimeOffset> _now;
        public Grant(Func<DateTimeOffset> now)
        {
            _now = now;
            // The timestamp is captured once at construction; Check compares every later reading
            // against it.
            _grantedAt = now();
        }
        public void Check()
        {
            // Strictly greater than the lifetime: granted at t, a check at t+5s passes and a check
            // at t+5.001s refuses.
            if (_now() - _grantedAt > LcuRuneWriter.GrantLifetime)
                throw new Stop(RuneRefusalReason.AvailabilityUnknown);
        }
    }

    /// <summary>
    /// At most two attempts, each re-authorized first. A transport loss on the first attempt
    /// triggers one rediscovery and a resend. A 5xx on the first attempt is resent once. A 4xx, or
    /// any failure on the second attempt, stops the loop.
    /// </summary>
    private async Task<RuneLcuReply> GuardedPutAsync(
        string path, string body, string puuid, ContextValidity contextIsValid,
        CancellationToken ct)
    {
        for (var attempt = 0;; attempt++)
        {
            await AuthorizeEffectAsync(puuid, contextIsValid, ct).ConfigureAwait(false);
            RuneLcuReply reply;
            bool transportFailed = false;
            try { reply = await SendAsync("PUT", path, body, ct).ConfigureAwait(false); }
            catch (RuneLcuMutationRefusedException dispatchRefusal) { throw new Stop(dispatchRefusal.Reason); }
            catch (Exception ex) when (ex is not Stop) { transportFailed = true; reply = default!; }
            if (transportFailed)
            {
                if (ct.IsCancellationRequested) throw new Stop(RuneRefusalReason.DraftChanged);
                // Ambiguous completion; discover the client once. Both PUTs
                // are idempotent, so repeating the exact body cannot duplicate.
                if (attempt == 0)
                {
                    if (!await TryDiscoverAsync(ct).ConfigureAwait(false))
                        throw new Stop(RuneRefusalReason.ClientUnreachable);
                }
                else throw new Stop(RuneRefusalReason.ClientUnreachable);
            }
            else if (reply.Status is >= 200 and < 300) { return reply; }
            // A first server error is retried once.
            else if (reply.Status < 500 || attempt != 0)
                throw new Stop(RuneApplyFailure.ClientMessage(Message(reply)));
        }
    }

    /// <summary>
    /// Collapses every exception, including cancellation, into false; callers check ct themselves
    /// where it matters.
    /// </summary>
    private async Task<bool> TryDiscoverAsync(CancellationToken ct)
    {
        try
        {
            return await _transport.DiscoverAsync(ct).ConfigureAwait(false);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Throwing variant of TryDiscoverAsync, used on the read-only preparation path.
    /// </summary>
    private async Task DiscoverAsync(CancellationToken ct)
    {
        if (!await TryDiscoverAsync(ct).ConfigureAwait(false))
            throw new Stop(RuneRefusalReason.ClientUnreachable);
    }

    private Task<RuneLcuReply> SendAsync(string method, string path, string? body, CancellationToken ct)
        => _transport.SendAsync(new RuneLcuRequest(method, path, body), ct);

    /// <summary>
    /// GET with a single rediscover-and-retry on transport loss; any HTTP status, even an error, is
    /// returned unchanged for the caller to judge.
    /// </summary>
    private async Task<RuneLcuReply> ReadAsync(string path, CancellationToken ct)
    {
        try
        {
            return await SendAsync("GET", path, null, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not Stop)
        {
            // Transport loss: rediscover and retry once below.
        }
        if (ct.IsCancellationRequested) throw new Stop(RuneRefusalReason.DraftChanged);
        // Discover the client again, then make exactly one more GET; a
        // second miss reports the client unreachable.
        if (!await TryDiscoverAsync(ct).ConfigureAwait(false))
            throw new Stop(RuneRefusalReason.ClientUnreachable);
        try { return await SendAsync("GET", path, null, ct).ConfigureAwait(false); }
        catch (Exception) { throw new Stop(RuneRefusalReason.ClientUnreachable); }
    }

    /// <summary>
    /// Prefers the reply's trimmed "message" field; when it is missing or blank, for example on a
    /// 503 reply, the text becomes "League client returned HTTP 503.".
    /// </summary>
    private static string Message(RuneLcuReply reply)
        => LcuJson.AsString(LcuJson.Parse(reply.Body) is JsonObject o ? o["message"] : null)?.Trim() is { Length: > 0 } text
            ? text
            : $"League client returned HTTP {reply.Status}.";

    /// <summary>
    /// Converts a non-2xx status or an unparsable body into a client-message failure, so an error
    /// body is never read as data.
    /// </summary>
    private static JsonNode Successful(RuneLcuReply reply)
    {
        // Only 2xx is success; 3xx/404 must not parse as an empty inventory.
        if (reply.Status is < 200 or >= 300)
            throw new Stop(RuneApplyFailure.ClientMessage(Message(reply)));
        return LcuJson.Parse(reply.Body)
            ?? throw new Stop(RuneApplyFailure.ClientMessage("League client returned invalid JSON."));
    }

    /// <summary>
    /// A missing or empty puuid means no usable session, which is treated as an unreachable client.
    /// </summary>
    private async Task<string> PuuidAsync(CancellationToken ct)
    {
        var json = Successful(await ReadAsync("/lol-summoner/v1/current-summoner", ct).ConfigureAwait(false));
        var puuid = json is JsonObject o ? LcuJson.AsString(o["puuid"]) : null;
        return string.IsNullOrEmpty(puuid) ? throw new Stop(RuneRefusalReason.ClientUnreachable) : puuid;
    }

    /// <summary>
    /// Compares against the puuid captured at the start of the run.
    /// </summary>
    private async Task CheckAccountAsync(string expected, CancellationToken ct)
    {
        if (await PuuidAsync(ct).ConfigureAwait(false) != expected)
            throw new Stop(RuneRefusalReason.AccountChanged);
    }

    /// <summary>One client rune page; the style fields are optional.</summary>
    private sealed record Page(
        int Id,
        string Name,
        bool IsEditable,
        bool IsTemporary,
        bool IsValid,
        int? PrimaryStyleId,
        int? SubStyleId,
        IReadOnlyList<int>? SelectedPerkIds);

    /// <summary>Strict page parser: every required field typed, or null.</summary>
    private static Page? ParsePage(JsonObject o)
    {
        // The five required fields must each have the right JSON type; a wrong type counts the
        // same as a missing field.
        var id = LcuJson.AsInt(o["id"]);
        var name = LcuJson.AsString(o["name"]);
        var editable = LcuJson.AsBool(o["isEditable"]);
        var temporary = LcuJson.AsBool(o["isTemporary"]);
        var valid = LcuJson.AsBool(o["isValid"]);
        if (id is null || name is null || editable is null || temporary is null || valid is null) return null;
        int? primary = null, sub = null;
        IReadOnlyList<int>? ids = null;
        // An optional field may be absent, but if it is present with the wrong type, the whole
        // page is rejected.
        if (o["primaryStyleId"] is { } p) { primary = LcuJson.AsInt(p); if (primary is null) return null; }
        if (o["subStyleId"] is { } s) { sub = LcuJson.AsInt(s); if (sub is null) return null; }
        if (o["selectedPerkIds"] is { } q) { ids = LcuJson.AsInts(q); if (ids is null) return null; }
        return new Page(
            id.Value,
            name,
            editable.Value,
            temporary.Value,
            valid.Value,
            primary,
            sub,
            ids);
    }

    /// <summary>Strict all-or-nothing page list: one bad field rejects the
    /// whole list, so the one owned page can never disappear silently.</summary>
    private async Task<IReadOnlyList<Page>> PagesAsync(CancellationToken ct)
    {
        // The body must be a JSON array of objects, otherwise the read fails.
        var objects = LcuJson.AsObjects(Successful(await ReadAsync(PagesPath, ct).ConfigureAwait(false)))
            ?? throw new Stop(RuneApplyFailure.ClientMessage("League rune pages could not be read."));
        // ParsePage returns null for a bad entry; those nulls are counted against the raw list on
        // the next line instead of being silently dropped.
        var pages = objects.Select(ParsePage).Where(p => p is not null).Select(p => p!).ToList();
        // A duplicate id would make the id-based owned and baseline checks ambiguous, so the whole
        // list is refused.
        if (pages.Count != objects.Count ||
            pages.Select(p => p.Id).Distinct().Count() != pages.Count)
            throw new Stop(RuneApplyFailure.ClientMessage("League rune page identities are malformed."));
        return pages;
    }

    /// <summary>
    /// The client's flags for whether a custom page can be added and whether custom page creation
    /// is unlocked.
    /// </summary>
    private readonly record struct Inventory(bool CanAdd, bool Unlocked);

    private async Task<Inventory> InventoryAsync(CancellationToken ct)
    {
        var json = Successful(await ReadAsync("/lol-perks/v1/inventory", ct).ConfigureAwait(false));
        // Both flags must be JSON booleans; anything else fails rather than defaulting.
        if (json is JsonObject o
            && LcuJson.AsBool(o["canAddCustomPage"]) is { } canAdd
            && LcuJson.AsBool(o["isCustomPageCreationUnlocked"]) is { } unlocked)
            return new Inventory(canAdd, unlocked);
        throw new Stop(RuneApplyFailure.ClientMessage("League rune page inventory is malformed."));
    }

    /// <summary>Strictly validates a pending record's unique token and its
    /// distinct baseline ids.</summary>
    private static bool ValidPending(RunePendingCreation pending)
        => pending.Token.StartsWith(PendingPrefix, StringComparison.Ordinal) &&
           Guid.TryParseExact(pending.Token[PendingPrefix.Length..], "D", out _) &&
           pending.BaselineIds.Distinct().Count() == pending.BaselineIds.Count;

    /// <summary>A pending record whose persisted owned page is new and
    /// already carries the managed name was finalized but not cleared; that
    /// page is updated instead of created again.</summary>
    private static int? FinalizedPendingId(RunePendingCreation pending, int? owned, IReadOnlyList<Page> pages)
    {
        // Only applies when the stored owned id was absent from the baseline, meaning it was
        // created by this record's run and not by an older one.
        if (!ValidPending(pending) || owned is not { } id || pending.BaselineIds.Contains(id))
            return null;
        var page = pages.FirstOrDefault(p => p.Id == id && p.Name == PageName);
        // A finalized page that is not editable, is temporary or is invalid falls through to
        // Reconcile, which then finds no token page and reports an unknown outcome.
        return page is not null && page.IsEditable && !page.IsTemporary && page.IsValid ? id : null;
    }

    /// <summary>Exact persisted-token proof. Every branch either finalizes one page or refuses. After a definite
    /// rejection, the caller clears pending; a timeout/connection loss leaves it for the next allowed run.</summary>
    private static int Reconcile(RunePendingCreation pending, IReadOnlyList<Page> pages)
    {
        // A corrupted record (wrong prefix, a token that is not a GUID, or duplicate baseline ids)
        // cannot prove anything, so the outcome is unknown.
        if (!ValidPending(pending))
            throw new Stop(RuneApplyFailure.CreationOutcomeUnknown);
        // Both conditions are required: a new id alone could be a page the user created, and a
        // token name alone is unique per attempt.
        var matches = pages.Where(p => !pending.BaselineIds.Contains(p.Id) && p.Name == pending.Token).ToList();
        if (matches.Count != 1)
            throw new Stop(RuneApplyFailure.CreationOutcomeUnknown);
        var page = matches[0];
        // The page was found but cannot be written, which is a refusal rather than an unknown
        // outcome.
        if (!page.IsEditable || page.IsTemporary || !page.IsValid)
            throw new Stop(RuneRefusalReason.PageNotEditable);
        return page.Id;
    }

    /// <summary>Per-column offered perk slots from a live style object.</summary>
    private static IReadOnlyList<IReadOnlyList<int>>? Slots(JsonObject style)
    {
        // Returns one perk-id list per slot, in slot order; the style must carry a "slots" array
        // of objects.
        if (LcuJson.AsObjects(style["slots"]) is not { } slots) return null;
        var result = new List<IReadOnlyList<int>>();
        foreach (var slot in slots)
        {
            // Accepts the perk list under "perks", "runes" or "perkIds", in that order of
            // preference; if a slot has none of them, the whole result is null.
            var perks = LcuJson.AsInts(slot["perks"]) ?? LcuJson.AsInts(slot["runes"]) ?? LcuJson.AsInts(slot["perkIds"]);
            if (perks is null) return null;
            result.Add(perks);
        }
        return result;
    }

    /// <summary>
    /// Primary and secondary style ids plus the ordered perk ids; the order matters because the
    /// read-back compares sequences.
    /// </summary>
    private sealed record Selection(int Primary, int Secondary, IReadOnlyList<int> Ids);

    /// <summary>
    /// Builds the JSON by hand, with numbers in invariant culture and the name escaped by
    /// JsonSerializer. For example, a name N with primary 1, ids [2,3] and secondary 4 gives
    /// {"name":"N","primaryStyleId":1,"selectedPerkIds":[2,3],"subStyleId":4}.
    /// </summary>
    private static string Payload(string name, Selection s)
        => "{\"name\":" + JsonSerializer.Serialize(name) +
           ",\"primaryStyleId\":" + s.Primary.ToString(CultureInfo.InvariantCulture) +
           ",\"selectedPerkIds\":[" + string.Join(",", s.Ids.Select(i => i.ToString(CultureInfo.InvariantCulture))) + "]" +
           ",\"subStyleId\":" + s.Secondary.ToString(CultureInfo.InvariantCulture) + "}";

    /// <summary>
    /// Two separate proofs: the page itself holds the selection, and the client's current page is
    /// that same page.
    /// </summary>
    private async Task ReadBackAsync(int pageId, Selection selection, CancellationToken ct)
    {
        var page = await ReadAsync(PagesPath + "/" + pageId.ToString(CultureInfo.InvariantCulture), ct).ConfigureAwait(false);
        if (!Matches(page, pageId, selection)) throw new Stop(RuneApplyFailure.PageReadBackMismatch);
        var current = await ReadAsync(CurrentPagePath, ct).ConfigureAwait(false);
        if (!Matches(current, pageId, selection)) throw new Stop(RuneApplyFailure.CurrentSelectionMismatch);
    }

    /// <summary>
    /// Any non-2xx status, a non-object body, an unparsable page, a different id or name, an
    /// invalid page, or any style or perk difference counts as a mismatch. A page with no perk list
    /// never matches.
    /// </summary>
    private static bool Matches(RuneLcuReply reply, int pageId, Selection selection)
    {
        if (reply.Status is < 200 or >= 300) return false;
        if (LcuJson.Parse(reply.Body) is not JsonObject o) return false;
        var page = ParsePage(o);
        return page is not null && page.Id == pageId && page.Name == PageName && page.IsValid &&
               page.PrimaryStyleId == selection.Primary && page.SubStyleId == selection.Secondary &&
               page.SelectedPerkIds?.SequenceEqual(selection.Ids) == true;
    }

    /// <summary>
    /// Internal control flow carrying exactly one of Reason or Failure, set by the constructor
    /// used; the public wrappers read Failure first.
    /// </summary>
    private sealed class Stop : Exception
    {
        public Stop(RuneRefusalReason reason) => Reason = reason;
        public Stop(RuneApplyFailure failure) => Failure = failure;
        public RuneRefusalReason? Reason { get; }
        public RuneApplyFailure? Failure { get; }
    }

    /// <summary>
    /// Asked repeatedly during an apply to check whether the draft the recommendation was made for
    /// is still current; false or a thrown exception stops the apply as DraftChanged.
    /// </summary>
    public delegate Task<bool> ContextValidity();
}
