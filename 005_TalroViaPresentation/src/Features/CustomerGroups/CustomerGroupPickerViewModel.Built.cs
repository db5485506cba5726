using System;
using System.Collections.Generic;
using TalroVia.Application.Customers;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.CustomerGroups;

/// <summary>The customer form's group field, held apart from the view so its choices can be proved without standing up
/// Avalonia: which groups it may offer, which one is chosen, and which group the form should keep. The choices start with
/// a "no group" choice, so leaving a customer out of every group is picked, not left blank.</summary>
[EditionFeature(Feature.Customers)]
public sealed class CustomerGroupPickerViewModel : LocalisedViewModel
{
    private readonly ICustomerGroupStore groups;
    private readonly ILocaliser localiser;
    private readonly IValueFormatter formatter;

    /// <summary>The key of the "no group" choice: a group has no uid of its own to stand for it.</summary>
    private const string NoGroupKey = "none";

    private PickerOption? selected;
    /// <summary>
    /// Kept apart from selected, so Chosen still reports the opened group until a pick, even when
    /// that group is not among the options.
    /// </summary>
    private Guid? opened;
    private bool touched;
    private bool opening;
    private IReadOnlyList<PickerOption> options = Array.Empty<PickerOption>();
    private IReadOnlyList<PickerOption> choices = Array.Empty<PickerOption>();
    private PickerOption noGroup = new(NoGroupKey, string.Empty);

    /// <summary>Sets the picker up for the groups held in their store.</summary>
    public CustomerGroupPickerViewModel(ICustomerGroupStore groups, ILocaliser localiser, IValueFormatter formatter)
    {
        ArgumentNullException.ThrowIfNull(groups);
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);

        this.groups = groups;
        this.localiser = localiser;
        this.formatter = formatter;
        // Fills the labels and choices before any Open, when the no-group choice is the only one
        // listed.
        Resolve();
    }

    public string Label { get; private set; } = string.Empty;

    public string Placeholder { get; private set; } = string.Empty;

    public string ClearLabel { get; private set; } = string.Empty;

    /// <summary>What the field reports when no choice fits the current text; when there are no groups at all, it says so
    /// instead.</summary>
    public string NoResultsText => options.Count == 0
        ? localiser.Text(CustomersStringKeys.GroupNoneExist)
        : localiser.Text(PickerBoxStringKeys.NoResults);

    /// <summary>An option per group on offer.</summary>
    public IReadOnlyList<PickerOption> Options => options;

    /// <summary>What the box lists: the no-group choice first, then an option per group on offer.</summary>
    public IReadOnlyList<PickerOption> Choices => choices;

    /// <summary>The choice naming the group, or the no-group choice when there is none. Ignored while the picker is being
    /// opened, so the box settling on its rows cannot count as a pick.</summary>
    public PickerOption SelectedChoice
    {
        get => selected ?? noGroup;
        set
        {
            // Writes from the box during Open are dropped, so the box settling on its rows never
            // sets touched.
            if (opening)
            {
                return;
            }

            // The no-group choice maps to null because "none" is not a uid, and the getter then
            // hands back noGroup.
            SelectedOption = value is null || CustomerGroupOptions.UidOf(value) is null ? null : value;
        }
    }

    /// <summary>The chosen group's option; null when no group is chosen.</summary>
    public PickerOption? SelectedOption
    {
        get => selected;
        set
        {
            // Picking the same option again leaves touched as it was.
            if (Equals(selected, value))
            {
                return;
            }

            selected = value;
            touched = true;
            Notify(nameof(SelectedOption));
            Notify(nameof(SelectedChoice));
        }
    }

    /// <summary>The group to keep: the one the picker was opened on until a choice is made, then the chosen one.</summary>
    public Guid? Chosen => touched ? CustomerGroupOptions.UidOf(selected) : opened;

    /// <summary>Starts a session over the groups, with the group it was opened on (or none) chosen.</summary>
    public void Open(Guid? current)
    {
        opened = current;
        touched = false;
        // Built with current as alsoOffer before Find, so an archived group the customer is
        // already in can still be found and shown.
        options = CustomerGroupOptions.Of(groups.List(), localiser, formatter, current);
        selected = CustomerGroupOptions.Find(options, current);
        opening = true;
        try
        {
            Refresh();
        }
        finally
        {
            // Cleared in finally so that a throwing Refresh cannot leave every later pick ignored.
            opening = false;
        }

        Notify(nameof(SelectedChoice));
    }

    protected override void Resolve()
    {
        Label = localiser.Text(CustomersStringKeys.GroupLabel);
        Placeholder = localiser.Text(CustomersStringKeys.GroupPlaceholder);
        ClearLabel = localiser.Text(PickerBoxStringKeys.Clear, new Dictionary<string, string>(StringComparer.Ordinal) { ["field"] = Label });

        // Rebuilt on each resolve so the no-group label follows the language, and choices is
        // rebuilt to hold the new instance.
        noGroup = new PickerOption(NoGroupKey, localiser.Text(CustomerGroupsStringKeys.ChangeNoGroup));
        choices = [noGroup, .. options];
    }
}
