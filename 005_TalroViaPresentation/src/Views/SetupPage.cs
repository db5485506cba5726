using System;
using System.Collections;
using System.Linq;
using System.Windows.Input;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace TalroVia.Presentation.Views;

/// <summary>
/// The frame of one setup or onboarding page: a back link (when the page has a way back), the steps of the journey
/// with the current one marked, a title and a supporting line, then the page's own content. On arrival the first
/// input of the content takes the keyboard unless <see cref="FocusOnArrival"/> is off; <see cref="PressPrimary"/>
/// presses the page's primary button (the one marked default or accent).
/// </summary>
public sealed class SetupPage : ContentControl
{
    public static readonly StyledProperty<IEnumerable?> StepsProperty =
        AvaloniaProperty.Register<SetupPage, IEnumerable?>(nameof(Steps));

    public static readonly StyledProperty<int> CurrentStepProperty =
        AvaloniaProperty.Register<SetupPage, int>(nameof(CurrentStep));

    public static readonly StyledProperty<string?> StepsNameProperty =
        AvaloniaProperty.Register<SetupPage, string?>(nameof(StepsName));

    public static readonly StyledProperty<bool> FocusOnArrivalProperty =
        AvaloniaProperty.Register<SetupPage, bool>(nameof(FocusOnArrival), true);

    public static readonly StyledProperty<string?> TitleProperty =
        AvaloniaProperty.Register<SetupPage, string?>(nameof(Title));

    public static readonly StyledProperty<string?> SupportingProperty =
        AvaloniaProperty.Register<SetupPage, string?>(nameof(Supporting));

    public static readonly StyledProperty<ICommand?> BackProperty =
        AvaloniaProperty.Register<SetupPage, ICommand?>(nameof(Back));

    private static readonly FuncControlTemplate<SetupPage> Layout = new((owner, scope) =>
    {
        var back = new Button { Content = "←", HorizontalAlignment = HorizontalAlignment.Left };
        back.Classes.Add("link");
        back.Bind(Button.CommandProperty, new TemplateBinding(BackProperty));
        back.Bind(IsVisibleProperty, new TemplateBinding(BackProperty) { Converter = ObjectConverters.IsNotNull });

        var steps = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 }),
            ItemTemplate = new FuncDataTemplate<object?>((step, _) =>
            {
                var text = new TextBlock { Text = step?.ToString() };
                text.Classes.Add("step");
                return text;
            }),
        };
        steps.Bind(ItemsControl.ItemsSourceProperty, new TemplateBinding(StepsProperty));
        steps.Bind(IsVisibleProperty, new TemplateBinding(StepsProperty) { Converter = ObjectConverters.IsNotNull });
        steps.Bind(AutomationProperties.NameProperty, new TemplateBinding(StepsNameProperty));
        steps.ContainerPrepared += (_, e) => e.Container.Classes.Set("current", e.Index == owner.CurrentStep);

        var title = new TextBlock { FontSize = 24, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
        title.Bind(TextBlock.TextProperty, new TemplateBinding(TitleProperty));
        title.Bind(IsVisibleProperty, new TemplateBinding(TitleProperty) { Converter = StringConverters.IsNotNullOrEmpty });
        var supporting = new TextBlock { TextWrapping = TextWrapping.Wrap };
        supporting.Classes.Add("hint");
        supporting.Bind(TextBlock.TextProperty, new TemplateBinding(SupportingProperty));
        supporting.Bind(IsVisibleProperty, new TemplateBinding(SupportingProperty) { Converter = StringConverters.IsNotNullOrEmpty });

        var body = new ContentPresenter { Name = "PART_ContentPresenter" };
        body.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentProperty));
        body.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentTemplateProperty));
        scope.Register(body.Name, body);

        return new ScrollViewer
        {
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = new StackPanel
            {
                Spacing = 12,
                Margin = new Thickness(32, 24),
                MaxWidth = 960,
                Children = { back, steps, title, supporting, body },
            },
        };
    });

    public SetupPage()
    {
        Template = Layout;
        AttachedToVisualTree += OnArrived;
    }

    protected override Type StyleKeyOverride => typeof(SetupPage);

    public IEnumerable? Steps { get => GetValue(StepsProperty); set => SetValue(StepsProperty, value); }

    public int CurrentStep { get => GetValue(CurrentStepProperty); set => SetValue(CurrentStepProperty, value); }

    public string? StepsName { get => GetValue(StepsNameProperty); set => SetValue(StepsNameProperty, value); }

    public bool FocusOnArrival { get => GetValue(FocusOnArrivalProperty); set => SetValue(FocusOnArrivalProperty, value); }

    public string? Title { get => GetValue(TitleProperty); set => SetValue(TitleProperty, value); }

    public string? Supporting { get => GetValue(SupportingProperty); set => SetValue(SupportingProperty, value); }

    public ICommand? Back { get => GetValue(BackProperty); set => SetValue(BackProperty, value); }

    /// <summary>
    /// Presses the page's primary button — the visible, enabled button marked default, else the first one styled
    /// accent or primary. True when a button was pressed.
    /// </summary>
    public bool PressPrimary()
    {
        var buttons = this.GetVisualDescendants().OfType<Button>()
            .Where(button => button.IsEffectivelyVisible && button.IsEffectivelyEnabled)
            .ToList();
        var primary = buttons.FirstOrDefault(button => button.IsDefault)
            ?? buttons.FirstOrDefault(button => button.Classes.Contains("accent") || button.Classes.Contains("primary"));
        if (primary is null)
        {
            return false;
        }

        if (primary.Command is { } command)
        {
            if (!command.CanExecute(primary.CommandParameter))
            {
                return false;
            }

            command.Execute(primary.CommandParameter);
        }

        primary.RaiseEvent(new RoutedEventArgs(Button.ClickEvent, primary));
        return true;
    }

    private void OnArrived(object? sender, VisualTreeAttachmentEventArgs e)
    {
        if (!FocusOnArrival)
        {
            return;
        }

        // Posted so the content has been laid out and its inputs can take focus.
        Dispatcher.UIThread.Post(() =>
        {
            this.GetVisualDescendants().OfType<InputElement>()
                .FirstOrDefault(element => element is TextBox or ListBox && element.Focusable
                    && element.IsEffectivelyVisible && element.IsEffectivelyEnabled)
                ?.Focus();
        }, DispatcherPriority.Loaded);
    }
}
