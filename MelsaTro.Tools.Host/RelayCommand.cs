/*
 * Turns a delegate that takes T into a WPF ICommand, with an optional predicate for CanExecute.
 */
using System.Windows.Input;
using System;

namespace MelsaTro.Tools.Host;

// Comando relé genérico (ICommand) usado por HomeView para abrir módulos.
public class RelayCommand<T> : ICommand
{
    private readonly Action<T?> _execute;
    private readonly Func<T?, bool>? _canExecute;

    public RelayCommand(Action<T?> execute, Func<T?, bool>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    /// <summary>
    /// Without a predicate, the command is always enabled. With a predicate, a null or non-T
    /// parameter returns false.
    /// </summary>
    public bool CanExecute(object? parameter) =>
        _canExecute == null || (parameter is T t && _canExecute(t));

    public void Execute(object? parameter)
    {
        // A null or non-T parameter is ignored without calling the delegate.
        if (parameter is T t)
        {
            _execute(t);
        }
    }

    public event EventHandler? CanExecuteChanged
    {
        // Forwarding to RequerySuggested lets WPF requery CanExecute on its own input events.
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }
}
