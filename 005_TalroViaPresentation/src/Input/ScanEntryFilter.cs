using System;
using System.Diagnostics;
using TalroVia.Application.Sales;
using TalroVia.Presentation.Sales;

namespace TalroVia.Presentation.Input;

/// <summary>
/// Stands between the entry clock and the entry it drives. It classifies each keypressed
/// run against the keystroke gap from the settings. It rebuilds its discriminator
/// whenever that gap changes. It scrubs the scanner's affixes from a scan run only, so a
/// run it did not classify as a scan passes through unchanged. It reports unresolved
/// scans to the settings' scan sound.
/// </summary>
public sealed class ScanEntryFilter
{
  private readonly ScanInputSettings settings;
  private readonly Func<long> elapsedMs;
  private ScanDiscriminator discriminator;
  private long gapOfDiscriminator;

  public ScanEntryFilter(ScanInputSettings settings, Func<long>? elapsedMs = null)
  {
    ArgumentNullException.ThrowIfNull(settings);
    this.settings = settings;
    var watch = Stopwatch.StartNew();
    // The stopwatch starts with the filter, so the default clock counts milliseconds since
    // construction; only differences between readings matter to the discriminator.
    this.elapsedMs = elapsedMs ?? (() => watch.ElapsedMilliseconds);
    gapOfDiscriminator = settings.KeystrokeGapMs;
    discriminator = new ScanDiscriminator(gapOfDiscriminator);
  }

  /// <summary>
  /// Classifies one keypressed run by its description. A changed keystroke gap replaces
  /// the discriminator first, whatever it had said.
  /// </summary>
  public void Observe(string? text)
  {
    var gap = settings.KeystrokeGapMs;
    // A changed gap discards the old discriminator and any run it was tracking, because its
    // timings were judged against the old gap.
    if (gap != gapOfDiscriminator)
    {
      gapOfDiscriminator = gap;
      discriminator = new ScanDiscriminator(gap);
    }

    // A null description is observed as empty text rather than skipped, so it still advances the
    // discriminator's timing.
    discriminator.Observe(text ?? string.Empty, elapsedMs());
  }

  /// <summary>Whether the run most recently observed reads as a scan.</summary>
  public bool IsScanRun => discriminator.IsScanRun;

  /// <summary>
  /// Sounds the failed alarm when the run that just failed to resolve was the scanner's.
  /// </summary>
  public void ReportUnresolved(bool scanned)
  {
    if (scanned)
      settings.Sound?.Report(ProductEntryOutcome.Unresolved);
  }

  public string Strip(string? text)
  {
    var raw = text ?? string.Empty;
    // A run not classified as a scan is returned as typed, with no affix removal.
    if (!discriminator.IsScanRun)
      return raw;

    // Reset comes before stripping, so a second Strip call on the same run passes text through
    // unchanged.
    discriminator.Reset();
    var policy = settings.Affixes;
    // The duration is zero because only the text matters to affix removal.
    return policy.IsEmpty ? raw : policy.Apply(new ScanEvent(raw, ScanSource.Scanner, TimeSpan.Zero)).Text;
  }
}
