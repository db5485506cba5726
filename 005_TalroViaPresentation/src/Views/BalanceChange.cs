namespace TalroVia.Presentation.Views;

/// <summary>
/// Shows a balance moving from one figure to another, with an arrow between them and the
/// difference beside them, under a label and an account name.
/// </summary>
public sealed class BalanceChange : Avalonia.Controls.Border
{
    public static readonly Avalonia.StyledProperty<string?> LabelProperty =
        Avalonia.AvaloniaProperty.Register<BalanceChange, string?>(nameof(Label));

    public static readonly Avalonia.StyledProperty<string?> AccountNameProperty =
        Avalonia.AvaloniaProperty.Register<BalanceChange, string?>(nameof(AccountName));

    /// <summary>
    /// Null hides the whole control, so the label and account name show only alongside figures.
    /// </summary>
    public static readonly Avalonia.StyledProperty<BalanceChangeFigures?> FiguresProperty =
        Avalonia.AvaloniaProperty.Register<BalanceChange, BalanceChangeFigures?>(nameof(Figures));

    // Each part is its own text block so that it can be styled on its own.
    private readonly Avalonia.Controls.TextBlock label;
    private readonly Avalonia.Controls.TextBlock name;
    private readonly Avalonia.Controls.TextBlock from;
    private readonly Avalonia.Controls.TextBlock to;
    private readonly Avalonia.Controls.TextBlock change;

    // The difference is shown and hidden through its host rather than through the text block.
    private readonly FitFigure changeHost;

    /// <summary>
    /// The tree is built once here. The properties only rewrite the text and classes of these
    /// blocks and never rebuild it.
    /// </summary>
    public BalanceChange()
    {
        label = new Avalonia.Controls.TextBlock();
        label.Classes.Add("balance-change-label");

        name = new Avalonia.Controls.TextBlock();
        name.Classes.Add("balance-change-name");

        from = new Avalonia.Controls.TextBlock();
        from.Classes.Add("balance-change-from");

        to = new Avalonia.Controls.TextBlock();
        to.Classes.Add("balance-change-to");

        change = new Avalonia.Controls.TextBlock();
        change.Classes.Add("balance-change-difference");

        // Output only: it takes neither focus nor pointer input.
        this.Classes.Add("balance-change");

        Focusable = false;
        IsHitTestVisible = false;

        // Has no class of its own beyond styling, and stays visible even when the difference is
        // hidden.
        var arrow = new FluentIcons.Avalonia.SymbolIcon
        {
            Symbol = FluentIcons.Common.Symbol.ArrowRight,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };
        arrow.Classes.Add("balance-change-arrow");

        // The figures are never trimmed or wrapped inside themselves; the row wraps between
        // them instead.
        foreach (var text in new[] { from, to, change })
        {
            text.TextTrimming = Avalonia.Media.TextTrimming.None;
            text.TextWrapping = Avalonia.Media.TextWrapping.NoWrap;
        }

        // Each figure is wrapped in its own host so that it is one item of the wrap row.
        var fromHost = new FitFigure
        {
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Child = from,
        };
        var toHost = new FitFigure
        {
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Child = to,
        };

        // Kept as a field because ShowFigures toggles its visibility on every change of Figures.
        changeHost = new FitFigure
        {
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Child = change,
        };

        // A wrap panel measures each child at its own width and moves what does not fit to the
        // next line. The row always runs left to right, whatever the surrounding flow direction.
        var row = new Avalonia.Controls.WrapPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            ItemSpacing = 8,
            LineSpacing = 2,
            FlowDirection = Avalonia.Media.FlowDirection.LeftToRight,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
        };

        // The order is from, arrow, to, difference. With the row fixed left to right, this reads
        // the same in any flow direction.
        row.Children.Add(fromHost);
        row.Children.Add(arrow);
        row.Children.Add(toHost);
        row.Children.Add(changeHost);

        var content = new Avalonia.Controls.StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Vertical,
            Spacing = 2,
        };
        // Label, then account name, then the figure row, stacked top to bottom.
        content.Children.Add(label);
        content.Children.Add(name);
        content.Children.Add(row);

        Child = content;

        // Hidden until it has figures to show.
        IsVisible = false;
    }

    // Styled as the Border it is.
    protected override Type StyleKeyOverride => typeof(Avalonia.Controls.Border);

    public string? Label
    {
        get => GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    public string? AccountName
    {
        get => GetValue(AccountNameProperty);
        set => SetValue(AccountNameProperty, value);
    }

    public BalanceChangeFigures? Figures
    {
        get => GetValue(FiguresProperty);
        set => SetValue(FiguresProperty, value);
    }

    /// <summary>
    /// Each property writes straight to its own block. A null Label or AccountName leaves that
    /// block empty but still in the stack.
    /// </summary>
    protected override void OnPropertyChanged(Avalonia.AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property == LabelProperty)
        {
            label.Text = Label;
        }
        else if (change.Property == AccountNameProperty)
        {
            name.Text = AccountName;
        }
        else if (change.Property == FiguresProperty)
        {
            ShowFigures();
        }
    }

    private void ShowFigures()
    {
        var figures = Figures;

        // Visibility is set before the null check, so clearing Figures hides the control but
        // leaves the previous figures' text in the blocks.
        IsVisible = figures is not null;

        if (figures is null)
        {
            return;
        }

        from.Text = figures.From;
        to.Text = figures.To;

        // The class is set or removed on every update, so a balance that moves back to zero or
        // above loses it.
        to.Classes.Set("negative", figures.ToIsBelowZero);

        change.Text = figures.Change;

        // The difference text is still written when HasChange is false; only its host is hidden,
        // and the arrow and target figure stay.
        changeHost.IsVisible = figures.HasChange;

        // Both classes are recomputed from Kind each time, so at most one is ever set, and any
        // other kind clears both.
        change.Classes.Set("increase", figures.Kind == BalanceChangeKind.Increase);
        change.Classes.Set("decrease", figures.Kind == BalanceChangeKind.Decrease);
    }
}
