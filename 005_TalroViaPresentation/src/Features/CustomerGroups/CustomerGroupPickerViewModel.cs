using System;
using System.Collections.Generic;
using System.Linq;
using TalroVia.Application.Customers;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.CustomerGroups;

/// <summary>The picker behind <c>PickerBox</c>.</summary>
[EditionFeature(Feature.GroupOffers)]
public sealed class CustomerGroupPickerViewModel : LocalisedViewModel
{
    private readonly ICustomerGroupStore groups;
    private readonly ILocaliser localiser;
    private readonly IValueFormatter formatter;

    private const string NoGroupKey = "none";

    private IReadOnlyList<PickerOption> options = Array.Empty<PickerOption>();
    private IReadOnlyList<PickerOption> choices = Array.Empty<PickerOption>();
    private PickerOption noGroup = new(NoGroupKey, string.Empty);
    private PickerOption? selected;
    private Guid? opened;
    private bool touched;
    private bool opening;

    /// <summary>Creates a picker behind a group field.</summary>
    /// <param name="groups">The customer groups.</param>
    /// <param name="localiser">The localiser.</param>
    /// <param name="formatter">Formats the discount in each choice's subtitle.</param>
    public CustomerGroupPickerViewModel(ICustomerGroupStore groups, ILocaliser localiser, IValueFormatter formatter)
    {
        ArgumentNullException.ThrowIfNull(groups);
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);

        this.groups = groups;
        this.localiser = localiser;
        this.formatter = formatter;

        Resolve();
    }

    /// <summary>The field's label.</summary>
    public string Label { get; private set; } = string.Empty;

    /// <summary>The prompt to show with no group chosen.</summary>
    public string Placeholder { get; private set; } = string.Empty;

    /// <summary>What the × on the closed box reads as.</summary>
    public string ClearLabel { get; private set; } = string.Empty;

    /// <summary>What to say when no choice matches the search.</summary>
    public string NoResultsText => options.Count > 0 ? localiser.Text(PickerBoxStringKeys.NoResults) : localiser.Text(CustomersStringKeys.GroupNoneExist);

    /// <summary>The groups to pick from.</summary>
    public IReadOnlyList<PickerOption> Options => options;

    /// <summary>The choices the list shows, <see cref="noGroup"/> first.</summary>
    public IReadOnlyList<PickerOption> Choices => choices;

    /// <summary>The record the list highlights.</summary>
    public PickerOption SelectedChoice
    {
        // With nothing chosen the list still highlights the no-group row, so the list never shows
        // an empty selection.
        get => selected ?? noGroup;
        set
        {
            // While Open rebuilds the lists, the bound list may push its own highlight back;
            // ignoring it keeps the selection Open just set.
            if (opening) return;

            // Picking the no-group row, or any row with no group key, clears the selection to null
            // rather than keeping that row.
            SelectedOption = value is not null && CustomerGroupOptions.UidOf(value) is not null ? value : null;
        }
    }

    /// <summary>The record kept when the picker closes, <c>null</c> for no group.</summary>
    public PickerOption? SelectedOption
    {
        get => selected;
        set
        {
            if (Equals(selected, value)) return;

            selected = value;
            touched = true;

            Notify();
            Notify(nameof(SelectedChoice));
        }
    }

    /// <summary>What the picker keeps, <c>null</c> for no group.</summary>
    public Guid? Chosen => touched ? CustomerGroupOptions.UidOf(selected) : opened;

    /// <summary>Shows the picker with <paramref name="current"/> chosen.</summary>
    /// <param name="current">The group to start chosen.</param>
    public void Open(Guid? current)
    {
        opened = current;
        // Clearing touched here makes Chosen report the opened group again until the user picks
        // something new.
        touched = false;
        // The current group is passed in, so the options may be built around it even when it is
        // not otherwise listed.
        options = CustomerGroupOptions.Of(groups.List(), localiser, formatter, current);
        selected = CustomerGroupOptions.Find(options, current);

        opening = true;
        try
        {
            // Refresh runs with opening set, so any highlight change the list pushes back during
            // the rebuild is ignored.
            Refresh();
        }
        finally
        {
            opening = false;
        }

        // The highlight is announced only after opening is cleared, so the list takes the
        // selection Open chose.
        Notify(nameof(SelectedChoice));
    }

    protected override void Resolve()
    {
        Label = localiser.Text(CustomersStringKeys.GroupLabel);
        Placeholder = localiser.Text(CustomersStringKeys.GroupPlaceholder);
        ClearLabel = localiser.Text(PickerBoxStringKeys.Clear, new Dictionary<string, string>(StringComparer.Ordinal) { ["field"] = Label });

        // The no-group row is rebuilt on every language change, and choices is rebuilt with it so
        // the list shows the new label.
        noGroup = new PickerOption(NoGroupKey, localiser.Text(CustomerGroupsStringKeys.ChangeNoGroup));
        choices = [noGroup, .. options];
    }
}
