using System;
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using TalroVia.Application.Sales;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Sales;

namespace TalroVia.Presentation.Views;

public partial class ProductSearchField : UserControl
{
    public static readonly StyledProperty<bool> CompactProperty =
        AvaloniaProperty.Register<ProductSearchField, bool>(nameof(Compact));

    public static readonly StyledProperty<bool> HandlesKeysItselfProperty =
        AvaloniaProperty.Register<ProductSearchField, bool>(
            nameof(HandlesKeysItself),
            defaultValue: true);

    public static readonly StyledProperty<bool> FocusOnLoadProperty =
        AvaloniaProperty.Register<ProductSearchField, bool>(nameof(FocusOnLoad));

    private readonly Stopwatch keystrokes = Stopwatch.StartNew();

    private IProductSearchSurface? surface;
    private ScanDiscriminator? discriminator;
    private DispatcherTimer? entryTimer;
    private EntryIntent pendingIntent = EntryIntent.Idle;
    private bool suppressEntryObservation;

    // Other code writes the text the surface does not remember — clearing it is the example — so emptiness is
    // checked against the surface, not against the previous value of this.
    private bool emptyingToMatchSurface;

    public ProductSearchField()
    {
        InitializeComponent();
        // Tunnelling, so Enter and the arrows reach the field before its box moves the caret.
        AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
    }

    public bool Compact
    {
        get => GetValue(CompactProperty);
        set => SetValue(CompactProperty, value);
    }

    public bool HandlesKeysItself
    {
        get => GetValue(HandlesKeysItselfProperty);
        set => SetValue(HandlesKeysItselfProperty, value);
    }

    public bool FocusOnLoad
    {
        get => GetValue(FocusOnLoadProperty);
        set => SetValue(FocusOnLoadProperty, value);
    }

    public Func<KeyEventArgs, bool>? SwitchModeKeyMatcher { get; set; }
    private ScanField EntryField => this.FindControl<ScanField>("ProductEntry")!;

    // The entry, so the cockpit can place the caret where its rule means. This field picks a mode and drives a search; it does not
    // decide what a typing key must do, and it must not have to be told once per hosting view.
    public ScanField Entry => EntryField;

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property == CompactProperty)
        {
            EntryField.Classes.Set("modal", Compact);
            EntryField.Classes.Set("counter", !Compact);
        }
    }

    // The modifier must be empty: the cockpit also owns shift and control chords.
    // Letting those through here would move the selection as the novice reaches for the catalogue.
    public bool HandleNavigationKey(KeyEventArgs e)
    {
        ArgumentNullException.ThrowIfNull(e);

        IProductSearchSurface? bound = surface;

        // Any modifier hands the key back unhandled, and each arrow returns false when the surface
        // did not move, so the key can still reach other handlers.
        if (bound is null || e.KeyModifiers is not KeyModifiers.None)
        {
            return false;
        }

        if (e.Key is Key.Up && bound.MoveSearchSelection(-1))
        {
            return true;
        }

        if (e.Key is Key.Down && bound.MoveSearchSelection(1))
        {
            return true;
        }

        if (e.Key is Key.Right && bound.OpenSearchFamily())
        {
            return true;
        }

        if (e.Key is Key.Left && bound.CloseSearchFamily())
        {
            return true;
        }

        // Escape first clears typed text; only when there was none does it close the search, so
        // two presses are needed from a filled box.
        return e.Key is Key.Escape && (ClearTypedText(bound) || bound.CloseSearch());
    }

    private void OnSurfacePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A null or empty property name means every property may have changed, so it is treated
        // like an EntryText change.
        if (!string.IsNullOrEmpty(e.PropertyName) && !string.Equals(e.PropertyName, nameof(IProductSearchSurface.EntryText), StringComparison.Ordinal))
        {
            return;
        }

        EmptyBoxIfSurfaceIsEmpty();
    }

    public bool HandleSubmitKey(KeyEventArgs e)
    {
        ArgumentNullException.ThrowIfNull(e);

        IProductSearchSurface? bound = surface;

        if (bound is null || e.Key is not Key.Enter || e.KeyModifiers is not KeyModifiers.None)
        {
            return false;
        }

        ScanDiscriminator? candidate = discriminator;

        if (candidate is not null && candidate.IsScanRun)
        {
            // Stripping rewrites the entry text; without this flag the change would be observed as
            // typing and start a preview.
            suppressEntryObservation = true;

            try
            {
                StripScanAffixes(bound);
            }
            finally
            {
                suppressEntryObservation = false;
            }

            // Reset only after a completed scan, so the next keystrokes are judged from scratch
            // rather than as part of this run.
            discriminator!.Reset();
        }

        // The box is left in place when Submit does nothing: the code is the cashier's to fix, and a field that keeps what was typed
        // says so. Emptying it would swallow the very thing that needs correcting.
        SelectFailedCode(bound.Submit());
        // Enter is always claimed once a surface is bound, even when Submit fails, so it does not
        // reach handlers further up.
        return true;
    }

    // Ctrl+X clears the entry; Esc belongs to the panel (cancel the raised draft). If a handler below changes that,
    // the cockpit sends Esc to this field and the panel dies with the box.
    public bool HandleClearKey(KeyEventArgs e)
    {
        ArgumentNullException.ThrowIfNull(e);

        if (e.Key is not Key.X || e.KeyModifiers is not KeyModifiers.Control)
        {
            return false;
        }

        ClearEntry();
        return true;
    }

    // Runs before the navigation, submit and clear checks on purpose:
    // ModeBarKeys already claims Control+Arrow before the entry sees it, so matching here first is what stops
    // this box from ever reaching count mode by accident — wherever the cockpit's table grows a column on top.
    public bool HandleModeKey(KeyEventArgs e)
    {
        ArgumentNullException.ThrowIfNull(e);

        IProductSearchSurface? bound = surface;

        if (bound is null || SwitchModeKeyMatcher is null || !SwitchModeKeyMatcher(e))
        {
            return false;
        }

        // Idempotent in the one state that matters: ArmScanner re-arms only out of Typing (finish-flow Behaviour 6),
        // so a second press while Scanner already holds focus is not something this box has to defend against.
        bound.CycleSearchMode();
        return true;
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // With HandlesKeysItself off, the host calls the Handle methods itself; an already handled
        // key is never acted on twice.
        if (!HandlesKeysItself || e.Handled)
        {
            return;
        }

        // Order matters: the mode check runs first, and the chain stops at the first handler that
        // claims the key.
        if (HandleModeKey(e) || HandleNavigationKey(e) || HandleSubmitKey(e) || HandleClearKey(e))
        {
            e.Handled = true;
        }
    }

    private void OnSwitchModeRequested(object? sender, RoutedEventArgs e)
    {
        surface?.CycleSearchMode();
        FocusEntry();
    }

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        if (FocusOnLoad)
        {
            FocusEntry();
        }
    }

    private void OnDataContextChanged(object? sender, System.EventArgs e)
    {
        // Unhooking from the old surface before taking the new one stops a replaced view model
        // from still driving focus or emptying this box.
        if (surface is not null)
        {
            surface.FocusEntryRequested -= new EventHandler(OnFocusEntryRequested);
            surface.PropertyChanged -= new System.ComponentModel.PropertyChangedEventHandler(OnSurfacePropertyChanged);
        }

        surface = DataContext as IProductSearchSurface;

        if (surface is null)
        {
            // Without a surface there is nothing to scan into, so the discriminator is dropped
            // rather than kept with stale timing.
            discriminator = null;
            return;
        }

        surface.FocusEntryRequested += new EventHandler(OnFocusEntryRequested);
        surface.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(OnSurfacePropertyChanged);
        // A new discriminator per surface picks up that surface's keystroke gap and starts with no
        // run in progress.
        discriminator = new ScanDiscriminator(surface.Timing.ScanKeystrokeGapMs);
    }

    /// <summary>
    /// Each change the cashier or a scanner makes is judged: typing previews after the search pause, a scan submits once its
    /// keystrokes stop. The field's own writes and an emptied box start nothing.
    /// </summary>
    private void OnEntryTextChanged(object? sender, TextChangedEventArgs e)
    {
        if (suppressEntryObservation || surface is null || discriminator is null)
        {
            return;
        }

        pendingIntent = emptyingToMatchSurface ? EntryIntent.Idle : discriminator.Observe(EntryField.Text ?? string.Empty, keystrokes.ElapsedMilliseconds);
        if (pendingIntent == EntryIntent.Idle)
        {
            entryTimer?.Stop();
            return;
        }

        RestartEntryTimer(pendingIntent == EntryIntent.Scan ? surface.Timing.ScanKeystrokeGapMs * 2 : surface.Timing.SearchDebounceMs);
    }

    private void OnFocusEntryRequested(object? sender, System.EventArgs e) =>
        FocusEntry();

    private void RestartEntryTimer(long milliseconds)
    {
        // The timer is created once and reused; Input priority runs its tick with keyboard work
        // rather than behind rendering.
        entryTimer ??= new DispatcherTimer(DispatcherPriority.Input);

        entryTimer.Stop();

        // Removing before adding keeps exactly one tick handler however often the timer is
        // restarted.
        entryTimer.Tick -= OnEntryTimerTick;
        entryTimer.Tick += OnEntryTimerTick;
        entryTimer.Interval = TimeSpan.FromMilliseconds(milliseconds);
        entryTimer.Start();
    }

    private void StopEntryTimer()
    {
        entryTimer?.Stop();
        pendingIntent = EntryIntent.Idle;
    }

    private void OnEntryTimerTick(object? sender, System.EventArgs e)
    {
        entryTimer?.Stop();

        IProductSearchSurface? bound = surface;

        if (bound is null)
        {
            return;
        }

        // The intent is taken and reset before any early return, so a tick never acts on the same
        // intent twice.
        EntryIntent intent = pendingIntent;

        pendingIntent = EntryIntent.Idle;

        // Enter can land while the timer is running. Do not preview a search or submit while raised work is open.
        if (bound.IsCaptureOpen)
        {
            return;
        }

        // Preview and submit may rewrite the entry text, and those writes must not be read back as
        // new keystrokes.
        suppressEntryObservation = true;

        try
        {
            if (intent == EntryIntent.Scan)
            {
                StripScanAffixes(bound);

                // A scan submits straight after stripping, without a preview, and the
                // discriminator resets only on this path.
                SelectFailedCode(bound.Submit());
                discriminator?.Reset();
                return;
            }

            if (intent == EntryIntent.Typing)
            {
                bound.PreviewSearch();
            }
        }
        finally
        {
            suppressEntryObservation = false;
        }
    }

    /// <summary>Empties typed text; false when there was none, so Escape can go on to close the search.</summary>
    private static bool ClearTypedText(IProductSearchSurface bound)
    {
        if (string.IsNullOrEmpty(bound.EntryText))
        {
            return false;
        }

        bound.EntryText = string.Empty;
        return true;
    }

    /// <summary>
    /// When the surface has emptied its entry (a line was added, the sale was cleared) the box empties too; the flag
    /// keeps that write from being read back as the cashier's typing.
    /// </summary>
    private void EmptyBoxIfSurfaceIsEmpty()
    {
        if (surface is null || !string.IsNullOrEmpty(surface.EntryText) || string.IsNullOrEmpty(EntryField.Text))
        {
            return;
        }

        emptyingToMatchSurface = true;
        try
        {
            EntryField.Text = string.Empty;
        }
        finally
        {
            emptyingToMatchSurface = false;
        }
    }

    /// <summary>Drops a scanner's prefix and suffix characters from the entry before it is submitted.</summary>
    private static void StripScanAffixes(IProductSearchSurface bound) => bound.StripScanAffixes();

    /// <summary>A code that found nothing stays in the box, selected, so the next scan or keystroke replaces it.</summary>
    private void SelectFailedCode(ProductEntryOutcome outcome)
    {
        if (outcome is ProductEntryOutcome.Unresolved or ProductEntryOutcome.Unavailable)
        {
            EntryField.SelectAll();
        }
    }

    /// <summary>Empties the entry and keeps the keyboard in it.</summary>
    private void ClearEntry()
    {
        StopEntryTimer();
        if (surface is not null)
        {
            surface.EntryText = string.Empty;
        }

        discriminator?.Reset();
        FocusEntry();
    }

    private void FocusEntry() => EntryField.FocusInput();
}
