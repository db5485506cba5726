namespace TalroVia.Application.Onboarding.Access;

/// <summary>
/// Events the Access first-run account flow transitions on. The administrator
/// event carries a fresh candidate idempotency key.
/// </summary>
public abstract record AccessFlowEvent
{
    /// <summary>
    /// The private constructor means only the nested records declared here can derive from this
    /// type, so a switch over these cases sees a closed set. Adding an event means adding it here
    /// and handling it in every such switch.
    /// </summary>
    private AccessFlowEvent() { }

    /// <summary>First attention on the Access screen — the sign-in transition.</summary>
    public sealed record SignInStarted : AccessFlowEvent;

    /// <summary>Applied when the sign-in screen closes before a terminal outcome.</summary>
    public sealed record SignInAbandoned : AccessFlowEvent;

    /// <summary>The identify call succeeded; carries the identify view.</summary>
    public sealed record Identified(IdentifyResult Result, string GoogleSubject) : AccessFlowEvent;

    /// <summary>The identify call failed with a typed failure.</summary>
    public sealed record IdentifyFailed(AccessCallFailure Failure) : AccessFlowEvent;

    /// <summary>The signed-in identity was lost.</summary>
    public sealed record IdentityLost : AccessFlowEvent;

    /// <summary>Continue with the signed-in account.</summary>
    public sealed record ContinueSignedIn : AccessFlowEvent;

    /// <summary>Use a different Google account from the sign-in screen.</summary>
    public sealed record UseDifferentAccount : AccessFlowEvent;

    /// <summary>Back to the previous screen.</summary>
    public sealed record Back : AccessFlowEvent;

    /// <summary>The owner picked the single business type (single-select).</summary>
    public sealed record BusinessTypeChosen(AccessBusinessType Type) : AccessFlowEvent;

    /// <summary>The owner picked a country, with its time zone.</summary>
    public sealed record CountryChosen(string CountryCode, string TimeZoneId) : AccessFlowEvent;

    /// <summary>The owner entered the business profile.</summary>
    public sealed record ProfileEntered(AccessBusinessProfile Profile, string? ComputerName = null) : AccessFlowEvent;

    /// <summary>The owner entered the Administrator credentials.</summary>
    public sealed record AdministratorEntered(
        string Username, string PasswordHash, string PinHash, bool PinAsDefault,
        Guid CandidateIdempotencyKey, string? ComputerName = null) : AccessFlowEvent
    {
        /// <summary>
        /// Replaces the compiler-generated record ToString, which would print every positional
        /// property, so logging or tracing this event never shows the password and PIN hashes or
        /// the username. Any new sensitive property is covered automatically, but equality still
        /// compares the hashes.
        /// </summary>
        public override string ToString() => "AdministratorEntered";
    }

    /// <summary>"Yes, this is me" on the already-linked card; the candidate key is carried for a retry.</summary>
    public sealed record SetUpThisComputerChosen(Guid CandidateIdempotencyKey) : AccessFlowEvent;

    /// <summary>"No, connect another account" on the already-linked card.</summary>
    public sealed record ConnectToMasterPcChosen : AccessFlowEvent;

    /// <summary>"Confirm this identity" was chosen.</summary>
    public sealed record ConfirmIdentityChosen : AccessFlowEvent;

    /// <summary>The completion call succeeded.</summary>
    public sealed record CallSucceeded : AccessFlowEvent;

    /// <summary>The completion call failed with a typed failure.</summary>
    public sealed record CallFailed(AccessCallFailure Failure) : AccessFlowEvent;
}
