using TalroVia.Application.Sales;

namespace TalroVia.Adapters.Hardware.Audio;

/// <summary>
/// Which sound an entry outcome makes.
/// </summary>
public enum ScanTone
{
    /// <summary>No tone.</summary>
    Silent = 0,

    /// <summary>A line was recorded: one short tick.</summary>
    Success = 1,

    /// <summary>The entry was refused or missed: a lower, longer tone.</summary>
    Failure = 2,
}

/// <summary>
/// Maps an entry outcome to the tone it sounds.
/// </summary>
public static class ScanTones
{
    /// <summary>
    /// Every outcome must name a tone; an outcome without one is refused rather
    /// than silently mapped to <see cref="ScanTone.Silent"/>.
    /// </summary>
    public static ScanTone For(ProductEntryOutcome outcome) => outcome switch
    {
        ProductEntryOutcome.Added => ScanTone.Success,

        // A refusal is still an audible event.
        ProductEntryOutcome.Unavailable => ScanTone.Failure,

        // A plain search found a product but added nothing.
        ProductEntryOutcome.SearchOpened => ScanTone.Silent,

        ProductEntryOutcome.Ignored => ScanTone.Silent,
        ProductEntryOutcome.AwaitingInput => ScanTone.Silent,

        ProductEntryOutcome.Unresolved => ScanTone.Failure,

        _ => throw new ArgumentOutOfRangeException(
            nameof(outcome),
            outcome,
            "Every entry outcome must name a tone. A default of Silent would make a new outcome " +
            "inaudible, and a cashier who hears nothing assumes the scan worked (POS-056)."),
    };
}

/// <summary>
/// Sounds for a line outcome, played by the Windows console beeper.
///
/// A sound never throws into the caller and never blocks it.
/// </summary>
public sealed class SystemScanFeedback : IScanFeedback
{
    private readonly Func<bool> enabled;
    private readonly Action<int, int> beep; // (hertz, milliseconds)

    public SystemScanFeedback(Func<bool> enabled)
        : this(enabled, Sound)
    {
    }

    internal SystemScanFeedback(Func<bool> enabled, Action<int, int> beep)
    {
        ArgumentNullException.ThrowIfNull(enabled);
        ArgumentNullException.ThrowIfNull(beep);

        this.enabled = enabled;
        this.beep = beep;
    }

    public void Report(ProductEntryOutcome outcome)
    {
        var tone = ScanTones.For(outcome);
        // Returning early for a silent tone avoids calling the enabled check at all.
        if (tone == ScanTone.Silent)
        {
            return;
        }

        // Read per sound, not captured at construction: the cashier can
        // mute the POS while it is running and expect the next scan to learn it.
        if (!this.enabled())
        {
            return;
        }

        // Console.Beep blocks the calling thread for its whole duration, so the
        // tone is played off the caller's thread.
        _ = Task.Run(() => this.Play(tone));
    }

    private void Play(ScanTone tone)
    {
        try
        {
            if (tone == ScanTone.Success)
            {
                // For any tone other than Success, which after the Silent check means Failure, the
                // lower and longer tone is played.
                this.beep(2000, 90);   // one short high tick
            }
            else
            {
                this.beep(320, 220);   // a lower, longer tone
            }
        }
        catch (Exception)
        {
            // A speaker must never be able to take the POS down with it.
        }
    }

    private static void Sound(int hertz, int milliseconds)
    {
        // On other operating systems nothing is played and no exception is raised.
        if (OperatingSystem.IsWindows())
        {
            Console.Beep(hertz, milliseconds);
        }
    }
}
