namespace TalroVia.Application.Updates;

// What a fetch brought back. An unverified feed is never an offer — the outcome
// says so instead of handing over a document that failed its signature.
public enum UpdateFetchOutcome
{
    /// <summary>
    /// Only Verified carries a usable document.
    /// </summary>
    Verified = 1,
    Unreachable = 2,
    SignatureRejected = 3,
    Malformed = 4
}
