/*
 * A list-choice dialog with an open state and a title; ClearFilter returns a bool, and Close shuts
 * the dialog.
 */
namespace TalroVia.Presentation.ViewModels;

public interface IListChoiceDialog
{
    bool IsOpen { get; }

    string Title { get; }

    bool ClearFilter();

    void Close();
}
