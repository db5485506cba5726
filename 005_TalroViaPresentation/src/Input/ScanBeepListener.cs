using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using TalroVia.Presentation.Keyboard;
using TalroVia.Presentation.Sales;
using System.Diagnostics;

namespace TalroVia.Presentation.Input;
/// Attaches scan feedback to a window.
public sealed class ScanBeepListener : IDisposable
{
    public const int MinimumKeyChanges = 2;

    private readonly ScanInputSettings settings;
    private readonly Func<long> elapsedMs;
    // DispatcherTimer.Tick is the UI dispatcher's queue — an Avalonia type, so the
    // presentation owns the timer and the tests inject their own clock.
    private readonly Func<TimeSpan, Action, IDisposable> schedule;

    private int characters;
    private int keyChanges;
    private Key previousKey;
    private long lastKeyMs;
    private object? lastSource;
    private IDisposable? quiet;
    private Window? attached;

    public ScanBeepListener(
        ScanInputSettings settings,
        ScanSoundCoordinator sound,
        Func<long>? elapsedMs = null,
        Func<TimeSpan, Action, IDisposable>? schedule = null)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(sound);
        this.settings = settings;
        Sound = sound;
        var watch = Stopwatch.StartNew();
        this.elapsedMs = elapsedMs ?? (() => watch.ElapsedMilliseconds);
        this.schedule = schedule ?? StartDispatcherTimer;
    }

    public ScanSoundCoordinator Sound { get; }

    public void Dispose()
    {
        // Detach touches the window, so it runs on the UI thread.
        if (Dispatcher.UIThread.CheckAccess()) Detach();
        else Dispatcher.UIThread.Post(Detach);
    }

    /// Listens to every key-down the window sees, tunnelling and already handled ones too, until
    /// the window closes or another window is attached.
    public void Attach(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        if (ReferenceEquals(attached, window)) return;
        Detach();
        attached = window;
        window.AddHandler(InputElement.KeyDownEvent, OnKeyDown, Avalonia.Interactivity.RoutingStrategies.Tunnel, handledEventsToo: true);
        window.Closed += OnWindowClosed;
    }

    /// Stops listening and drops any burst in progress.
    private void Detach()
    {
        if (attached is not { } window) return;
        attached = null;
        window.RemoveHandler(InputElement.KeyDownEvent, OnKeyDown);
        window.Closed -= OnWindowClosed;
        Reset();
    }

    /// Counts one key-down : scanner input or typing.
    public void Observe(Key key, KeyModifiers modifiers, object? source)
    {
        // Shift alone must not break a burst, because scanners send Shift for capitals.
        if (IsModifierKey(key)) return;
        // Chords with Control, Alt or Meta are shortcuts, so they discard the burst.
        if ((modifiers & (KeyModifiers.Control | KeyModifiers.Alt | KeyModifiers.Meta)) != 0)
        { Reset(); return; }

        // Enter and Tab end the candidate burst.
        if (key is Key.Enter or Key.Tab) { End(); return; }
        if (!SalesKeyMap.IsPrintable(key)) { Reset(); return; }

        var now = elapsedMs();
        var gap = settings.KeystrokeGapMs;
        // A pause longer than the gap starts a new burst, so slow typing never accumulates
        // characters.
        if (characters > 0 && now - lastKeyMs > gap) Reset();
        // Repeats of one key do not count, so a held key that auto-repeats fails the key-change
        // test.
        if (characters > 0 && key != previousKey) keyChanges++;
        characters++;
        previousKey = key;
        lastKeyMs = now;
        lastSource = source;

        // Judge a settled burst as soon as it cannot still be growing. Some scanners emit
        // with near-human spacing, and the quiet period is what makes them audible anyway.
        if (characters >= 4 && quiet is null)
            quiet = schedule(TimeSpan.FromMilliseconds(Math.Max(gap, 1)), OnQuiet);
    }

    private void OnKeyDown(object? sender, KeyEventArgs e) => Observe(e.Key, e.KeyModifiers, e.Source);

    private void OnWindowClosed(object? sender, EventArgs e) => Detach();

    /// Settles a burst, or asks again when the stream just went quiet and resumed.
    private void OnQuiet()
    {
        quiet?.Dispose();
        quiet = null;
        if (characters == 0) return;

        var gap = settings.KeystrokeGapMs;
        var silence = elapsedMs() - lastKeyMs;
        if (silence >= gap) { End(); return; }
        // When keys arrived after scheduling, wait only the rest of the gap, for example 30 when
        // the gap is 50 and 20 have passed.
        quiet = schedule(TimeSpan.FromMilliseconds(Math.Max(gap - silence, 1)), OnQuiet);
    }

    /// The rule: the threshold, reclassify what looked like a candidate, or reset.
    private void End()
    {
        // Four characters with two key changes: "1111" is rejected, "1212" passes.
        var looksLikeScan = characters >= 4 && keyChanges >= MinimumKeyChanges;
        var source = lastSource;
        // Reset clears the last source, so it is copied first.
        Reset();
        if (!looksLikeScan) return;

        // A host that reports its definite outcome owns that sound itself; the listener
        // takes the seen grace and leaves the read tone to the host. Plain text boxes
        // have no path back, so the listener keeps reporting the read itself.
        if (source is not Control c || !ScanSound.GetReportsOwnOutcome(c))
            Sound.ScanRead();
        else Sound.ScanSeen();
    }

    private void Reset()
    {
        characters = 0; keyChanges = 0; lastSource = null;
        quiet?.Dispose(); quiet = null;
    }

    /// True when a key is a bare modifier keystroke.
    private static bool IsModifierKey(Key key) => key
        is Key.None or Key.LeftShift or Key.RightShift or Key.LeftCtrl or Key.RightCtrl
           or Key.LeftAlt or Key.RightAlt or Key.LWin or Key.RWin or Key.CapsLock or Key.NumLock;

    /// A timer on the UI dispatcher's queue — an Avalonia type, so the presentation owns
    /// it and tests inject their own clock.
    private static TimerLease StartDispatcherTimer(TimeSpan due, Action action)
    {
        var timer = new DispatcherTimer(DispatcherPriority.Input) { Interval = due };
        timer.Tick += (_, _) =>
        {
            // Stopping first makes each timer fire once, even when the action schedules a new one.
            timer.Stop();
            action();
        };
        timer.Start();
        return new TimerLease(timer);
    }

    private sealed class TimerLease(DispatcherTimer timer) : IDisposable
    {
        private readonly DispatcherTimer inner = timer;
        public void Dispose() => inner.Stop();
    }
}
