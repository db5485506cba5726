namespace TalroVia.Application.Onboarding.Access;

/// <summary>
/// An access page, named the way <c>SetupStep</c> names setup pages:
/// <c>{Workflow}{Purpose}Page</c>, and the function a button raises rather than
/// the screen a person pointed at.
/// </summary>
public enum AccessPage
{
    /// <summary>
    /// Values are explicit and grouped by flow: sign-in, new business, returning, this computer,
    /// and the master PC.
    /// </summary>
    SignInWithGoogle = 1,
    ContinueInBrowser = 2,
    CannotReachTelmeZo = 3,
    TrialAlreadyUsed = 4,

    BusinessType = 5,
    Country = 6,
    BusinessProfile = 7,
    Administrator = 8,
    FinishingSetup = 9,

    WelcomeBack = 10,
    AdministratorReturning = 11,

    SettingUpThisComputer = 12,
    Ready = 13,

    ConnectToMasterPc = 14,
}
