using System.ComponentModel;
using FluentIcons.Common;
using TalroVia.Core.Time;
using TalroVia.Presentation.Status;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// A live view over one <see cref="IStatusChipSource"/>. It holds no
/// subscription of its own — the shell's poll refreshes it — and a single
/// instance is reused so a new reading reads as its own value through the
/// chip's change transition rather than as a recreated control the eye
/// cannot track.
/// </summary>
public sealed class StatusChipViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// The visible minimum of a manual adapter activation. The spin IS
    /// its progress feedback; a faster probe would otherwise spin for a
    /// few milliseconds once and tell the operator nothing.
    /// </summary>
    public static readonly TimeSpan MinimumSpin = TimeSpan.FromMilliseconds(700);

    private readonly IStatusChipSource source;
    /// <summary>
    /// Starts hidden, so the chip stays invisible until the first poll applies a reading.
    /// </summary>
    private StatusChipReading reading = StatusChipReading.Hidden;
    private bool retrying;

    /// <summary>Binds one live source; holds no subscription of its own.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="source"/> is <see langword="null"/>.</exception>
    public StatusChipViewModel(IStatusChipSource source)
    {
        ArgumentNullException.ThrowIfNull(source);
        this.source = source;
    }

    /// <inheritdoc />
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Raised when a manual activation has attempted and its minimum
    /// visible spin ended, whether the adapter reported progress or not.
    /// A reading that changed during the spin makes the binding raise
    /// <see cref="PropertyChanged"/> on its own; an unchanged one would
    /// end the spin in silence — and the popup settles on this event.
    /// </summary>
    public event EventHandler? Activated;

    /// <summary>Stable identity of the bound adapter.</summary>
    public string Key { get => source.Key; }

    /// <summary>
    /// Whether the chip shows at all. During a retry on an adapter that
    /// hides while activating the chip vanishes rather than keeping its
    /// tone under a spinning symbol — an always-turning fault icon would
    /// read as two states at once.
    /// </summary>
    public bool IsVisible { get => reading.Visible && !(retrying && source.HidesWhileActivating); }

    /// <summary>The symbol shown right now — the probe's while at rest, the retry's while retrying.</summary>
    public Symbol Glyph { get => retrying ? StatusChipReading.RetryingGlyph : reading.Glyph; }

    /// <summary>The chip's text face — empty for an icon-only indicator.</summary>
    public string Text { get => reading.Text; }

    /// <summary>Whether a text face is present.</summary>
    public bool HasText { get => reading.Text.Length != 0; }

    /// <summary>The tooltip, and the caption the adapter states.</summary>
    public string Tooltip { get => reading.Tooltip; }

    /// <summary>
    /// What assistive technology announces and the opened surface
    /// repeats: the same complete sentence sighted readers get — never a
    /// bare icon meaning.
    /// </summary>
    public string AccessibleName =>
        reading.Text.Length != 0 && !string.Equals(reading.Text, reading.Tooltip, StringComparison.Ordinal)
            ? $"{reading.Text}. {reading.Tooltip}"
            : reading.Tooltip;

    /// <summary>Whether the symbol turns: a spinning reading or any retry.</summary>
    public bool IsSpinning { get => reading.Spinning || retrying; }

    /// <summary>The inverse, for rotation bindings that animate only while at rest.</summary>
    public bool IsStill { get => !IsSpinning; }

    /// <summary>Whether a click retries.</summary>
    public bool CanActivate { get => source.CanActivate; }

    // ---- tone, one boolean per value so the bar and the click target
    //      style through plain IsVisible bindings ------------------------

    /// <summary>Absent.</summary>
    public bool IsNeutral { get => !retrying && reading.Tone == StatusChipTone.Neutral; }

    /// <summary>Nothing to complain about.</summary>
    public bool IsGood { get => !retrying && reading.Tone == StatusChipTone.Good; }

    /// <summary>
    /// Busy right now: the resting Working tone or a manual retry in
    /// progress.
    /// </summary>
    public bool IsWorking { get => retrying || reading.Tone == StatusChipTone.Working; }

    /// <summary>Degraded — recoverable without attention.</summary>
    public bool IsWarning { get => !retrying && reading.Tone == StatusChipTone.Warning; }

    /// <summary>A held problem.</summary>
    public bool IsProblem { get => !retrying && reading.Tone == StatusChipTone.Problem; }

    /// <summary>Adopts a new reading from the shell's poll.</summary>
    /// <remarks>
    /// Equal readings change nothing: the popup binds to the same
    /// instance the bar does, and re-setting an unchanged value there
    /// would interrupt an open surface over a tick that had nothing to
    /// say.
    /// </remarks>
    public void Apply(StatusChipReading next)
    {
        ArgumentNullException.ThrowIfNull(next);
        if (next == reading) return;
        reading = next;
        NotifyAll();
    }

    /// <summary>
    /// Asks the adapter to retry rather than wait for its next poll.
    /// Nothing happens while one is already in flight, and when the
    /// adapter answers at once the activation still spends
    /// <see cref="MinimumSpin"/> spinning — the tick has to read as a
    /// tick.
    /// </summary>
    public async Task ActivateAsync(CancellationToken cancellationToken = default)
    {
        // A second click while a retry is in flight returns here, so retries never overlap.
        if (retrying || !source.CanActivate) return;
        // Set before the first await, so a click arriving while the activation is pending already
        // sees the flag.
        retrying = true;
        NotifyAll();
        try
        {
            // The delay starts alongside the activation, so the spin lasts whichever takes longer.
            // A 200 ms probe still spins 700 ms, and a 1.2 s probe spins 1.2 s.
            var spin = Task.Delay(MinimumSpin, cancellationToken);
            // Resumes on the captured context, so the finally block raises its notifications and
            // Activated on the same thread the view bound from.
            await Task.WhenAll(
                    source.ActivateAsync(cancellationToken),
                    spin)
                .ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // The view is gone; the next shell poll re-states the truth.
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // An activation owns its own outcome, but a broken one must
            // not strand the chip spinning forever. The next poll
            // restates the truth.
        }
        finally
        {
            // Cleared on every path, including cancellation and a thrown activation, so the chip
            // can never stay in the retrying state.
            retrying = false;
            NotifyAll();
            // Raised after NotifyAll, so handlers already read the resting values. It fires on
            // every exit, whether or not the reading changed.
            Activated?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// An empty property name tells bindings that every property changed. One call therefore
    /// refreshes all derived getters, such as the tone flags, IsStill and AccessibleName, without
    /// listing them.
    /// </summary>
    private void NotifyAll() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
}
