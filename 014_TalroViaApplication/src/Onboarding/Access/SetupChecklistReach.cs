namespace TalroVia.Application.Onboarding.Access;

/// <summary>What of the checklist the person looking at it can reach — a rule about who is asking rather than about anything the ledger knows.</summary>
/// <param name="SettingsReachable">Whether there is a settings surface on offer at all.</param>
/// <param name="BusinessDetailsHere">Whether <i>this</i> page is one of the screens that offer the setup rows beyond the printer.</param>
/// <param name="ProductsReachable">Whether the products surface is on offer.</param>
/// <param name="UsersReachable">Whether the users surface is on offer.</param>
/// <param name="AccountsReachable">Whether the accounts surface is on offer; payment methods depend on it.</param>
/// <param name="ReviewRowsReachable">The tidy-up rows this device can reach. Null means none is reachable.</param>
public readonly record struct SetupChecklistReach(bool SettingsReachable, bool BusinessDetailsHere, bool ProductsReachable, bool UsersReachable, bool AccountsReachable, IReadOnlySet<SetupChecklistRow>? ReviewRowsReachable = null)
{
	/// <summary>Whether one row may be offered to the person seeing this page.</summary>
	/// <remarks>
	/// Nothing is offered without a settings surface. The printer row is offered wherever there is one; payment methods, products and staff also need this page to be one that offers them and their own surface to be reachable; the tidy-up rows need this page too and must be among <see cref="ReviewRowsReachable"/>.
	/// </remarks>
	public bool Admits(SetupChecklistRow row)
	{
		// With no settings surface, every row is refused, the printer row included.
		if (!this.SettingsReachable)
		{
			return false;
		}

		// Any row not named here, backup rows included, falls to the review-set test. Such a row
		// is refused when that set is null.
		return row switch
		{
			SetupChecklistRow.Printer => true,
			SetupChecklistRow.PaymentMethods => this.BusinessDetailsHere && this.AccountsReachable,
			SetupChecklistRow.Products => this.BusinessDetailsHere && this.ProductsReachable,
			SetupChecklistRow.Staff => this.BusinessDetailsHere && this.UsersReachable,
			_ => this.BusinessDetailsHere && this.ReviewRowsReachable is { } rows && rows.Contains(row),
		};
	}

	/// <summary>The rows a page may show, keeping the order they came in — one place applies the rule, so every page that shows the checklist agrees about what a given screen offers.</summary>
	public IReadOnlyList<SetupChecklistItem> Filter(IEnumerable<SetupChecklistItem> rows)
	{
		ArgumentNullException.ThrowIfNull(rows);

		// The lambda cannot capture this in a struct, so a copy is taken for the Where predicate.
		SetupChecklistReach reach = this;
		List<SetupChecklistItem> kept = new();
		kept.AddRange(rows.Where(item => reach.Admits(item.Row)));

		// A new list is built on every call, so later changes to the input do not reach what the
		// page holds.
		return kept.AsReadOnly();
	}
}
