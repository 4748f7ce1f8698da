using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;

using LorleNia.Windows.Phone.Runtime;

namespace LorleNia.Windows.Phone.UI;

/// <summary>One recovery action offered in the Phone window: its key, title,
/// note, confirm button label, confirmation text, and the action that applies
/// it against the Phone runtime.</summary>
public sealed class PhoneRecoveryRow
{
    /// <summary>
    /// Every value is stored as given; nothing here checks for null or empty text, so callers own
    /// that rule.
    /// </summary>
    internal PhoneRecoveryRow((string Method, string Scope) key, string title,
        string note, string confirmLabel, string confirmation,
        Func<PhoneRuntime, Task<PhoneRuntimeError?>> apply)
    {
        Key = key;
        Title = title;
        Note = note;
        ConfirmLabel = confirmLabel;
        Confirmation = confirmation;
        Apply = apply;
    }

    /// <summary>
    /// Key pairs a method with a scope, so two rows may share a method when their scopes differ.
    /// </summary>
    internal (string Method, string Scope) Key { get; }
    public string Title { get; }
    public string Note { get; }
    public string ConfirmLabel { get; }
    internal string Confirmation { get; }
    /// <summary>
    /// Apply completes with null on success and with a PhoneRuntimeError otherwise.
    /// </summary>
    internal Func<PhoneRuntime, Task<PhoneRuntimeError?>> Apply { get; }
}
