using LorleNia.Windows.Phone.Activation;

namespace LorleNia.Windows;

/// <summary>
/// This instance's disposition at launch, decided from the process arguments before any window or
/// runtime exists.
/// </summary>
public enum PhoneAppLaunchKind
{
    /// <summary>An ordinary launch: present the page and leave any configured phone posture untouched.</summary>
    Ordinary,
    /// <summary>A recognized callback: present AND handle.</summary>
    Callback,
    /// <summary>Any other recognized phone activation: present ONLY.</summary>
    ShowOnly,
}

/// <summary>
/// The launch classification the desktop reaches when Windows starts it with phone arguments.
/// Reuses the phone activation parser unchanged — no second grammar.
/// </summary>
public sealed class PhoneAppLaunch
{
    private PhoneAppLaunch(PhoneAppLaunchKind kind, AccountActivation? activation)
    {
        Kind = kind;
        Activation = activation;
    }

    public PhoneAppLaunchKind Kind { get; }

    /// <summary>The parsed callback when <see cref="Kind"/> is Callback, the show activation for ShowOnly; null for Ordinary.</summary>
    public AccountActivation? Activation { get; }

    public override string ToString() => "PhoneAppLaunch." + Kind;

    /// <summary>
    /// Classifies the raw process arguments. A callback activation is Callback, any other recognized
    /// activation is ShowOnly, and arguments the parser does not recognize (or fails on) are Ordinary.
    /// </summary>
    public static PhoneAppLaunch Classify(IReadOnlyList<string> args)
    {
        AccountActivation? activation;
        // Any parser exception is treated as unrecognized, so a malformed argument still gives an
        // ordinary launch and never fails startup.
        try
        {
            activation = AccountActivationArgs.Classify(args);
        }
        catch (Exception)
        {
            activation = null;
        }

        // A null result from the parser means the arguments were not a phone activation.
        if (activation is not null)
        {
            if (activation.Kind == AccountActivationKind.Callback)
                return new PhoneAppLaunch(PhoneAppLaunchKind.Callback, activation);
            // Every non-callback activation is reduced to the shared Show activation, so details
            // in the parsed value are dropped and only presenting the app remains.
            return new PhoneAppLaunch(PhoneAppLaunchKind.ShowOnly, AccountActivation.Show);
        }

        return new PhoneAppLaunch(PhoneAppLaunchKind.Ordinary, null);
    }
}
