#pragma warning disable CA1062
namespace TalroVia.Domain.Sales;

/// <summary>The customer-group discount that currently applies to a sale: the group's own uid, that group's own figure, and which group it is.</summary>
public readonly record struct CustomerGroupDiscount
{
	/// <summary>
	/// A default instance never runs the constructor, so this stays null for None. GroupName maps
	/// that null to empty.
	/// </summary>
	private readonly string groupName;

	/// <summary>
	/// This is private so that every non-default value goes through Of and its checks. Only None
	/// bypasses them.
	/// </summary>
	private CustomerGroupDiscount(global::System.Guid groupUid, string groupName, long scaledPercentage)
	{
		GroupUid = groupUid;
		this.groupName = groupName;
		ScaledPercentage = scaledPercentage;
	}

	/// <summary>The no group discount value: the empty uid, which names no group.</summary>
	public static CustomerGroupDiscount None => default;

	/// <summary>The customer group's uid; the empty uid when the customer belongs to no group.</summary>
	public global::System.Guid GroupUid { get; }

	/// <summary>The customer group's name; empty when the customer belongs to no group.</summary>
	public string GroupName => groupName ?? string.Empty;

	/// <summary>The group's own percentage, scaled by 1000000. Zero is not a discount and selects nothing.</summary>
	public long ScaledPercentage { get; }

	/// <summary>True when the customer belongs to no group, so nothing can be selected or displayed.</summary>
	public bool IsNone => GroupUid == global::System.Guid.Empty;

	/// <summary>True when there is something to select and it is worth displaying: a group with a nonzero discount.</summary>
	public bool GivesDiscount => !IsNone && ScaledPercentage > 0;

	/// <summary>A group's current discount. The empty group uid is rejected: a discount must name its group.</summary>
	public static CustomerGroupDiscount Of(global::System.Guid groupUid, string groupName, long scaledPercentage)
	{
		// The empty uid is reserved for None. If it were accepted here, the result would report
		// IsNone while carrying a percentage.
		if (groupUid == global::System.Guid.Empty)
		{
			throw new global::System.ArgumentException("A group discount names its group; the empty uid is None, not a group.", nameof(groupUid));
		}

		// A null name is rejected here. The null fallback in GroupName is only for the default
		// value.
		global::System.ArgumentNullException.ThrowIfNull(groupName);
		// The scaled percentage must be between 0 and 1,000,000 inclusive. For example, 12.5% is
		// stored as 125,000 and 100% as 1,000,000.
		global::System.ArgumentOutOfRangeException.ThrowIfNegative(scaledPercentage);
		global::System.ArgumentOutOfRangeException.ThrowIfGreaterThan(scaledPercentage, 1_000_000L);
		// Zero is accepted, which gives a named group whose GivesDiscount is false.
		return new CustomerGroupDiscount(groupUid, groupName, scaledPercentage);
	}
}
