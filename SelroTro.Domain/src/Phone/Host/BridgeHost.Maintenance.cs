/*
 * Verifies uncertain rune-page writes against the pages League reports, and runs the periodic
 * maintenance pass. MaintenanceAsync does the expiry, purge and deadline checks under _gate and
 * then retries deferred clears. If the ledger holds any rune intent, it reconciles those intents,
 * then publishes the stamp and snapshots and raises status. EvaluateRuneIntentAsync takes the
 * intent and the signed-in account under the lock and reads rune pages outside it. It then locks
 * again to confirm that the intent and the account have not changed. Each path either settles the
 * intent with new ownership or marks it unknown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SelroTro.Domain.Phone.Protocol;

namespace SelroTro.Domain.Phone.Host
{
    public sealed record PairingStart(PairingStatus Offer, PairingStartError? Error);

    public sealed partial class BridgeHost
    {
        private enum SettlementEvidence
        {
            Authoritative,
            ProvenNoSubmission,
            RetiredUnknown,
        }

        /// <summary>
        /// Checks whether an uncertain rune-page write for the given account actually landed.
        /// Returns null when the intent is gone or is left marked unknown; otherwise returns the
        /// outcome from settleWith, which records the ownership and settles the intent.
        /// </summary>
        private async Task<CommandOutcome?> EvaluateRuneIntentAsync(string intentID, string account, long? createdID, bool afterAcceptance)
        {
            // Binds intentID and account so every settle path records ownership against the same
            // intent and account.
            CommandOutcome settleWith(RuneOwnership ownership, CommandOutcome outcome) =>
                SettleRunesOutcome(ownership, outcome, intentID, account);

            RecoveryIntent? intent;
            AccountIdentity? accountIdentity;
            lock (_gate)
            {
                intent = _ledger?.IntentWithID(intentID);
                if (intent is null)
                {
                    return null;
                }
                // The identity is kept only when the signed-in account key equals the requested
                // account; otherwise it stays null.
                accountIdentity = _accountKey == account ? _account : null;
            }
            if (accountIdentity is null)
            {
                MarkUnknown(intentID, "Another account is signed in; the result can't be checked.");
                return null;
            }

            // The read awaits outside _gate so the lock is never held across the network call.
            RunePagesRead runePagesRead = await ListRunePagesAsync(accountIdentity).ConfigureAwait(continueOnCapturedContext: false);
            RuneOwnership runeOwnership = new RuneOwnership(null, null, null, null, null);
            IReadOnlyList<RunePageRecord> records = Array.Empty<RunePageRecord>();
            bool pagesConfirmed = false;
            lock (_gate)
            {
                // Checked again because the intent may have been settled or removed while the read
                // was awaited.
                if (_ledger?.IntentWithID(intentID) is null)
                {
                    return null;
                }
                if (runePagesRead is RunePagesRead.Pages pages && _accountKey == account)
                {
                    AccountIdentity? signedIn = _account;
                    // The pages count only if the same account, with the same StableID, is still
                    // signed in; otherwise they could belong to a different session.
                    if (signedIn != null && signedIn.StableID == accountIdentity.StableID)
                    {
                        pagesConfirmed = true;
                        records = pages.Records;
                        // Falls back to empty ownership when the ledger has none for this account.
                        runeOwnership = _ledger.OwnershipFor(account) ?? new RuneOwnership(null, null, null, null, null);
                    }
                }
            }
            if (!pagesConfirmed)
            {
                MarkUnknown(intentID, "Couldn't read this account's rune pages to confirm.");
                return null;
            }

            IntendedEffect.RuneCreate? create = intent.Effect as IntendedEffect.RuneCreate;
            if (create is null)
            {
                // An effect that is neither a create nor an update returns null without marking
                // the intent unknown.
                if (intent.Effect is not IntendedEffect.RuneUpdate update)
                {
                    return null;
                }
                RunePageRecord? target = records.FirstOrDefault((RunePageRecord p) => p.Id == update.PageID);
                if (target is null)
                {
                    // The updated page no longer exists, so ownership is cleared while the outcome
                    // stays Unknown.
                    return settleWith(new RuneOwnership(null, null, null, null, null), CommandOutcome.Unknown("the mobile page disappeared in League."));
                }
                if (target.Content == update.Content)
                {
                    return settleWith(runeOwnership with
                    {
                        LastConfirmedContent = update.Content
                    }, CommandOutcome.Observed("Runes applied to the mobile page."));
                }
                // The page still shows the old runes, so the intent is left open for a later pass
                // instead of being settled.
                if (target.Content == update.PriorContent)
                {
                    MarkUnknown(intentID, "League still shows the previous runes; the update may land later.");
                    return null;
                }
                // Any third content latches the page as PostWriteMismatch and keeps what League
                // shows as evidence.
                return settleWith(runeOwnership with
                {
                    Latched = LatchReason.PostWriteMismatch,
                    Evidence = target.Content
                }, CommandOutcome.Unknown("League shows different runes than requested; review on this PC."));
            }
            // Prefers the page whose Id equals createdID and whose name also matches. With no
            // createdID, or no such page, it falls back to every page with the requested name. For
            // example, createdID 42 on a renamed page falls back to name matches.
            List<RunePageRecord> list = ((!createdID.HasValue) ? null : records.FirstOrDefault((RunePageRecord p) => p.Id == createdID.GetValueOrDefault() && p.Name == create.Name)) is RunePageRecord pr ? new List<RunePageRecord>(1)
            {
                pr
            } : records.Where((RunePageRecord p) => p.Name == create.Name).ToList();
            // Several same-named pages can't be told apart, so the account is latched as
            // AmbiguousRecovery.
            if (list.Count > 1)
            {
                return settleWith(new RuneOwnership(null, null, null, LatchReason.AmbiguousRecovery, null), CommandOutcome.Unknown("more than one page matches; review on this PC."));
            }
            if (list.Count == 0)
            {
                // No match keeps the intent open, with a message that depends on whether League
                // had accepted the write.
                MarkUnknown(intentID, afterAcceptance ? "League accepted but the page isn't visible." : intent.Note);
                return null;
            }
            RunePageRecord page = list[0];
            // A single match takes ownership of that page id. The content is recorded as confirmed
            // when it matches, or latched with League's content when it differs.
            return page.Content == create.Content ? settleWith(new RuneOwnership(page.Id, create.Name, create.Content, null, null), CommandOutcome.Observed("Runes applied to a new “" + create.Name + "” page.")) : settleWith(new RuneOwnership(page.Id, create.Name, null, LatchReason.PostWriteMismatch, page.Content), CommandOutcome.Unknown("League shows different runes on the new page; review on this PC."));
        }

        private enum TokenKind
        {
            Draft,
            ReadyCheck,
        }

        private enum ReadyCheckEvidence
        {
            Accepted,
            Declined,
            Waiting,
            Ended,
            Unattributable,
        }

        /// <summary>
        /// Runs one reconcile pass (the runtime's poll loop calls it about once a second). Expiry,
        /// purge and deadline checks happen under the lock; the network work happens outside it.
        /// Status is published last so it reflects this pass.
        /// </summary>
        public async Task MaintenanceAsync(CancellationToken cancellationToken = default)
        {
            lock (_gate)
            {
                // Passes do nothing unless the host is running.
                if (_lifecycle != HostLifecycle.Running)
                {
                    return;
                }
                ExpireAccessIfNeededLocked();
                PurgeExpiredLocked();
                CheckPresetDeadlinesLocked();
            }
            _authority.RetryDeferredClears();
            bool hasRuneIntent;
            lock (_gate)
            {
                RecoveryLedger? ledger = this._ledger;
                // The network reconcile runs only when at least one intent targets runes.
                hasRuneIntent = ledger != null && ledger.Intents.Any((RecoveryIntent i) => i.Resource is ResourceKey.Runes);
            }
            if (hasRuneIntent)
            {
                await ReconcileRuneIntentsAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            }
            lock (_gate)
            {
                // Publishing happens after reconciliation so the stamp and snapshots include its
                // results.
                PublishStampLocked();
                PushSnapshotsLocked();
            }
            // Status is raised outside the lock.
            RaiseStatus();
        }
    }
}
