using System.ComponentModel;
using Avalonia.Controls;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>One tab of an open person: a <see cref="StaffPageSection"/> with its localised
/// title.</summary>
[EditionFeature(Feature.Staff)]
public sealed class StaffPageTab : IStaffPersonTab, INotifyPropertyChanged
{
    private readonly ILocaliser localiser;
    private readonly ResourceKey titleKey;

    public StaffPageTab(StaffPageSection section, ILocaliser localiser, ResourceKey titleKey)
    {
        ArgumentNullException.ThrowIfNull(localiser);

        this.Section = section;
        this.localiser = localiser;
        this.titleKey = titleKey;
        // Read once here, and read again only by Refresh.
        this.Title = localiser.Text(titleKey);
    }

    public StaffPageSection Section { get; }

    public string Title { get; private set; }

    /// <summary>
    /// Always available; this tab has no edition or permission gate of its own.
    /// </summary>
    public bool IsAvailable => true;

    /// <summary>Has no control of its own. Null here is right, not a gap to fill.</summary>
    public Control? View => null;

    public string Aside => string.Empty;

    /// <summary>
    /// No actions, no cancel and never dirty, so the host has nothing to save or confirm for this
    /// tab.
    /// </summary>
    public bool ShowsActions => false;

    public bool ShowsCancel => false;

    public bool CanSave => false;

    public bool IsDirty => false;

    /// <summary>
    /// Opening loads nothing; the tab's content comes from its section, not from the person.
    /// </summary>
    public System.Threading.Tasks.Task OpenAsync(Guid staffUid, string name)
    {
        return System.Threading.Tasks.Task.CompletedTask;
    }

    public System.Threading.Tasks.Task SaveAsync()
    {
        return System.Threading.Tasks.Task.CompletedTask;
    }

    public void Discard()
    {
    }

    /// <summary>Re-reads the title so it follows a culture switch without a reopen.</summary>
    public void Refresh()
    {
        this.Title = localiser.Text(this.titleKey);
        // Raised by hand because Title's setter is private and raises nothing.
        this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.Title)));
    }

    public void Close()
    {
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
