/*
 * Observable host for a staff person dialog, tagged with the StaffRoster edition feature
 * attribute. It exposes the open state, title, width and an optional view, raises Completed with a
 * string, confirms asynchronously, closes with a bool result, and tries to begin archiving.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Avalonia.Controls;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

[EditionFeature(Feature.StaffRoster)]
public interface IStaffPersonDialogHost : INotifyPropertyChanged
{
    event EventHandler<string>? Completed;

    bool IsDialogOpen { get; }

    string DialogTitle { get; }

    double DialogWidth { get; }

    Control? DialogView { get; }

    Task ConfirmDialogAsync();

    bool CloseDialog();

    Task<bool> TryBeginArchiveAsync();
}
