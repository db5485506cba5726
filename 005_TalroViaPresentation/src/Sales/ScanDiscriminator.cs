namespace TalroVia.Presentation.Sales;

/// <summary>
/// What the sales entry field is receiving from the operator, as judged from its
/// keystroke rate.
/// </summary>
/// <remarks>
/// A scanner emits the same characters as a keyboard and sends no mark announcing
/// itself. The discriminator tells the two apart by measurement: a run of characters
/// arriving one at a time, each within the gap, and at least
/// <see cref="MinimumScanLength"/> long, is a scan, and anything else is typing. It
/// observes only and decides nothing. Pure (no Avalonia, no clock), so a recording
/// can be replayed through it.
/// </remarks>
public sealed class ScanDiscriminator
{
    /// <summary>
    /// Scans are longer than SKUs, so a short line is typing whatever its speed.
    /// </summary>
    public const int MinimumScanLength = 4;

    private readonly long gapMs;
    private long lastKeystrokeMs;
    private int lastLength;
    private int charactersInRun;
    private bool started;

    /// <param name="gapMs">
    /// The longest interval still considered a scanner. Past it the run restarts and
    /// the operator is typing; the caller's clock must be monotonic.
    /// </param>
    public ScanDiscriminator(long gapMs)
    {
        // A gap of zero is allowed. It only counts keystrokes with the same clock reading as one
        // run, so in practice nearly every entry reads as typing.
        ArgumentOutOfRangeException.ThrowIfNegative(gapMs);
        this.gapMs = gapMs;
    }

    /// <summary>
    /// Records what the field's text is at <paramref name="nowMs"/> and judges it.
    /// </summary>
    /// <param name="text">The field's whole text.</param>
    /// <param name="nowMs">A monotonic clock reading.</param>
    /// <remarks>
    /// Empty text forgets the run and is idle. A slower keystroke restarts the run
    /// rather than continuing it, so the minimum-length rule gates again.
    /// </remarks>
    public EntryIntent Observe(string text, long nowMs)
    {
        ArgumentNullException.ThrowIfNull(text);

        // Clearing the field ends the run completely. Without this, the next first character could
        // be counted as the run's fifth.
        if (text.Length == 0)
        {
            Reset();
            return EntryIntent.Idle;
        }

        // A run continues only when the text grew by exactly one character: backspace,
        // deleting a selection or a paste restarts it.
        var sameRun = started && text.Length == lastLength + 1;
        // This is only meaningful once the run has started. Before that, lastKeystrokeMs is zero
        // and the gap is just the raw clock value, but the !started test ignores it.
        var gap = nowMs - lastKeystrokeMs;

        // A gap equal to gapMs still continues the run; only a strictly longer gap restarts it. A
        // restart counts the current character as the first of a new run, so it never returns
        // Scan.
        if (!started || !sameRun || gap > gapMs)
        {
            started = true;
            lastLength = text.Length;
            lastKeystrokeMs = nowMs;
            // The character that restarts a run is its first, not its zeroth. So with a minimum of
            // 4, the fourth fast character in a row is the first one to report Scan.
            charactersInRun = 1;
            return EntryIntent.Typing;
        }

        // Both the length and the time move forward on every continued keystroke, so each gap is
        // measured from the character just before, not from the start of the run.
        lastLength = text.Length;
        lastKeystrokeMs = nowMs;
        charactersInRun++;

        // For example, four characters arriving 10 ms apart with a 30 ms gap give Typing, Typing,
        // Typing, then Scan. If the fourth comes 50 ms after the third, it restarts the run and
        // gives Typing.
        if (charactersInRun < MinimumScanLength)
        {
            return EntryIntent.Typing;
        }

        return EntryIntent.Scan;
    }

    /// <summary>Whether the characters received so far read as a scan.</summary>
    public bool IsScanRun => started && charactersInRun >= MinimumScanLength;

    /// <summary>
    /// Forgets the run. The caller resets on draining so a scan is judged once and
    /// the typing that follows is measured from its own first character.
    /// </summary>
    public void Reset()
    {
        // lastKeystrokeMs goes back to zero here too, which makes a later gap huge. But the
        // !started test already forces a restart before that gap is ever used.
        started = false;
        lastLength = 0;
        charactersInRun = 0;
        lastKeystrokeMs = 0;
    }
}
