using System;
using System.ComponentModel;

namespace TalroVia.Presentation.Views;

/// <summary>
/// Calls back whenever the report text it follows changes (a new language, new wording), so a control can refresh
/// the names it builds from that text.
/// </summary>
public sealed class ReportTextWatch
{
    private readonly Action changed;
    private INotifyPropertyChanged? followed;

    public ReportTextWatch(Action changed)
    {
        ArgumentNullException.ThrowIfNull(changed);
        this.changed = changed;
    }

    /// <summary>Follows another text (or none); the callback runs once for the switch itself.</summary>
    public void Follow(INotifyPropertyChanged? text)
    {
        if (ReferenceEquals(followed, text))
            return;
        if (followed is not null)
            followed.PropertyChanged -= OnChanged;
        followed = text;
        if (followed is not null)
            followed.PropertyChanged += OnChanged;
        changed();
    }

    private void OnChanged(object? sender, PropertyChangedEventArgs e) => changed();
}
