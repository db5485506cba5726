using System.ComponentModel;
using TalroVia.Presentation.DeviceConflict;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The notice a device form opens when a scanned code belongs to a device already held or already gone:
/// begun with the verdict and the callback that takes the cashier's choice, released when the form closes.
/// </summary>
public interface IDeviceConflict : INotifyPropertyChanged
{
    /// <summary>Whether a conflict is open.</summary>
    bool IsOpen { get; }

    /// <summary>The notice's headline, naming the scanned code; the form's dialog title while it is open.</summary>
    string Title { get; }

    /// <summary>Opens the notice for this verdict; the choice goes to the host's callback.</summary>
    void Begin(DeviceConflictHost document);

    /// <summary>Drops whatever is open without a choice.</summary>
    void Release();
}
