namespace TalroVia.Persistence.Sync;
/// <summary>
/// Whether an outbound operation's body is recorded as visible in the office on its own
/// terms, which is the one distinction the train moves work on: a visible operation wakes
/// the consumer after a short confirmation, a silent one only on the statutory deadline.
/// </summary>
public enum OutboundVisibility
{
    /// <summary>
    /// Wakes the consumer after a short confirmation.
    /// </summary>
    Visible = 1,

    /// <summary>
    /// Wakes the consumer only on the statutory deadline.
    /// </summary>
    Silent = 2,
}
