namespace TalroVia.Application.Sales;

/// <summary>Whether the old saving can become the new one — the preview's own verdict.</summary>
public enum ReturnCorrectionVerdict
{
    /// <summary>The correction was saved.</summary>
    Corrected = 1,

    /// <summary>The preview's verdict only — nothing was written; the screen's confirm button waits on this.</summary>
    Ready,

    /// <summary>
    /// These verdicts carry no explicit numbers, so they follow in order from Ready; adding a value
    /// anywhere but the end shifts the numbers after it.
    /// </summary>
    ReasonRequired,
    UnknownReturn,

    /// <summary>The line already went out as an exchange.</summary>
    AlreadyReplaced,

    IsExchange,
    WithoutInvoice,
    IssuedStoreCredit,

    /// <summary>No cash session is open — a correction is never a reason to start one.</summary>
    SessionClosed,

    NotTheSameSale,
    ReturnNotPermitted,

    /// <summary>An exchange or credit was needed for the corrected line and refused — nothing was taken.</summary>
    ReturnRefused,

    /// <summary>Something moved under the save — no part took, ask again.</summary>
    Conflict,

    /// <summary>
    /// The return was already undone, so there is nothing left to correct.
    /// </summary>
    AlreadyVoided,
}
