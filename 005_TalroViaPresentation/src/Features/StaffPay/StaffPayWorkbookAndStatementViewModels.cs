using System;
using System.Collections.Generic;
using System.ComponentModel;
using TalroVia.Core.Editions;
using TalroVia.Domain.Finance.StaffPay;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Features.StaffPay;

/// <summary>
/// One month-split choice: the split mode's title and the line shown
/// with it.
/// </summary>
[EditionFeature(Feature.StaffPay)]
public sealed class StaffSplitOption : INotifyPropertyChanged
{
    /// <summary>
    /// Both start empty, so a binding shows blank text until Say is first called rather than null.
    /// </summary>
    private string title = string.Empty;
    private string line = string.Empty;

    /// <summary>
    /// Mode is fixed for the life of the option. Only the wording changes, for example when the
    /// displayed language changes.
    /// </summary>
    public StaffSplitOption(MonthSplitMode mode)
    {
        Mode = mode;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public MonthSplitMode Mode { get; }
    public string Title => title;
    public string Line => line;

    /// <summary>
    /// Title and Line are set together so a listener never sees a new title beside an old line. The
    /// event is raised even when the text is unchanged.
    /// </summary>
    public void Say(string newTitle, string newLine)
    {
        title = newTitle;
        line = newLine;
        // An empty property name tells bindings that every property may have changed, so Title and
        // Line refresh together from one event.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }
}

/// <summary>
/// One way of paying work on a holiday, with its display name.
/// </summary>
[EditionFeature(Feature.StaffPay)]
public sealed record HolidayWorkChoice(HolidayWorkPay Work, string Name);

/// <summary>
/// A run of example text that is bold or not, for the pay controls help.
/// </summary>
[EditionFeature(Feature.StaffPay)]
public sealed record ExampleRun(string Text, bool Bold);

/// <summary>
/// One line of example text, for the pay controls help.
/// </summary>
[EditionFeature(Feature.StaffPay)]
public sealed record ExampleLine(IReadOnlyList<ExampleRun> Runs);

/// <summary>
/// One holiday row: its day, name and how it is paid, whether it was
/// removed and the text saying so, and whether it can be removed.
/// </summary>
[EditionFeature(Feature.StaffPay)]
public sealed record HolidayRowViewModel(
    Guid Uid,
    string DayText,
    string Name,
    string HowText,
    bool IsRemoved,
    string RemovedText,
    bool CanRemove,
    string RemoveName);
