/*
 * States are Unknown 0, the default, then Ok, Degraded and Failed.
 */
namespace TalroVia.Presentation.Status;

public enum StatusState
{
    Unknown = 0,

    Ok,

    Degraded,

    Failed
}
