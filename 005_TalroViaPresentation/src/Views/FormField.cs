using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>
/// One labelled field of a form: the label (with the "required" word beside it when there is one), the entry it
/// holds, a hint under it, and the message that says what is wrong. The message is the one set here, else the held
/// <see cref="InputField"/>'s own.
/// </summary>
public sealed class FormField : ContentControl
{
    public static readonly StyledProperty<string?> LabelProperty =
        AvaloniaProperty.Register<FormField, string?>(nameof(Label));

    public static readonly StyledProperty<string?> HintProperty =
        AvaloniaProperty.Register<FormField, string?>(nameof(Hint));

    public static readonly StyledProperty<string?> MessageProperty =
        AvaloniaProperty.Register<FormField, string?>(nameof(Message));

    public static readonly StyledProperty<string?> RequiredTextProperty =
        AvaloniaProperty.Register<FormField, string?>(nameof(RequiredText));

    public static readonly StyledProperty<InputField?> FieldProperty =
        AvaloniaProperty.Register<FormField, InputField?>(nameof(Field));

    public FormField()
    {
        Template = new FuncControlTemplate<FormField>(Build);
    }

    public string? Label { get => GetValue(LabelProperty); set => SetValue(LabelProperty, value); }

    public string? Hint { get => GetValue(HintProperty); set => SetValue(HintProperty, value); }

    public string? Message { get => GetValue(MessageProperty); set => SetValue(MessageProperty, value); }

    public string? RequiredText { get => GetValue(RequiredTextProperty); set => SetValue(RequiredTextProperty, value); }

    public InputField? Field { get => GetValue(FieldProperty); set => SetValue(FieldProperty, value); }

    private static Control Build(FormField owner, INameScope scope)
    {
        var label = new TextBlock { TextWrapping = TextWrapping.Wrap };
        label.Classes.Add("field-label");
        label.Bind(TextBlock.TextProperty, new TemplateBinding(LabelProperty));
        label.Bind(IsVisibleProperty, new TemplateBinding(LabelProperty) { Converter = StringConverters.IsNotNullOrEmpty });

        var required = new TextBlock();
        required.Classes.Add("field-required");
        required.Bind(TextBlock.TextProperty, new TemplateBinding(RequiredTextProperty));
        required.Bind(IsVisibleProperty, new TemplateBinding(RequiredTextProperty) { Converter = StringConverters.IsNotNullOrEmpty });

        var presenter = new ContentPresenter { Name = "PART_ContentPresenter" };
        presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentProperty));
        presenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentTemplateProperty));
        scope.Register("PART_ContentPresenter", presenter);

        var hint = new TextBlock { TextWrapping = TextWrapping.Wrap };
        hint.Classes.Add("field-hint");
        hint.Bind(TextBlock.TextProperty, new TemplateBinding(HintProperty));
        hint.Bind(IsVisibleProperty, new TemplateBinding(HintProperty) { Converter = StringConverters.IsNotNullOrEmpty });

        // The message set on the field wins; without one the held InputField's message shows. A field that holds no
        // InputField reads its message as none, so the converter still gets every value and the set message shows.
        var message = new TextBlock { TextWrapping = TextWrapping.Wrap };
        message.Classes.Add("field-message");
        message.Bind(TextBlock.TextProperty, new MultiBinding
        {
            // Read as objects: an InputField the field does not hold answers "unset", which a string
            // converter would refuse for both values, hiding the message set here.
            Converter = new FuncMultiValueConverter<object?, string?>(values =>
            {
                foreach (var value in values)
                    if (value is string { Length: > 0 } text)
                        return text;
                return null;
            }),
            Bindings =
            {
                new Binding(nameof(Message)) { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) },
                new Binding("Field.Message") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent), FallbackValue = null },
            },
        });
        message.Bind(IsVisibleProperty, new Binding("Text") { Source = message, Converter = StringConverters.IsNotNullOrEmpty });

        return new StackPanel
        {
            Spacing = 4,
            Children =
            {
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { label, required } },
                presenter,
                hint,
                message,
            },
        };
    }
}
