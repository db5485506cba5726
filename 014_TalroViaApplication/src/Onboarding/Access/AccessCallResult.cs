namespace TalroVia.Application.Onboarding.Access;

/// <summary>
/// Why a call to the Access Service produced no answer.
/// </summary>
public sealed record AccessCallFailure(
    AccessCallFailureKind Kind,
    string Code = "",
    string Field = "",
    TimeSpan? RetryAfter = null,
    int Status = 0)
{
    /// <summary>
    /// The service could not be reached and no status was returned.
    /// </summary>
    public bool NoReply => Kind is AccessCallFailureKind.Unreachable && Status is 0;
}

/// <summary>
/// Either the service's answer or the failure that took its place.
/// </summary>
public sealed class AccessCallResult<T>
    where T : class
{
    /// <summary>
    /// Internal so outside code builds results only through Answered or Failed, which set exactly
    /// one side.
    /// </summary>
    internal AccessCallResult(T? value, AccessCallFailure? failure)
    {
        Value = value;
        Failure = failure;
    }

    public T? Value { get; }

    public AccessCallFailure? Failure { get; }

    /// <summary>
    /// Success is read from Value alone, so a result built with neither value nor failure counts as
    /// failed with a null Failure.
    /// </summary>
    public bool Succeeded => Value is not null;
}

public static class AccessCallResult
{
    public static AccessCallResult<T> Answered<T>(T value)
        where T : class
    {
        // A null answer would read as a failure with no reason, so it is refused here.
        ArgumentNullException.ThrowIfNull(value);
        return new AccessCallResult<T>(value, failure: null);
    }

    public static AccessCallResult<T> Failed<T>(AccessCallFailure failure)
        where T : class
    {
        ArgumentNullException.ThrowIfNull(failure);
        return new AccessCallResult<T>(value: null, failure);
    }
}
