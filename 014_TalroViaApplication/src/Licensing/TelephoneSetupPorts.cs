using System;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Core.Editions;
using TalroVia.Domain.Licensing;

namespace TalroVia.Application.Licensing
{
    /// <summary>Where telephone challenges are kept.</summary>
    [EditionFeature(Feature.Licensing)]
    public interface ITelephoneChallengeStore
    {
        TelephoneChallengeRecord ReadOpen(TelephoneChallengePurpose purpose);
        void Open(TelephoneChallengeRecord challenge);
        /// <summary>
        /// Returns the wrong-attempt count; burnAt is the count at which the challenge burns.
        /// </summary>
        int RecordWrongAttempt(Guid ceremonyUid, int burnAt, DateTimeOffset at);
    }

    /// <summary>Where grants given over the telephone are kept.</summary>
    [EditionFeature(Feature.Licensing)]
    public interface ITelephoneGrantStore
    {
        TelephoneGrant ReadLive();
        /// <summary>
        /// True where any trial was ever granted, so a trial is not granted twice.
        /// </summary>
        bool TrialEverGranted();
        TelephoneGrant GrantTrial(Guid ceremonyUid, DateTimeOffset at);
        /// <summary>
        /// tokenIdAtGrant is the licence token held when activation was granted; null where none
        /// was held.
        /// </summary>
        TelephoneGrant GrantActivation(Guid ceremonyUid, Guid? tokenIdAtGrant, DateTimeOffset at);
        /// <summary>
        /// Marks the grant as replaced by the given licence token.
        /// </summary>
        void Supersede(Guid ceremonyUid, Guid tokenId, DateTimeOffset at);
    }

    /// <summary>Finishes setup once a telephone trial is granted.</summary>
    [EditionFeature(Feature.Licensing)]
    public interface ITelephoneSetupCompletion
    {
        /// <summary>
        /// Returns whether setup finished.
        /// </summary>
        Task<bool> FinishAsync(TelephoneGrant trial, CancellationToken cancellationToken = default);
    }

    /// <summary>What a telephone answer was judged as.</summary>
    [EditionFeature(Feature.Licensing)]
    public enum TelephoneAnswerKind
    {
        /// <summary>
        /// Only Accepted grants; Burned ends the challenge.
        /// </summary>
        Accepted,
        Incomplete,
        WrongGroup,
        Wrong,
        Burned,
    }

    /// <summary>Where a telephone challenge stands.</summary>
    [EditionFeature(Feature.Licensing)]
    public enum TelephoneChallengeState
    {
        /// <summary>
        /// Answered and Burned are both closed; only Open takes answers.
        /// </summary>
        Open = 1,
        Answered = 2,
        Burned = 3,
    }

    /// <summary>What a telephone grant gives.</summary>
    [EditionFeature(Feature.Licensing)]
    public enum TelephoneGrantKind
    {
        Trial = 1,
        Activation = 2,
    }

    /// <summary>Whether telephone setup is offered.</summary>
    [EditionFeature(Feature.Licensing)]
    public enum TelephoneSetupAvailability
    {
        /// <summary>
        /// Only Offered lets telephone setup start.
        /// </summary>
        Offered,
        AlreadyStarted,
        WindowClosed,
        NoDevice,
        AlreadyRegistered,
    }
}
