/*
 * Code-behind for a hardware setup page: it wires buttons and printer rows to a view model and
 * times the keys typed into a try box to describe a scan. Clicks go through Run, which passes the
 * model's task to ViewTasks.Observe, or through RunTracked, which first wraps the task in the
 * model's RunOperationAsync. The tunnelled key handler and the quiet timer share firstKey, lastKey
 * and reading. EndTry resets that state and hands the text, the time from first to last key, and
 * whether Enter ended it to the model.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;

namespace TalroVia.Presentation.Setup;

public sealed partial class HardwarePageView : UserControl, Navigation.IPageViewLifecycle
{
    /// <summary>
    /// Restarted on every non-Enter key, so it ticks only after QuietFor with no key; the tick ends
    /// the scan with endedByEnter false.
    /// </summary>
    private readonly DispatcherTimer quiet;
    /// <summary>
    /// Stopwatch timestamps of the first and latest key of the scan in progress; they are read only
    /// while reading is true.
    /// </summary>
    private long firstKey;
    private long lastKey;
    /// <summary>
    /// True from a scan's first key until EndTry, so EndTry does nothing for Enter in an idle box
    /// or a tick after Enter already ended the scan.
    /// </summary>
    private bool reading;

    /// <summary>
    /// Null when DataContext is not this view model, as with the preview constructor; every handler
    /// then does nothing.
    /// </summary>
    private HardwarePageViewModel? Model => DataContext as HardwarePageViewModel;

    public HardwarePageView(HardwarePageViewModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        InitializeComponent();
        quiet = new DispatcherTimer { Interval = QuietFor };
        // A scanner that sends no Enter ends its scan by falling quiet.
        quiet.Tick += (_, _) => EndTry(false);
        // The template ignores its arguments: each row's bindings read the item from the row's own
        // DataContext.
        PrinterList.ItemTemplate = new FuncDataTemplate<ViewModels.ConfiguredPrinterViewModel>((_, _) => BuildPrinterRow());
        // Tunnelled, so the try box's keys are timed before the box takes them.
        TryBox.AddHandler(KeyDownEvent, OnTryKeyDown, RoutingStrategies.Tunnel);
        // The wizard's last step finishing saves the printer it built.
        model.Wizard.Finished += OnSaveWizardPrinter;
        DataContext = model;
    }

    // XAML-preview constructor.
    public HardwarePageView()
    {
        InitializeComponent();
        // No tick or key handler and no DataContext here, so scans are never timed and Model stays
        // null.
        quiet = new DispatcherTimer { Interval = QuietFor };
    }

    public void SetCustomerDisplayTab(Control content)
    {
        ArgumentNullException.ThrowIfNull(content);
        // If no host of that name is found, the content is not placed anywhere.
        this.FindControl<ContentControl>("CustomerDisplayHost")?.Content = content;
    }

    public void SetLabelPrinterTab(Control content)
    {
        ArgumentNullException.ThrowIfNull(content);
        this.FindControl<ContentControl>("LabelPrinterHost")?.Content = content;
    }

    /// <summary>
    /// Every showing, first or not, starts a fresh look for printers.
    /// </summary>
    public void OnPageShown(bool firstTime) => Run(model => model.LookAgainAsync());

    /// <summary>
    /// Stops a pending quiet tick so no scan ends while the page is hidden.
    /// </summary>
    public void OnPageHidden() => quiet.Stop();

    protected override void OnUnloaded(RoutedEventArgs e)
    {
        base.OnUnloaded(e);
        quiet.Stop();
    }

    // Header
    private void OnAddPrinter(object sender, RoutedEventArgs e)
    {
        Model?.BeginAddPrinter();
        Run(model => model.LookAgainAsync());
    }

    private void OnOpenDrawer(object sender, RoutedEventArgs e) =>
        RunTracked(model => model.Hardware.OpenDrawerAsync());

    private void OnSendQueued(object sender, RoutedEventArgs e) =>
        RunTracked(model => model.Hardware.SendQueuedAsync());

    private void OnOpenScannerTab(object sender, RoutedEventArgs e) => Model?.ShowScannerTab();

    private void OnOpenAccounts(object sender, RoutedEventArgs e) => Model?.OpenAccounts();

    // AddPrinter screen
    private void OnCancelAddPrinter(object sender, RoutedEventArgs e) => Model?.CancelAddPrinter();

    // Looking
    private void OnLookAgain(object sender, RoutedEventArgs e) => Run(model => model.LookAgainAsync());

    private void OnOpenBluetoothSettings(object sender, RoutedEventArgs e) =>
        Model?.Hardware.OpenBluetoothSettings();

    // Detail
    private void OnTestPrintForm(object sender, RoutedEventArgs e) =>
        RunTracked(model => model.TestOpenPrinterAsync());

    private void OnBackToList(object sender, RoutedEventArgs e) => Model?.BackToList();

    private void OnToggleMore(object sender, RoutedEventArgs e) => Model?.ToggleMore();

    private void OnRequestRemove(object sender, RoutedEventArgs e) => Model?.RequestRemove();

    private void OnDismissDialog(object sender, RoutedEventArgs e) => Model?.CancelRemove();

    private void OnSave(object? sender, RoutedEventArgs e) => Run(model => model.SaveAsync());

    private void OnCancel(object? sender, RoutedEventArgs e) => Model?.Cancel();

    // Printer rows: the row's Tag carries the printer's Id.
    private void OnMakeDefault(object? sender, RoutedEventArgs e)
    {
        // Only a Guid Tag matches; any other Tag value, null included, makes the click do nothing.
        if (sender is Control { Tag: Guid uid })
            RunTracked(model => model.MakeDefaultAsync(uid));
    }

    private void OnEditPrinter(object? sender, RoutedEventArgs e)
    {
        if (sender is Control { Tag: Guid uid })
            Model?.OpenPrinter(uid);
    }

    private static readonly TimeSpan QuietFor = TimeSpan.FromMilliseconds(500);

    // The try box: a scan is timed from its first key to its last, and ends on Enter or when the
    // keys fall quiet.
    private void OnTryKeyDown(object? sender, KeyEventArgs e)
    {
        // Handled so the box does not take the Enter; lastKey keeps the previous key's time, so
        // Enter adds nothing to the measured span.
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            EndTry(true);
            return;
        }

        var now = System.Diagnostics.Stopwatch.GetTimestamp();
        if (!reading)
        {
            reading = true;
            firstKey = now;
        }

        lastKey = now;
        // Stop then Start restarts the countdown from this key rather than from the first.
        quiet.Stop();
        quiet.Start();
    }

    private void EndTry(bool endedByEnter)
    {
        // Stopped first so a tick already due cannot end the same scan a second time.
        quiet.Stop();
        if (!reading)
            return;
        reading = false;
        // Read before clearing; an empty box gives an empty string, not null.
        var text = TryBox.Text ?? string.Empty;
        TryBox.Text = string.Empty;
        // Keys at timestamps 0 ms and 120 ms give 120 ms; a one-key scan gives zero.
        Model?.RecordScan(text, System.Diagnostics.Stopwatch.GetElapsedTime(firstKey, lastKey), endedByEnter);
    }

    private void OnClearTry(object? sender, RoutedEventArgs e) => Model?.ClearTry();

    // Found printers: the row's Tag carries the printer's key.
    private void OnChoosePrinter(object? sender, RoutedEventArgs e)
    {
        if (sender is Control { Tag: string key })
            Model?.ChoosePrinter(key);
    }

    private void OnKeyDownBubbled(object sender, KeyEventArgs e)
    {
        // Escape counts only when unmodified and not already handled; it is marked handled only
        // when EscapeFlow returns true, so an unused Escape keeps bubbling.
        if (!e.Handled && e.Key == Key.Escape && e.KeyModifiers == KeyModifiers.None)
        {
            if (Model is { } model)
                e.Handled = model.EscapeFlow();
        }
    }

    private void OnSaveWizardPrinter(object? sender, EventArgs e) =>
        RunTracked(model => model.SaveWizardPrinterAsync());

    /// <summary>
    /// The action runs inside RunOperationAsync, and Run observes the task that results.
    /// </summary>
    private void RunTracked(Func<HardwarePageViewModel, System.Threading.Tasks.Task> action) =>
        Run(model => model.RunOperationAsync(() => action(model)));

    // Fire-and-forget from a click, but observed.
    private void Run(Func<HardwarePageViewModel, System.Threading.Tasks.Task> action)
    {
        // Read once, so the null check and the call use the same model; with no model the action
        // is never invoked.
        var model = Model;
        if (model != null)
            ViewTasks.Observe(action(model));
    }

    // Row for one saved printer, with its status and actions.
    private Control BuildPrinterRow()
    {
        var row = new Views.DeviceRow { Margin = new Thickness(0, 4, 0, 4) };
        row.Bind(Views.DeviceRow.NameTextProperty, new Binding("Name"));
        row.Bind(Views.DeviceRow.DetailProperty, new Binding("Detail"));
        row.Bind(Views.DeviceRow.StatusTextProperty, new Binding("State"));
        row.Bind(Views.DeviceRow.StatusToneProperty, new Binding("Tone"));

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
        };
        row.Actions = actions;

        var defaultPill = new Views.StatusPill
        {
            Tone = Views.StatusTone.Info,
            VerticalAlignment = VerticalAlignment.Center,
        };
        defaultPill.Bind(Views.StatusPill.TextProperty, new Binding("Marker"));
        defaultPill.Bind(IsVisibleProperty, new Binding("IsDefault"));
        actions.Children.Add(defaultPill);

        // Labels bind to the DataContext of the nearest UserControl, the page's view model, not
        // the printer item; "EditWord" becomes path DataContext.EditWord.
        Button ActionButton(string labelPath)
        {
            var button = new Button();
            button.Classes.Add("secondary");
            button.Classes.Add("compact");
            button.Bind(ContentProperty, new Binding("DataContext." + labelPath)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl),
                },
            });
            return button;
        }

        var makeDefault = ActionButton("MakeDefaultWord");
        // Shown only for printers that are not the default, the reverse of the pill's IsDefault
        // binding.
        makeDefault.Bind(IsVisibleProperty, new Binding("!IsDefault"));
        makeDefault.Bind(TagProperty, new Binding("Uid"));
        makeDefault.Click += OnMakeDefault;
        actions.Children.Add(makeDefault);

        var openDrawer = ActionButton("OpenDrawerWord");
        // No Tag is bound: the click opens the drawer through model.Hardware whatever row it came
        // from.
        openDrawer.Bind(IsVisibleProperty, new Binding("CanOpenDrawer"));
        openDrawer.Click += OnOpenDrawer;
        actions.Children.Add(openDrawer);

        var edit = ActionButton("EditWord");
        edit.Bind(TagProperty, new Binding("Uid"));
        edit.Click += OnEditPrinter;
        actions.Children.Add(edit);

        return row;
    }
}
