namespace TalroVia.Presentation.Access.Finishing;

using TalroVia.Application.Onboarding.Access;

/// <summary>
/// The between-steps state for the finishing lane: what was finished, and
/// the actions the steps hand the tenant's next clicks to.
/// </summary>
public sealed class FinishingSession
{
    /// <summary>
    /// Every callback is required and fixed at construction; only the shop, the phone-setup call
    /// and its open check may be set later, so steps can rely on these five never being null.
    /// </summary>
    public FinishingSession(
        Func<ReadyFacts> readyFacts,
        Action<Guid?> startSelling,
        Action<Guid?> addProductsFirst,
        Action<SetupChecklistRow, Guid?> openChecklistRow,
        Func<SetupChecklistRow, bool> recordChecklistAnswer)
    {
        ArgumentNullException.ThrowIfNull(readyFacts);
        ArgumentNullException.ThrowIfNull(startSelling);
        ArgumentNullException.ThrowIfNull(addProductsFirst);
        ArgumentNullException.ThrowIfNull(openChecklistRow);
        ArgumentNullException.ThrowIfNull(recordChecklistAnswer);
        ReadyFacts = readyFacts;
        StartSelling = startSelling;
        AddProductsFirst = addProductsFirst;
        OpenChecklistRow = openChecklistRow;
        RecordChecklistAnswer = recordChecklistAnswer;
    }

    /// <summary>
    /// Null until a step records the finished shop; readers must handle the unset case.
    /// </summary>
    public AccessFinishedShop? Finished { get; set; }

    /// <summary>
    /// A factory rather than a value, so each read gets the facts as they stand at that moment.
    /// </summary>
    public Func<ReadyFacts> ReadyFacts { get; }
    public Action<Guid?> StartSelling { get; }
    public Action<Guid?> AddProductsFirst { get; }
    public Action<SetupChecklistRow, Guid?> OpenChecklistRow { get; }

    /// <summary>
    /// Records the tenant's answer for a row and returns whether it was recorded.
    /// </summary>
    public Func<SetupChecklistRow, bool> RecordChecklistAnswer { get; }

    /// <summary>The telephone-setup call, for a tenant added into a
    /// foreign database.</summary>
    public Func<TelephoneSetupRequest, object>?
        SetUpByPhone
    { get; set; }

    /// <summary>
    /// Optional like SetUpByPhone; callers must check for null before invoking either.
    /// </summary>
    public Func<bool>? TelephoneSetupOpen { get; set; }
}
