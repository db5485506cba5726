namespace TalroVia.Presentation.Access.Recovery;

/// <summary>What the password-recovery screen says first, if anything, about why it opened.</summary>
public enum PasswordRecoveryNotice
{
    /// <summary>Nothing to say.</summary>
    None,

    /// <summary>The same as <see cref="None"/>, under the name the composition root uses.</summary>
    Nothing = None,

    /// <summary>The administrator's password works on every till, so resetting it resets them all.</summary>
    TerminalWidePassword,

    /// <summary>The earlier recovery offer expired.</summary>
    OfferExpired,
}
