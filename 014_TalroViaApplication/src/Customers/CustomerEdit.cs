using TalroVia.Domain.Customers;

namespace TalroVia.Application.Customers;

/// <summary>The editable part of a customer, as drafted.</summary>
public sealed record CustomerEdit
{
    /// <summary>Which customer is being edited; the standalone Customers surface's own edit path addresses it. <see cref="Guid.Empty" /> only posts a new one.</summary>
    public Guid Uid { get; init; }

    /// <summary>The customer code being set — blank when the draft carries none (generated after validation).</summary>
    public string Code { get; init; } = string.Empty;

    /// <summary>The name being set.</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>The Urdu name being set.</summary>
    public string NameUrdu { get; init; } = string.Empty;

    /// <summary>The telephone number being set.</summary>
    public string Phone { get; init; } = string.Empty;

    /// <summary>The optional second telephone number.</summary>
    public string SecondPhone { get; init; } = string.Empty;

    /// <summary>The optional e-mail address — contact information only, no identity rule applies.</summary>
    public string Email { get; init; } = string.Empty;

    /// <summary>The identity card number being set — verified under the branch rule.</summary>
    public string Cnic { get; init; } = string.Empty;

    /// <summary>The tax registration being set — verified under the branch rule.</summary>
    public string Ntn { get; init; } = string.Empty;

    /// <summary>The optional delivery address.</summary>
    public string AddressLine { get; init; } = string.Empty;

    /// <summary>The optional delivery area.</summary>
    public string Area { get; init; } = string.Empty;

    /// <summary>The optional delivery city.</summary>
    public string City { get; init; } = string.Empty;

    /// <summary>The optional delivery landmark.</summary>
    public string Landmark { get; init; } = string.Empty;

    /// <summary>Which customer group the customer belongs to — clear when none applies.</summary>
    public Guid? GroupUid { get; init; }

    /// <summary>The optional note.</summary>
    public string Note { get; init; } = string.Empty;

    /// <summary>Whether the customer is blocked from credit sales; naming it requires the permission.</summary>
    public bool IsCreditBlocked { get; init; }
}
