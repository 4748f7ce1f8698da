using System;
using System.Globalization;

namespace SelroTro.Domain.Account;

/// <summary>
/// One phone account lane only: `phone-account.example` → auth, token, revoke, entitlement, checkout, and billing-portal URLs; any other origin → null (no resolution).
/// Config is immutable, non-secret, and carries no device/install/refresh identity. Loopback
/// origins exist only through <see cref="PhoneLoopbackForTesting"/>.
/// </summary>
public sealed class RcAccountConfig : IEquatable<RcAccountConfig>
{
    public enum AccountPurpose
    {
        Phone,
    }

    public const string CallbackScheme = "example.phoneaccount.app.account";
    public const string ClientId = "rc-mac-phone";
    public const string Audience = "urn:phoneaccount:phone-subscription";
    public const string HostedHost = "phone-account.example";
    public const string AuthPrefix = "/api/phone-auth/v1";
    public const string BillingPrefix = "/api/phone-billing/v1";

    public RcAccountConfig.AccountPurpose Purpose => RcAccountConfig.AccountPurpose.Phone;

    public static RcAccountConfig Phone { get; } = new RcAccountConfig("https://phone-account.example");

    public string Origin { get; }

    /// <summary>
    /// Prefixed with "phone|" so keys stay separate from any other purpose keyed by the same
    /// origin.
    /// </summary>
    public string EnvironmentKey => "phone|" + Origin;

    public System.Uri StartUrl { get; }

    public System.Uri TokenUrl { get; }

    public System.Uri RevokeUrl { get; }

    public System.Uri EntitlementUrl { get; }

    public System.Uri CheckoutUrl { get; }

    public System.Uri PortalUrl { get; }

    private RcAccountConfig(string origin)
    {
        Origin = origin;
        // Origin must carry no trailing slash, or each address gets a doubled slash after the
        // host.
        StartUrl = new System.Uri(origin + AuthPrefix + "/start");
        TokenUrl = new System.Uri(origin + AuthPrefix + "/token");
        RevokeUrl = new System.Uri(origin + AuthPrefix + "/revoke");
        EntitlementUrl = new System.Uri(origin + BillingPrefix + "/entitlement");
        CheckoutUrl = new System.Uri(origin + BillingPrefix + "/checkout");
        PortalUrl = new System.Uri(origin + BillingPrefix + "/portal");
    }

    /// <summary>
    /// Turns an app-owned auth base into credentialed config, or null when it isn't one of the
    /// exact allowed origins — unset, garbage, plain http, or hosted-but-the-wrong-port.
    /// </summary>
    public static RcAccountConfig TryCreate(string authBase)
    {
        // Only these four exact spellings match; case, whitespace, other ports, paths or http all
        // return null, and null input does too.
        if (authBase is not ("https://phone-account.example" or "https://phone-account.example/" or "https://phone-account.example:443" or "https://phone-account.example:443/"))
        {
            return null;
        }

        // Every accepted spelling maps to the one shared instance, so the trailing slash and
        // explicit 443 never reach the URLs.
        return Phone;
    }

    /// <summary>
    /// Loopback origin at <paramref name="port"/> for emulator/conformance tests, never the
    /// production path. Returns null when the port is out of range.
    /// </summary>
    internal static RcAccountConfig PhoneLoopbackForTesting(int port)
    {
        return port is < 1 or > 65535 ? null : new RcAccountConfig("http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Equality and hashing use only Origin with ordinal comparison, so two configs with the same
    /// origin are interchangeable.
    /// </summary>
    public bool Equals(RcAccountConfig other) => other is not null && string.Equals(Origin, other.Origin, StringComparison.Ordinal);

    public override bool Equals(object obj) => Equals(obj as RcAccountConfig);

    public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Origin);
}
