/*
 * List selection that can also select just the current page.
 */
namespace TalroVia.Presentation.Views;

using System.ComponentModel;

public interface ITableSelection : IListSelection, INotifyPropertyChanged
{
    void SelectThisPage();
}
