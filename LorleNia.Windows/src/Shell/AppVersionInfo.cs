using System;
using System.Reflection;

namespace LorleNia.Windows.Shell;

/// <summary>
/// Baked application version for the settings screen; never hard-coded strings.
/// Resolved once when the type is initialised, so reflection is never on the render path.
/// </summary>
public static class AppVersionInfo
{
    public static readonly string Current = Resolve();

    private static string Resolve()
    {
        try
        {
            var assembly = Assembly.GetExecutingAssembly();
            string? informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            // The informational version wins; the assembly version is used only when that is
            // missing or blank.
            string? raw = string.IsNullOrWhiteSpace(informational) ? assembly.GetName().Version?.ToString() : informational;
            if (string.IsNullOrWhiteSpace(raw))
            {
                raw = "dev";
            }

            // Build metadata after '+' is cut, so "1.4.0+abc123" shows as "1.4.0"; a leading '+'
            // at index 0 is kept.
            int plus = raw.IndexOf('+');
            if (plus > 0)
            {
                raw = raw[..plus];
            }

            return raw;
        }
        catch
        {
            // Any reflection failure falls back to "dev" so the static initialiser never throws.
            return "dev";
        }
    }
}
