/*
 * Builds in code the templates used by the product search view: a filter field wrapping a
 * multi-select picker, stack panels for the primary and secondary filter lists, a help-tip row,
 * and a clickable suggestion button. Every binding is by property name, so each data item must
 * expose those names (Heading, Options, Selected, Query, Before, Corrected, After, CountText and
 * so on). The static templates are shared. The suggestion template is per instance because it
 * wires this view's OnSuggestionChosen handler.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using FluentIcons.Avalonia;
using FluentIcons.Avalonia.Internals;
using Symbols = FluentIcons.Common.Symbol;

namespace TalroVia.Presentation.Views;

public sealed partial class FindProductWindowView : UserControl
{
    /// <summary>
    /// Icon placed at the start of every tip row.
    /// </summary>
    private const Symbols TipSymbol = (Symbols)81;

    /// <summary>Filtre libellé : <see cref="FilterField"/> contenant un <see cref="MultiPickerBox"/>.</summary>
    private static readonly IDataTemplate FilterFieldTemplate = new FuncDataTemplate<object>((_, _) =>
    {
        var field = new FilterField();
        // Heading is bound twice: here as the field label, and below as the picker's BoxName.
        field.Bind(FilterField.LabelProperty, new Binding("Heading"));

        var picker = new MultiPickerBox();
        field.Content = picker;
        picker.Bind(MultiPickerBox.OptionsProperty, new Binding("Options"));
        // TwoWay so choices made in the picker are written back to the item's Selected.
        picker.Bind(MultiPickerBox.SelectedOptionsProperty, new Binding("Selected") { Mode = BindingMode.TwoWay });
        picker.Bind(MultiPickerBox.PlaceholderProperty, new Binding("Placeholder"));
        picker.Bind(MultiPickerBox.SearchPlaceholderProperty, new Binding("SearchPlaceholder"));
        picker.Bind(MultiPickerBox.NoResultsTextProperty, new Binding("NoResults"));
        picker.Bind(MultiPickerBox.ClearLabelProperty, new Binding("ClearLabel"));
        picker.Bind(MultiPickerBox.BoxNameProperty, new Binding("Heading"));
        return field;
    });

    /// <summary>
    /// Each call returns a new StackPanel, so two item lists never share one panel instance.
    /// </summary>
    private static readonly ITemplate<Panel?> PrimaryFiltersPanelTemplate =
        new FuncTemplate<Panel?>(() => new StackPanel { Spacing = 14 });

    private static readonly ITemplate<Panel?> SecondaryFiltersPanelTemplate =
        new FuncTemplate<Panel?>(() => new StackPanel { Spacing = 14 });

    /// <summary>Ligne d'aide : icône + texte de l'élément.</summary>
    private static readonly IDataTemplate TipTemplate = new FuncDataTemplate<object>((_, _) =>
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(0, 3, 0, 3),
        };

        var icon = new SymbolIcon { Symbol = TipSymbol };
        // Bound to resource observables rather than read once, so the size and brush follow
        // resource changes.
        icon.Bind(GenericIcon.FontSizeProperty, icon.GetResourceObservable("BrarivanIconInline"));
        icon.Bind(TemplatedControl.ForegroundProperty, icon.GetResourceObservable("BrandAccentTextBrush"));
        row.Children.Add(icon);

        var text = new TextBlock();
        // A path-less binding targets the whole data item, so each tip item is itself the text
        // shown.
        text.Bind(TextBlock.TextProperty, new Binding());
        row.Children.Add(text);
        return row;
    });

    /// <summary>
    /// Every read of this property creates a new template instance.
    /// </summary>
    private IDataTemplate SuggestionTemplate => new FuncDataTemplate<object>((_, _) => BuildSuggestion());

    /// <summary>Suggestion cliquable : texte avec la partie trouvée en gras, nombre à droite.</summary>
    private Button BuildSuggestion()
    {
        var button = new Button();
        button.Classes.Add("secondary");
        // The click handler gets the row's Query back from Tag, since the button itself carries no
        // other link to the chosen suggestion.
        button.Bind(TagProperty, new Binding("Query"));
        button.Click += OnSuggestionChosen;
        // Both stretches are needed for the grid to fill the button, so the count can sit at the
        // right edge.
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        button.Margin = new Thickness(0, 4, 0, 4);
        button.HorizontalContentAlignment = HorizontalAlignment.Stretch;

        // The label takes the remaining width ("*"), and the count column sizes to its content
        // ("Auto").
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        button.Content = grid;

        // Zero spacing joins the three parts seamlessly, e.g. Before "lap", Corrected "top", After
        // "s" shows "laptops" with "top" in bold.
        var label = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 0 };
        grid.Children.Add(label);

        var prefix = new TextBlock();
        prefix.Bind(TextBlock.TextProperty, new Binding("Before"));
        label.Children.Add(prefix);

        var match = new TextBlock();
        match.Bind(TextBlock.TextProperty, new Binding("Corrected"));
        match.FontWeight = FontWeight.Bold;
        label.Children.Add(match);

        var suffix = new TextBlock();
        suffix.Bind(TextBlock.TextProperty, new Binding("After"));
        label.Children.Add(suffix);

        var count = new TextBlock();
        // Column 1 is the Auto column, on the right.
        Grid.SetColumn(count, 1);
        count.Classes.Add("hint");
        count.Classes.Add("num");
        count.Bind(TextBlock.TextProperty, new Binding("CountText"));
        grid.Children.Add(count);

        return button;
    }
}
