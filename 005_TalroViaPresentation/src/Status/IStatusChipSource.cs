namespace TalroVia.Presentation.Status;

/// <summary>
/// One chip in the persistent status strip.
/// </summary>
public interface IStatusChipSource
{
    /// <summary>
    /// The one key this source claims, such as "update" for UpdateChipSource.
    /// </summary>
    string Key { get; }

    /// <summary>
    /// True when pressing the chip does something.
    /// </summary>
    bool CanActivate { get; }

    /// <summary>Pure read of what the chip should display.</summary>
    StatusChipReading Read();

    /// <summary>
    /// Delivery of the press.
    /// </summary>
    Task ActivateAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Whether the chip should be hidden while an action the source started is running.
    /// </summary>
    bool HidesWhileActivating => false;
}
