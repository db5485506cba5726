using System.Windows.Input;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The plain command a setup part, dialog or wizard binds its buttons to: it runs an action,
/// asks an optional condition whether it may run, and is told by its owner when that answer may
/// have changed.
/// </summary>
public sealed class SetupPartCommand : ICommand
{
    private readonly Action<object?> execute;
    private readonly Func<bool>? canExecute;

    /// <summary>A command that runs <paramref name="execute"/>, enabled while <paramref name="canExecute"/> says so (always, when null).</summary>
    public SetupPartCommand(Action execute, Func<bool>? canExecute = null)
    {
        ArgumentNullException.ThrowIfNull(execute);
        this.execute = _ => execute();
        this.canExecute = canExecute;
    }

    /// <summary>A command whose action takes the binding's command parameter.</summary>
    public SetupPartCommand(Action<object?> execute, Func<bool>? canExecute = null)
    {
        ArgumentNullException.ThrowIfNull(execute);
        this.execute = execute;
        this.canExecute = canExecute;
    }

    /// <inheritdoc />
    public event EventHandler? CanExecuteChanged;

    /// <inheritdoc />
    public bool CanExecute(object? parameter) => canExecute?.Invoke() ?? true;

    /// <inheritdoc />
    public void Execute(object? parameter)
    {
        // A button can still fire after its condition turned false but before it re-read it.
        if (CanExecute(parameter))
        {
            execute(parameter);
        }
    }

    /// <summary>Tells the bound controls to ask <see cref="CanExecute"/> again.</summary>
    public void Raise() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
