using System.Diagnostics;
using System.Globalization;
using TalroVia.Application.Licensing;
using TalroVia.Core.Editions;

namespace TalroVia.Persistence.Licensing;

/// <summary>
/// The Windows logon session the program runs in: the signed-in account and the terminal-services
/// session number, so a sign-out, a switch of user or a new remote session reads as a change.
/// </summary>
[EditionFeature(Feature.Licensing)]
public sealed class WindowsLogonSession : IOsLogonSession
{
    /// <summary>The account as <c>DOMAIN\user</c>, then <c>#</c> and the session number.</summary>
    public string Current
    {
        get
        {
            using var process = Process.GetCurrentProcess();
            return Environment.UserDomainName + "\\" + Environment.UserName + "#"
                + process.SessionId.ToString(CultureInfo.InvariantCulture);
        }
    }
}
