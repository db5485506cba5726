using System;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>The panel's layout, its preset rows, and the keys and focus inside it.</summary>
public sealed partial class DurationPickerPanel
{
    private ListBox? presets;
    private TextBox? fromBox;
    private TextBox? toBox;
    private Button? cancel;
    private Button? apply;

    private static readonly FuncControlTemplate<DurationPickerPanel> Layout = new((owner, scope) =>
    {
        var presetList = new ListBox
        {
            Name = PresetsPart,
            MinWidth = 170,
            ItemTemplate = new FuncDataTemplate<DurationPresetChoice>((_, _) =>
            {
                var text = new TextBlock();
                text.Bind(TextBlock.TextProperty, new Binding(nameof(DurationPresetChoice.Name)));
                return text;
            }),
        };
        presetList.Bind(AutomationProperties.NameProperty, new Binding("PresetsName"));
        scope.Register(PresetsPart, presetList);

        var from = new TextBox { Name = FromPart, MinWidth = 130 };
        from.Bind(TextBox.TextProperty, new Binding("FromText") { Mode = BindingMode.OneWay });
        from.Bind(AutomationProperties.NameProperty, new Binding("FromName"));
        from.BindClass("invalid", new Binding("FromInvalid"), null!);
        scope.Register(FromPart, from);
        var to = new TextBox { Name = ToPart, MinWidth = 130 };
        to.Bind(TextBox.TextProperty, new Binding("ToText") { Mode = BindingMode.OneWay });
        to.Bind(AutomationProperties.NameProperty, new Binding("ToName"));
        to.BindClass("invalid", new Binding("ToInvalid"), null!);
        scope.Register(ToPart, to);
        var fromCaption = new TextBlock();
        fromCaption.Bind(TextBlock.TextProperty, new Binding("FromCaption"));
        var toCaption = new TextBlock();
        toCaption.Bind(TextBlock.TextProperty, new Binding("ToCaption"));
        var dates = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            Children =
            {
                new StackPanel { Spacing = 4, Children = { fromCaption, from } },
                new StackPanel { Spacing = 4, Children = { toCaption, to } },
            },
        };

        var previous = new Button { Content = "‹" };
        previous.Classes.Add(PreviousClass);
        previous.Bind(AutomationProperties.NameProperty, new Binding("PreviousMonthLabel"));
        previous.Bind(IsEnabledProperty, new Binding("FirstMonth.CanPrevious"));
        previous.Click += (_, _) => owner.ViewModel?.PreviousMonth();
        var next = new Button { Content = "›" };
        next.Classes.Add(NextClass);
        next.Bind(AutomationProperties.NameProperty, new Binding("NextMonthLabel"));
        next.Click += (_, _) => owner.ViewModel?.NextMonth();
        var first = new DurationMonthView { Name = FirstMonthPart };
        first.Bind(DataContextProperty, new Binding("FirstMonth"));
        scope.Register(FirstMonthPart, first);
        var second = new DurationMonthView { Name = SecondMonthPart };
        second.Bind(DataContextProperty, new Binding("SecondMonth"));
        second.Bind(IsVisibleProperty, new Binding("HasSecondMonth"));
        scope.Register(SecondMonthPart, second);
        var months = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 16,
            Children = { previous, first, second, next },
        };

        var footer = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        footer.Bind(TextBlock.TextProperty, new Binding("FooterText"));
        footer.Bind(IsVisibleProperty, new Binding("HasFooterText"));
        footer.BindClass("warning", new Binding("FooterIsError"), null!);
        var limited = new TextBlock { TextWrapping = TextWrapping.Wrap };
        limited.Classes.Add("hint");
        limited.Bind(TextBlock.TextProperty, new Binding("LimitedNote"));
        limited.Bind(IsVisibleProperty, new Binding("HasLimitedNote"));
        var cancelButton = new Button { Name = CancelPart };
        cancelButton.Classes.Add("secondary");
        cancelButton.Bind(ContentControl.ContentProperty, new Binding("CancelLabel"));
        scope.Register(CancelPart, cancelButton);
        var applyButton = new Button { Name = ApplyPart };
        applyButton.Classes.Add("primary");
        applyButton.Bind(ContentControl.ContentProperty, new Binding("ApplyLabel"));
        applyButton.Bind(IsEnabledProperty, new Binding("CanApply"));
        scope.Register(ApplyPart, applyButton);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { cancelButton, applyButton } };
        Grid.SetColumn(buttons, 1);
        var bottom = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 12, Children = { footer, buttons } };

        var right = new StackPanel { Spacing = 12, Children = { dates, months, limited, bottom } };
        Grid.SetColumn(right, 1);
        var card = new Border
        {
            Padding = new Thickness(16),
            Child = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto"), ColumnSpacing = 16, Children = { presetList, right } },
        };
        card.Classes.Add("card");
        card.Classes.Add("popover");
        return card;
    });

    public DurationPickerPanel()
    {
        Template = Layout;
        AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
        AddHandler(DurationDayCell.ClickEvent, OnDayClick);
        ActualThemeVariantChanged += OnThemeVariantChanged;
        DataContextChanged += (_, _) => Follow(ViewModel);
        RefreshPalette();
    }

    protected override Type StyleKeyOverride => typeof(DurationPickerPanel);

    /// <summary>Puts the keyboard on the chosen preset, else on the first date box.</summary>
    internal void FocusStart()
    {
        ApplyTemplate();
        if (presets?.ContainerFromItem(presets.SelectedItem ?? new object()) is Control selected)
        {
            selected.Focus();
        }
        else
        {
            fromBox?.Focus();
        }
    }

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);
        if (presets is not null)
        {
            presets.SelectionChanged -= OnPresetChosen;
        }

        if (cancel is not null)
        {
            cancel.Click -= OnCancelClick;
        }

        if (apply is not null)
        {
            apply.Click -= OnApplyClick;
        }

        presets = e.NameScope.Find<ListBox>(PresetsPart);
        fromBox = e.NameScope.Find<TextBox>(FromPart);
        toBox = e.NameScope.Find<TextBox>(ToPart);
        firstMonth = e.NameScope.Find<DurationMonthView>(FirstMonthPart);
        secondMonth = e.NameScope.Find<DurationMonthView>(SecondMonthPart);
        cancel = e.NameScope.Find<Button>(CancelPart);
        apply = e.NameScope.Find<Button>(ApplyPart);
        if (presets is not null)
        {
            presets.ItemsSource = choices;
            presets.SelectionChanged += OnPresetChosen;
        }

        if (cancel is not null)
        {
            cancel.Click += OnCancelClick;
        }

        if (apply is not null)
        {
            apply.Click += OnApplyClick;
        }

        SyncPresets();
    }

    private void Follow(DurationPickerViewModel? model)
    {
        if (ReferenceEquals(followed, model))
        {
            return;
        }

        if (followed is not null)
        {
            followed.PropertyChanged -= OnModelPropertyChanged;
        }

        followed = model;
        if (followed is not null)
        {
            followed.PropertyChanged += OnModelPropertyChanged;
        }

        SyncPresets();
    }

    /// <summary>Brings the preset rows in line with the model's, reusing the rows already made.</summary>
    private void SyncPresets()
    {
        if (ViewModel is not { } model)
        {
            return;
        }

        syncingPresets = true;
        try
        {
            var rows = model.Presets;
            while (choices.Count > rows.Count)
            {
                choices.RemoveAt(choices.Count - 1);
            }

            for (var index = 0; index < rows.Count; index++)
            {
                if (index == choices.Count)
                {
                    choices.Add(new DurationPresetChoice());
                }

                choices[index].Update(rows[index]);
            }

            if (presets is not null)
            {
                presets.SelectedItem = choices.FirstOrDefault(choice => choice.IsSelected);
            }
        }
        finally
        {
            syncingPresets = false;
        }
    }

    private void OnPresetChosen(object? sender, SelectionChangedEventArgs e)
    {
        if (!syncingPresets && ViewModel is { } model && presets?.SelectedItem is DurationPresetChoice choice)
        {
            model.ChoosePreset(choice.Preset);
        }
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is { } model)
        {
            CancelAndClose(model);
        }
    }

    private void OnApplyClick(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is { } model)
        {
            ApplyAndClose(model);
        }
    }

    /// <summary>Enter in a date box reads the typed date; anywhere else it applies the range and closes.</summary>
    private void HandleEnter(DurationPickerViewModel model, KeyEventArgs e)
    {
        e.Handled = true;
        if (ReferenceEquals(e.Source, fromBox) || fromBox?.IsVisualAncestorOf(e.Source as Visual) == true)
        {
            if (model.CommitFrom(fromBox?.Text))
            {
                toBox?.Focus();
            }

            return;
        }

        if (ReferenceEquals(e.Source, toBox) || toBox?.IsVisualAncestorOf(e.Source as Visual) == true)
        {
            model.CommitTo(toBox?.Text);
            return;
        }

        ApplyAndClose(model);
    }

    /// <summary>Focuses the day cell under the model's cursor in whichever month shows it.</summary>
    private void FocusCursor()
    {
        if (ViewModel is not { } model)
        {
            return;
        }

        var cells = (firstMonth?.Cells ?? []).Concat(secondMonth?.Cells ?? []);
        cells.FirstOrDefault(cell => cell.Cell is { } day && day.Date == model.CursorDate)?.Focus();
    }
}
