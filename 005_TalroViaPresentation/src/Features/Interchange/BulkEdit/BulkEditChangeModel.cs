/*
 * Plans one bulk change over the cells the grid has selected, shows a short preview and the
 * counts, and hands the planned edits back to the grid only when Apply is called. Open asks the
 * host for the target cells, reads the column facts from the first target's spec, resets every
 * input and computes a first plan. After that, input setters call Recompute, which runs Plan on
 * the calling thread or, above the host's threshold, on a worker, and Present copies the resulting
 * ChangePlan into the bound properties. A generation counter makes sure only the newest plan of
 * the current opening is presented. GridChangeHost adapts the grid view model to the host
 * interface this class is written against.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using TalroVia.Application.Interchange.BulkEdit;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Presentation.Localisation;
namespace TalroVia.Presentation.Features.Interchange.BulkEdit;

/// <summary>The change-column ribbon: one change worked out over the selected cells, previewed, then applied.</summary>
[EditionFeature(Feature.InventoryBulkSpreadsheetEdit)]
public sealed class BulkEditChangeModel : INotifyPropertyChanged
{
	/// <summary>
	/// Caps the preview list. With 10 changed cells, 6 rows are shown and PreviewMore reports the
	/// other 4.
	/// </summary>
	private const int PreviewRows = 6;
	/// <summary>
	/// Every read of cells, money calculation, localised text and the final apply goes through this
	/// host.
	/// </summary>
	private readonly IChangeSelectedHost grid;
	/// <summary>
	/// Taken from the column facts at Open, and one of the conditions for ShowsMrpChoice.
	/// </summary>
	private bool holdsToMrp;
	/// <summary>
	/// Bumped by Open and by each RecomputeAsync, so a worker plan that finishes after a newer one
	/// has started is thrown away.
	/// </summary>
	private int generation;
	private bool isOpen;
	private BulkEditChangeKind kind;
	private int selectedRows;
	private BulkEditChangeOption moneyOperation;
	private BulkEditChangeOption textOperation;
	private BulkEditChangeOption rounding;
	private BulkEditChangeOption direction;
	private BulkEditChangeOption copyFrom;
	private bool wholeWord;
	private bool matchCase;
	private BulkEditChoiceItem? selectedChoice;
	private readonly IReadOnlyList<BulkEditChangeOption> generalTextOperations;
	private readonly IReadOnlyList<BulkEditChangeOption> barcodeTextOperations;
	/// <summary>
	/// Switches TextOperations between the two lists, so it must be set before TextOperations is
	/// indexed.
	/// </summary>
	private bool barcodeColumn;
	/// <summary>
	/// The (row, spec) cells to change. Only the first entry's spec decides the column kind for all
	/// of them.
	/// </summary>
	private List<(int Row, int Spec)> targets = new();
	/// <summary>
	/// Stays -1 until the first successful Open, which keeps ShowsMrpChoice false before then.
	/// </summary>
	private int primarySpec = -1;
	private string columnTitle = string.Empty;
	private string operandText = string.Empty;
	private bool holdAtMrp = true;
	private string findText = string.Empty;
	private string replaceText = string.Empty;
	private string valueText = string.Empty;
	private bool flagOn = true;
	private bool canApply;
	private int changeCount;
	private int heldCount;
	private string title = string.Empty;
	private string intro = string.Empty;
	private string summary = string.Empty;
	private string applyText = string.Empty;
	/// <summary>
	/// The edits from the last presented plan. Apply hands over exactly this list, so what is saved
	/// matches what was previewed.
	/// </summary>
	private List<BulkEditCellEdit> plannedEdits = new();

	/// <summary>
	/// The ribbon's entry point: adapt the open grid to the host seam and build over it.
	/// </summary>
	public BulkEditChangeModel(BulkEditGridViewModel grid) : this(AdaptGrid(grid))
	{
	}

	/// <summary>
	/// Builds the ribbon over any host.
	/// </summary>
	internal BulkEditChangeModel(IChangeSelectedHost host)
	{
		// The host must be set before the option lists are built, because Option reads
		// grid.Localiser.
		ArgumentNullException.ThrowIfNull(host);
		grid = host;
		this.MoneyOperations =
		[
			Option(BulkMoneyOperation.SetTo, BulkEditGridStringKeys.ChangeOpSetTo),
			Option(BulkMoneyOperation.IncreasePercent, BulkEditGridStringKeys.ChangeOpIncreasePercent),
			Option(BulkMoneyOperation.DecreasePercent, BulkEditGridStringKeys.ChangeOpDecreasePercent),
			Option(BulkMoneyOperation.IncreaseAmount, BulkEditGridStringKeys.ChangeOpIncreaseAmount),
			Option(BulkMoneyOperation.DecreaseAmount, BulkEditGridStringKeys.ChangeOpDecreaseAmount),
			Option(BulkMoneyOperation.MarkupOnCost, BulkEditGridStringKeys.ChangeOpMarkup),
			Option(BulkMoneyOperation.MrpLessPercent, BulkEditGridStringKeys.ChangeOpMrpLess),
			Option(BulkMoneyOperation.CopyColumn, BulkEditGridStringKeys.ChangeOpCopy),
			Option(BulkMoneyOperation.SuggestFromPiecePrice, BulkEditGridStringKeys.ChangeOpSuggestPack)
		];
		this.generalTextOperations =
		[
			Option(BulkTextOperation.SetTo, BulkEditGridStringKeys.ChangeOpSetTo),
			Option(BulkTextOperation.FindAndReplace, BulkEditGridStringKeys.ChangeOpFindReplace),
			Option(BulkTextOperation.AddToStart, BulkEditGridStringKeys.ChangeOpAddStart),
			Option(BulkTextOperation.AddToEnd, BulkEditGridStringKeys.ChangeOpAddEnd),
			Option(BulkTextOperation.CapitalLetters, BulkEditGridStringKeys.ChangeOpCapitals)
		];
		this.barcodeTextOperations =
		[
			Option(BulkTextOperation.SetTo, BulkEditGridStringKeys.ChangeOpSetTo),
			Option(BulkTextOperation.AssignBarcodes, BulkEditGridStringKeys.ChangeOpAssignBarcodes)
		];
		this.Roundings =
		[
			Option(BulkPriceRounding.None, BulkEditGridStringKeys.ChangeRoundNone),
			Option(BulkPriceRounding.NearestOneRupee, BulkEditGridStringKeys.ChangeRoundOne),
			Option(BulkPriceRounding.NearestFive, BulkEditGridStringKeys.ChangeRoundFive),
			Option(BulkPriceRounding.NearestTen, BulkEditGridStringKeys.ChangeRoundTen),
			Option(BulkPriceRounding.IndianRetailNine, BulkEditGridStringKeys.ChangeRoundNine)
		];
		this.Directions =
		[
			Option(RoundOffDirection.Up, BulkEditGridStringKeys.ChangeDirectionUp),
			Option(RoundOffDirection.Nearest, BulkEditGridStringKeys.ChangeDirectionNearest),
			Option(RoundOffDirection.Down, BulkEditGridStringKeys.ChangeDirectionDown)
		];
		// Id 1 means On and Id 0 means Off. The FlagChoice setter treats only Id 1 as On.
		this.FlagChoices =
		[
			new(1, grid.Localiser.Text(BulkEditGridStringKeys.ChangeOn)),
			new(0, grid.Localiser.Text(BulkEditGridStringKeys.ChangeOff))
		];
		// The defaults go straight into the fields rather than through the setters, so
		// construction raises no events and runs no Recompute. Index 1 is IncreasePercent, and for
		// text it is FindAndReplace because barcodeColumn is still false here.
		moneyOperation = this.MoneyOperations[1];
		textOperation = this.TextOperations[1];
		rounding = this.Roundings[0];
		direction = this.Directions[0];
	}

	public ObservableCollection<BulkEditChangeOption> CopySources { get; } = new();

	public ObservableCollection<BulkEditChoiceItem> Choices { get; } = new();

	public ObservableCollection<BulkEditChangePreviewRow> Preview { get; } = new();

	public string PreviewMore { get; private set; } = string.Empty;

	public event PropertyChangedEventHandler? PropertyChanged;

	/// <summary>The twin pickers' contents, in the contract's order.</summary>

	public IReadOnlyList<BulkEditChangeOption> MoneyOperations { get; }

	/// <summary>
	/// Changes only when Open sets barcodeColumn. Open's RaiseAll, which ends with an empty
	/// property name, is what tells bindings to read it again.
	/// </summary>
	public IReadOnlyList<BulkEditChangeOption> TextOperations => barcodeColumn ? barcodeTextOperations : generalTextOperations;
	public IReadOnlyList<BulkEditChangeOption> Roundings { get; }
	public IReadOnlyList<BulkEditChangeOption> Directions { get; }
	public IReadOnlyList<BulkEditChangeOption> FlagChoices { get; }

	/// <summary>Which block the body shows.</summary>
	public bool IsOpen => isOpen;

	public BulkEditChangeKind Kind => kind;
	public bool IsMoney => isOpen && kind == BulkEditChangeKind.Money;
	public bool IsText => isOpen && kind == BulkEditChangeKind.Text;
	public bool IsChoice => isOpen && kind == BulkEditChangeKind.Choice;
	public bool IsFlag => isOpen && kind == BulkEditChangeKind.Flag;
	public bool IsQuantity => isOpen && kind == BulkEditChangeKind.Quantity;

	/// <summary>Copying and suggesting take no amount; the others take one.</summary>
	public bool ShowsOperand
	{
		get
		{
			// A closed ribbon, or one that is not on a money column, shows no amount box.
			if (!IsMoney)
			{
				return false;
			}
			var operation = MoneyOperationId;
			return operation is not (BulkMoneyOperation.CopyColumn or BulkMoneyOperation.SuggestFromPiecePrice);
		}
	}

	/// <summary>Copy from another column shows the source picker.</summary>
	public bool ShowsCopySource => IsMoney && MoneyOperationId == BulkMoneyOperation.CopyColumn;

	/// <summary>When a price would rise above the MRP there is a stand.</summary>
	public bool ShowsMrpChoice => IsMoney && primarySpec >= 0 && holdsToMrp;

	public bool ShowsFind => IsText && TextOperationId == BulkTextOperation.FindAndReplace;
	/// <summary>
	/// Only SetTo, AddToStart and AddToEnd show the text box. Find-and-replace has its own pair of
	/// boxes, and capitals and barcode assignment need no input.
	/// </summary>
	public bool ShowsText => IsText && TextOperationId is not BulkTextOperation.FindAndReplace and not BulkTextOperation.CapitalLetters and not BulkTextOperation.AssignBarcodes;
	public string Title => title;
	public string Intro => intro;
	public string Summary => summary;
	public string ApplyText => applyText;
	public bool CanApply => canApply;
	public int ChangeCount => changeCount;
	public int HeldCount => heldCount;
	public bool PreviewIsEmpty => Preview.Count == 0;

	/// <summary>The surface's own button hint words, taken from the same ribbon keys.</summary>
	public string EscKey => grid.Localiser.Text(BulkEditGridStringKeys.KeysEsc);
	public string EnterKey => grid.Localiser.Text(BulkEditGridStringKeys.KeysEnter);

	/// <summary>The body's labels, by key.</summary>
	public IReadOnlyDictionary<string, string> Words => new Dictionary<string, string>(StringComparer.Ordinal)
	{
		["what_to_do"] = grid.Localiser.Text(BulkEditGridStringKeys.ChangeWhatToDo),
		["by"] = grid.Localiser.Text(BulkEditGridStringKeys.ChangeBy),
		["value"] = grid.Localiser.Text(BulkEditGridStringKeys.ChangeValue),
		["text"] = grid.Localiser.Text(BulkEditGridStringKeys.ChangeText),
		["round"] = grid.Localiser.Text(BulkEditGridStringKeys.ChangeRound),
		["direction"] = grid.Localiser.Text(BulkEditGridStringKeys.ChangeDirection),
		["mrp_heading"] = grid.Localiser.Text(BulkEditGridStringKeys.ChangeMrpHeading),
		["mrp_hold"] = grid.Localiser.Text(BulkEditGridStringKeys.ChangeMrpHold),
		["mrp_leave"] = grid.Localiser.Text(BulkEditGridStringKeys.ChangeMrpLeave),
		["copy_from"] = grid.Localiser.Text(BulkEditGridStringKeys.ChangeCopyFrom),
		["find"] = grid.Localiser.Text(BulkEditGridStringKeys.ChangeFind),
		["replace_with"] = grid.Localiser.Text(BulkEditGridStringKeys.ChangeReplaceWith),
		["whole_word"] = grid.Localiser.Text(BulkEditGridStringKeys.ChangeWholeWord),
		["match_case"] = grid.Localiser.Text(BulkEditGridStringKeys.ChangeMatchCase),
		["preview_product"] = grid.Localiser.Text(BulkEditGridStringKeys.ChangePreviewProduct),
		["preview_now"] = grid.Localiser.Text(BulkEditGridStringKeys.ChangePreviewNow),
		["preview_after"] = grid.Localiser.Text(BulkEditGridStringKeys.ChangePreviewAfter),
		["preview_none"] = grid.Localiser.Text(BulkEditGridStringKeys.ChangePreviewNone),
		["nothing_saved"] = grid.Localiser.Text(BulkEditGridStringKeys.ChangeNothingSaved),
		["cancel"] = grid.Localiser.Text(BulkEditGridStringKeys.ChangeCancel),
	};

	public BulkEditChangeOption MoneyOperation
	{
		get => moneyOperation;
		set
		{
			// Set has already stored the value and recomputed. The dependent visibility flags are
			// raised only when the value really changed.
			if (Set(ref moneyOperation, value))
			{
				Raise(nameof(this.ShowsOperand));
				Raise(nameof(ShowsCopySource));
			}
		}
	}

	public BulkEditChangeOption TextOperation
	{
		get => textOperation;
		set
		{
			if (Set(ref textOperation, value))
			{
				Raise(nameof(this.ShowsFind));
				Raise(nameof(this.ShowsText));
			}
		}
	}

	public string OperandText
	{
		get => operandText;
		// A null from a binding is stored as an empty string, so TryNumber and the requests never
		// receive null.
		set => Set(ref operandText, value ?? string.Empty);
	}

	public BulkEditChangeOption Rounding
	{
		get => rounding;
		set => Set(ref rounding, value);
	}

	public BulkEditChangeOption Direction
	{
		get => direction;
		set => Set(ref direction, value);
	}

	/// <summary>True holds at the printed MRP; False lets the price go above it.</summary>
	public bool HoldAtMrp
	{
		get => holdAtMrp;
		set
		{
			// Written out by hand instead of through Set because two properties, HoldAtMrp and
			// LeaveAtMrp, must be raised for one change. It recomputes itself for the same reason.
			if (holdAtMrp == value)
			{
				return;
			}

			holdAtMrp = value;
			Raise(nameof(this.HoldAtMrp));
			Raise(nameof(this.LeaveAtMrp));
			Recompute();
		}
	}

	public bool LeaveAtMrp
	{
		// The mirror of HoldAtMrp, so each of the two radio options can bind a plain bool.
		get => !holdAtMrp;
		set => HoldAtMrp = !value;
	}

	public BulkEditChangeOption CopyFrom
	{
		get => copyFrom;
		set => Set(ref copyFrom, value);
	}

	public string FindText
	{
		get => findText;
		set => Set(ref findText, value ?? string.Empty);
	}

	public string ReplaceText
	{
		get => replaceText;
		set => Set(ref replaceText, value ?? string.Empty);
	}

	public string ValueText
	{
		get => valueText;
		set => Set(ref valueText, value ?? string.Empty);
	}

	public bool WholeWord
	{
		get => wholeWord;
		set => Set(ref wholeWord, value);
	}

	public bool MatchCase
	{
		get => matchCase;
		set => Set(ref matchCase, value);
	}

	/// <summary>The On/Off chips the body binds.</summary>
	public BulkEditChangeOption FlagChoice
	{
		// Rebuilt from the flag on every read, so it always returns one of the two FlagChoices
		// instances.
		get => flagOn ? this.FlagChoices[0] : this.FlagChoices[1];
		set
		{
			// Any option whose Id is not 1, including Off, turns the flag off.
			var on = value.Id == 1;
			if (flagOn != on)
			{
				flagOn = on;
				Raise(nameof(this.FlagChoice));
				Recompute();
			}
		}
	}

	/// <summary>A resolved choice cell's picker.</summary>
	public BulkEditChoiceItem? SelectedChoice
	{
		get => selectedChoice;
		set => Set(ref selectedChoice, value);
	}

	/// <summary>
	/// Turns the picked option's Id back into its enum. The result is null when no option is
	/// picked, and Plan then builds no request.
	/// </summary>
	private BulkMoneyOperation? MoneyOperationId => moneyOperation is null ? null : (BulkMoneyOperation)moneyOperation.Id;
	private BulkTextOperation? TextOperationId => textOperation is null ? null : (BulkTextOperation)textOperation.Id;

	public bool Open()
	{
		// Either the host finding nothing or an empty list leaves the ribbon closed and its
		// earlier state untouched.
		if (!grid.TryTargets(out var found, out var rowsSelected) || found.Count == 0)
		{
			return false;
		}

		targets = found;
		selectedRows = rowsSelected;
		// All targets are treated as cells of the first target's column, using its kind, MRP rule
		// and barcode flag.
		primarySpec = found[0].Spec;
		var facts = grid.Describe(primarySpec);
		columnTitle = facts.Title;
		kind = facts.Kind;
		holdsToMrp = facts.HoldsToMrp;
		barcodeColumn = facts.IsBarcode;
		// The inputs are reset through their fields, not their setters, so nothing recomputes per
		// field. The single Recompute comes after isOpen is true.
		operandText = string.Empty;
		valueText = string.Empty;
		findText = string.Empty;
		replaceText = string.Empty;
		holdAtMrp = true;
		flagOn = true;
		selectedChoice = null;
		moneyOperation = this.MoneyOperations[1];
		// This runs after barcodeColumn is set, so index 1 gives AssignBarcodes for a barcode
		// column and FindAndReplace for any other column.
		textOperation = this.TextOperations[1];
		rounding = this.Roundings[0];
		direction = this.Directions[0];
		BuildSources();
		// Invalidates any worker plan still running from an earlier opening.
		generation++;
		isOpen = true;
		// This must follow isOpen = true, because Recompute returns at once while the ribbon is
		// closed.
		Recompute();
		RaiseAll();
		return true;
	}

	public void Cancel()
	{
		if (!isOpen)
		{
			return;
		}

		// Only hides the ribbon. The planned edits and the preview stay as they are until the next
		// Open replaces them.
		isOpen = false;
		RaiseAll();
	}

	public void Apply()
	{
		// canApply is false while a worker plan is pending, and when the last plan changed
		// nothing.
		if (!isOpen || !canApply)
		{
			return;
		}

		var edits = plannedEdits;
		var changed = changeCount;
		// The ribbon closes and notifies before the host applies the edits and shows the toast
		// with the change count.
		isOpen = false;
		RaiseAll();
		grid.ApplyChange(edits);
		grid.ToastChange(changed);
	}

	public void Recompute()
	{
		if (!isOpen)
		{
			return;
		}

		// For the grid host, more than 2000 targets moves planning onto a worker. That task is not
		// awaited, and its result is presented later.
		if (targets.Count > grid.AsyncThreshold)
		{
			_ = RecomputeAsync();
			return;
		}

		Present(Plan());
	}

	public async Task RecomputeAsync()
	{
		if (!isOpen)
		{
			return;
		}

		// Claims the newest generation, so any older worker plan still running becomes stale.
		var mine = ++generation;
		// Until this plan is presented the shown settings have no matching plan, so Apply waits.
		canApply = false;
		Raise(nameof(this.CanApply));
		// Plan runs on the thread pool. ConfigureAwait(true) resumes on the captured context, so
		// Present updates the collections there.
		var plan = await Task.Run(Plan).ConfigureAwait(true);
		// The plan is dropped if a newer recompute or a new Open bumped the generation, or if the
		// ribbon closed in the meantime.
		if (mine == generation && isOpen)
		{
			Present(plan);
		}
	}

	private BulkEditChangeOption Option<T>(T value, ResourceKey key) where T : struct, Enum
	{
		// The option's Id is the enum's integer value. The *OperationId properties cast it back
		// the same way.
		return new BulkEditChangeOption(Convert.ToInt32(value, CultureInfo.InvariantCulture), grid.Localiser.Text(key));
	}

	private void BuildSources()
	{
		CopySources.Clear();
		// copyFrom is cleared for every kind, so a copy source from an earlier money column never
		// carries over.
		copyFrom = null!;
		if (kind == BulkEditChangeKind.Money)
		{
			// The edited column is excluded, so a column is never copied onto itself.
			foreach (var source in grid.MoneySources(primarySpec))
			{
				CopySources.Add(source);
			}

			// This is null when no other money column exists. Plan then returns an empty plan for
			// CopyColumn, and Apply stays disabled.
			copyFrom = CopySources.FirstOrDefault()!;
		}

		Choices.Clear();
		if (kind == BulkEditChangeKind.Choice)
		{
			foreach (var choice in grid.ChoicesFor(primarySpec))
			{
				Choices.Add(choice);
			}

			// Null when the column offers no choices, in which case Plan produces no edits for a
			// choice column.
			selectedChoice = Choices.FirstOrDefault();
		}
	}

	/// <summary>Works out what would change, without saving anything.</summary>
	private ChangePlan Plan()
	{
		var edits = new List<BulkEditCellEdit>();
		var preview = new List<BulkEditChangePreviewRow>();
		var held = 0;
		var changed = 0;
		BulkMoneyRequest? money = null;
		if (kind == BulkEditChangeKind.Money && MoneyOperationId is { } operation)
		{
			// What the words are worth: a blank or unreadable amount changes nothing.
			var operand = 0m;
			// Copying and suggesting ignore the operand, so it stays 0 for them. For any other
			// operation, a blank or unreadable amount returns an empty plan.
			if (operation is not BulkMoneyOperation.CopyColumn and not BulkMoneyOperation.SuggestFromPiecePrice
				&& !TryNumber(operandText, out operand))
			{
				return new ChangePlan([], [], 0, 0);
			}

			// The option Id is a column index into the grid's specs, and KeyOf turns it into that
			// column's key.
			var source = operation == BulkMoneyOperation.CopyColumn ? copyFrom?.Id : null;
			var sourceKey = source is null ? null : (BulkEditColumnKey?)grid.KeyOf(source.Value);
			if (operation == BulkMoneyOperation.CopyColumn && sourceKey is null)
			{
				return new ChangePlan([], [], 0, 0);
			}

			// A missing rounding or direction falls back to None or Nearest. The MRP choice
			// becomes either HoldAtMrp or LeaveUnchanged.
			money = new BulkMoneyRequest(
				operation,
				operand,
				sourceKey,
				(BulkPriceRounding)(rounding?.Id ?? (int)BulkPriceRounding.None),
				(RoundOffDirection)(direction?.Id ?? (int)RoundOffDirection.Nearest),
				holdAtMrp ? MrpOverflow.HoldAtMrp : MrpOverflow.LeaveUnchanged);
		}

		BulkTextRequest? text = null;
		if (kind == BulkEditChangeKind.Text && TextOperationId is { } textId)
		{
			// Only FindAndReplace passes findText as the first value. Every other operation passes
			// replaceText in both text positions.
			text = new BulkTextRequest(
				textId,
				textId == BulkTextOperation.FindAndReplace ? findText : replaceText,
				replaceText,
				wholeWord,
				matchCase);
		}

		// One set is shared by every NewBarcode call in this plan and starts empty on each plan.
		var chosenBarcodes = new HashSet<string>(StringComparer.Ordinal);
		foreach (var (row, spec) in targets)
		{
			var loaded = grid.ValueOfCell(row, spec);
			BulkEditValue? value = null;
			string? reason = null;
			switch (kind)
			{
				case BulkEditChangeKind.Money:
					if (money is not null)
					{
						// A result that is skipped, left unchanged or has no value gives no edit.
						// A held result is counted only when it also produces a value.
						var worked = grid.WorkOutMoney(row, spec, money);
						if (!worked.Skipped && !worked.LeftUnchanged && worked.Value is { } price)
						{
							value = BulkEditValue.OfMoney(price);
							if (worked.HeldAtMrp)
							{
								held++;
								reason = grid.Localiser.Text(BulkEditGridStringKeys.ChangePreviewHeld);
							}
						}
					}

					break;
				case BulkEditChangeKind.Text:
					if (text is { Operation: BulkTextOperation.AssignBarcodes })
					{
						// A filled barcode stays as it is; an empty one takes the next free barcode.
						value = string.IsNullOrWhiteSpace(loaded?.Text)
							? grid.NewBarcode(chosenBarcodes) is { } barcode ? BulkEditValue.OfText(barcode) : null
							: null;
					}
					else if (text is not null)
					{
						var edited = BulkEditOperations.ApplyText(loaded?.Text, text);
						value = edited is null ? null : BulkEditValue.OfText(edited);
					}

					break;
				case BulkEditChangeKind.Choice:
					if (selectedChoice?.Value is { } picked)
					{
						// Every target gets the same picked value.
						value = picked;
					}

					break;
				case BulkEditChangeKind.Flag:
					// Every target gets the same flag. Cells that already hold it are dropped by
					// the check below.
					value = BulkEditValue.OfFlag(flagOn);
					break;
				case BulkEditChangeKind.Quantity:
					// The typed text is parsed per cell by the host. A null result means that cell
					// gets no edit.
					value = grid.ParseTyped(row, spec, valueText);
					break;
			}

			// Only a real change is saved.
			if (value is not null && (loaded is null || !grid.SameValue(loaded, value)))
			{
				// The last three arguments are always null, null and false for a change made from
				// this ribbon.
				edits.Add(new BulkEditCellEdit(row, spec, value, null, null, false));
				changed++;
				// All changes are counted, but only the first PreviewRows of them get a preview
				// row.
				if (preview.Count < PreviewRows)
				{
					preview.Add(new BulkEditChangePreviewRow(
						grid.NameOf(row),
						grid.LoadedText(row, spec),
						grid.PreviewText(row, spec, value),
						reason));
				}
			}
		}

		return new ChangePlan(edits, preview, changed, held);
	}

	private void Present(ChangePlan plan)
	{
		// Replaces the whole planned state at once, so the counts, the edits and the preview
		// always come from the same plan.
		plannedEdits = plan.Edits;
		changeCount = plan.Changed;
		heldCount = plan.Held;
		// Apply is enabled only when at least one cell would actually change.
		canApply = plan.Changed > 0;
		Preview.Clear();
		foreach (var row in plan.Preview)
		{
			Preview.Add(row);
		}

		// With 9 changes and 6 preview rows, more is 3 and PreviewMore gets its plural text. With
		// 6 or fewer changes it stays empty.
		var more = plan.Changed - plan.Preview.Count;
		PreviewMore = more > 0
			? grid.Localiser.Plural(BulkEditGridStringKeys.ChangePreviewMore, more,
				new Dictionary<string, string> { ["count"] = grid.Formatter.Count(more) })
			: string.Empty;
		// The title counts all target cells, not the cells that would change.
		title = grid.Localiser.Plural(BulkEditGridStringKeys.ChangeTitle, targets.Count, new Dictionary<string, string>
		{
			["count"] = grid.Formatter.Count(targets.Count),
			["column"] = columnTitle
		});
		intro = grid.Localiser.Text(BulkEditGridStringKeys.ChangeIntro, new Dictionary<string, string>
		{
			["rows"] = grid.Formatter.Count(selectedRows),
			["column"] = columnTitle,
			["cells"] = grid.Formatter.Count(targets.Count)
		});
		// When any price was held at MRP, the held-count text is used in place of the plural
		// summary.
		summary = heldCount > 0
			? grid.Localiser.Text(BulkEditGridStringKeys.ChangeSummaryHeld, new Dictionary<string, string>
			{
				["count"] = grid.Formatter.Count(changeCount),
				["held"] = grid.Formatter.Count(heldCount)
			})
			: grid.Localiser.Plural(BulkEditGridStringKeys.ChangeSummary, changeCount,
				new Dictionary<string, string> { ["count"] = grid.Formatter.Count(changeCount) });
		applyText = grid.Localiser.Plural(BulkEditGridStringKeys.ChangeApply, changeCount,
			new Dictionary<string, string> { ["count"] = grid.Formatter.Count(changeCount) });
		// Each presented property is raised separately, so bindings refresh after every plan.
		Raise(nameof(this.Preview));
		Raise(nameof(PreviewIsEmpty));
		Raise(nameof(this.PreviewMore));
		Raise(nameof(this.Title));
		Raise(nameof(this.Intro));
		Raise(nameof(this.Summary));
		Raise(nameof(this.ApplyText));
		Raise(nameof(this.CanApply));
		Raise(nameof(this.ChangeCount));
		Raise(nameof(this.HeldCount));
	}

	private sealed record ChangePlan(
		List<BulkEditCellEdit> Edits,
		List<BulkEditChangePreviewRow> Preview,
		int Changed,
		int Held);

	/// <summary>
	/// A number the user may have typed with a comma or a percentage sign. Anything that
	/// still is not a number is nothing at all.
	/// </summary>
	private static bool TryNumber(string text, out decimal value)
	{
		// Commas and percent signs are removed before parsing. For example, " 1,250% " becomes
		// "1250", which parses as 1250, while "" and "abc" fail.
		var cleaned = (text ?? string.Empty).Replace(",", string.Empty, StringComparison.Ordinal)
			.Replace("%", string.Empty, StringComparison.Ordinal).Trim();
		// Parsing uses the invariant culture, so only a dot is read as the decimal separator.
		return decimal.TryParse(cleaned, NumberStyles.Number, CultureInfo.InvariantCulture, out value) && cleaned.Length > 0;
	}

	private bool Set<T>(
		ref T field,
		T value,
		[CallerMemberName] string? name = null)
	{
		// An equal value returns false, with no event and no recompute. Callers use this to skip
		// raising their dependent flags.
		if (EqualityComparer<T>.Default.Equals(field, value))
		{
			return false;
		}

		// Stores the value, raises the caller's property name, then recomputes the plan against
		// the new setting.
		field = value;
		Raise(name);
		Recompute();
		return true;
	}

	private void RaiseAll()
	{
		Raise(nameof(this.IsOpen));
		Raise(nameof(this.Kind));
		Raise(nameof(this.IsMoney));
		Raise(nameof(this.IsText));
		Raise(nameof(this.IsChoice));
		Raise(nameof(this.IsFlag));
		Raise(nameof(this.IsQuantity));
		Raise(nameof(this.ShowsOperand));
		Raise(nameof(this.ShowsCopySource));
		Raise(nameof(this.ShowsMrpChoice));
		Raise(nameof(this.ShowsFind));
		Raise(nameof(this.ShowsText));
		// An empty property name asks bindings to refresh every property, including the word lists
		// and TextOperations.
		Raise(string.Empty);
	}

	private void Raise([CallerMemberName] string? name = null)
	{
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
	}

	private static GridChangeHost AdaptGrid(BulkEditGridViewModel grid)
	{
		// The chained constructor call cannot check its argument first, so the null check happens
		// here before wrapping.
		ArgumentNullException.ThrowIfNull(grid);
		return new GridChangeHost(grid);
	}

	/// <summary>
	/// The owner's grid as a change host.
	/// </summary>
	private sealed class GridChangeHost : IChangeSelectedHost
	{
		private readonly BulkEditGridViewModel owner;

		public GridChangeHost(BulkEditGridViewModel owner)
		{
			this.owner = owner;
		}

		public ILocaliser Localiser => owner.Localiser;
		public IValueFormatter Formatter => owner.Formatter;
		/// <summary>
		/// More than this many target cells makes Recompute plan on a worker.
		/// </summary>
		public int AsyncThreshold => 2000;

		public bool TryTargets(out List<(int Row, int Spec)> found, out int rowsSelected)
			=> owner.TargetsOfSelection(out found, out rowsSelected);

		public ChangeColumnFacts Describe(int spec)
		{
			var column = owner.Specs[spec];
			// Quantity and Percent columns are both edited as quantities. Any value kind not
			// listed here falls to Choice.
			var kind = column.Kind switch
			{
				BulkEditValueKind.Money => BulkEditChangeKind.Money,
				BulkEditValueKind.Text => BulkEditChangeKind.Text,
				BulkEditValueKind.Flag => BulkEditChangeKind.Flag,
				BulkEditValueKind.Quantity or BulkEditValueKind.Percent => BulkEditChangeKind.Quantity,
				_ => BulkEditChangeKind.Choice
			};

			// These overrides run after the kind mapping and win over it: codes and barcodes are
			// always edited as text, and stock quantity always as a quantity.
			if (column.Key.Column is BulkEditColumn.Sku or BulkEditColumn.Barcode)
			{
				kind = BulkEditChangeKind.Text;
			}

			if (column.Key.Column == BulkEditColumn.OnHand)
			{
				kind = BulkEditChangeKind.Quantity;
			}

			var title = owner.ColumnTitle(column);
			var isBarcode = column.Key.Column == BulkEditColumn.Barcode;
			// Only sale price, MRP and group price columns offer the hold-at-MRP choice.
			var holdsToMrp = column.Key.Column is BulkEditColumn.SalePrice or BulkEditColumn.Mrp or BulkEditColumn.GroupPrice;
			return new ChangeColumnFacts(title, kind, isBarcode, holdsToMrp);
		}

		public IReadOnlyList<BulkEditChangeOption> MoneySources(int excludingSpec)
		{
			var sources = new List<BulkEditChangeOption>();
			// Each option's Id is the column's index in Specs, which is the same number Plan later
			// passes to KeyOf.
			for (int column = 0; column < owner.Specs.Count; column++)
			{
				var spec = owner.Specs[column];
				if (spec.Kind == BulkEditValueKind.Money && column != excludingSpec)
				{
					sources.Add(new BulkEditChangeOption(column, owner.ColumnTitle(spec)));
				}
			}

			return sources;
		}

		public BulkEditColumnKey KeyOf(int spec) => owner.Specs[spec].Key;

		public IEnumerable<BulkEditChoiceItem> ChoicesFor(int spec) => owner.ChoiceItemsFor(owner.Specs[spec]);

		public BulkEditValue ValueOfCell(int row, int spec) => owner.ValueOfCell(row, spec);

		/// <summary>
		/// The money result is worked out from the row, its effective values, the target column's
		/// key, the request, the set's lookups and the currency.
		/// </summary>
		public BulkMoneyResult WorkOutMoney(int row, int spec, BulkMoneyRequest request)
			=> BulkEditOperations.ApplyMoney(owner.RowAt(row), owner.EffectiveOf(row),
				owner.Specs[spec].Key, request, owner.Set.Lookups, owner.Currency);

		/// <summary>
		/// The host keeps only the parsed value. A failed parse gives no edit for that cell.
		/// </summary>
		public BulkEditValue? ParseTyped(int row, int spec, string text) => owner.ParseEdit(row, spec, text).Value;

		public string? NewBarcode(HashSet<string> chosen) => owner.NewBarcode(chosen);

		public bool SameValue(BulkEditValue left, BulkEditValue right) => BulkEditGridViewModel.SameValue(left, right);

		public string NameOf(int row) => owner.NameOf(row);

		public string LoadedText(int row, int spec) => owner.LoadedText(row, spec);

		public string PreviewText(int row, int spec, BulkEditValue value) => owner.PreviewText(row, spec, value);

		public void ApplyChange(List<BulkEditCellEdit> edits)
			=> owner.ApplyEdits(edits, new BulkEditEditOutcome(), false, true);

		/// <summary>
		/// The toast also gets a new outcome and reports the change count captured before the
		/// ribbon closed.
		/// </summary>
		public void ToastChange(int count) => owner.ToastChange(count, new BulkEditEditOutcome());
	}
}
