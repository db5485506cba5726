using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using TalroVia.Application.Finance;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;

namespace TalroVia.Application.StaffPay;

/// <summary>
/// Names the pay those lines settled, from the document references the pay read keeps.
/// </summary>
[EditionFeature(Feature.StaffPayroll)]
public sealed class StaffPayLineNamer : IAccountLineNamer
{
	/// <summary>
	/// This is held as a factory, not as an instance. The view is resolved again on every naming
	/// call, so each call gets the staff service that is current at that time.
	/// </summary>
	private readonly Func<ViewPayDocumentRefsOperation> documents;

	/// <summary>Initializes a new instance of the <see cref="StaffPayLineNamer"/> class.</summary>
	/// <param name="documents">The document-references view, out of core so the reading can carry the staff service.</param>
	public StaffPayLineNamer(Func<ViewPayDocumentRefsOperation> documents)
	{
		this.documents = documents ?? throw new ArgumentNullException(nameof(documents));
	}

	/// <inheritdoc />
	public async Task<IReadOnlyList<AccountLineName>> NameAsync(UserActor actor,
		IReadOnlyList<AccountLineRef> lines, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(actor);
		ArgumentNullException.ThrowIfNull(lines);

		// All lines are sent in one request, each as its source type and uid. This costs one read
		// for the whole set instead of one per line.
		var result = await documents().InvokeAsync(actor,
			new PayDocumentRefsRequest([.. lines.Select(line => new PayLegSource(line.SourceType, line.SourceUid))]),
			cancellationToken).ConfigureAwait(false);
		IReadOnlyList<PayDocumentRef>? named;
		// Any failed outcome yields an empty list rather than an exception: a guard that did not
		// execute, a read that did not succeed, or a missing value. The account lines then simply
		// go unnamed.
		if (result.Verdict is not GuardVerdict.Executed
			|| result.Result is not { Verdict: PayReadVerdict.Read, Value: { } } view
			|| (named = view.Value) is null)
		{
			return [];
		}

		// The output holds only the references the view returned, so lines with no matching
		// payslip are left out. The order follows the view, not the input lines.
		return [.. named.Select(each => new AccountLineName(
			each.SourceType, each.SourceUid,
			each.DocumentNumber, each.StaffName,
			each.From, each.To, each.PayslipUid))];
	}
}
