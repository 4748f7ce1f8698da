using System;
using System.Collections.Generic;
using System.IO;
using LorleNia.Windows.Phone.Activation;

namespace LorleNia.Windows.Simulation;

/// <summary>Recognises the local-only verification and simulation switches and the matching exe-name suffixes.
///
/// Matching of switches is exact, ordinal and <b>case-sensitive</b>; the exe-name suffixes are matched
/// case-insensitively.</summary>
internal static class LaunchSwitchRecognizer
{
    public const string SimulateFlag = "--simulate-league";
    public const string VerifyFlag = "--verify-ui";
    /// <summary>Alias equivalent to <c>--verify-ui</c>.</summary>
    public const string VerifyOverlaysFlag = "--verify-overlays";
    public const string FixturesFlag = "--simulation-fixtures";

    /// <summary>Exe-name suffix (before the <c>.exe</c> extension) that requests simulation.</summary>
    public const string SimulateExeSuffix = ".Simulate";

    /// <summary>Exe-name suffix (before the <c>.exe</c> extension) that requests verification.</summary>
    public const string VerifyExeSuffix = ".Verify";

    /// <summary>Exit code for a refused launch: missing or malformed local simulation configuration, or combined
    /// <c>--verify-ui</c> + <c>--simulate-league</c>.</summary>
    public const int RefusedExitCode = 64;

    /// <summary>Classifies <paramref name="args"/> together with the running executable's path (its filename without
    /// extension, case-insensitively matched). The game's account-link scheme wins outright over everything else,
    /// including the exe suffix.</summary>
    public static LaunchSwitch Classify(IReadOnlyList<string> args, string? processPath)
    {
        // The account-link scan runs first and over all arguments, so a link anywhere suppresses
        // every switch and exe suffix.
        for (int index = 0; index < args.Count; index++)
        {
            if (AccountActivationArgs.IsAccountScheme(args[index]))
            {
                return LaunchSwitch.None;
            }
        }

        // A null process path becomes an empty name, which matches neither suffix.
        string exeName = Path.GetFileNameWithoutExtension(processPath ?? string.Empty);
        bool verify = exeName.EndsWith(VerifyExeSuffix, StringComparison.OrdinalIgnoreCase);
        bool simulate = exeName.EndsWith(SimulateExeSuffix, StringComparison.OrdinalIgnoreCase);
        bool nearMiss = false;
        bool fixturesSeen = false;

        for (int index = 0; index < args.Count; index++)
        {
            // A null entry is treated as empty text, which matches no switch and is not a near
            // miss.
            string arg = args[index] ?? string.Empty;
            if (string.Equals(arg, VerifyFlag, StringComparison.Ordinal)
                || string.Equals(arg, VerifyOverlaysFlag, StringComparison.Ordinal))
            {
                verify = true;
            }
            else if (string.Equals(arg, SimulateFlag, StringComparison.Ordinal))
            {
                simulate = true;
            }
            else if (string.Equals(arg, FixturesFlag, StringComparison.Ordinal))
            {
                // A value-less or repeated --simulation-fixtures is a hard refusal, never a last-occurrence win.
                if (fixturesSeen || index + 1 >= args.Count || LooksLikeSwitch(args[index + 1] ?? string.Empty))
                {
                    nearMiss = true;
                }

                fixturesSeen = true;
                // Skipping the value keeps a fixture path that happens to look like a near miss
                // from being judged as a switch.
                index++; // the candidate value is consumed either way: bad or good, it is not a separate argument
            }
            else if (IsNearMiss(arg))
            {
                nearMiss = true;
            }
        }

        if (fixturesSeen && !simulate)
        {
            // Fixtures are only meaningful together with simulation.
            nearMiss = true;
        }

        // Conflict is checked before near misses, so verify plus simulate is reported as a
        // conflict even when other switches are malformed.
        if (verify && simulate)
        {
            return LaunchSwitch.Conflict;
        }

        if (nearMiss)
        {
            return LaunchSwitch.NearMiss;
        }

        if (simulate)
        {
            return LaunchSwitch.Simulate;
        }

        // Verification is returned only when simulation is absent and nothing malformed was seen.
        return verify ? LaunchSwitch.Verify : LaunchSwitch.None;
    }

    /// <summary>The fixture directory named after the first <c>--simulation-fixtures</c> in <paramref name="args"/>,
    /// or null when the switch is absent (the caller then decides the default).</summary>
    public static string? FixturesDirectory(IReadOnlyList<string> args)
    {
        // Only a switch with a following argument is matched; a trailing --simulation-fixtures
        // yields null here, and Classify already reports it as a near miss.
        for (int index = 0; index + 1 < args.Count; index++)
        {
            if (string.Equals(args[index], FixturesFlag, StringComparison.Ordinal))
            {
                return args[index + 1];
            }
        }

        return null;
    }

    private static bool LooksLikeSwitch(string arg) => arg.StartsWith('-') || arg.StartsWith('/');

    /// <summary>True for an argument introduced like a switch (leading '-', '/', '–' or '—') whose name, in any case,
    /// starts with "simulat", "verify" or "sim-", or is exactly "sim".</summary>
    private static bool IsNearMiss(string arg)
    {
        string stripped = arg.TrimStart('-', '/', '–', '—').Trim();
        // An unchanged length means there was no leading switch character and no surrounding
        // whitespace to trim.
        if (stripped.Length == arg.Length)
        {
            return false; // never introduced as a switch
        }

        // Exact switches are matched before this check, so only unrecognised spellings such as
        // "--Simulate-League" or "-verify" get here.
        return stripped.StartsWith("simulat", StringComparison.OrdinalIgnoreCase)
            || stripped.StartsWith("verify", StringComparison.OrdinalIgnoreCase)
            || stripped.StartsWith("sim-", StringComparison.OrdinalIgnoreCase)
            || stripped.Equals("sim", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Single source of truth for rendering a <see cref="LaunchSwitch"/> as user- or log-visible text.</summary>
    public static string Describe(LaunchSwitch value) => value switch
    {
        LaunchSwitch.Verify => "'--verify-ui' / '*.Verify.exe'",
        LaunchSwitch.Simulate => "'--simulate-league' / '*.Simulate.exe'",
        LaunchSwitch.Conflict => "both verification and simulation",
        LaunchSwitch.NearMiss => "a malformed or unrecognised verification/simulation switch",
        _ => "no local-only switch",
    };
}
