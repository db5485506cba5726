/*
 * Builds the warranty-cover editor in code as one vertical stack: hint texts, a list of cover
 * rows, an add button, a terms box and two closing hints, each bound by property name to the data
 * context. BuildRow makes each row's controls, which inherit their row as data context. The row's
 * combo boxes climb to the enclosing view to read the editor's lists and ShowsFor, while their
 * selections bind to the row. Add and remove clicks call the editor directly. FocusFirstProblem
 * searches the rendered visual tree, so it only finds rows that have been realized.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>
/// The warranty covers a product gives: one row per cover (what it covers, its name, its length and unit, when it
/// starts), the add button, and the terms. Its data context is a <see cref="WarrantyCoversEditor"/>.
/// </summary>
public sealed class WarrantyCoversEditorView : UserControl
{
    public WarrantyCoversEditorView()
    {
        var intro = Text("IntroText", "hint");
        intro.Bind(IsVisibleProperty, new Binding("ShowsIntro"));
        var empty = Text("EmptyText", "hint");
        empty.Bind(IsVisibleProperty, new Binding("IsEmpty"));
        // The template ignores the row it is given. The built control takes the row as its data
        // context, so BuildRow's plain paths such as "Name" or "LengthText" resolve against a
        // WarrantyCoverRow.
        var rows = new ItemsControl { ItemTemplate = new FuncDataTemplate<WarrantyCoverRow>((_, _) => BuildRow()) };
        rows.Bind(ItemsControl.ItemsSourceProperty, new Binding("Rows"));
        var add = new Button { HorizontalAlignment = HorizontalAlignment.Left };
        add.Classes.Add("secondary");
        add.Bind(ContentControl.ContentProperty, new Binding("AddLabel"));
        // When the data context is not a WarrantyCoversEditor, the click does nothing.
        add.Click += (_, _) => (DataContext as WarrantyCoversEditor)?.AddCover();
        var termsLabel = Text("TermsLabel", null);
        var terms = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 60 };
        terms.Bind(TextBox.TextProperty, new Binding("Terms") { Mode = BindingMode.TwoWay });
        terms.Bind(TextBox.WatermarkProperty, new Binding("TermsHint"));
        var termsPanel = new StackPanel { Spacing = 4, Children = { termsLabel, terms } };
        termsPanel.Bind(IsVisibleProperty, new Binding("ShowsTerms"));
        var closing = Text("ClosingHint", "hint");
        closing.Bind(IsVisibleProperty, new Binding("ShowsClosing"));
        var expiry = Text("ExpiryHint", "hint");
        expiry.Bind(IsVisibleProperty, new Binding("ShowsExpiryHint"));
        Content = new StackPanel { Spacing = 8, Children = { intro, empty, rows, add, termsPanel, closing, expiry } };
    }

    /// <summary>Puts the keyboard in the first cover with a problem: its name box, else its length box.</summary>
    public void FocusFirstProblem()
    {
        // Only text boxes that sit in a row with HasProblem set and that are effectively visible
        // pass the filter. The terms box is excluded because its data context is the editor. In
        // depth-first tree order, earlier rows come first, and within a row the name box precedes
        // the length box.
        var boxes = this.GetVisualDescendants().OfType<TextBox>()
            .Where(box => box.DataContext is WarrantyCoverRow { HasProblem: true } && box.IsEffectivelyVisible);
        // When no row has a problem, nothing is focused.
        boxes.FirstOrDefault()?.Focus();
    }

    private Control BuildRow()
    {
        var forChoice = Choice("ForChoices", "For", "ForBoxName");
        // ShowsFor belongs to the editor, not the row. The binding therefore finds the ancestor
        // WarrantyCoversEditorView and reads it through that view's DataContext.
        forChoice.Bind(IsVisibleProperty, new Binding("DataContext.ShowsFor") { RelativeSource = Editor() });
        var name = new TextBox { MinWidth = 160 };
        name.Bind(TextBox.TextProperty, new Binding("Name") { Mode = BindingMode.TwoWay });
        name.Bind(Avalonia.Automation.AutomationProperties.NameProperty, new Binding("NameBoxName"));
        // The box carries the "invalid" class while NameInvalid is true. LengthInvalid works the
        // same way for the length box below.
        name.BindClass("invalid", new Binding("NameInvalid"), null!);
        var length = new TextBox { Width = 70 };
        length.Bind(TextBox.TextProperty, new Binding("LengthText") { Mode = BindingMode.TwoWay });
        length.Bind(Avalonia.Automation.AutomationProperties.NameProperty, new Binding("LengthBoxName"));
        length.BindClass("invalid", new Binding("LengthInvalid"), null!);
        var unit = Choice("UnitChoices", "Unit", "UnitBoxName");
        var rule = Choice("RuleChoices", "Rule", "RuleBoxName");
        var remove = new Button { Content = "✕" };
        remove.Classes.Add("icon");
        remove.Bind(Avalonia.Automation.AutomationProperties.NameProperty, new Binding("RemoveName"));
        remove.Click += (sender, _) =>
        {
            // The button's data context is the row it sits in, inherited from the item template.
            // That row is what gets removed.
            if ((sender as Control)?.DataContext is WarrantyCoverRow row)
            {
                (DataContext as WarrantyCoversEditor)?.Remove(row);
            }
        };
        var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { forChoice, name, length, unit, rule, remove } };
        var problem = Text("Problem", "warning");
        problem.Bind(IsVisibleProperty, new Binding("HasProblem"));
        // The bottom margin of 6 spaces each row's block from the next one.
        return new StackPanel { Spacing = 2, Margin = new Thickness(0, 0, 0, 6), Children = { line, problem } };
    }

    /// <summary>A choice among the editor's lists (units, rules, what it covers), chosen on the row.</summary>
    private static ComboBox Choice(string listPath, string selectedPath, string namePath)
    {
        var box = new ComboBox
        {
            MinWidth = 110,
            ItemTemplate = new FuncDataTemplate<WarrantyChoice>((_, _) =>
            {
                var text = new TextBlock();
                text.Bind(TextBlock.TextProperty, new Binding("Name"));
                return text;
            }),
        };
        // For example, listPath "UnitChoices" becomes "DataContext.UnitChoices", read from the
        // ancestor view. Every row therefore shares the editor's list.
        box.Bind(ItemsControl.ItemsSourceProperty, new Binding("DataContext." + listPath) { RelativeSource = Editor() });
        // The selected item writes back to the row property named by selectedPath, such as "Unit".
        // The list itself comes from the editor.
        box.Bind(Avalonia.Controls.Primitives.SelectingItemsControl.SelectedItemProperty, new Binding(selectedPath) { Mode = BindingMode.TwoWay });
        box.Bind(Avalonia.Automation.AutomationProperties.NameProperty, new Binding(namePath));
        return box;
    }

    private static RelativeSource Editor() => new(RelativeSourceMode.FindAncestor) { AncestorType = typeof(WarrantyCoversEditorView) };

    private static TextBlock Text(string path, string? style)
    {
        var text = new TextBlock { TextWrapping = TextWrapping.Wrap };
        text.Bind(TextBlock.TextProperty, new Binding(path));
        // A null style adds no class, as for the terms label.
        if (style is not null)
        {
            text.Classes.Add(style);
        }

        return text;
    }
}
