/*
 * Turns the quick purchase page into a recorded bill in one guarded pass. Validation yields the
 * supplier, the lines and the paid amount. Library lines are made first and the lines rebuilt,
 * then the seller step may replace the supplier. The record request runs off the UI thread and is
 * sent again while the funds guidance answers pay later or pay anyway. The busy flag is raised
 * before the work and cleared in finally, so a save cannot start while another runs.
 */
using TalroVia.Application.Procurement;
using TalroVia.Application.Security;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Procurement;
using TalroVia.Presentation.Keyboard;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Purchases;

namespace TalroVia.Presentation.ViewModels;

public sealed partial class QuickPurchasePageViewModel : LocalisedViewModel, IKeyboardScreen, IPageLifecycle, IPageKeepGate, IDraftSource
{
	/// <summary>
	/// Saves the bill: checks the lines and the payment, records the purchase,
	/// asks how to go on when the paying account is short, then applies the
	/// credit and the price changes and shows the finished bill. A refused save
	/// shows one refusal and applies nothing.
	/// </summary>
	/// <param name="cancellationToken">Cancels the save</param>
	public async Task SaveAsync(CancellationToken cancellationToken = default)
	{
		// Returns silently while a save runs, after the bill is done or while a dialog is open, so
		// a second press does nothing.
		if (busy || isDone || IsAnyDialogOpen)
			return;

		// Clears the earlier refusal and field messages so only this attempt's messages show.
		SetRefusal(string.Empty);
		SetFieldMessages(string.Empty, string.Empty);
		if (!Validate(out Guid supplierUid, out PurchaseLine[] purchaseLines, out Money paid))
			return;

		// A method and an account are needed only when the amount is above zero; a zero payment
		// carries neither.
		PayMethodItem? method = paid.ScaledUnits > 0L ? selectedMethod : null;
		if (paid.ScaledUnits > 0L && method is null)
		{
			SetRefusal(Words["no_method"]);
			return;
		}

		PayAccount? account = paid.ScaledUnits > 0L ? selectedAccount?.Account : null;
		// Cash comes from the drawer only when the method is cash and either no account is chosen
		// or the account is itself cash; a cash method with a non-cash account gives false.
		bool fromDrawer = method?.Method is { IsCash: true } && (account is null || account.IsCash);
		busy = true;
		Notify("IsBusy");
		Notify("CanSave");
		string addsText = AddsText();
		try
		{
			// One actor is used for the record, credit and price calls of this save.
			UserActor actor = services.Actors.BeginActionAs();
			if (services.Library is { } library && Lines.Any(line => line.IsLibrary))
			{
				string? libraryRefusal = await LibraryLines.MakeAsync(library, Localiser, [.. Lines], false, MadeProductFacts, cancellationToken);
				if (libraryRefusal != null)
				{
					SetRefusal(libraryRefusal);
					RaiseSummary();
					return;
				}

				// Lines are rebuilt after the library items are made, and OfType drops any line
				// whose ToPurchaseLine gives null.
				purchaseLines = Lines.Select(line => line.ToPurchaseLine()).OfType<PurchaseLine>().ToArray();
				RaiseSummary();
			}

			Guid? seller = await PrepareSellerAsync(actor, cancellationToken);
			// A null result ends the save without a refusal; Guid.Empty keeps the validated
			// supplier.
			if (seller is not { } sellerUid)
				return;

			if (sellerUid != Guid.Empty)
				supplierUid = sellerUid;

			Money credit = CreditFor(paid);
			PurchasePriceSave priceSave = await PurchasePriceSave.PrepareAsync(prices, Lines, cancellationToken);
			RecordPurchase request = new RecordPurchase(
				supplierUid,
				services.LocationUid(),
				billNumber.Trim(),
				string.Empty,
				purchaseLines,
				Money.Zero(services.Currency),
				paid,
				account?.Uid,
				null,
				AsksSellerDevices && sellerOwns ? Localiser.Text(QuickPurchaseStringKeys.SellerOwnsNote) : string.Empty,
				clientKey,
				method?.Method.Name ?? string.Empty,
				fromDrawer,
				[.. Lines.Select(line => line.IsDeviceLine ? line.Devices : null)],
				null,
				null,
				false);
			// ConfigureAwait(true) resumes on the captured context, so the page updates after
			// recording happen there.
			GuardedOutcome<PurchaseOutcome> outcome = await Task.Run(() => services.Record.InvokeAsync(actor, request, cancellationToken), cancellationToken).ConfigureAwait(true);

			// a short account may be answered by another account, a later payment, or paying anyway
			while (outcome.Verdict == GuardVerdict.Executed
				&& outcome.Result.Verdict is PurchaseVerdict.InsufficientFunds or PurchaseVerdict.ExceedsDrawer
				&& services.FundsGuidance is { } guidance
				&& request.AmountPaid.ScaledUnits > 0L)
			{
				Money? available = canSeeAccountBalance ? outcome.Result.AvailableInAccount ?? outcome.Result.AvailableInDrawer : null;
				FundsAnswer answer = await guidance.AskAsync(new FundsShortfall(
					account?.Name ?? string.Empty,
					available,
					request.AmountPaid,
					selectedSupplier?.Title ?? string.Empty,
					request.AccountUid,
					request.PaidFromCashDrawer,
					FundsOffer.OtherAccount | FundsOffer.PayLater | FundsOffer.PayAnyway,
					null), cancellationToken).ConfigureAwait(true);
				// Back keeps the last outcome, which the checks below then handle like any other.
				if (answer == FundsAnswer.Back)
					break;

				if (answer == FundsAnswer.OtherAccount)
				{
					SetRefusal(Localiser.Text(FundsGuidanceStringKeys.ChooseAnotherAccount));
					return;
				}

				if (answer == FundsAnswer.PayLater)
				{
					// With nothing paid, the loop condition fails after this retry, so pay later
					// ends the loop.
					request = request with
					{
						AmountPaid = Money.Zero(services.Currency),
						AccountUid = null,
						PaymentMethodName = string.Empty,
						PaidFromCashDrawer = false
					};
					paid = request.AmountPaid;
				}
				else if (answer == FundsAnswer.PayAnyway)
				{
					request = request with { AllowOverdraft = true };
				}

				// The local copy makes the lambda capture this request rather than a variable the
				// next turn may reassign.
				RecordPurchase again = request;
				outcome = await Task.Run(() => services.Record.InvokeAsync(actor, again, cancellationToken), cancellationToken).ConfigureAwait(true);
			}

			if (outcome.Verdict != GuardVerdict.Executed)
			{
				SetRefusal(GuardText(outcome.Verdict));
				return;
			}

			PurchaseOutcome result = outcome.Result;
			if (!result.Applied)
			{
				MarkRefusedLines(result);
				SetRefusal(SaveText(result));
				return;
			}

			// For a replayed outcome, credit and price changes are skipped and the credit text
			// stays empty.
			doneCredit = result.Replayed ? string.Empty : await ApplyCreditAsync(actor, supplierUid, result.BillUid, credit, cancellationToken);
			if (!result.Replayed)
				await priceSave.ApplyAsync(prices, actor, cancellationToken);

			// The library refresh is not awaited and is not tied to the save's token.
			if (services.Library is { } refreshed)
				_ = Task.Run(refreshed.Refresh, CancellationToken.None);

			await ShowDoneAsync(result, supplierUid, addsText, cancellationToken);
			// The lists are read again, so the balance lines show what the accounts hold after this payment.
			await LoadAsync(cancellationToken);
			// The notice names the first selected account even when pay later removed it from the
			// request.
			if (result.OverdrawnFrom.HasValue)
				FundsNotices.WentBelowZero(notifier, Localiser, account?.Name ?? string.Empty);

			priceSave.Report(notifier, Localiser, formatter);
		}
		finally
		{
			// Runs on every exit, including refusals and cancellation, so saving is possible
			// again.
			busy = false;
			Notify("IsBusy");
			Notify("CanSave");
		}
	}
}
