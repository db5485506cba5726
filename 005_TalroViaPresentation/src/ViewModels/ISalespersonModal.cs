/*
 * Observable salesperson modal with an open state, a body, labels and a removal flag. Its actions
 * are Enter, Move by a signed direction, Remove, and Dismiss, which returns a bool.
 */
using System.ComponentModel;

namespace TalroVia.Presentation.ViewModels;

public interface ISalespersonModal : INotifyPropertyChanged
{
    bool IsOpen { get; }

    object? Body { get; }

    string Title { get; }

    string HintText { get; }

    string CancelLabel { get; }

    string SelectLabel { get; }

    string RemoveLabel { get; }

    bool CanRemove { get; }

    void Enter();

    void Move(int direction);

    void Remove();

    bool Dismiss();
}
