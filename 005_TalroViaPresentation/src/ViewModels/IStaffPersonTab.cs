/*
 * One observable tab of a staff person screen: a title, availability, view, optional aside, and
 * flags for actions, cancel, save and dirty state. It is opened asynchronously for a staff uid and
 * name, and offers save, discard, refresh and close.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Avalonia.Controls;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

[EditionFeature(Feature.StaffRoster)]
public interface IStaffPersonTab : INotifyPropertyChanged
{
    string Title { get; }

    bool IsAvailable { get; }

    Control View { get; }

    string? Aside { get; }

    bool ShowsActions { get; }

    bool ShowsCancel { get; }

    bool CanSave { get; }

    bool IsDirty { get; }

    Task OpenAsync(Guid staffUid, string name);

    Task SaveAsync();

    void Discard();

    void Refresh();

    void Close();
}
