/*
 * Builds the build and matchup providers for the Windows app. Each method creates an OP.GG
 * provider and wraps it in a Blitz provider only when BlitzEnabled is true. All wrapped providers
 * share one lazily built source, so with the flag false that source is never constructed.
 */
using System;
using LorleNia.Windows.Shell;
using SelroTro.Domain.Blitz;
using SelroTro.Domain.Builds;
using SelroTro.Domain.Opgg;

namespace LorleNia.Windows.Integration;

public static class BlitzComposition
{
    // Off: callers get the OP.GG providers unwrapped.
    public static readonly bool BlitzEnabled = false;
    // One Blitz source shared by every Blitz provider below; built once on first need.
    private static readonly Lazy<IBlitzBuildSource> SharedSource = new(() =>
        new BlitzBuildSource(
            new BlitzHttpTransport("LorleNia-Windows/" + AppVersionInfo.Current),
            new BlitzReferenceLoader(),
            new BlitzCooldown()));

    public static IMetaBuildProvider PopularMetaProvider(OpggMcpClient opgg)
    {
        var inner = OpggProviderFactory.CreateMetaBuildProvider(opgg);
        // SharedSource.Value is only read on the true branch, so the Blitz transport is first
        // built when a wrapped provider is first requested.
        return BlitzEnabled ? BlitzProviderFactory.PopularMetaProvider(SharedSource.Value, inner) : inner;
    }

    public static IMetaBuildProvider ChampSelectMetaProvider(OpggMcpClient opgg)
    {
        var inner = OpggProviderFactory.CreateMetaBuildProvider(opgg);
        return BlitzEnabled ? BlitzProviderFactory.ChampSelectMetaProvider(SharedSource.Value, inner) : inner;
    }

    public static (IMatchupBuildProvider Matchup, ISummonerSpellRecProvider Spells) MatchupProviders(OpggMcpClient opgg)
    {
        var inner = OpggProviderFactory.CreateMatchupProvider(opgg);
        // One OP.GG object fills both tuple slots, so its type must implement both provider
        // interfaces; the Blitz wrapper likewise.
        if (!BlitzEnabled) return (inner, inner);
        var blitz = BlitzProviderFactory.MatchupProvider(SharedSource.Value, inner);
        return (blitz, blitz);
    }
}
