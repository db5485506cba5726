using System.Windows.Input;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// A command of the numbering setup page: runs an action while its condition holds, and is told
/// by the page when the condition may have changed.
/// </summary>
public sealed class SetupNumberingCommand : ICommand
{
    private readonly Action execute;
    private readonly Func<bool> canExecute;

    public SetupNumberingCommand(Action execute, Func<bool> canExecute)
    {
        ArgumentNullException.ThrowIfNull(execute);
        ArgumentNullException.ThrowIfNull(canExecute);
        this.execute = execute;
        this.canExecute = canExecute;
    }

    /// <inheritdoc />
    public event EventHandler? CanExecuteChanged;

    /// <inheritdoc />
    public bool CanExecute(object? parameter) => canExecute();

    /// <inheritdoc />
    public void Execute(object? parameter)
    {
        if (canExecute())
        {
            execute();
        }
    }

    /// <summary>Tells the bound controls to ask <see cref="CanExecute"/> again.</summary>
    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
