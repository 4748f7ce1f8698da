using System.Globalization;
using System.Linq;
using SelroTro.Domain.ChampSelect;
using SelroTro.Domain.Builds;
using SelroTro.Domain.Localization;

namespace LorleNia.Windows.Shell;

/// <summary>
/// Label style for the pure domain's machine values, and nothing else —
/// meaning lives in the core localization.
/// </summary>
public static class DomainText
{
    /// <summary>
    /// Every number and lowercasing below uses the formatter culture from the core localization
    /// context, not the thread culture.
    /// </summary>
    public static CultureInfo Culture => RiftLocalization.Context.FormatterCulture;

    /// <summary>
    /// "N0" adds group separators and no decimals, so 12345 becomes "12,345" under en-US.
    /// </summary>
    public static string Number(int n) => n.ToString("N0", Culture);

    /// <summary>
    /// A role outside the five listed yields an empty string, never null.
    /// </summary>
    public static string Role(MetaRole role) => role switch
    {
        MetaRole.Top => RiftLocalization.T("Top"),
        MetaRole.Jungle => RiftLocalization.T("Jungle"),
        MetaRole.Mid => RiftLocalization.T("Mid"),
        MetaRole.Adc => RiftLocalization.T("ADC"),
        MetaRole.Support => RiftLocalization.T("Support"),
        _ => "",
    };

    /// <summary>Riot's position names, read at the boundary.</summary>
    public static string Position(string? p) => (p?.ToUpperInvariant() switch
    {
        "MIDDLE" => RiftLocalization.T("Mid"),
        "TOP" => RiftLocalization.T("Top"),
        "JUNGLE" => RiftLocalization.T("Jungle"),
        "BOTTOM" => RiftLocalization.T("Bot"),
        "UTILITY" => RiftLocalization.T("Support"),
        _ => "",
    }).ToLower(Culture);

    /// <summary>
    /// Static backend sentences. We can only recognise exact English
    /// keys; unknown live text is passed through unchanged.
    /// </summary>
    public static string Reason(string reason)
    {
        // The strict ">" needs at least one character between prefix and suffix, so the bare
        // "popular build:  not supported" falls through to the switch.
        if (reason.Length > "popular build: ".Length + " not supported".Length &&
            reason.StartsWith("popular build: ", StringComparison.Ordinal) &&
            reason.EndsWith(" not supported", StringComparison.Ordinal))
        {
            // Slice between the fixed prefix and suffix: "popular build: Arena not supported"
            // gives "Arena".
            var mode = reason["popular build: ".Length..^" not supported".Length];
            // Only the Arena mode name has a translation; any other mode is inserted unchanged.
            return RiftLocalization.T("popular build: {0} not supported",
                mode == "Arena" ? RiftLocalization.T("Arena") : mode);
        }

        // Matching is exact and case-sensitive; any other sentence is returned as given.
        return reason switch
        {
            "Position lists are unavailable right now." =>
                RiftLocalization.T("Position lists are unavailable right now."),
            "No positions were listed." =>
                RiftLocalization.T("No positions were listed."),
            "Position lists couldn't be read." =>
                RiftLocalization.T("Position lists couldn't be read."),
            "champion not identified" =>
                RiftLocalization.T("champion not identified"),
            "role unknown — op.gg needs a lane" =>
                RiftLocalization.T("role unknown — op.gg needs a lane"),
            "op.gg unavailable" => RiftLocalization.T("op.gg unavailable"),
            "op.gg data not recognized" =>
                RiftLocalization.T("op.gg data not recognized"),
            "no op.gg matchup for this pick" =>
                RiftLocalization.T("no op.gg matchup for this pick"),
            "no op.gg build for this pick" =>
                RiftLocalization.T("no op.gg build for this pick"),
            "no lane opponent identified" =>
                RiftLocalization.T("no lane opponent identified"),
            _ => reason,
        };
    }

    /// <summary>
    /// Item phase reasons produced by the pure domain. Only this presentation
    /// boundary translates the explanation.
    /// </summary>
    public static string ItemReason(string reason)
    {
        // Count reasons look like "12 CC" or "≥3 CC"; the "≥" is one char, so [1..^3] leaves "3".
        if (reason.EndsWith(" CC", StringComparison.Ordinal))
        {
            var raw = reason.StartsWith("≥", StringComparison.Ordinal)
                ? reason[1..^3]
                : reason[..^3];
            // NumberStyles.None rejects signs, spaces and group separators, so "1,000 CC" or " CC"
            // fail to parse and fall through to the switch unchanged.
            if (int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out var count))
                return reason.StartsWith("≥", StringComparison.Ordinal)
                    ? RiftLocalization.T("≥{0:N0} CC", count)
                    : RiftLocalization.T("{0:N0} CC", count);
        }

        // Exact ordinal match; unknown phrases pass through.
        return reason switch
        {
            "vs AD" => RiftLocalization.T("vs AD"),
            "vs AP" => RiftLocalization.T("vs AP"),
            "vs mixed" => RiftLocalization.T("vs mixed"),
            "vs assassin dive" => RiftLocalization.T("vs assassin dive"),
            "defensive" => RiftLocalization.T("defensive"),
            _ => reason,
        };
    }

    /// <summary>
    /// Translate source qualifiers joined with " · ". Machine data keys inside
    /// the text (champion, patch numbers) are not display prose.
    /// </summary>
    public static string Scope(string? scope)
    {
        // Null becomes "", which splits into one empty part and joins back to "". Empty parts are
        // kept so the separators survive the join.
        var parts = (scope ?? "").Split(" · ", StringSplitOptions.None);
        for (var i = 0; i < parts.Length; i++)
        {
            var part = parts[i];
            // "GOLD+" becomes the localized "Gold+"; the length check leaves a lone "+" alone, and
            // a non-tier word ending in "+" falls to the checks below.
            if (part.Length > 1 && part.EndsWith('+') &&
                RankTierTitle(part[..^1]) is { } exactTier)
            {
                parts[i] = RiftLocalization.T("{0}+", exactTier);
                continue;
            }
            // The patch number after "patch " is kept as data; only the frame is translated.
            if (part == "all ranks") parts[i] = RiftLocalization.T("all ranks");
            else if (part == "rank unreported")
                parts[i] = RiftLocalization.T("rank unreported");
            else if (part.StartsWith("patch ", StringComparison.Ordinal))
                parts[i] = RiftLocalization.T("patch {0}", part["patch ".Length..]);
            else if (part.StartsWith("vs ", StringComparison.Ordinal))
                parts[i] = RiftLocalization.T("vs {0}",
                    GameText.Champion(part["vs ".Length..]));
            else if (part == "ARAM") parts[i] = RiftLocalization.T("ARAM");
        }
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Case- and whitespace-insensitive; null for an unknown tier lets callers test the result, as
    /// Scope does.
    /// </summary>
    public static string? RankTierTitle(string tier) => tier.Trim().ToUpperInvariant() switch
    {
        "IRON" => RiftLocalization.T("Iron"),
        "BRONZE" => RiftLocalization.T("Bronze"),
        "SILVER" => RiftLocalization.T("Silver"),
        "GOLD" => RiftLocalization.T("Gold"),
        "PLATINUM" => RiftLocalization.T("Platinum"),
        "EMERALD" => RiftLocalization.T("Emerald"),
        "DIAMOND" => RiftLocalization.T("Diamond"),
        "MASTER" => RiftLocalization.T("Master"),
        "GRANDMASTER" => RiftLocalization.T("Grandmaster"),
        "CHALLENGER" => RiftLocalization.T("Challenger"),
        _ => null,
    };

    /// <summary>
    /// Short forms are translation keys too, so a language may replace the abbreviation.
    /// </summary>
    public static string? RankTierShort(string tier) => tier.Trim().ToUpperInvariant() switch
    {
        "IRON" => RiftLocalization.T("IRON"),
        "BRONZE" => RiftLocalization.T("BRON"),
        "SILVER" => RiftLocalization.T("SILV"),
        "GOLD" => RiftLocalization.T("GOLD"),
        "PLATINUM" => RiftLocalization.T("PLAT"),
        "EMERALD" => RiftLocalization.T("EMER"),
        "DIAMOND" => RiftLocalization.T("DIAM"),
        "MASTER" => RiftLocalization.T("MAST"),
        "GRANDMASTER" => RiftLocalization.T("GM"),
        "CHALLENGER" => RiftLocalization.T("CHALL"),
        _ => null,
    };

    /// <summary>
    /// Existing source-channel IDs are stable data; only their rendering is
    /// translated.
    /// </summary>
    public static string Channel(string readable) => readable switch
    {
        "empower multiply" => RiftLocalization.T("empower multiply"),
        "mobility stacking" => RiftLocalization.T("mobility stacking"),
        "setup payoff" => RiftLocalization.T("setup payoff"),
        "tempo alignment" => RiftLocalization.T("tempo alignment"),
        "protective interposition" => RiftLocalization.T("protective interposition"),
        _ => readable,
    };
    /// <summary>
    /// Order of the input list is kept in the joined text.
    /// </summary>
    public static string Channels(IReadOnlyList<string> readable) =>
        string.Join(" · ", readable.Select(Channel));

    /// <summary>
    /// Exact matches only; other provenance text is shown as given.
    /// </summary>
    public static string Provenance(string provenance) => provenance switch
    {
        "op.gg popular — not recommended" => RiftLocalization.T("op.gg popular — not recommended"),
        "Blitz popular — not recommended" => RiftLocalization.T("Blitz popular — not recommended"),
        "op.gg matchup · all ranks" => RiftLocalization.T("op.gg matchup · all ranks"),
        "Blitz matchup" => RiftLocalization.T("Blitz matchup"),
        _ => provenance,
    };

    /// <summary>
    /// Caption on a counters chart: op.gg data over all ranks, as win rate
    /// against your pick.
    /// </summary>
    public static string CountersCaption() => RiftLocalization.T("op.gg all ranks · WR vs your pick");

    /// <summary>
    /// The Champ Select build pill: <see langword="null"/> when there is no
    /// build to show.
    /// </summary>
    public static string? ChampSelectBuildPill(MetaBuildAdvice? advice)
    {
        // Null advice or any result other than a build case shows no pill.
        if (advice?.Result is not MetaBuildResult.BuildCase)
            return null;
        if (advice.Source == BuildDataSource.Opgg)
            return RiftLocalization.T("op.gg popular · not enemy-specific");
        return RiftLocalization.T("Blitz popular · {0} · not enemy-specific", Scope(advice.ScopeLabel));
    }

    /// <summary>The build panel's own source label.</summary>
    public static string PopularPanelCaption(MetaBuildAdvice advice)
    {
        if (advice.Source == BuildDataSource.Opgg)
            return RiftLocalization.T("op.gg popular · unverified");
        return RiftLocalization.T("Blitz popular · {0}", Scope(advice.ScopeLabel));
    }

    /// <summary>
    /// The Runes tab's construction note, shown only for a page that was
    /// constructed rather than observed.
    /// </summary>
    public static string? RuneCaption(MetaRunePage? page)
    {
        // Null pages and observed pages both give no caption.
        if (page is not { Constructed: true })
            return null;
        return RiftLocalization.T("runes constructed from popular picks · not one observed page");
    }

    /// <summary>
    /// Null means no caption, for the NullToCollapsedConverter style of binding.
    /// </summary>
    public static string? LateItemsCaption(MetaBuild build) =>
        build.LateItemsOmitted
            ? RiftLocalization.T("later items not shown · Blitz gives no reliable order past the core")
            : null;

    public static string CompletionLabel(MetaBuild build) =>
        build.LateItemsOmitted
            ? RiftLocalization.T("core complete ✓")
            : RiftLocalization.T("build complete ✓");

    /// <summary>
    /// Why the counters chart is absent. Present only when the counters
    /// section failed; blank otherwise.
    /// </summary>
    public static string? CountersStatusLine(MetaBuildAdvice advice) =>
        advice.CountersStatus == SectionStatus.Failed
            ? RiftLocalization.T("op.gg counters unavailable · retrying")
            : null;

    public static string MatchupBuildCaption(MatchupAdvice advice)
    {
        if (advice.Source == BuildDataSource.Opgg)
            return RiftLocalization.T("op.gg matchup · all ranks · unverified");

        return RiftLocalization.T("Blitz matchup · {0}", Scope(advice.ScopeLabel));
    }

    public static string? EditorialCaption(MatchupAdvice advice)
    {
        // A Blitz matchup's editorial provenance is already its scope label,
        // and the panel appends that scope to every section.
        if (advice.Source != BuildDataSource.Opgg) return null;
        // Statuses other than the three listed give no caption.
        return advice.EditorialStatus switch
        {
            SectionStatus.Usable => RiftLocalization.T("verdict & tip: op.gg · all ranks · unverified"),
            SectionStatus.NoCoverage => RiftLocalization.T("no op.gg verdict or tip for this pair"),
            SectionStatus.Failed => RiftLocalization.T("op.gg verdict & tip unavailable · retrying"),
            _ => null,
        };
    }

    /// <summary>The spell caption depends on what yielded the loadout;
    /// the engine owns that answer.</summary>
    public static string? SpellSourceLabel(IReadOnlyList<SpellRec>? spells) =>
        BuildSourceLabels.SpellSourceLabel(spells);

    /// <summary>A summoner spell's name in the active language, from its spell key (e.g. SummonerFlash).</summary>
    public static string SummonerSpell(string? spellType) =>
        string.IsNullOrEmpty(spellType) ? RiftLocalization.T("Spell") : Overlay.Panels.SpellDisplayNames.Label(spellType);

    /// <summary>An ability cell's label: the ability key (Q, W, E, R) in upper case.</summary>
    public static string CooldownAbility(string? abilityId) =>
        string.IsNullOrEmpty(abilityId) ? RiftLocalization.T("?") : abilityId.ToUpperInvariant();
}
