/*
 * List selection with change notice: count, whether selecting is possible, select all, deselect.
 */
namespace TalroVia.Presentation.Views;

using System.ComponentModel;

public interface IListSelection : INotifyPropertyChanged
{
    int SelectedCount { get; }

    bool CanSelect { get; }

    void SelectAll();

    void Deselect();
}
