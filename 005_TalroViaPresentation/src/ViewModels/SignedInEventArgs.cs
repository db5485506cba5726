using TalroVia.Core.Security;

namespace TalroVia.Presentation.ViewModels;

/// <summary>Who signed in, how, and whether a PIN is still wanted.</summary>
public sealed class SignedInEventArgs : System.EventArgs
{
    public SignedInEventArgs(System.Guid userUid, CredentialMethod method, bool needsPin)
    {
        UserUid = userUid;
        Method = method;
        NeedsPin = needsPin;
    }

    /// <summary>
    /// An empty Guid carries no meaning of its own here; the value is whatever the raiser supplied.
    /// </summary>
    public System.Guid UserUid { get; }

    public CredentialMethod Method { get; }

    public bool NeedsPin { get; }
}
