using System.Threading;

namespace TalroVia.Presentation.Input;

/// <summary>
/// The current scan affixes and keystroke gap. The scan reader and the entry filter read
/// these values on every run. A negative gap reads as the shipped 30 ms.
/// </summary>
public sealed class ScanInputSettings
{
  /// <summary>The keystroke gap a fresh install ships; a run under it reads as a scan.</summary>
  public const long ShippedKeystrokeGapMs = 30;

  /// <summary>
  /// Policy and gap travel in one immutable snapshot so a reader never pairs a new prefix with an
  /// old gap.
  /// </summary>
  private sealed record Snapshot(ScanAffixPolicy Policy, long GapMs);

  private Snapshot current = new(ScanAffixPolicy.None, ShippedKeystrokeGapMs);

  public ScanAffixPolicy Affixes => Volatile.Read(ref current).Policy;

  public long KeystrokeGapMs => Volatile.Read(ref current).GapMs;

  /// <summary>
  /// The scan sound that unresolved scans are reported to, if any.
  /// </summary>
  public ScanSoundCoordinator? Sound { get; set; }

  public void Update(string prefix, string suffix, long keystrokeGapMs)
  {
    // A single volatile write publishes the whole snapshot; a negative gap becomes 30 ms, while
    // zero is kept as given.
    Volatile.Write(ref current, new Snapshot(
      new ScanAffixPolicy(prefix, suffix),
      keystrokeGapMs < 0 ? ShippedKeystrokeGapMs : keystrokeGapMs));
  }
}
