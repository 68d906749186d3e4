/*
 * Adapts a pair of delegates to ICommand so buttons can bind to plain lambdas.
 */
using System.Windows.Input;
namespace VersionLock.App;
public sealed class RelayCommand(Action<object?> run, Func<object?, bool>? canRun = null) : ICommand
{
    /// <summary>
    /// WPF re-queries CanExecute on CommandManager's own input cues rather than on explicit raises.
    /// </summary>
    public event EventHandler? CanExecuteChanged { add => CommandManager.RequerySuggested += value; remove => CommandManager.RequerySuggested -= value; }
    /// <summary>
    /// With no canRun delegate, the command is always executable.
    /// </summary>
    public bool CanExecute(object? parameter) => canRun?.Invoke(parameter) ?? true;
    public void Execute(object? parameter) => run(parameter);
}
