/*
 * Builds the input control for one report filter row. Avalonia asks Match first, then Build, which
 * switches on the spec's Kind to choose a builder. Each builder binds its control two-way to a
 * property of the same spec, so what the user enters is written straight back into the filter.
 * Range and date kinds yield two captioned halves bound to From and To and laid side by side.
 * Every result is wrapped in a FormField that carries the label, the required text and the spec as
 * DataContext.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using TalroVia.Application.Catalog;
using TalroVia.Core.Editions;
using TalroVia.Core.Input;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>
/// Turns a report's filter rows (<see cref="ReportFilterSpec"/>) into their
/// input boxes. One instance serves every report surface.
/// </summary>
[EditionFeature(Feature.Reports)]
public sealed class ReportFilterFieldTemplate : IDataTemplate
{
    /// <summary>
    /// The template keeps no state of its own, so this single shared instance can serve every
    /// filter list.
    /// </summary>
    public static ReportFilterFieldTemplate Instance { get; } = new();

    public bool Match(object? data) => data is ReportFilterSpec;

    public Control? Build(object? param)
    {
        // Build can still be called with other data, so it returns null rather than throwing.
        if (param is not ReportFilterSpec spec) return null;

        // Arm order matters: the AsChips guard must come before plain SingleChoice, or chips would
        // never be chosen; any kind not listed falls through to free text.
        Control box = spec.Kind switch
        {
            ReportFilterKind.SingleChoice when spec.AsChips => Chips(spec),
            ReportFilterKind.SingleChoice => DropDown(spec),
            ReportFilterKind.MultiChoice => Ticks(spec),
            ReportFilterKind.Range => Pair(
                Amount(spec, nameof(ReportFilterSpec.From), spec.Words?.AtLeast),
                Amount(spec, nameof(ReportFilterSpec.To), spec.Words?.AtMost)),
            ReportFilterKind.Date => Pair(
                Day(spec, nameof(ReportFilterSpec.From), spec.Words?.From),
                Day(spec, nameof(ReportFilterSpec.To), spec.Words?.To)),
            ReportFilterKind.Search => Finder(spec),
            _ => Words(spec),
        };
        // RequiredText stays null unless the filter is required, and Words may be null, so even a
        // required filter can end up with no text.
        return new FormField
        {
            Label = spec.Label,
            RequiredText = spec.IsRequired ? spec.Words?.Required : null,
            Content = box,
            DataContext = spec,
        };
    }

    /// <summary>
    /// A single choice as a dropdown. The item keeps <i>trailing</i>
    /// elision.
    /// </summary>
    private static ComboBox DropDown(ReportFilterSpec spec)
    {
        var box = new ComboBox
        {
            ItemsSource = spec.Choices,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemTemplate = new FuncDataTemplate<ReportFilterChoice>(
                (choice, _) => new TextBlock { Text = choice?.Text, TextTrimming = TextTrimming.CharacterEllipsis }),
        };
        ComboBoxSearch.SetDynamic(box, true);
        // The binding names the spec as Source, so it does not depend on the inherited
        // DataContext.
        box.Bind(SelectingItemsControl.SelectedItemProperty,
            new Binding(nameof(ReportFilterSpec.SelectedChoice)) { Source = spec, Mode = BindingMode.TwoWay });
        // The box has no caption of its own, so screen readers get the filter label as its name.
        AutomationProperties.SetName(box, spec.Label);
        return box;
    }

    /// <summary>
    /// The known few render as chips: one tap, and the whole set is
    /// visible.
    /// </summary>
    private static ListBox Chips(ReportFilterSpec spec)
    {
        var box = new ListBox { ItemsSource = spec.Choices };
        box.ItemTemplate = new FuncDataTemplate<ReportFilterChoice>(
            (choice, _) => new TextBlock { Text = choice?.Text });
        box.Classes.Add("segmented");
        // Same two-way SelectedChoice binding as the dropdown, so both single-choice looks write
        // one property.
        box.Bind(SelectingItemsControl.SelectedItemProperty,
            new Binding(nameof(ReportFilterSpec.SelectedChoice)) { Source = spec, Mode = BindingMode.TwoWay });
        AutomationProperties.SetName(box, spec.Label);
        return box;
    }

    /// <summary>
    /// A multiple choice as own-sized tick boxes, wrapped.
    /// </summary>
    private static ItemsControl Ticks(ReportFilterSpec spec)
    {
        var box = new ItemsControl { ItemsSource = spec.Choices };
        // A horizontal WrapPanel lets each tick box keep its own width and move to a new line when
        // the row is full.
        box.ItemsPanel = new FuncTemplate<Panel>(
            () => new WrapPanel { Orientation = Orientation.Horizontal, ItemSpacing = 18, LineSpacing = 4 });
        box.ItemTemplate = new FuncDataTemplate<ReportFilterChoice>((choice, _) =>
        {
            var tick = new CheckBox { Content = choice?.Text, MinHeight = 40 };
            // There is no Source here, so the path resolves against the CheckBox's DataContext,
            // the item's choice; each tick writes its own choice's IsChecked, not a property of
            // the spec.
            tick.Bind(ToggleButton.IsCheckedProperty,
                new Binding(nameof(ReportFilterChoice.IsChecked)) { Mode = BindingMode.TwoWay });
            return tick;
        });
        AutomationProperties.SetName(box, spec.Label);
        return box;
    }

    private static StackPanel Amount(ReportFilterSpec spec, string path, string? caption)
    {
        // The name joins label and caption; for label "Price" and caption "At least" it reads
        // "Price At least", and a null caption leaves "Price " with a trailing space.
        var box = new AffixBox { Affix = spec.Affix, AffixBefore = true, Inset = true, BoxName = spec.Label + " " + caption };
        // The path is From or To, so the two halves of one range write different properties of the
        // same spec.
        box.Bind(AffixBox.TextProperty, new Binding(path) { Source = spec, Mode = BindingMode.TwoWay });
        return Captioned(caption, box);
    }

    /// <summary>
    /// A <see cref="DatePickerBox"/> following the filter's rule; a filter
    /// without a rule falls back to free text.
    /// </summary>
    private static StackPanel Day(ReportFilterSpec spec, string path, string? caption)
    {
        Control box;
        // The pattern both checks for null and captures the rule, which the picker needs in order
        // to read the date.
        if (spec.Rule is { } rule)
        {
            var day = new DatePickerBox { Rule = rule, AccessibleName = spec.Label + " " + caption, CalendarLabel = spec.Words?.Calendar };
            day.Bind(DatePickerBox.TextProperty,
                new Binding(path) { Source = spec, Mode = BindingMode.TwoWay });
            box = day;
        }
        else
        {
            var box2 = new TextBox();
            // Unlike the date picker's binding, this fallback pushes each keystroke to the spec at
            // once.
            box2.Bind(TextBox.TextProperty,
                new Binding(path) { Source = spec, Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            AutomationProperties.SetName(box2, spec.Label + " " + caption);
            box = box2;
        }
        return Captioned(caption, box);
    }

    /// <summary>
    /// A search: the product picker when the filter picks products,
    /// otherwise a picker box whose matches are not filtered locally.
    /// </summary>
    private static Control Finder(ReportFilterSpec spec)
    {
        if (spec.ProductPicking is { } products)
        {
            // The with expression copies the shared Any scope with archived products included,
            // leaving Any itself unchanged.
            var box = new ProductPicker { Source = products, Scope = ProductPickScope.Any with { IncludeArchived = true }, Placeholder = spec.AnyText, ClearLabel = spec.ClearText, BoxName = spec.Label, HorizontalAlignment = HorizontalAlignment.Stretch };
            box.Bind(ProductPicker.SelectedProductProperty,
                new Binding(nameof(ReportFilterSpec.SelectedProduct)) { Source = spec, Mode = BindingMode.TwoWay });
            return box;
        }

        // Options come straight from the spec's Matches and are not narrowed as the user types.
        var match = new PickerBox
        {
            Options = spec.Matches,
            FiltersLocally = false,
            Placeholder = spec.AnyText,
            NoResultsText = spec.NoMatchesText,
            ClearLabel = spec.ClearText,
            BoxName = spec.Label,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        match.Bind(PickerBox.SelectedOptionProperty,
            new Binding(nameof(ReportFilterSpec.SelectedMatch)) { Source = spec, Mode = BindingMode.TwoWay });
        // The typed text goes into SearchQuery instead of a local filter, so the list holds
        // whatever Matches the spec exposes.
        match.Bind(PickerBox.SearchTextProperty,
            new Binding(nameof(ReportFilterSpec.SearchQuery)) { Source = spec, Mode = BindingMode.TwoWay });
        return match;
    }

    /// <summary>
    /// Free words.
    /// </summary>
    private static TextBox Words(ReportFilterSpec spec)
    {
        var box = new TextBox();
        // PropertyChanged makes each keystroke reach Text, not just loss of focus.
        box.Bind(TextBox.TextProperty,
            new Binding(nameof(ReportFilterSpec.Text)) { Source = spec, Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        AutomationProperties.SetName(box, spec.Label);
        return box;
    }

    /// <summary>
    /// A caption (the <c>hint</c> class) above its box, so each half of a
    /// range or a date pair reads by its own caption.
    /// </summary>
    private static StackPanel Captioned(string? caption, Control box)
    {
        // The caption sits above its box, 4 units apart, inside one vertical panel.
        var panel = new StackPanel { Spacing = 4 };
        var caption2 = new TextBlock { Text = caption };
        caption2.Classes.Add("hint");
        panel.Children.Add(caption2);
        panel.Children.Add(box);
        return panel;
    }

    private static Grid Pair(Control first, Control second)
    {
        // Two star columns share the width equally, so both halves stay the same size at any
        // width.
        var panel = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star),
            },
            ColumnSpacing = 10,
        };
        // The first control stays in column 0 by default; only the second needs an explicit
        // column.
        Grid.SetColumn(second, 1);
        panel.Children.Add(first);
        panel.Children.Add(second);
        return panel;
    }
}
