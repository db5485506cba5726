using TalroVia.Application.Settings;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Domain.Security;

namespace TalroVia.Application.Security;

/// <summary>Whether a device PIN salt may be handed out</summary>
public enum PinSaltVerdict
{
    /// <summary>
    /// Starts at 1, so default(PinSaltVerdict) is 0 and is neither Available nor NotGranted.
    /// </summary>
    Available = 1,

    /// <summary>
    /// Matches UserAdministrationVerdict.PinSaltNotGranted, which a caller can return when it sees
    /// this.
    /// </summary>
    NotGranted = 2
}
