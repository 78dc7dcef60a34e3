/*
 * Wraps plain delegates as WPF commands, with a parameterless form and one that casts the command
 * parameter to T. Without a predicate a command is always executable. CanExecuteChanged
 * subscriptions are forwarded to CommandManager.RequerySuggested, so bound controls re-ask
 * CanExecute whenever WPF requeries or code calls InvalidateRequerySuggested.
 */
using System.Windows.Input;

namespace PdfSigner.ViewModels;

/// <summary>Non-generic ICommand implementation.</summary>
public class RelayCommand : ICommand
{
    private readonly Action   _execute;
    private readonly Func<bool>? _canExecute;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        _execute    = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged
    {
        add    => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

    public void Execute(object? parameter) => _execute();
}

/// <summary>Generic typed ICommand implementation.</summary>
public class RelayCommand<T> : ICommand
{
    private readonly Action<T>     _execute;
    private readonly Func<T, bool>? _canExecute;

    public RelayCommand(Action<T> execute, Func<T, bool>? canExecute = null)
    {
        _execute    = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged
    {
        add    => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    /// <summary>
    /// A null parameter passes through as null for a reference T, which is why callers' handlers
    /// check for null; for a value-type T the unboxing cast throws, as does a parameter of another
    /// type.
    /// </summary>
    public bool CanExecute(object? parameter) => _canExecute?.Invoke((T)parameter!) ?? true;

    public void Execute(object? parameter) => _execute((T)parameter!);
}
