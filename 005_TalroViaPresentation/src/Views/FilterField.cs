using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;

namespace TalroVia.Presentation.Views;

/// <summary>One filter of a filter strip: its label above, its control (a picker, a box) below.</summary>
public sealed class FilterField : ContentControl
{
    public static readonly StyledProperty<string?> LabelProperty =
        AvaloniaProperty.Register<FilterField, string?>(nameof(Label));

    private static readonly FuncControlTemplate<FilterField> Layout = new((owner, scope) =>
    {
        var label = new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        label.Classes.Add("field-label");
        label.Bind(TextBlock.TextProperty, new TemplateBinding(LabelProperty));
        label.Bind(IsVisibleProperty, new TemplateBinding(LabelProperty) { Converter = Avalonia.Data.Converters.StringConverters.IsNotNullOrEmpty });
        var presenter = new ContentPresenter { Name = "PART_ContentPresenter" };
        presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentProperty));
        presenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentTemplateProperty));
        scope.Register(presenter.Name, presenter);
        return new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Top, Children = { label, presenter } };
    });

    public FilterField()
    {
        Template = Layout;
    }

    protected override System.Type StyleKeyOverride => typeof(FilterField);

    public string? Label
    {
        get => GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }
}
