namespace TalroVia.Application.Onboarding.Access;

/// <summary>
/// One move through the flow. <see langword="Accepted" />
/// being <see langword="false" /> is an operation's normal refusal:
/// the flow keeps <see cref="State" /> unchanged and is safe to call again.
/// </summary>
public readonly record struct AccessStep(AccessSetupState State, bool Accepted)
{
    /// <summary>Where the flow stands after the call that produced this step.</summary>
    public AccessSetupState State { get; init; } = State;

    /// <summary>
    /// <see langword="false" /> is a refusal the caller can ignore, and
    /// <see cref="State" /> is unchanged. <see langword="true" /> means the new
    /// state has been saved, so the next call carries on from there.
    /// </summary>
    public bool Accepted { get; init; } = Accepted;

    /// <summary>Positional deconstruction, for the same caller.</summary>
    public void Deconstruct(out AccessSetupState State, out bool Accepted)
    {
        // Each positional parameter names its property, so the copy goes through this and returns
        // the stored values, not the arguments.
        State = this.State;
        Accepted = this.Accepted;
    }
}

/// <summary>
/// The state the flow reopens in. <see cref="RetryAtOnce" /> says whether there
/// is a reason to leave it again right away.
/// </summary>
public readonly record struct AccessResume(AccessSetupState State, bool RetryAtOnce)
{
    /// <summary>
    /// The state to show on reopening, already settled by the navigator rather than read raw from
    /// storage.
    /// </summary>
    public AccessSetupState State { get; init; } = State;

    /// <summary>
    /// <see langword="true" /> when another attempt may be made at once;
    /// otherwise <see langword="false" />.
    /// </summary>
    public bool RetryAtOnce { get; init; } = RetryAtOnce;

    /// <summary>
    /// Lets a caller write var (state, retry) = flow.Resume(); the out names match the properties
    /// so named deconstruction reads the same.
    /// </summary>
    public void Deconstruct(out AccessSetupState State, out bool RetryAtOnce)
    {
        State = this.State;
        RetryAtOnce = this.RetryAtOnce;
    }
}
