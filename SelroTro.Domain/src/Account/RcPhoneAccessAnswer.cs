/*
 * Models a decoded phone-access answer and checks a JSON payload against it. RcPhoneAccessAnswer
 * has three nested cases, None, Active and Expired, each with value equality keyed on an
 * EqualityContract type, a Clone through a copy constructor and a ToString built by PrintMembers.
 * RcPhoneSubscriptionAnswer.Decode accepts only version 1 and DecodeAny also version 2, which
 * carries an accessSource; both funnel into DecodeBody. DecodeBody checks fields one after another
 * and then their consistency with each other, returning null on the first failure instead of
 * throwing, so a non-null result has passed every check.
 */
using System.Diagnostics.CodeAnalysis;

namespace SelroTro.Domain.Account;


/// <summary>
/// The cases are the nested classes below; the private parameterless constructor can be reached
/// only from inside this class, so types declared elsewhere cannot call it.
/// </summary>
public abstract class RcPhoneAccessAnswer : IEquatable<RcPhoneAccessAnswer>
{
    public abstract RcPhoneAccessAnswer Clone();

    /// <summary>
    /// Each case overrides this with its own type, and Equals requires the contracts to match, so a
    /// None never equals an Active or an Expired even though the base holds no fields.
    /// </summary>
    protected virtual System.Type EqualityContract => typeof(RcPhoneAccessAnswer);

    private RcPhoneAccessAnswer()
    {
    }

    public override string ToString()
    {
        System.Text.StringBuilder builder = new System.Text.StringBuilder();
        builder.Append("RcPhoneAccessAnswer");
        builder.Append(" { ");
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }

        builder.Append('}');
        return builder.ToString();
    }

    /// <summary>
    /// The base has nothing to print and returns false, so ToString adds no extra space; for None
    /// the text is "None { }".
    /// </summary>
    protected virtual bool PrintMembers(System.Text.StringBuilder builder) => false;

    public static bool operator !=(RcPhoneAccessAnswer left, RcPhoneAccessAnswer right) => !(left == right);

    /// <summary>
    /// Reference equality covers two nulls or the same instance; otherwise a null left side yields
    /// false and a non-null one defers to the virtual Equals.
    /// </summary>
    public static bool operator ==(RcPhoneAccessAnswer left, RcPhoneAccessAnswer right) => (object)left == right || (object)left != null && left.Equals(right);

    /// <summary>
    /// Hashes only the runtime contract type; the cases with fields fold their values into this, so
    /// equal answers keep equal hashes.
    /// </summary>
    public override int GetHashCode() => System.Collections.Generic.EqualityComparer<System.Type>.Default.GetHashCode(this.EqualityContract);

    public override bool Equals(object? obj) => this.Equals(obj as RcPhoneAccessAnswer);

    /// <summary>
    /// Compares only the contract, and a null other gives false; the derived Equals overloads add
    /// the field comparisons and reach this through base.Equals.
    /// </summary>
    public virtual bool Equals(RcPhoneAccessAnswer? other) =>
        (object)this == other || (object)other != null && this.EqualityContract == other.EqualityContract;

    /// <summary>
    /// Called by each case's private copy constructor, which Clone uses; the base has no state to
    /// copy.
    /// </summary>
    protected RcPhoneAccessAnswer(RcPhoneAccessAnswer original)
    {
    }

    /// <summary>
    /// Carries no data, so any two None instances are equal and share a hash code, and Clone
    /// returns a new, equal instance.
    /// </summary>
    public sealed class None : RcPhoneAccessAnswer, IEquatable<None>
    {
        protected override System.Type EqualityContract => typeof(None);

        public override string ToString()
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            builder.Append("None");
            builder.Append(" { ");
            if (PrintMembers(builder))
            {
                builder.Append(' ');
            }

            builder.Append('}');
            return builder.ToString();
        }

        protected override bool PrintMembers(System.Text.StringBuilder builder) =>
            base.PrintMembers(builder);

        public static bool operator !=(None? left, None? right) => !(left == right);

        public static bool operator ==(None? left, None? right) => (object)left == right || (object)left != null && left.Equals(right);

        public override int GetHashCode() => base.GetHashCode();

        public override bool Equals(object? obj) => this.Equals(obj as None);

        /// <summary>
        /// Sealed so a call through the base type goes through Equals(object), whose cast to None
        /// turns any other case into null and therefore false.
        /// </summary>
        public sealed override bool Equals(RcPhoneAccessAnswer? other) => this.Equals((object?)other);

        /// <summary>
        /// For a null or different reference, base.Equals does the null and contract check; there
        /// are no fields to compare.
        /// </summary>
        public bool Equals(None? other) => (object)this == other || base.Equals((RcPhoneAccessAnswer?)other);

        public override None Clone() => new None(this);

        private None(None original) : base(original)
        {
        }

        public None() : base()
        {
        }
    }

    /// <summary>
    /// Access granted for LeaseSeconds with an optional ValidUntil epoch; DecodeBody builds it with
    /// LeaseSeconds from 1 to MaxLeaseSeconds, with ValidUntil always set for subscription access
    /// but possibly null for operator access.
    /// </summary>
    public sealed class Active : RcPhoneAccessAnswer, IEquatable<Active>
    {
        public Active(int LeaseSeconds, long? ValidUntil) : base()
        {
            this.LeaseSeconds = LeaseSeconds;
            this.ValidUntil = ValidUntil;
        }

        protected override System.Type EqualityContract => typeof(Active);

        public int LeaseSeconds { get; init; }

        public long? ValidUntil { get; init; }

        public override string ToString()
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            builder.Append("Active");
            builder.Append(" { ");
            if (PrintMembers(builder))
            {
                builder.Append(' ');
            }

            builder.Append('}');
            return builder.ToString();
        }

        protected override bool PrintMembers(System.Text.StringBuilder builder)
        {
            if (base.PrintMembers(builder))
            {
                builder.Append(", ");
            }

            builder.Append("LeaseSeconds = ");
            builder.Append(LeaseSeconds.ToString());
            builder.Append(", ValidUntil = ");
            // A null ValidUntil prints nothing after the equals sign, as in "Active { LeaseSeconds
            // = 30, ValidUntil =  }".
            builder.Append(ValidUntil.ToString());
            return true;
        }

        public static bool operator !=(Active? left, Active? right) => !(left == right);

        public static bool operator ==(Active? left, Active? right) => (object)left == right || (object)left != null && left.Equals(right);

        /// <summary>
        /// Folds the base contract hash with LeaseSeconds and then ValidUntil, the same fields
        /// Equals compares.
        /// </summary>
        public override int GetHashCode() => (base.GetHashCode() * -1521134295 + System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(this.LeaseSeconds)) * -1521134295 + System.Collections.Generic.EqualityComparer<long?>.Default.GetHashCode(this.ValidUntil);

        public override bool Equals(object? obj) => this.Equals(obj as Active);

        public sealed override bool Equals(RcPhoneAccessAnswer? other) => this.Equals((object?)other);

        /// <summary>
        /// A null other makes base.Equals false, which short-circuits before other.LeaseSeconds is
        /// read, so no null dereference occurs.
        /// </summary>
        public bool Equals(Active? other) =>
            (object)this == other || base.Equals((RcPhoneAccessAnswer?)other) && System.Collections.Generic.EqualityComparer<int>.Default.Equals(this.LeaseSeconds, other.LeaseSeconds) && System.Collections.Generic.EqualityComparer<long?>.Default.Equals(this.ValidUntil, other.ValidUntil);

        public override Active Clone() => new Active(this);

        /// <summary>
        /// Copies both fields one to one, so a clone equals its original.
        /// </summary>
        private Active(Active original) : base(original)
        {
            this.LeaseSeconds = original.LeaseSeconds;
            this.ValidUntil = original.ValidUntil;
        }

        /// <summary>
        /// Lets callers write positional patterns such as Active(var lease, var until).
        /// </summary>
        public void Deconstruct(out int LeaseSeconds, out long? ValidUntil)
        {
            LeaseSeconds = this.LeaseSeconds;
            ValidUntil = this.ValidUntil;
        }
    }

    /// <summary>
    /// DecodeBody creates this from the "expired" phoneAccess state, passing the phoneAccess
    /// validUntil, which is at or before serverNow, as PaidThrough rather than the subscription's
    /// paidThrough.
    /// </summary>
    public sealed class Expired : RcPhoneAccessAnswer, IEquatable<Expired>
    {
        public Expired(long PaidThrough) : base()
        {
            this.PaidThrough = PaidThrough;
        }

        protected override System.Type EqualityContract => typeof(Expired);

        public long PaidThrough { get; init; }

        public override string ToString()
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            builder.Append("Expired");
            builder.Append(" { ");
            if (PrintMembers(builder))
            {
                builder.Append(' ');
            }

            builder.Append('}');
            return builder.ToString();
        }

        protected override bool PrintMembers(System.Text.StringBuilder builder)
        {
            if (base.PrintMembers(builder))
            {
                builder.Append(", ");
            }

            builder.Append("PaidThrough = ");
            builder.Append(PaidThrough.ToString());
            return true;
        }

        public static bool operator !=(Expired? left, Expired? right) => !(left == right);

        public static bool operator ==(Expired? left, Expired? right) => (object)left == right || (object)left != null && left.Equals(right);

        public override int GetHashCode() => base.GetHashCode() * -1521134295 + System.Collections.Generic.EqualityComparer<long>.Default.GetHashCode(this.PaidThrough);

        public override bool Equals(object? obj) => this.Equals(obj as Expired);

        public sealed override bool Equals(RcPhoneAccessAnswer? other) => this.Equals((object?)other);

        public bool Equals(Expired? other) =>
            (object)this == other || base.Equals((RcPhoneAccessAnswer?)other) && System.Collections.Generic.EqualityComparer<long>.Default.Equals(this.PaidThrough, other.PaidThrough);

        public override Expired Clone() => new Expired(this);

        private Expired(Expired original) : base(original)
        {
            this.PaidThrough = original.PaidThrough;
        }

        public void Deconstruct(out long PaidThrough)
        {
            PaidThrough = this.PaidThrough;
        }
    }
}

/// <summary>
/// Immutable decoded answer; the constructor is private and its only caller is DecodeBody, so every
/// instance comes from a payload that passed its checks.
/// </summary>
public sealed class RcPhoneSubscriptionAnswer
{
    /// <summary>
    /// The version Decode requires; DecodeAny also routes version 1 to Decode.
    /// </summary>
    public const int CurrentVersion = 1;
    /// <summary>
    /// Version 2 payloads must add an accessSource key and are decoded only by DecodeAny.
    /// </summary>
    public const int OperatorVersion = 2;
    public const string Purpose = "phone_subscription";
    /// <summary>
    /// DecodeBody rejects any payload whose paymentEnvironment is not exactly this string.
    /// </summary>
    public const string PaymentEnvironment = "test";
    /// <summary>
    /// Inclusive upper bound for leaseSeconds; it also keeps the later casts of leaseSeconds to int
    /// in range.
    /// </summary>
    public const int MaxLeaseSeconds = 120;
    /// <summary>
    /// Upper bound on serverNow, paidThrough and validUntil, enforced only for version 2 payloads.
    /// </summary>
    public const long MaxEpochSeconds = 253_402_300_799L;

    /// <summary>
    /// Exact top-level key set for version 1; HasExactKeys is checked against it before any
    /// GetProperty call.
    /// </summary>
    private static readonly string[] TopKeys =
    [
        "version", "purpose", "paymentEnvironment", "accountId", "serverNow", "subscription", "phoneAccess", "canSubscribe", "canManage",
    ];

    /// <summary>
    /// The version 1 keys plus accessSource.
    /// </summary>
    private static readonly string[] TopKeysV2 =
    [
        "version", "purpose", "paymentEnvironment", "accountId", "serverNow", "subscription", "phoneAccess", "canSubscribe", "canManage", "accessSource",
    ];

    /// <summary>
    /// Exact key sets of the nested subscription object and, on the next line, the nested
    /// phoneAccess object.
    /// </summary>
    private static readonly string[] SubscriptionKeys = ["status", "paidThrough", "cancelAtPeriodEnd"];
    private static readonly string[] AccessKeys = ["state", "leaseSeconds", "validUntil"];

    /// <summary>
    /// Does no validation of its own; all argument checks live in DecodeBody.
    /// </summary>
    private RcPhoneSubscriptionAnswer(
        int version,
        RcPhoneAccessSource source,
        string accountId,
        long serverNow,
        RcSubscription subscription,
        RcPhoneAccessAnswer access,
        bool canSubscribe,
        bool canManage)
    {
        Version = version;
        Source = source;
        AccountId = accountId;
        ServerNow = serverNow;
        Subscription = subscription;
        Access = access;
        CanSubscribe = canSubscribe;
        CanManage = canManage;
    }

    public int Version { get; }
    public RcPhoneAccessSource Source { get; }
    public string AccountId { get; }
    public long ServerNow { get; }
    public RcSubscription Subscription { get; }
    public RcPhoneAccessAnswer Access { get; }
    public bool CanSubscribe { get; }
    public bool CanManage { get; }
    /// <summary>
    /// For version 1 the source is Subscription exactly when access is Active, so there this
    /// reduces to an Active check; for version 2 an operator-sourced Active answer does not count.
    /// </summary>
    public bool HasActiveSubscription =>
        Source == RcPhoneAccessSource.Subscription && Access is RcPhoneAccessAnswer.Active;
    /// <summary>
    /// Only a version 2 payload with accessSource "operator" can produce the Operator source.
    /// </summary>
    public bool HasOperatorAccess =>
        Source == RcPhoneAccessSource.Operator && Access is RcPhoneAccessAnswer.Active;

    /// <summary>
    /// Accepts "rcp_" followed by 36 characters with a hyphen at suffix positions 8, 13, 18 and 23
    /// and hex digits of either case elsewhere; "rcp_" plus eight hex digits, hyphen, four, hyphen,
    /// four, hyphen, four, hyphen, twelve passes, while an "RCP_" prefix or a missing hyphen fails.
    /// </summary>
    public static bool IsAccountId(string? value)
    {
        // 40 is the 4-character prefix plus the 36-character suffix, so the loop below always sees
        // exactly 36 characters.
        if (value is null || value.Length != 40 || !value.StartsWith("rcp_", StringComparison.Ordinal))
        {
            return false;
        }

        const string hex = "0123456789abcdefABCDEF";
        string suffix = value[4..];
        for (int index = 0; index < suffix.Length; index++)
        {
            char character = suffix[index];
            if (index is 8 or 13 or 18 or 23)
            {
                if (character != '-')
                {
                    return false;
                }
            }
            else if (!hex.Contains(character))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Returns null when RcJson.TryParseObject yields nothing, and otherwise accepts only a version
    /// 1 payload.
    /// </summary>
    public static RcPhoneSubscriptionAnswer? Decode(ReadOnlySpan<byte> utf8Json)
    {
        if (RcJson.TryParseObject(utf8Json) is not { } root)
        {
            return null;
        }

        return Decode(root);
    }

    /// <summary>
    /// Like Decode, but also accepts version 2.
    /// </summary>
    public static RcPhoneSubscriptionAnswer? DecodeAny(ReadOnlySpan<byte> utf8Json)
    {
        if (RcJson.TryParseObject(utf8Json) is not { } root)
        {
            return null;
        }

        return DecodeAny(root);
    }

    /// <summary>
    /// Passes a null declared source, so DecodeBody derives the source from the access state and
    /// skips the version 2 epoch cap.
    /// </summary>
    internal static RcPhoneSubscriptionAnswer? Decode(System.Text.Json.JsonElement root)
    {
        if (!RcJson.HasExactKeys(root, TopKeys) || RcJson.HasDuplicateKeys(root))
        {
            return null;
        }

        // GetProperty throws when a key is missing, so this lookup and those in DecodeBody depend
        // on the HasExactKeys check above having passed.
        if (!RcJson.TryGetStrictInt64(root.GetProperty("version"), out long version) ||
            version != CurrentVersion)
        {
            return null;
        }

        return DecodeBody(root, CurrentVersion, null);
    }

    /// <summary>
    /// The object-kind check comes first because TryGetProperty throws on a non-object element and
    /// no key check has run at this point.
    /// </summary>
    internal static RcPhoneSubscriptionAnswer? DecodeAny(System.Text.Json.JsonElement root)
    {
        if (root.ValueKind != System.Text.Json.JsonValueKind.Object ||
            !root.TryGetProperty("version", out System.Text.Json.JsonElement versionElement) ||
            !RcJson.TryGetStrictInt64(versionElement, out long version))
        {
            return null;
        }

        // Version 1 is handed to Decode, which repeats the key and version checks against TopKeys.
        if (version == CurrentVersion)
        {
            return Decode(root);
        }

        // Any version other than 1 or 2, a key set other than TopKeysV2, duplicate keys, or a
        // non-string accessSource is rejected.
        if (version != OperatorVersion ||
            !RcJson.HasExactKeys(root, TopKeysV2) ||
            RcJson.HasDuplicateKeys(root) ||
            !RcJson.TryGetString(root, "accessSource", out string? accessSourceText))
        {
            return null;
        }

        // Matching is exact and case-sensitive; any other text gives null and the payload is
        // rejected.
        RcPhoneAccessSource? source = accessSourceText switch
        {
            "none" => RcPhoneAccessSource.None,
            "subscription" => RcPhoneAccessSource.Subscription,
            "operator" => RcPhoneAccessSource.Operator,
            _ => null,
        };
        return source is null
            ? null
            : DecodeBody(root, OperatorVersion, source.Value);
    }

    /// <summary>
    /// Shared validation for both versions: top-level scalars, the two flags, the subscription
    /// object, the phoneAccess object, the version 2 epoch cap, then either the operator rules or
    /// the subscription-derived access rules, followed by the canSubscribe rule and the source
    /// match. declaredSource is null for version 1.
    /// </summary>
    private static RcPhoneSubscriptionAnswer? DecodeBody(
        System.Text.Json.JsonElement root,
        int version,
        RcPhoneAccessSource? declaredSource)
    {
        // serverNow must be a strictly positive integer; it is the reference point for every
        // validUntil comparison below.
        if (!RcJson.TryGetString(root, "purpose", out string? purpose) ||
            purpose != Purpose ||
            !RcJson.TryGetString(root, "paymentEnvironment", out string? paymentEnvironment) ||
            paymentEnvironment != PaymentEnvironment ||
            !RcJson.TryGetString(root, "accountId", out string? accountId) ||
            !IsAccountId(accountId) ||
            !RcJson.TryGetStrictInt64(root.GetProperty("serverNow"), out long serverNow) ||
            serverNow <= 0)
        {
            return null;
        }

        if (!RcJson.TryGetBool(root.GetProperty("canSubscribe"), out bool canSubscribe) ||
            !RcJson.TryGetBool(root.GetProperty("canManage"), out bool canManage))
        {
            return null;
        }

        // paidThrough may be JSON null; otherwise it must be a positive integer, per
        // TryOptionalEpoch.
        System.Text.Json.JsonElement subscriptionElement = root.GetProperty("subscription");
        if (!RcJson.HasExactKeys(subscriptionElement, SubscriptionKeys) ||
            !RcJson.TryGetString(subscriptionElement, "status", out string? statusText) ||
            ParseStatus(statusText) is not { } status ||
            !TryOptionalEpoch(subscriptionElement.GetProperty("paidThrough"), out long? paidThrough) ||
            !RcJson.TryGetBool(subscriptionElement.GetProperty("cancelAtPeriodEnd"), out bool cancelAtPeriodEnd))
        {
            return null;
        }

        System.Text.Json.JsonElement accessElement = root.GetProperty("phoneAccess");
        // leaseSeconds must lie in 0 to MaxLeaseSeconds here; each access state below narrows it
        // further.
        if (!RcJson.HasExactKeys(accessElement, AccessKeys) ||
            !RcJson.TryGetString(accessElement, "state", out string? accessState) ||
            !RcJson.TryGetStrictInt64(accessElement.GetProperty("leaseSeconds"), out long leaseSeconds) ||
            leaseSeconds < 0 ||
            leaseSeconds > MaxLeaseSeconds ||
            !TryOptionalEpoch(accessElement.GetProperty("validUntil"), out long? validUntil))
        {
            return null;
        }

        // A null paidThrough or validUntil counts as 0, so absent values always pass this cap.
        if (declaredSource is not null &&
            (serverNow > MaxEpochSeconds ||
             (paidThrough ?? 0L) > MaxEpochSeconds || (validUntil ?? 0L) > MaxEpochSeconds))
        {
            return null;
        }

        RcSubscription subscription =
            new RcSubscription(status, paidThrough, cancelAtPeriodEnd);

        // Operator access needs status "unknown", null paidThrough, both flags and
        // cancelAtPeriodEnd false, state "active" and a lease of at least 1; validUntil may be
        // null, but if given it must be after serverNow with the lease fitting in the gap. With
        // serverNow 1000 and validUntil 1060, a lease of 60 passes and 61 fails.
        if (declaredSource == RcPhoneAccessSource.Operator)
        {
            if ((status != RcSubscriptionStatus.Unknown || paidThrough.HasValue) ||
                cancelAtPeriodEnd ||
                canSubscribe ||
                canManage ||
                accessState != "active" ||
                leaseSeconds < 1 ||
                (validUntil is { } operatorValidUntil &&
                 (operatorValidUntil <= serverNow || leaseSeconds > operatorValidUntil - serverNow)))
            {
                return null;
            }

            // leaseSeconds is bounded to 1..MaxLeaseSeconds here, so the int cast cannot overflow;
            // this branch returns before the state switch, the canSubscribe rule and the source
            // match below.
            return new RcPhoneSubscriptionAnswer(
                version,
                RcPhoneAccessSource.Operator,
                accountId!,
                serverNow,
                subscription,
                new RcPhoneAccessAnswer.Active((int)leaseSeconds, validUntil),
                canSubscribe,
                canManage);
        }

        // Only Active and ActiveEnding statuses grant access; the "active" state requires this and
        // the "expired" state forbids it.
        bool subscriptionAccess =
            status is RcSubscriptionStatus.Active or RcSubscriptionStatus.ActiveEnding;
        RcPhoneAccessAnswer access;
        switch (accessState)
        {
            case "active":
                // Requires a future validUntil, a lease no longer than the time left, an
                // access-granting status, a paidThrough no earlier than validUntil, and
                // canSubscribe false. With serverNow 1000, validUntil 1090 and lease 90,
                // paidThrough 2000 passes but 1080 fails, and a lease of 91 fails.
                if (leaseSeconds < 1 ||
                    validUntil is not { } activeValidUntil ||
                    activeValidUntil <= serverNow ||
                    leaseSeconds > activeValidUntil - serverNow ||
                    !subscriptionAccess ||
                    paidThrough is not { } activePaidThrough ||
                    activePaidThrough < activeValidUntil ||
                    canSubscribe)
                {
                    return null;
                }

                access = new RcPhoneAccessAnswer.Active((int)leaseSeconds, activeValidUntil);
                break;

            case "expired":
                // Lease must be 0 and validUntil present and not after serverNow; a validUntil
                // equal to serverNow counts as expired, matching the strict after-serverNow rule
                // for "active".
                if (leaseSeconds != 0 ||
                    validUntil is not { } expiredValidUntil ||
                    expiredValidUntil > serverNow ||
                    subscriptionAccess)
                {
                    return null;
                }

                access = new RcPhoneAccessAnswer.Expired(expiredValidUntil);
                break;

            case "none":
                // No lease and no validUntil; unlike the other states, any status is allowed.
                if (leaseSeconds != 0 ||
                    validUntil is not null)
                {
                    return null;
                }

                access = new RcPhoneAccessAnswer.None();
                break;

            // Any other state text, including a different letter case, is rejected.
            default:
                return null;
        }

        // Applies to the None and Expired cases too; the Active case has already rejected
        // canSubscribe.
        if (canSubscribe &&
            status is not (RcSubscriptionStatus.None or RcSubscriptionStatus.Canceled or
                RcSubscriptionStatus.IncompleteExpired))
        {
            return null;
        }

        // For version 2 the declared source must equal this, so "subscription" with expired or
        // none access, or "none" with active access, is rejected.
        RcPhoneAccessSource computedSource = access is RcPhoneAccessAnswer.Active
            ? RcPhoneAccessSource.Subscription
            : RcPhoneAccessSource.None;
        if (declaredSource is { } requiredSource && requiredSource != computedSource)
        {
            return null;
        }

        return new RcPhoneSubscriptionAnswer(
            version,
            computedSource,
            accountId!,
            serverNow,
            subscription,
            access,
            canSubscribe,
            canManage);
    }

    /// <summary>
    /// JSON null is accepted as a missing value; anything else must be an integer above zero, so 0
    /// and negatives fail rather than standing for absent.
    /// </summary>
    private static bool TryOptionalEpoch(System.Text.Json.JsonElement element, out long? value)
    {
        value = null;
        if (element.ValueKind == System.Text.Json.JsonValueKind.Null)
        {
            return true;
        }

        if (!RcJson.TryGetStrictInt64(element, out long numeric) || numeric <= 0)
        {
            return false;
        }

        value = numeric;
        return true;
    }

    /// <summary>
    /// Exact, case-sensitive mapping; unmatched or null text gives null, which DecodeBody treats as
    /// a rejection.
    /// </summary>
    internal static RcSubscriptionStatus? ParseStatus(string? text) => text switch
    {
        "none" => RcSubscriptionStatus.None,
        "active" => RcSubscriptionStatus.Active,
        "active_ending" => RcSubscriptionStatus.ActiveEnding,
        "past_due" => RcSubscriptionStatus.PastDue,
        "unpaid" => RcSubscriptionStatus.Unpaid,
        "canceled" => RcSubscriptionStatus.Canceled,
        "incomplete" => RcSubscriptionStatus.Incomplete,
        "incomplete_expired" => RcSubscriptionStatus.IncompleteExpired,
        "paused" => RcSubscriptionStatus.Paused,
        "trialing" => RcSubscriptionStatus.Trialing,
        "not_eligible" => RcSubscriptionStatus.NotEligible,
        "duplicate" => RcSubscriptionStatus.Duplicate,
        "unknown" => RcSubscriptionStatus.Unknown,
        _ => null
    };

    /// <summary>
    /// Shows only the subscription status and the access case, not the account id or timestamps.
    /// </summary>
    public override string ToString() =>
        $"RcPhoneSubscriptionAnswer({Subscription.Status}, {Access})";
}
