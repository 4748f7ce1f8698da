using System.Text.RegularExpressions;

namespace SelroTro.Domain.Updates;

/// <summary>
/// A complete, immutable update-feed trust profile: path, channel, installer naming,
/// and credential policy. <see cref="PrivateBeta"/> and <see cref="PublicBeta"/> are the two
/// instances.
/// </summary>
public sealed class UpdateFeedProfile
{
    private const string InstallerSuffix = "-win-x64.exe";
    private readonly Regex _installerName;
    private readonly string _installerPrefix;
    private readonly string _prereleaseLabel;

    private UpdateFeedProfile(
        string name,
        string pathPrefix,
        string channel,
        string installerPrefix,
        string prereleaseLabel,
        bool requiresCredential)
    {
        Name = name;
        PathPrefix = pathPrefix;
        Channel = channel;
        RequiresCredential = requiresCredential;
        _installerPrefix = installerPrefix;
        _prereleaseLabel = prereleaseLabel;
        AppcastUrl = UpdateFeedPolicy.Origin + pathPrefix + "appcast.xml";
        AppcastSignatureUrl = AppcastUrl + ".signature";
        // Group 1 captures only the version, for example "1.4.0-windows-beta.12" from
        // "LorleNia-Windows-Beta-Setup-1.4.0-windows-beta.12-win-x64.exe". Each numeric part
        // is capped at 9 digits so it fits an int. The sequence cannot start with 0 and is at
        // least 1. \A and \z anchor the whole leaf, so no path segment, query or trailing newline
        // can get through.
        _installerName = new Regex(
            $"\\A{Regex.Escape(installerPrefix)}([0-9]{{1,9}}\\.[0-9]{{1,9}}\\.[0-9]{{1,9}}-{Regex.Escape(prereleaseLabel)}\\.[1-9][0-9]{{0,8}}){Regex.Escape(InstallerSuffix)}\\z",
            RegexOptions.CultureInvariant);
    }
    /// <summary>Stable profile name: "private-beta" or "public-beta".</summary>
    public string Name { get; }

    /// <summary>Path prefix every URL of the channel lives under.</summary>
    public string PathPrefix { get; }

    /// <summary>Absolute appcast URL for this profile.</summary>
    public string AppcastUrl { get; }

    /// <summary>Absolute appcast-signature URL for this profile.</summary>
    public string AppcastSignatureUrl { get; }

    /// <summary>Channel this profile serves and accepts (appcast and download).</summary>
    public string Channel { get; }

    /// <summary>True when requests to this profile must carry the shared tester credential.</summary>
    public bool RequiresCredential { get; }

    /// <summary>Numeric prerelease sequence for <paramref name="version"/>, or null.</summary>
    public int? SequenceOf(UpdateVersion version) => version.PrereleaseSequence(_prereleaseLabel);

    /// <summary>The leaf an installer uses for <paramref name="version"/>.</summary>
    public string InstallerFileName(string version) => _installerPrefix + version + InstallerSuffix;

    /// <summary>Absolute URL of a version's installer on this profile.</summary>
    public string InstallerUrl(string version) =>
        UpdateFeedPolicy.Origin + PathPrefix + InstallerFileName(version);

    /// <summary>The version a valid installer leaf names, else null.</summary>
    public string? VersionFromInstallerFileName(string? fileName)
    {
        // The empty-or-null check comes first. The length cap keeps the regex away from very long
        // input.
        if (string.IsNullOrEmpty(fileName) || fileName.Length > 160)
        {
            return null;
        }

        var match = _installerName.Match(fileName);
        return match.Success ? match.Groups[1].Value : null;
    }

    /// <summary>Request allowlist on this profile: its two control files plus its version
    /// installers.</summary>
    public bool IsAllowedRequestUrl(string? url)
    {
        if (string.IsNullOrEmpty(url))
        {
            return false;
        }

        // Control files are matched by exact string only. Installers must pass the full leaf
        // pattern as well.
        return url == AppcastUrl || url == AppcastSignatureUrl || IsAllowedInstallerUrl(url);
    }

    /// <summary>Download allowlist on this profile: its version installers only; control
    /// files are never install inputs.</summary>
    public bool IsAllowedInstallerUrl(string? url)
    {
        var prefix = UpdateFeedPolicy.Origin + PathPrefix;
        // The match is ordinal and case-sensitive. What is left after the prefix must be the whole
        // leaf, so a prefix followed by a subdirectory or query fails the leaf regex.
        if (string.IsNullOrEmpty(url) || !url.StartsWith(prefix, StringComparison.Ordinal))
        {
            return false;
        }

        return VersionFromInstallerFileName(url[prefix.Length..]) is not null;
    }

    /// <summary>Every part of the policy, stated once in a fixed order.
    /// Pure: no I/O, clock, network, environment, or ambient state.</summary>
    public UpdateRejection Evaluate(UpdateCandidate candidate, string? installedVersion)
    {
        // A broken installed version rejects every candidate, because "newer" cannot be decided
        // without it.
        if (!UpdateVersion.TryParse(installedVersion, out var installed))
        {
            return UpdateRejection.InstalledVersionMalformed;
        }

        if (!string.Equals(candidate.Channel, Channel, StringComparison.Ordinal))
        {
            return UpdateRejection.Channel;
        }

        if (!string.Equals(
                candidate.OperatingSystem,
                UpdateFeedPolicy.OperatingSystem,
                StringComparison.Ordinal))
        {
            return UpdateRejection.OperatingSystem;
        }

        // The version must parse and must also carry this profile's prerelease label with a
        // numeric sequence. A stable version, or one from another channel, is refused.
        if (!UpdateVersion.TryParse(candidate.Version, out var version) ||
            SequenceOf(version) is null)
        {
            return UpdateRejection.VersionMalformed;
        }

        // Strictly newer: re-offering the installed build, or an older one, is rejected.
        if (version.CompareTo(installed) <= 0)
        {
            return UpdateRejection.NotNewer;
        }

        // The allowlist check runs before the exact-URL comparison. This way a foreign or
        // malformed URL is reported as DownloadUrl, not as a version mismatch.
        if (!IsAllowedInstallerUrl(candidate.DownloadUrl))
        {
            return UpdateRejection.DownloadUrl;
        }

        // The URL must name the same version the entry claims. An entry claiming a newer version
        // cannot point at an older or different installer.
        if (!string.Equals(
                candidate.DownloadUrl,
                InstallerUrl(candidate.Version),
                StringComparison.Ordinal))
        {
            return UpdateRejection.FileVersionMismatch;
        }

        if (!UpdateFeedPolicy.IsWellFormedSignature(candidate.Signature))
        {
            return UpdateRejection.Signature;
        }

        // Zero and negative lengths are rejected, as is anything over 400 MiB (419,430,400 bytes).
        if (candidate.Length is <= 0 or > UpdateFeedPolicy.MaxInstallerBytes)
        {
            return UpdateRejection.Length;
        }

        return UpdateRejection.None;
    }

    /// <summary>Of the candidates that pass, the one with the newest version on this profile;
    /// null when none do.
    ///
    /// Selection before validation would let one malformed or hostile entry mask a valid
    /// update, so every candidate is evaluated first and only passing ones compete.</summary>
    public UpdateCandidate? SelectNewest(
        IEnumerable<UpdateCandidate> candidates,
        string? installedVersion)
    {
        UpdateCandidate? best = null;
        UpdateVersion? bestVersion = null;

        foreach (var candidate in candidates)
        {
            // Every entry is fully evaluated first, so one rejected entry never stops a later
            // valid one from being chosen.
            if (Evaluate(candidate, installedVersion) != UpdateRejection.None)
            {
                continue;
            }

            // Evaluate already proved this parses.
            _ = UpdateVersion.TryParse(candidate.Version, out var parsed);
            // The comparison is strict, so when two entries share the newest version the first one
            // in feed order is kept.
            if (bestVersion is null || parsed!.CompareTo(bestVersion) > 0)
            {
                best = candidate;
                bestVersion = parsed;
            }
        }

        // This is null when the sequence is empty or no entry passes.
        return best;
    }
    /// <summary>The private-beta profile ("/api/beta/windows/updates/", "windows-beta").
    /// Credential-gated.</summary>
    public static UpdateFeedProfile PrivateBeta { get; } = new(
        name: "private-beta",
        pathPrefix: UpdateFeedPolicy.PathPrefix,
        channel: UpdateFeedPolicy.Channel,
        installerPrefix: "LorleNia-Windows-Beta-Setup-",
        prereleaseLabel: "windows-beta",
        requiresCredential: true);

    /// <summary>The public beta profile: "/updates/windows-public-beta/",
    /// "windows-public-beta". Credential-free.</summary>
    public static UpdateFeedProfile PublicBeta { get; } = new(
        name: "public-beta",
        pathPrefix: "/updates/windows-public-beta/",
        channel: "windows-public-beta",
        installerPrefix: "LorleNia-Windows-Public-Beta-Setup-",
        prereleaseLabel: "windows-public-beta",
        requiresCredential: false);
}
