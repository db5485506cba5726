/*
 * Builds the cash management page in code rather than markup: a scrolling column of cards for
 * session status, opening, the cash recap, pay-in, pay-out, the movement list with filters,
 * session history, denomination counting and closing, with an approval overlay drawn on top. Every
 * text, visibility flag, list and input reaches the view model through runtime reflection bindings
 * to property paths on the DataContext, so a renamed view-model property fails silently rather
 * than at compile time. The static helpers each create one kind of bound control, and BuildLayout
 * combines them. BuildLayout must run before anything reads the named control fields, and it ends
 * by registering those fields in a fresh name scope so they can be found by name.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using TalroVia.Core.Input;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

public sealed partial class CashManagementView : UserControl
{
    /// <summary>
    /// The null! initialisers only silence nullable warnings; these fields stay null until
    /// BuildLayout assigns them.
    /// </summary>
    private ValidatedTextBox FloatAmount = null!;
    private TextBox OpenReason = null!;
    private ValidatedTextBox CashInAmount = null!;
    private ComboBox CashInReason = null!;
    private ValidatedTextBox CashOutAmount = null!;
    private ComboBox CashOutReason = null!;
    private ValidatedTextBox CountAmount = null!;
    private TextBox CloseReason = null!;
    private Border ApprovalOverlay = null!;
    private ContentControl ApprovalHost = null!;

    private void BuildLayout()
    {
        // Setting Name on a control does not add it to any scope by itself, so the controls are
        // registered here explicitly once the tree is built.
        var nameScope = new NameScope();

        var page = new StackPanel
        {
            Margin = new Thickness(24),
            Spacing = 16,
            MaxWidth = 820,
            HorizontalAlignment = HorizontalAlignment.Left
        };

        page.Children.Add(WrappedText("PageSubtitle", "page-subtitle"));

        var status = new StackPanel { Spacing = 6 };
        status.Children.Add(WrappedText("SessionStatusText"));
        var statusDetail = WrappedText("SessionDetailText");
        // The detail line is hidden unless HasSessionDetail is true, so an empty detail leaves no
        // blank gap under the status text.
        statusDetail.Bind(Visual.IsVisibleProperty, Bound("HasSessionDetail"));
        status.Children.Add(statusDetail);
        page.Children.Add(Card(status));

        var error = WrappedText("ErrorText");
        error.Bind(Visual.IsVisibleProperty, Bound("HasError"));
        page.Children.Add(error);

        // The opening float box and the counted-amount box use their own paths, unlike the pay-in
        // and pay-out boxes, which share one path.
        FloatAmount = AmountBox("FloatAmount", "OpeningFloatInput", "OpeningFloatLabel");
        OpenReason = ReasonBox("OpenReason");
        var open = Section("OpenSectionTitle");
        open.Children.Add(FormGrid(FieldLabel("OpeningFloatLabel"), FloatAmount, FieldLabel("ReasonLabel"), OpenReason));
        open.Children.Add(ActionRow(PrimaryButton("StartSessionText", OnOpen)));
        // The open card is bound to IsNotOpen, while the denomination and close cards further down
        // use IsOpen.
        page.Children.Add(Card(open, "IsNotOpen"));

        var recap = Section("CashRecapTitle");
        // FuncDataTemplate builds one row control per ReportRowViewModel; items of any other type
        // do not match this template.
        recap.Children.Add(ItemsList("CashRecapRows",
            new FuncDataTemplate<ReportRowViewModel>((row, _) => BuildReportRow(row))));
        var print = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 8, 0, 0)
        };
        print.Classes.Add("secondary");
        print.Bind(Visual.IsVisibleProperty, Bound("CanPrintReport"));
        print.Bind(ContentControl.ContentProperty, Bound("PrintReportLabel"));
        print.Click += OnPrintReport;
        recap.Children.Add(print);
        page.Children.Add(Card(recap, "ShowCashRecap"));

        CashInAmount = AmountBox("CashInAmount", "MovementAmount", "MovementAmountLabel");
        // CashInReason and CashOutReason both bind two-way to MovementReason, and CashInAmount and
        // CashOutAmount both bind to MovementAmount. A value entered in the pay-in card therefore
        // also shows in the pay-out card.
        CashInReason = ReasonCombo("CashInReason", "CashInReasons");
        var payIn = Section("PayInTitle");
        payIn.Children.Add(FormGrid(FieldLabel("MovementAmountLabel"), CashInAmount, FieldLabel("MovementReasonLabel"), CashInReason));
        payIn.Children.Add(ActionRow(PrimaryButton("PayInText", OnPayIn)));
        page.Children.Add(Card(payIn, "CanPayIn"));

        CashOutAmount = AmountBox("CashOutAmount", "MovementAmount", "MovementAmountLabel");
        CashOutReason = ReasonCombo("CashOutReason", "CashOutReasons");
        var payOut = Section("PayOutTitle");
        payOut.Children.Add(FormGrid(FieldLabel("MovementAmountLabel"), CashOutAmount, FieldLabel("MovementReasonLabel"), CashOutReason));
        payOut.Children.Add(ActionRow(PrimaryButton("PayOutText", OnPayOut)));
        page.Children.Add(Card(payOut, "CanPayOut"));

        var movements = Section("CashInOutMovementsTitle");
        var filters = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            ItemSpacing = 16,
            LineSpacing = 4
        };
        // The period filter is the only filter created with searchable set to false. The cashier
        // and register filters get ComboBoxSearch attached.
        filters.Children.Add(Filter("PeriodFilterLabel", "PeriodChoices", "SelectedPeriod", false,
            new FuncDataTemplate<CashPeriodChoiceViewModel>((choice, _) => BuildPeriodChoice(choice))));
        filters.Children.Add(Filter("CashierFilterLabel", "CashierChoices", "SelectedCashier", true,
            new FuncDataTemplate<CashNamedChoiceViewModel>((choice, _) => BuildCashierChoice(choice))));
        var registerFilter = Filter("RegisterFilterLabel", "RegisterChoices", "SelectedRegister", true,
            new FuncDataTemplate<CashNamedChoiceViewModel>((choice, _) => BuildRegisterChoice(choice)));
        // The register filter sits in the WrapPanel like the other filters, but it is hidden
        // whenever ShowRegisterFilter is false.
        registerFilter.Bind(Visual.IsVisibleProperty, Bound("ShowRegisterFilter"));
        filters.Children.Add(registerFilter);
        filters.Children.Add(FilterCheck("IncludeCashInLabel", "IncludeCashIn"));
        filters.Children.Add(FilterCheck("IncludeCashOutLabel", "IncludeCashOut"));
        filters.Children.Add(FilterCheck("IncludeSessionEventsLabel", "IncludeSessionEvents"));
        var export = new Button();
        export.Classes.Add("secondary");
        export.Classes.Add("compact");
        export.Bind(Visual.IsVisibleProperty, Bound("CanExportMovements"));
        export.Bind(ContentControl.ContentProperty, Bound("ExportMovementsText"));
        export.Click += OnExportMovements;
        filters.Children.Add(export);
        movements.Children.Add(filters);
        var movementsEmpty = WrappedText("MovementsEmptyText");
        // The leading "!" negates the bound value, so this text shows exactly when HasMovements is
        // false.
        movementsEmpty.Bind(Visual.IsVisibleProperty, Bound("!HasMovements"));
        movements.Children.Add(movementsEmpty);
        var movementError = WrappedText("MovementErrorText", "hint");
        movementError.Bind(Visual.IsVisibleProperty, Bound("HasMovementError"));
        movements.Children.Add(movementError);
        movements.Children.Add(ItemsList("CashMovementRows",
            new FuncDataTemplate<CashMovementRowViewModel>((row, _) => BuildMovementRow(row))));
        page.Children.Add(Card(movements, "ShowMovements"));

        var history = Section("SessionHistoryTitle");
        var historyEmpty = WrappedText("SessionHistoryEmptyText");
        historyEmpty.Bind(Visual.IsVisibleProperty, Bound("!HasSessionHistory"));
        history.Children.Add(historyEmpty);
        // The header row is only visible when history exists, and the empty-history text is
        // visible when it does not, so at most one of the two shows. The third column is
        // star-sized, so the variance header is pushed to the right edge.
        var historyHeader = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*"),
            ColumnSpacing = 16
        };
        historyHeader.Bind(Visual.IsVisibleProperty, Bound("HasSessionHistory"));
        historyHeader.Children.Add(HeaderText("HistoryOpenedHeader", 0));
        historyHeader.Children.Add(HeaderText("HistoryClosedHeader", 1));
        var varianceHeader = HeaderText("HistoryVarianceHeader", 2);
        varianceHeader.TextAlignment = TextAlignment.Right;
        historyHeader.Children.Add(varianceHeader);
        history.Children.Add(historyHeader);
        history.Children.Add(ItemsList("SessionHistoryRows",
            new FuncDataTemplate<SessionHistoryRowViewModel>((row, _) => BuildSessionHistoryRow(row))));
        page.Children.Add(Card(history, "ShowSessionHistory"));

        var denominations = Section("DenominationsTitle");
        denominations.Children.Add(ItemsList("DenominationRows",
            new FuncDataTemplate<DenominationRowViewModel>((row, _) => BuildDenominationRow(row))));
        // With columns Auto,*,Auto and only columns 0 and 2 filled, the empty star column pushes
        // the total to the left edge and the button to the right edge.
        var totalRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 12
        };
        var total = new TextBlock
        {
            FlowDirection = FlowDirection.LeftToRight,
            VerticalAlignment = VerticalAlignment.Center
        };
        total.Bind(TextBlock.TextProperty, Bound("DenominationTotalText"));
        total.Classes.Add("section-heading");
        Grid.SetColumn(total, 0);
        totalRow.Children.Add(total);
        var useTotal = new Button();
        Grid.SetColumn(useTotal, 2);
        useTotal.Classes.Add("secondary");
        useTotal.Bind(ContentControl.ContentProperty, Bound("UseTotalText"));
        useTotal.Click += OnUseTotal;
        totalRow.Children.Add(useTotal);
        denominations.Children.Add(totalRow);
        page.Children.Add(Card(denominations, "IsOpen"));

        CountAmount = AmountBox("CountAmount", "CountedAmountInput", "CountedAmountLabel");
        // CloseReason binds to the same ReasonInput path as OpenReason, because ReasonBox
        // hard-codes that path.
        CloseReason = ReasonBox("CloseReason");
        var close = Section("CloseSectionTitle");
        close.Children.Add(FormGrid(FieldLabel("CountedAmountLabel"), CountAmount, FieldLabel("ReasonLabel"), CloseReason));
        close.Children.Add(WrappedText("CloseSummaryText"));
        var variance = WrappedText("VarianceText", "section-heading");
        variance.Bind(Visual.IsVisibleProperty, Bound("HasVariance"));
        close.Children.Add(variance);
        close.Children.Add(ActionRow(PrimaryButton("CloseSessionText", OnClose)));
        page.Children.Add(Card(close, "IsOpen"));

        ApprovalHost = new ContentControl { Name = "ApprovalHost" };
        ApprovalOverlay = new Border { Name = "ApprovalOverlay", Child = ApprovalHost };
        ApprovalOverlay.Bind(Visual.IsVisibleProperty, Bound("Approval.IsOpen"));
        // GetResourceObservable looks the brush up from the overlay's resources and pushes a new
        // value whenever that resource changes.
        ApprovalOverlay.Bind(Border.BackgroundProperty, ApprovalOverlay.GetResourceObservable("ModalScrimBrush"));

        // Panel stacks its children in the same cell in order, so the overlay added after the
        // ScrollViewer covers the whole page when Approval.IsOpen is true.
        var root = new Panel();
        root.Children.Add(new ScrollViewer { Content = page });
        root.Children.Add(ApprovalOverlay);
        Content = root;

        nameScope.Register("FloatAmount", FloatAmount);
        nameScope.Register("OpenReason", OpenReason);
        nameScope.Register("CashInAmount", CashInAmount);
        nameScope.Register("CashInReason", CashInReason);
        nameScope.Register("CashOutAmount", CashOutAmount);
        nameScope.Register("CashOutReason", CashOutReason);
        nameScope.Register("CountAmount", CountAmount);
        nameScope.Register("CloseReason", CloseReason);
        nameScope.Register("ApprovalOverlay", ApprovalOverlay);
        nameScope.Register("ApprovalHost", ApprovalHost);
        // The scope is attached to this control and then completed once every field is registered.
        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Default mode lets Avalonia pick the property's default binding mode. Text in a TextBox
    /// usually resolves to two-way, but TwoWayBound states it explicitly.
    /// </summary>
    private static ReflectionBinding Bound(string path) => new(path);

    private static ReflectionBinding TwoWayBound(string path) => new(path) { Mode = BindingMode.TwoWay };

    private static TextBlock WrappedText(string textPath, string? styleClass = null)
    {
        var text = new TextBlock { TextWrapping = TextWrapping.Wrap };
        text.Bind(TextBlock.TextProperty, Bound(textPath));
        // Passing null skips adding a style class, so the text keeps the default TextBlock
        // styling.
        if (styleClass != null)
        {
            text.Classes.Add(styleClass);
        }
        return text;
    }

    private static StackPanel Section(string titlePath)
    {
        var section = new StackPanel { Spacing = 8 };
        var title = new TextBlock();
        title.Bind(TextBlock.TextProperty, Bound(titlePath));
        title.Classes.Add("section-heading");
        section.Children.Add(title);
        return section;
    }

    private static Border Card(Control content, string? visiblePath = null)
    {
        var card = new Border { Child = content };
        card.Classes.Add("card");
        // A card without a path has no visibility binding and stays visible all the time, as the
        // status card does.
        if (visiblePath != null)
        {
            card.Bind(Visual.IsVisibleProperty, Bound(visiblePath));
        }
        return card;
    }

    private static TextBlock FieldLabel(string textPath)
    {
        var label = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        label.Bind(TextBlock.TextProperty, Bound(textPath));
        label.Classes.Add("field-label");
        return label;
    }

    private static TextBlock HeaderText(string textPath, int column)
    {
        var header = new TextBlock();
        Grid.SetColumn(header, column);
        header.Bind(TextBlock.TextProperty, Bound(textPath));
        header.Classes.Add("hint");
        return header;
    }

    /// <summary>
    /// Each cell goes into the column matching its position in the array. Every call in BuildLayout
    /// passes four cells (label, input, label, input), so the second input lands in the star column
    /// and takes up the remaining width.
    /// </summary>
    private static Grid FormGrid(params Control[] cells)
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,*"),
            ColumnSpacing = 12
        };
        for (var column = 0; column < cells.Length; column++)
        {
            Grid.SetColumn(cells[column], column);
            grid.Children.Add(cells[column]);
        }
        return grid;
    }

    private static Grid ActionRow(Button button)
    {
        // The star column takes the free width, so the button in the Auto column is right-aligned
        // in its row.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        Grid.SetColumn(button, 1);
        row.Children.Add(button);
        return row;
    }

    private static Button PrimaryButton(string contentPath, EventHandler<RoutedEventArgs> click)
    {
        var button = new Button();
        button.Classes.Add("primary");
        button.Bind(ContentControl.ContentProperty, Bound(contentPath));
        button.Click += click;
        return button;
    }

    /// <summary>
    /// The name parameter becomes the control's Name, and labelPath feeds the automation name that
    /// screen readers announce. Kind switches the box to amount input, and LeftToRight keeps digits
    /// in their usual order under a right-to-left layout.
    /// </summary>
    private static ValidatedTextBox AmountBox(string name, string textPath, string labelPath)
    {
        var box = new ValidatedTextBox
        {
            Name = name,
            Kind = InputKind.Amount,
            MinWidth = 140,
            FlowDirection = FlowDirection.LeftToRight
        };
        FitInputText.SetMinimumSize(box, 12);
        // Two-way binding writes typed text back to textPath on the view model and refreshes the
        // box when the view model changes that value.
        box.Bind(TextBox.TextProperty, TwoWayBound(textPath));
        box.Bind(AutomationProperties.NameProperty, Bound(labelPath));
        return box;
    }

    private static TextBox ReasonBox(string name)
    {
        var box = new TextBox { Name = name };
        // The path is fixed to ReasonInput whatever name is passed in, so every ReasonBox edits
        // the same view-model value.
        box.Bind(TextBox.TextProperty, TwoWayBound("ReasonInput"));
        box.Bind(AutomationProperties.NameProperty, Bound("ReasonLabel"));
        return box;
    }

    private static ComboBox ReasonCombo(string name, string reasonsPath)
    {
        var combo = new ComboBox { Name = name, MinWidth = 220 };
        combo.Bind(ItemsControl.ItemsSourceProperty, Bound(reasonsPath));
        ComboBoxSearch.SetDynamic(combo, true);
        // SelectedItem is bound two-way after ItemsSource. The selection is written back to
        // MovementReason, which every ReasonCombo shares.
        combo.Bind(SelectingItemsControl.SelectedItemProperty, TwoWayBound("MovementReason"));
        combo.Bind(AutomationProperties.NameProperty, Bound("MovementReasonLabel"));
        return combo;
    }

    private static ItemsControl ItemsList(string itemsPath, IDataTemplate template)
    {
        var list = new ItemsControl { ItemTemplate = template };
        list.Bind(ItemsControl.ItemsSourceProperty, Bound(itemsPath));
        return list;
    }

    /// <summary>
    /// Each filter is a label followed by a combo box. The combo box draws its items with the given
    /// template and writes the chosen item back two-way to selectedPath.
    /// </summary>
    private static StackPanel Filter(string labelPath, string choicesPath, string selectedPath, bool searchable, IDataTemplate template)
    {
        var filter = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center
        };
        var label = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        label.Bind(TextBlock.TextProperty, Bound(labelPath));
        filter.Children.Add(label);
        var combo = new ComboBox { MinWidth = 140, ItemTemplate = template };
        combo.Bind(ItemsControl.ItemsSourceProperty, Bound(choicesPath));
        // Search is attached only when searchable is true; when it is false the combo box is left
        // as a plain drop-down.
        if (searchable)
        {
            ComboBoxSearch.SetDynamic(combo, true);
        }
        combo.Bind(SelectingItemsControl.SelectedItemProperty, TwoWayBound(selectedPath));
        filter.Children.Add(combo);
        return filter;
    }

    private static CheckBox FilterCheck(string contentPath, string checkedPath)
    {
        var check = new CheckBox();
        check.Bind(ContentControl.ContentProperty, Bound(contentPath));
        // IsChecked is bound two-way, so ticking or clearing the box sets checkedPath on the view
        // model directly, with no click handler involved.
        check.Bind(ToggleButton.IsCheckedProperty, TwoWayBound(checkedPath));
        return check;
    }
}
