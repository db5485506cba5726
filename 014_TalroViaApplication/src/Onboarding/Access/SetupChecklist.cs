using System.Collections.Immutable;

using TalroVia.Application.Catalog;
using TalroVia.Application.Printing;
using TalroVia.Application.Security;
using TalroVia.Domain.Security;

namespace TalroVia.Application.Onboarding.Access;

/// <summary>One row of the setup checklist: where it lives, and whether the thing it points at is in place.</summary>
/// <param name="Row">The configuration the row is for.</param>
/// <param name="Done">Whether it is in place.</param>
/// <param name="ByAnswer">Whether <paramref name="Done"/> holds only because the owner answered the row, rather than because the thing is actually there.</param>
public readonly record struct SetupChecklistItem(SetupChecklistRow Row, bool Done, bool ByAnswer = false);

/// <summary>Says what of the starter configuration an organisation actually has, by looking at it rather than by remembering what was asked.</summary>
public sealed class SetupChecklist
{
	/// <summary>The tidy-up rows, in the order they are read.</summary>
	private static readonly SetupChecklistRow[] ReviewRows =
	[
		SetupChecklistRow.Returns,
		SetupChecklistRow.StaffPermissions,
		SetupChecklistRow.Approvals,
		SetupChecklistRow.Backup,
		SetupChecklistRow.BackupLocation,
		SetupChecklistRow.TaxNumbers,
		SetupChecklistRow.PointOfSaleRules,
		SetupChecklistRow.CreditSales,
		SetupChecklistRow.OpeningBalances,
		SetupChecklistRow.DayStart,
		SetupChecklistRow.ReceiptDesign,
		SetupChecklistRow.Numbering,
		SetupChecklistRow.LowStock,
		SetupChecklistRow.Alerts,
		SetupChecklistRow.Devices,
		SetupChecklistRow.SecondComputer,
		SetupChecklistRow.PriceLists,
		SetupChecklistRow.CustomerGroups,
		SetupChecklistRow.AttendanceAndPay,
	];

	#region Construction

	private readonly IProductStore products;
	private readonly IUserStore users;
	private readonly IPrinterConfigurationStore printers;
	private readonly int deviceOrdinal;
	private readonly IOnboardingStateStore state;
	private readonly bool hasStaffAdmin;
	private readonly Func<SetupChecklistRow, bool> buildHas;
	private readonly Func<bool> backupTaken;
	private readonly Func<bool> backupOffSystemDrive;

	/// <param name="buildHas">What the installed build carries, per row; a row the build does not carry is not read. Absent reports everything true.</param>
	/// <param name="backupTaken">Whether a recovery point exists. Absent reports none.</param>
	/// <param name="backupOffSystemDrive">Whether backups sit on a drive that is not the system disk. Absent reports that they do not.</param>
	public SetupChecklist(IProductStore products, IUserStore users, IPrinterConfigurationStore printers, int deviceOrdinal, IOnboardingStateStore state, bool hasStaffAdmin, Func<SetupChecklistRow, bool>? buildHas = null, Func<bool>? backupTaken = null, Func<bool>? backupOffSystemDrive = null)
	{
		ArgumentNullException.ThrowIfNull(products);
		ArgumentNullException.ThrowIfNull(users);
		ArgumentNullException.ThrowIfNull(printers);
		ArgumentNullException.ThrowIfNull(state);

		this.products = products;
		this.users = users;
		this.printers = printers;
		this.deviceOrdinal = deviceOrdinal;
		this.state = state;
		this.hasStaffAdmin = hasStaffAdmin;
		// With no build filter, every row counts as carried, so every review row is read.
		this.buildHas = buildHas ?? (static row => true);
		// With no backup probe, the backup row reads as not done rather than as done.
		this.backupTaken = backupTaken ?? (static () => false);
		// With no location probe, the location row reads as not done.
		this.backupOffSystemDrive = backupOffSystemDrive ?? (static () => false);
	}

	#endregion

	#region Status

	/// <summary>Every row the page has for the installed build, each carrying whether it is in place.</summary>
	public IReadOnlyList<SetupChecklistItem> Read()
	{
		// Progress is read once, so the first-run rows and the review rows are judged against the
		// same snapshot.
		OnboardingProgress? progress = state.Read();
		// First-run rows come first, then the review rows in ReviewRows order. Pages that keep the
		// incoming order therefore show the same sequence.
		List<SetupChecklistItem> items = ReadFirstRun(progress).ToList();

		foreach (SetupChecklistRow row in ReviewRows)
		{
			// A row the build does not carry is left out entirely rather than shown as not done.
			if (buildHas(row))
			{
				// The backup rows are decided by probing the machine, not by a recorded answer.
				// They have no step, so they must be handled before StepOf is dereferenced below.
				if (row == SetupChecklistRow.Backup)
				{
					items.Add(new SetupChecklistItem(row, backupTaken(), false));
					continue;
				}

				if (row == SetupChecklistRow.BackupLocation)
				{
					items.Add(new SetupChecklistItem(row, backupOffSystemDrive(), false));
					continue;
				}

				SetupChecklistRow checkedRow = row;
				// Every other review row maps to a step in StepOf, so the null-forgiving Value
				// holds. With no progress recorded yet, every row reads as pending.
				OnboardingStepStatus status = progress?.StatusOf(StepOf(row)!.Value) ?? OnboardingStepStatus.Pending;

				// Skipped counts as done but is flagged ByAnswer. Done by looking is not flagged,
				// since the owner saw the real configuration.
				items.Add(new SetupChecklistItem(checkedRow, status is OnboardingStepStatus.Done or OnboardingStepStatus.Skipped, status == OnboardingStepStatus.Skipped));
			}
		}

		return items;
	}

	/// <summary>The first-run rows, from what the catalogue, the staff list, this computer's printer roster and the recorded answers say. Staff counts when there is more than one active user, and otherwise holds once the staff step has been answered.</summary>
	public IReadOnlyList<SetupChecklistItem> ReadFirstRun()
	{
		return this.ReadFirstRun(this.state.Read());
	}

	/// <summary>The shared body of <see cref="ReadFirstRun()"/> and the first-run slice of <see cref="Read"/>.</summary>
	private List<SetupChecklistItem> ReadFirstRun(OnboardingProgress? progress)
	{
		// A single product on the first page is enough to show the catalogue is non-empty. The
		// fetch is capped at one so the check does not list the catalogue.
		List<SetupChecklistItem> all = new()
		{
			new SetupChecklistItem(SetupChecklistRow.Products, this.products.List(false, 1).Items.Count > 0),
			this.PrinterRow(progress),
			new SetupChecklistItem(SetupChecklistRow.PaymentMethods, Answered(progress, OnboardingStep.PaymentMethods)),
		};

		// The staff row exists only when the person can administer staff. Without that, it is
		// neither shown nor answerable.
		if (this.hasStaffAdmin)
		{
			// More than one active user is required, because the owner's own account is always
			// counted.
			bool others = this.users.List().Count(user => user.Status == UserStatus.Active) > 1;
			bool answered = Answered(progress, OnboardingStep.Staff);
			// ByAnswer is set only when the answer alone carries the row. If other staff exist,
			// the answer is redundant.
			all.Add(new SetupChecklistItem(SetupChecklistRow.Staff, others || answered, answered && !others));
		}

		return all;
	}

	#endregion

	#region Recording answers

	/// <summary>Records what the owner decided about one row. A row that takes an answer is recorded as skipped; any other is ticked. <c>false</c> when the row has no step to record.</summary>
	public bool Record(SetupChecklistRow row)
	{
		// Printer, payment methods and staff have steps that StepOf does not know about, so they
		// are mapped here. Staff maps only when staff administration is on, matching ReadFirstRun.
		OnboardingStep? step = row switch
		{
			SetupChecklistRow.Printer => OnboardingStep.Printer,
			SetupChecklistRow.PaymentMethods => OnboardingStep.PaymentMethods,
			SetupChecklistRow.Staff when this.hasStaffAdmin => OnboardingStep.Staff,
			_ => StepOf(row),
		};

		// Products, the backup rows, and staff without admin have no step. Nothing is recorded for
		// them, and false tells the caller so.
		if (step is not { } value)
		{
			return false;
		}

		// Rows that leave a standing instruction are stored as Skipped, so reads flag them as
		// ByAnswer. All other rows are stored as Done.
		this.state.RecordAnswer(value, TakesAnswer(row) ? OnboardingStepStatus.Skipped : OnboardingStepStatus.Done);
		return true;
	}

	/// <summary>Counts looking at the tidy-up page as having left it done. A step already skipped is not touched.</summary>
	public bool RecordLook(SetupChecklistRow row)
	{
		if (StepOf(row) is not { } step)
		{
			return false;
		}

		// A skipped step already carries the owner's answer. Overwriting it with Done would lose
		// the ByAnswer flag.
		if (this.state.Read()?.StatusOf(step) == OnboardingStepStatus.Skipped)
		{
			return true;
		}

		this.state.RecordAnswer(step, OnboardingStepStatus.Done);
		return true;
	}

	/// <summary>The rows where walking in leaves a standing instruction rather than a configuration to tick off.</summary>
	public static bool TakesAnswer(SetupChecklistRow row) => row is SetupChecklistRow.OpeningBalances
		or SetupChecklistRow.SecondComputer or SetupChecklistRow.AttendanceAndPay;

	/// <summary>The step each tidy-up row reports on. The first-run rows answer themselves from the books and have no step here.</summary>
	private static OnboardingStep? StepOf(SetupChecklistRow row) => row switch
	{
		SetupChecklistRow.Returns => OnboardingStep.ReturnsReviewed,
		SetupChecklistRow.StaffPermissions => OnboardingStep.PermissionsReviewed,
		SetupChecklistRow.Approvals => OnboardingStep.ApprovalsReviewed,
		SetupChecklistRow.TaxNumbers => OnboardingStep.TaxNumbersReviewed,
		SetupChecklistRow.PointOfSaleRules => OnboardingStep.PosRulesReviewed,
		SetupChecklistRow.CreditSales => OnboardingStep.CreditReviewed,
		SetupChecklistRow.OpeningBalances => OnboardingStep.OpeningBalancesReviewed,
		SetupChecklistRow.DayStart => OnboardingStep.DayStartReviewed,
		SetupChecklistRow.ReceiptDesign => OnboardingStep.ReceiptDesignReviewed,
		SetupChecklistRow.Numbering => OnboardingStep.NumberingReviewed,
		SetupChecklistRow.LowStock => OnboardingStep.LowStockReviewed,
		SetupChecklistRow.Alerts => OnboardingStep.AlertsReviewed,
		SetupChecklistRow.Devices => OnboardingStep.DevicesReviewed,
		SetupChecklistRow.SecondComputer => OnboardingStep.SecondComputerReviewed,
		SetupChecklistRow.PriceLists => OnboardingStep.PriceListsReviewed,
		SetupChecklistRow.CustomerGroups => OnboardingStep.CustomerGroupsReviewed,
		SetupChecklistRow.AttendanceAndPay => OnboardingStep.AttendancePayReviewed,
		_ => null,
	};

	#endregion

	#region Helpers

	private SetupChecklistItem PrinterRow(OnboardingProgress? progress)
	{
		// The roster is per computer, so only this device's printers count.
		bool has = this.HasReceiptPrinter();
		// Only Done counts as an answer for first-run rows. A Skipped first-run step does not tick
		// the row.
		bool answered = Answered(progress, OnboardingStep.Printer);
		return new SetupChecklistItem(SetupChecklistRow.Printer, has || answered, answered && !has);
	}

	/// <summary>Whether this computer's roster holds an active default printer; an inactive default prints nothing, so it does not count.</summary>
	private bool HasReceiptPrinter() => this.printers.ForDevice(this.deviceOrdinal).Any(printer => printer.IsDefault && printer.IsActive);

	/// <summary>
	/// No progress at all compares as not equal, so it reads as unanswered.
	/// </summary>
	private static bool Answered(OnboardingProgress? progress, OnboardingStep step) => progress?.StatusOf(step) == OnboardingStepStatus.Done;

	#endregion
}
