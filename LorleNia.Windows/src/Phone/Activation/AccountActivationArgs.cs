using System.Collections.Generic;

namespace LorleNia.Windows.Phone.Activation;

/// <summary>
/// Converts protocol arguments into the closed activation shape.
/// </summary>
public static class AccountActivationArgs
{
    private const string SchemePrefix = "com.lorlenia.app.account:";

    /// <summary>
    /// Null when no argument uses the account scheme, so ordinary launches are not treated as
    /// activations.
    /// </summary>
    public static AccountActivation Classify(IReadOnlyList<string> args)
    {
        if (args is null || args.Count == 0)
            return null;

        bool accountProtocol = false;
        foreach (string arg in args)
            if (IsAccountScheme(arg))
            {
                accountProtocol = true;
                break;
            }

        if (!accountProtocol)
            return null;

        // The exact platform callback is the only account payload. An adjacent or repeated account URL collapses to Show.
        return args.Count == 1 && AccountActivation.TryCallback(args[0]) is AccountActivation callback ? callback : AccountActivation.Show;
    }

    public static bool IsAccountScheme(string arg)
    {
        // Case-insensitive because scheme names are case-insensitive, so
        // "COM.LORLENIA.APP.ACCOUNT:" also matches.
        return arg is not null && arg.StartsWith(SchemePrefix, System.StringComparison.OrdinalIgnoreCase);
    }
}
