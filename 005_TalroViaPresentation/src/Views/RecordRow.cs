/*
 * A list row whose look comes from one code-built control template: a three-column grid of a
 * leading presenter, the row's content and a trailing presenter. Template bindings tie the
 * presenters to Leading, Content, ContentTemplate and Trailing, and tie the grid's margin and
 * background to the row's Padding and Background.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;

namespace TalroVia.Presentation.Views;

/// <summary>One row of a record list: something at the start (an avatar, a position), the content, and something at the end (a detail, a figure).</summary>
public sealed class RecordRow : ContentControl
{
    public static readonly StyledProperty<object?> LeadingProperty =
        AvaloniaProperty.Register<RecordRow, object?>(nameof(Leading));

    public static readonly StyledProperty<object?> TrailingProperty =
        AvaloniaProperty.Register<RecordRow, object?>(nameof(Trailing));

    /// <summary>
    /// Static, so all rows share one template object. Each row that applies it gets its own newly
    /// built grid and presenters.
    /// </summary>
    private static readonly FuncControlTemplate<RecordRow> Layout = new((owner, scope) =>
    {
        var leading = new ContentPresenter { VerticalAlignment = VerticalAlignment.Center };
        leading.Bind(ContentPresenter.ContentProperty, new TemplateBinding(LeadingProperty));
        // The content presenter is named and registered in the template's name scope so the row
        // can find it as its content presenter.
        var content = new ContentPresenter { Name = "PART_ContentPresenter", VerticalAlignment = VerticalAlignment.Center };
        content.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentProperty));
        content.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentTemplateProperty));
        scope.Register(content.Name, content);
        var trailing = new ContentPresenter { VerticalAlignment = VerticalAlignment.Center };
        trailing.Bind(ContentPresenter.ContentProperty, new TemplateBinding(TrailingProperty));
        Grid.SetColumn(content, 1);
        Grid.SetColumn(trailing, 2);
        // Auto,*,Auto lets the content take the width that leading and trailing leave after sizing
        // to what they hold.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 12, Children = { leading, content, trailing } };
        // Padding becomes the grid's margin, so it insets all three parts alike.
        grid.Bind(Layoutable.MarginProperty, new TemplateBinding(PaddingProperty));
        // The row's own background, so the whole row (not only its words) answers the pointer.
        grid.Bind(Panel.BackgroundProperty, new TemplateBinding(BackgroundProperty));
        return grid;
    });

    public RecordRow()
    {
        // The template and the "record-row" class are set on every row, so styles can select rows
        // by that class.
        Template = Layout;
        Classes.Add("record-row");
    }

    protected override System.Type StyleKeyOverride => typeof(RecordRow);

    public object? Leading { get => GetValue(LeadingProperty); set => SetValue(LeadingProperty, value); }

    public object? Trailing { get => GetValue(TrailingProperty); set => SetValue(TrailingProperty, value); }
}
