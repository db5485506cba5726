using System;
using TalroVia.Presentation.Input;

namespace TalroVia.Presentation.Sales;

/// <summary>The Add + Count code guard's watch: tracks the burst evidence — at least four
/// buffered keys with at least two key changes — and, once the burst has formed, refuses it whole
/// until its tail goes quiet for <see cref="BurstTailMs"/>. It consumes the stroke classification
/// and the clock instant already read by the caller.</summary>
public sealed class AddCountScanGuard
{
    /// <summary>The key-change count of the evidence — a keyboard auto-repeat of one key never
    /// forms a burst.</summary>
    public const int MinimumKeyChanges = 2;

    /// <summary>How long the refusing guard holds after the last swallowed key. Each swallowed
    /// burst key refreshes the bound; a silence longer than it disarms at the next key, which
    /// then passes.</summary>
    public const long BurstTailMs = 100;

    private readonly ScanInputSettings settings;
    private int keys;
    private int keyChanges;
    private int previousKey;
    private long lastKeyMs;
    private bool refusing;
    private long lastBurstKeyMs;

    public AddCountScanGuard(ScanInputSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        this.settings = settings;
    }

    /// <summary>Classifies one stroke: printable keys feed the burst watch; a terminator is
    /// swallowed while the refusing guard is still within its tail bound and resets the watch
    /// either way; every other key clears the run and passes.</summary>
    public AddCountKeyVerdict Observe(AddCountKey kind, int keyCode, long nowMs)
    {
        switch (kind)
        {
            case AddCountKey.Printable:
                return ObservePrintable(keyCode, nowMs);
            case AddCountKey.Terminator:
            {
                // The terminator that ends a refused burst is swallowed only inside the tail
                // bound, so a later Enter still submits.
                bool held = refusing && nowMs - lastBurstKeyMs <= BurstTailMs;
                // Any terminator ends the run, so the next burst starts its evidence from zero.
                Reset();
                return held ? AddCountKeyVerdict.Swallow : AddCountKeyVerdict.Pass;
            }
            default:
                // Other keys clear the evidence but leave the guard refusing, so they do not cut a
                // refused burst short.
                keys = 0;
                keyChanges = 0;
                return AddCountKeyVerdict.Pass;
        }
    }

    /// <summary>Clears the run and disarms the guard.</summary>
    public void Reset()
    {
        keys = 0;
        keyChanges = 0;
        refusing = false;
    }

    private AddCountKeyVerdict ObservePrintable(int keyCode, long nowMs)
    {
        if (refusing)
        {
            if (nowMs - lastBurstKeyMs <= BurstTailMs)
            {
                // Every refused key refreshes the bound, so the burst and its tail are swallowed
                // as one arrival.
                lastBurstKeyMs = nowMs;
                return AddCountKeyVerdict.Swallow;
            }
            Reset();
        }
        // A gap longer than KeystrokeGapMs means a person typing; the evidence restarts with this
        // key.
        if (keys > 0 && nowMs - lastKeyMs > settings.KeystrokeGapMs)
        {
            keys = 0;
            keyChanges = 0;
        }
        // Only changes between adjacent keys count: "1111" has none, "1212" has three.
        if (keys > 0 && keyCode != previousKey)
        {
            keyChanges++;
        }
        keys++;
        previousKey = keyCode;
        lastKeyMs = nowMs;
        // Example: keys 1,2,3,3 make four keys with two changes; the fourth is rejected and the
        // guard starts refusing.
        if (keys < 4 || keyChanges < MinimumKeyChanges)
        {
            return AddCountKeyVerdict.Pass;
        }
        refusing = true;
        lastBurstKeyMs = nowMs;
        // The evidence is cleared so that, once the tail ends, a new burst must build up its four
        // keys again.
        keys = 0;
        keyChanges = 0;
        return AddCountKeyVerdict.Reject;
    }
}
