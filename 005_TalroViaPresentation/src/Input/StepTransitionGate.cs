using System;
using TalroVia.Core.Time;

namespace TalroVia.Presentation.Input;

/// <summary>
/// The shortcut suppression after a screen transition, lifted off the screen so its
/// guard is testable.
///
/// The clock uses monotonic stamps, so a span across a clock step never reads as
/// elapsed time.
/// </summary>
public sealed class StepTransitionGate
{
  private readonly Func<MonotonicReading> now;
  private readonly TimeSpan window;
  private MonotonicReading? transitionedAt;

  public StepTransitionGate(Func<MonotonicReading> now, TimeSpan window)
  {
    ArgumentNullException.ThrowIfNull(now);
    this.now = now;
    this.window = window;
  }

  /// <summary>
  /// Arms the window. The screen calls this when it steps to another screen.
  /// </summary>
  public void NoteTransition() => transitionedAt = now();

  /// <summary>
  /// True while shortcuts should be dead: the window since the last noted transition is
  /// still open.
  /// </summary>
  public bool Suppresses()
  {
    // A zero or negative window disables suppression entirely.
    if (window <= TimeSpan.Zero)
      return false;

    // Copied to a local so the null check and the read see the same value.
    var transitioned = transitionedAt;
    if (transitioned is null)
      return false;

    var since = now().Since(transitioned.Value);
    // A span the clock cannot measure, such as across a clock step, ends suppression rather than
    // holding shortcuts dead.
    if (since is not { } elapsed)
      return false;

    if (elapsed >= window)
    {
      // Clearing the stamp once the window closes lets later calls return early without reading
      // the clock.
      transitionedAt = null;
      return false;
    }

    return true;
  }
}
