using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using TalroVia.Application.Sales;

namespace TalroVia.Presentation.Input;

/// <summary>
/// Attached properties that hand a screen's scan sound down the control tree. A pane
/// can say that it reports its own product entry outcome.
/// </summary>
public static class ScanSound
{
  public static readonly Avalonia.AttachedProperty<bool> ReportsOwnOutcomeProperty =
    Avalonia.AvaloniaProperty.RegisterAttached<Avalonia.Controls.Control, bool>(
      "ReportsOwnOutcome",
      typeof(ScanSound),
      defaultValue: false,
      inherits: true);

  /// <summary>
  /// The screen's coordinator, inherited down the tree. A pane reports its outcomes
  /// through it.
  /// </summary>
  public static readonly Avalonia.AttachedProperty<ScanSoundCoordinator?> CoordinatorProperty =
    Avalonia.AvaloniaProperty.RegisterAttached<Avalonia.Controls.Control, ScanSoundCoordinator?>(
      "Coordinator",
      typeof(ScanSound),
      inherits: true);

  public static bool GetReportsOwnOutcome(Avalonia.Controls.Control element)
  {
    ArgumentNullException.ThrowIfNull(element);
    return element.GetValue(ReportsOwnOutcomeProperty);
  }

  public static void SetReportsOwnOutcome(Avalonia.Controls.Control element, bool value)
  {
    ArgumentNullException.ThrowIfNull(element);
    element.SetValue(ReportsOwnOutcomeProperty, value);
  }

  public static ScanSoundCoordinator? GetCoordinator(Avalonia.Controls.Control element)
  {
    ArgumentNullException.ThrowIfNull(element);
    return element.GetValue(CoordinatorProperty);
  }

  public static void SetCoordinator(Avalonia.Controls.Control element, ScanSoundCoordinator? value)
  {
    ArgumentNullException.ThrowIfNull(element);
    element.SetValue(CoordinatorProperty, value);
  }

  public static void ReportIfScanned(Avalonia.Controls.Control element, ProductEntryOutcome outcome)
  {
    GetCoordinator(element)?.ReportIfScanned(outcome);
  }
}

/// <summary>
/// The screen-scoped scan sound. A scan read holds its ordinary tone for a short while.
/// An explicit report within that time replaces the tone, so the two never overlap.
///
/// The injectable timer is for the tests. The production one is a one-shot pool timer.
/// </summary>
public sealed class ScanSoundCoordinator : IScanFeedback, IDisposable
{
  /// <summary>How long a read's ordinary tone waits for an explicit report.</summary>
  public const long ReadHoldMs = 150;

  /// <summary>How long after a scan a reported outcome still counts as the scan's.</summary>
  public const long ScanLookupWindowMs = 2000;

  private readonly IScanFeedback inner;
  private readonly Func<long> elapsedMs;
  private readonly Func<TimeSpan, Action, IDisposable> schedule;
  private bool hasReported;
  private long reportedAtMs;
  private bool hasScanned;
  private long scannedAtMs;
  private bool disposed;
  private readonly Lock gate = new();
  private readonly List<WaitingTone> waiting = [];

  public ScanSoundCoordinator(IScanFeedback inner, Func<long>? elapsedMs = null, Func<TimeSpan, Action, IDisposable>? schedule = null)
  {
    ArgumentNullException.ThrowIfNull(inner);
    this.inner = inner;
    var watch = Stopwatch.StartNew();
    this.elapsedMs = elapsedMs ?? (() => watch.ElapsedMilliseconds);
    this.schedule = schedule ?? StartPoolTimer;
  }

  /// <summary>Reports an outcome now and cancels any held read tone.</summary>
  public void Report(ProductEntryOutcome outcome)
  {
    lock (gate)
    {
      hasReported = true;
      reportedAtMs = elapsedMs();
      CancelWaiting();
    }

    // The inner report runs outside the lock so a slow tone never blocks scans or timer callbacks.
    inner.Report(outcome);
  }

  /// <summary>Reports the outcome only when a scan was seen within the lookup window.</summary>
  public void ReportIfScanned(ProductEntryOutcome outcome)
  {
    bool scanned;
    lock (gate)
    {
      // Example: a scan at 1000 ms still counts for a report at 3000 ms, but not at 3001 ms.
      scanned = hasScanned && elapsedMs() - scannedAtMs <= ScanLookupWindowMs;
    }

    if (scanned)
      Report(outcome);
  }

  /// <summary>
  /// A scanner run was read at the entry. Unless a report has just sounded, the ordinary
  /// tone is held for the read hold.
  /// </summary>
  public void ScanRead()
  {
    WaitingTone tone;
    lock (gate)
    {
      // After disposal no new tone is held, so a leaving screen never sounds late.
      if (disposed)
        return;

      var now = elapsedMs();
      hasScanned = true;
      scannedAtMs = now;
      // A report within 150 ms of this read already sounded for it; holding a tone too would
      // overlap. Example: report at 500, read at 640 holds nothing.
      if (hasReported && now - reportedAtMs <= ReadHoldMs)
        return;

      tone = new WaitingTone();
      waiting.Add(tone);
      // The timer is stored under the lock, before the callback can reach Sound, so a cancel
      // always finds it to dispose.
      tone.Timer = schedule(TimeSpan.FromMilliseconds(ReadHoldMs), () => Sound(tone));
    }
  }

  /// <summary>Notes a scan without holding a tone for it.</summary>
  public void ScanSeen()
  {
    lock (gate)
    {
      hasScanned = true;
      scannedAtMs = elapsedMs();
    }
  }

  /// <summary>
  /// The screen is leaving. Its held tones are dropped without sounding.
  /// </summary>
  public void Dispose()
  {
    lock (gate)
    {
      // Disposal also clears held tones, so any timer that still fires finds its tone gone and
      // stays silent.
      disposed = true;
      CancelWaiting();
    }
  }

  private void Sound(WaitingTone tone)
  {
    using (gate.EnterScope())
    {
      // A report or disposal already cancelled this tone.
      if (!waiting.Remove(tone))
        return;
    }

    // A one-shot timer is disposed here because Remove took the tone out of the list that
    // cancellation walks.
    tone.Timer?.Dispose();
    inner.Report(ProductEntryOutcome.Added);
  }

  private void CancelWaiting()
  {
    // Callers hold the gate; disposing each timer stops tones not yet fired, and clearing the list
    // makes any already firing find nothing.
    foreach (var tone in waiting)
      tone.Timer?.Dispose();
    waiting.Clear();
  }

  private static Timer StartPoolTimer(TimeSpan due, Action action) =>
    new(state => ((Action)state!)(), action, due, Timeout.InfiniteTimeSpan);

  private sealed class WaitingTone
  {
    public IDisposable? Timer { get; set; }
  }
}
