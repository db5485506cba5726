using System.ComponentModel;

namespace TalroVia.Presentation.Features.StaffPay;

/// <summary>A page's row that raises its own change notifications.</summary>
[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.AttendanceRegister)]
public abstract class AttendanceRowBase : INotifyPropertyChanged
{
    /// <summary>Names every property at once.</summary>
    private static readonly PropertyChangedEventArgs EveryProperty = new(string.Empty);

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void Raise(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>Tells bindings that every value has changed.</summary>
    protected void RaiseEverything() => PropertyChanged?.Invoke(this, EveryProperty);
}
