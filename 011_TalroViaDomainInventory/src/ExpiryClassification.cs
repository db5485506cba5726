namespace TalroVia.Domain.Inventory;

/// <summary>
/// The expiry tolerance classification of a batch — a <b>pure</b> function of engine
/// configuration and the batch's expiry date, derived at read time and never persisted on the
/// lot. The boundaries are <em>inclusive</em> and configurable independently
/// per mechanism: the return window and the discount window are two different parameters that
/// happen to share a shape. Either may be <b>disabled</b> by being unconfigured — a deployment
/// without the expiry-return policy has no return window, and a deployment without the markdown
/// policy has no discount window.
/// </summary>
public static class ExpiryClassification
{
    /// <summary>
    /// Classifies a batch against a business day and the two configured windows.
    /// </summary>
    /// <param name="expiresOn">The batch's expiry date, or <c>null</c> when the batch has no
    /// expiry — which classifies as <see cref="ExpiryStatus.NotTracked"/>.</param>
    /// <param name="businessDay">The tenant's business day.</param>
    /// <param name="returnDays">The <c>expiry.return.days-left.max</c> window, or
    /// <c>null</c> when the deployment has no expiry return policy.</param>
    /// <param name="discountDays">The <c>expiry.discount.days-left.max</c> window, or
    /// <c>null</c> when the deployment has no markdown policy.</param>
    public static ExpiryStatus Classify(DateOnly? expiresOn, DateOnly businessDay,
        int? returnDays, int? discountDays)
    {
        if (expiresOn is not { } expiry)
            return ExpiryStatus.NotTracked;

        // The expiry day itself is not expired: it gives daysLeft 0, which a window of 0 still
        // includes.
        if (expiry < businessDay)
            return ExpiryStatus.Expired;

        // This is never negative here, because earlier expiry dates have already returned.
        var daysLeft = expiry.DayNumber - businessDay.DayNumber;

        // The discount window is checked first, so a lot inside both windows classifies as
        // InDiscountWindow. With returnDays 30 and discountDays 7, 5 days left is discount and 10
        // days left is return. A null window never matches; a negative one never matches either.
        if (discountDays is { } discount && daysLeft <= discount)
            return ExpiryStatus.InDiscountWindow;

        // This is only reached when the lot is outside any configured discount window.
        if (returnDays is { } returns && daysLeft <= returns)
            return ExpiryStatus.InReturnWindow;

        return ExpiryStatus.Fresh;
    }

    /// <summary>The locale resource key for a classification.</summary>
    public static string ResourceKeyOf(ExpiryStatus status) => status switch
    {
        ExpiryStatus.NotTracked => "inventory.expiry-status.not-tracked",
        ExpiryStatus.Fresh => "inventory.expiry-status.fresh",
        ExpiryStatus.InReturnWindow => "inventory.expiry-status.in-return-window",
        ExpiryStatus.InDiscountWindow => "inventory.expiry-status.in-discount-window",
        ExpiryStatus.Expired => "inventory.expiry-status.expired",
        _ => throw new ArgumentOutOfRangeException(nameof(status), status, "Not a declared expiry status.")
    };
}
