/*
 * Wraps an asynchronous delegate as a command that can always execute; Execute starts the delegate
 * and awaits it without returning the task.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace EvdeTix.Desktop.Assistant;

public sealed class RelayCommand : ICommand
{
    private readonly Func<Task> _execute;

    public RelayCommand(Func<Task> execute) => _execute = execute;

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => true;

    public async void Execute(object? parameter) => await _execute();
}
