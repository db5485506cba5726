using System;
using System.ComponentModel;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.CustomerGroups;

/// <summary>One candidate in the add list.</summary>
/// <param name="uid">The customer's unique key.</param>
/// <param name="name">The customer's name.</param>
/// <param name="phone">The customer's phone number, or empty.</param>
/// <param name="detail">What the customer's balance reads as, or empty.</param>
/// <param name="isChecked">Whether the customer starts ticked.</param>
[EditionFeature(Feature.GroupOffers)]
public sealed class AddCandidateRowViewModel(Guid uid, string name, string phone, string detail, bool isChecked)
    : INotifyPropertyChanged
{
    /// <summary>
    /// The tick lives in the row itself, so it survives re-sorting or filtering of the list as long
    /// as the row object is kept.
    /// </summary>
    private bool isChecked = isChecked;

    /// <inheritdoc />
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>The customer's unique key.</summary>
    public Guid Uid { get; } = uid;

    /// <summary>The customer's name.</summary>
    public string Name { get; } = name;

    /// <summary>The customer's phone number, or empty.</summary>
    public string Phone { get; } = phone;

    /// <summary>What the customer's balance reads as, or empty.</summary>
    public string Detail { get; } = detail;

    /// <summary>Whether the customer carries a phone number.</summary>
    public bool HasPhone => Phone.Length > 0;

    /// <summary>Whether the customer is ticked.</summary>
    public bool IsChecked
    {
        get => isChecked;
        set
        {
            // Setting the same value raises no event, so a two-way binding writing back the
            // current tick cannot start an update loop.
            if (isChecked == value) return;

            isChecked = value;
            // Only IsChecked changes after construction; the other properties are fixed, so this
            // is the only property that raises a change.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
        }
    }
}
