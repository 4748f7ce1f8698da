namespace SelroTro.Domain.Relaunch;

/// <summary>
/// End-to-end test seam: parses an injected token into a gameflow fetch outcome. Recognises the
/// non-session outcomes by name and otherwise any canonical gameflow phase; null when the token is
/// empty or unrecognised.
/// </summary>
public static class E2EGameflowInjection
{
    public static GameflowFetch? Fetch(string? token)
    {
        // Trimmed first, so surrounding whitespace never makes a token unrecognised.
        var t = token?.Trim();
        if (string.IsNullOrEmpty(t)) return null;

        // The outcome names are matched case-insensitively and take precedence over phase names.
        switch (t.ToLowerInvariant())
        {
            case "notingame": return GameflowFetch.NotInGame;
            case "undecodable": return GameflowFetch.Undecodable;
            case "unreachable": return GameflowFetch.Unreachable;
            default:
                // The trimmed token keeps its case here; CanonicalPhase decides what it accepts,
                // and a null result falls through to null.
                var phase = GameflowSafetyRules.CanonicalPhase(t);
                if (phase != null) return GameflowFetch.FromSession(new GameflowSession(phase, null, null));
                break;
        }

        return null;
    }
}
