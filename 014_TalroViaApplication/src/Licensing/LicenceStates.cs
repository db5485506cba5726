using TalroVia.Core.Editions;

namespace TalroVia.Application.Licensing
{
    /// <summary>Whether a licence fits this edition.</summary>
    [EditionFeature(Feature.Licensing)]
    public enum EditionFit
    {
        /// <summary>
        /// Only Fits lets the licence be used with this edition.
        /// </summary>
        Fits,
        OtherEdition,
        UnrecognisedEdition,
        NoEdition,
    }

    /// <summary>Where the licence is judged.</summary>
    [EditionFeature(Feature.Licensing)]
    public enum LicenceBoundary
    {
        /// <summary>
        /// The points at which the licence is judged: start-up, sign-in, a blocked action and a
        /// licence check.
        /// </summary>
        Start,
        SignIn,
        BlockedAction,
        LicenceCheck,
    }

    /// <summary>How a licence check went.</summary>
    [EditionFeature(Feature.Licensing)]
    public enum LicenceCheckOutcome
    {
        Activated,
        NotYet,
        Unreachable,
        ServerError,
    }

    /// <summary>Why the licence could not be used.</summary>
    public enum LicenceLifecycleFailure
    {
        /// <summary>
        /// None means nothing stopped the licence.
        /// </summary>
        None,
        ApiTransportMalformed,
        MissingLocalLicence,
        MalformedToken,
        UnsupportedVersion,
        UnsupportedAlgorithm,
        UnknownSigningKey,
        InvalidSignature,
        WrongDevice,
        NotYetValid,
        Expired,
        CorruptedLocalLicence,
        OtherEdition,
        /// <summary>
        /// KeptAside and Superseded are set apart from faults in the licence token itself.
        /// </summary>
        KeptAside,
        Superseded,
    }

    /// <summary>Why a licence memory copy was rejected.</summary>
    [EditionFeature(Feature.Licensing)]
    public enum LicenceMemoryRejectionReason
    {
        /// <summary>
        /// Each names the check a memory copy failed.
        /// </summary>
        TagFailed = 1,
        PinMismatch = 2,
        ForeignToken = 3,
        UnverifiedToken = 4,
    }

    /// <summary>How the licence stands.</summary>
    [EditionFeature(Feature.Licensing)]
    public enum LicenceStandingKind
    {
        /// <summary>
        /// Starts at one, so zero is no standing.
        /// </summary>
        NotManaged = 1,
        TrialRunning = 2,
        TrialEnded = 3,
        Active = 4,
        Inactive = 5,
        WrongEdition = 6,
        UpdateRequired = 7,
        ConfirmComputer = 8,
        ConfirmComputerLapsed = 9,
        /// <summary>
        /// TrialLockedOut is a state apart from TrialEnded.
        /// </summary>
        TrialLockedOut = 10,
    }

    /// <summary>How registering without a ticket went.</summary>
    [EditionFeature(Feature.Licensing)]
    public enum TicketlessRegistrationOutcome
    {
        /// <summary>
        /// NotNeeded means nothing had to be registered.
        /// </summary>
        Registered,
        NotNeeded,
        Refused,
        Cancelled,
    }
}
