using System;
using System.Windows.Input;

namespace LorleNia.Windows.Shell;

/// <summary>
/// Minimal synchronous <see cref="ICommand"/> used by the settings screen.
/// <para>CanExecute is re-evaluated on every <see cref="CommandManager.RequerySuggested"/> tick so
/// button states stay current as the underlying store changes.</para>
/// </summary>
public sealed class RelayCommand(Action execute, Func<bool>? canExecute = null) : ICommand
{
    private readonly Action _execute = execute ?? throw new ArgumentNullException(nameof(execute));
    private readonly Func<bool>? _canExecute = canExecute;

    /// <summary>
    /// A null canExecute means the command is always enabled.
    /// </summary>
    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

    public void Execute(object? parameter) => _execute();

    public event EventHandler? CanExecuteChanged
    {
        // The event has no state of its own. WPF raises it whenever it requeries command states,
        // so nothing here ever raises it by hand.
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }
}

/// <summary>Typed <see cref="ICommand"/> for bindings that carry a payload (mode preset).</summary>
public sealed class RelayCommand<T>(Action<T> execute, Func<T, bool>? canExecute = null) : ICommand
{
    private readonly Action<T> _execute = execute ?? throw new ArgumentNullException(nameof(execute));
    private readonly Func<T, bool>? _canExecute = canExecute;

    /// <summary>
    /// The parameter is cast to T without a check. A bound parameter of any other type throws
    /// InvalidCastException here and in Execute.
    /// </summary>
    public bool CanExecute(object? parameter) => _canExecute?.Invoke((T)parameter!) ?? true;

    public void Execute(object? parameter) => _execute((T)parameter!);

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }
}
