namespace TalroVia.Presentation.Features.Labels;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using TalroVia.Application.Printing;
using TalroVia.Core.Editions;

/// <summary>
/// One group of ticks in the Customise column: its title, an optional
/// note, its tick rows and, for the name group, the editor that holds
/// the choice of name words.
/// </summary>
[EditionFeature(Feature.BarcodeLabels)]
public sealed record TickGroupViewModel(
    string Title,
    string Note,
    IReadOnlyList<TickRowViewModel> Ticks)
{
    public bool HasNote => Note.Length > 0;

    /// <summary>
    /// The editor holding the name group's choice of words, when the
    /// group shows it.
    /// </summary>
    public DesignEditorViewModel? NameHost { get; init; }

    public bool HasNameChoice => NameHost is not null;
}

/// <summary>
/// One tick in the Customise column: a field the printed label would carry.
/// </summary>
[EditionFeature(Feature.BarcodeLabels)]
public sealed class TickRowViewModel : INotifyPropertyChanged
{
    readonly Action<TickRowViewModel> changed;
    bool isTicked;

    public TickRowViewModel(
        LabelShownField field,
        string name,
        bool isOffered,
        bool isTicked,
        Action<TickRowViewModel> changed)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(changed);

        Field = field;
        Name = name;
        IsOffered = isOffered;
        // A field that is not offered always starts unticked, whatever was passed in.
        this.isTicked = isOffered && isTicked;
        this.changed = changed;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public LabelShownField Field { get; }

    public string Name { get; }

    public bool IsOffered { get; }

    /// <summary>
    /// Stays as it is while the field is not <see cref="IsOffered"/>.
    /// </summary>
    public bool IsTicked
    {
        get => isTicked;
        set
        {
            // Ticks on a field that is not offered are ignored and raise no change, so its value
            // stays false.
            if (!IsOffered || isTicked == value)
            {
                return;
            }

            isTicked = value;
            PropertyChanged?.Invoke(this, new(nameof(IsTicked)));
            // The row passes itself, so one handler can serve every row in every group.
            changed(this);
        }
    }
}

[EditionFeature(Feature.BarcodeLabels)]
public sealed record SizeFromChoice(string Name, Guid? Uid);
