using System.Windows.Input;

namespace BrinoVia.Core;

/// <summary>Befehl für eine Aktion, mit oder ohne CommandParameter. Immer ausführbar.</summary>
public class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;

    public RelayCommand(Action execute) : this(_ => execute()) { }

    public RelayCommand(Action<object?> execute) => _execute = execute;

    /// <summary>
    /// WPF re-queries CanExecute on CommandManager.RequerySuggested.
    /// </summary>
    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => true;

    public void Execute(object? parameter) => _execute(parameter);
}

/// <summary>Befehl für eine asynchrone Aktion, optional mit einer Bedingung, wann er ausführbar ist.</summary>
public class AsyncRelayCommand : ICommand
{
    private readonly Func<object?, Task> _execute;
    private readonly Func<bool>? _canExecute;

    public AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null) : this(_ => execute())
        => _canExecute = canExecute;

    public AsyncRelayCommand(Func<object?, Task> execute) => _execute = execute;

    /// <summary>
    /// WPF re-queries CanExecute on CommandManager.RequerySuggested.
    /// </summary>
    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

    /// <summary>
    /// When the task ends, a requery is asked for so buttons guarded by CanExecute enable again.
    /// </summary>
    public async void Execute(object? parameter)
    {
        try { await _execute(parameter); }
        finally { CommandManager.InvalidateRequerySuggested(); }
    }
}
