namespace TalroVia.Application.Settings;

/// <summary>
/// Everything needed to OPEN a branch.
/// </summary>
public sealed record NewBranch
{
    /// <summary>Printed on every till's receipt and shown in every branch picker. What a customer reads.</summary>
    public required string Name { get; init; }

    /// <summary>A row <i>key</i>; a Guid when the caller does not mint one.</summary>
    public Guid Uid { get; init; }

    /// <summary>The merchant's own reference, as printed on invoices and in statements.</summary>
    public string Code { get; init; } = string.Empty;

    /// <summary>Comes off every header this branch prints.</summary>
    public string Address { get; init; } = string.Empty;

    /// <summary>Comes off every header this branch prints.</summary>
    public string City { get; init; } = string.Empty;

    /// <summary>Comes off every header this branch prints.</summary>
    public string Province { get; init; } = string.Empty;

    /// <summary>Comes off every header this branch prints.</summary>
    public string Phone { get; init; } = string.Empty;

    /// <summary>
    /// An IANA zone id (<c>Asia/Karachi</c>), NOT an offset — an offset is wrong half the year.
    /// </summary>
    public string TimeZoneId { get; init; } = string.Empty;
}
