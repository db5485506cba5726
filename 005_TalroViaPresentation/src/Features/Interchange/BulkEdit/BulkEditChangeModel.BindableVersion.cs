using System.Collections.ObjectModel;
using System.Globalization;
using Avalonia.Controls;

namespace TalroVia.Presentation.Features.Interchange.BulkEdit;

/// <summary>
/// What one field-change panel of the dialog shows and gathers. Built once per
/// <see cref="BulkEditField"/>, then read by the dialog's tabs. Carries no domain types,
/// per the layer rules.
/// </summary>
public partial class BulkEditChangeModel : BindableBase
{
  private static readonly IReadOnlyList<BulkEditChangeOption> onOff =
  [
    new("on", "ChangeOn"),
    new("off", "ChangeOff"),
  ];

  private static readonly IReadOnlyList<BulkEditChangeOption> mrpChoices =
  [
    new("hold", "ChangeMrpHeading"),
    new("set-hold", "SetMrpHold"),
    new("leave", "SetMrpLeave"),
  ];

  private static readonly IReadOnlyList<BulkEditChangeOption> moneyOperationChoices =
  [
    new("set", "ChangeSet"),
    new("raise", "ChangeRaiseBy"),
    new("reduce", "ChangeReduceBy"),
  ];

  private static readonly IReadOnlyList<BulkEditChangeOption> roundingChoices =
  [
    new("2", "Change2dp"),
    new("1", "Change1dp"),
    new("0", "Change0dp"),
    new("50", "Change50p"),
    new("10", "Change10p"),
    new("100", "Change100p"),
    new("100above", "Change100above"),
  ];

  private static readonly IReadOnlyList<BulkEditChangeOption> directionChoices =
  [
    new("nearest", "DirNearest"),
    new("up", "DirUp"),
    new("down", "DirDown"),
  ];

  private static readonly IReadOnlyList<BulkEditChangeOption> textOperationChoices =
  [
    new("set", "TextSet"),
    new("add", "TextAdd"),
    new("after", "TextInsertAfter"),
    new("before", "TextInsertBefore"),
    new("find", "TextFindReplace"),
  ];

  private string _applyText;
  private string _intro = string.Empty;
  private string _enterKey = string.Empty;
  private bool _isMoney;
  private IReadOnlyList<BulkEditChangeOption> _copySources = [];
  private IReadOnlyList<BulkEditChangeOption> _moneyOperations = [];
  private IReadOnlyList<BulkEditChangeOption> _roundings = [];
  private IReadOnlyList<BulkEditChangeOption> _directions = [];
  private IReadOnlyList<BulkEditChangeOption> _textOperations = [];
  private BulkEditChangeOption _moneyOperation;
  private string _operandText = string.Empty;
  private BulkEditChangeOption _copyFrom;
  private BulkEditChangeOption _rounding;
  private BulkEditChangeOption _direction;
  private bool _showsMrpChoice;
  private bool _holdAtMrp;
  private bool _leaveAtMrp;
  private bool _isText;
  private BulkEditChangeOption _textOperation;
  private bool _showsFind;
  private string _findText = string.Empty;
  private string _replaceText = string.Empty;
  private bool _wholeWord;
  private bool _matchCase;
  private bool _isChoice;
  private BulkEditChoiceItem _selectedChoice;
  private bool _isFlag;
  private IReadOnlyList<BulkEditChangeOption> _flagChoices = [];
  private BulkEditChangeOption _flagChoice;
  private bool _isQuantity;
  private string _valueText = string.Empty;
  private ObservableCollection<BulkEditChangePreviewRow> _preview = [];

  public BulkEditChangeModel(BulkEditField field, IReadOnlyDictionary<string, string> texts)
  {
    Field = field;
    Guide = new BulkEditGuide(field, texts);

    // Sales orders holds its answer at the time of sale; a return refunds at completion instead.
    if (field.Kind == BulkEditKind.HoldPrice &&
        field.Label.Contains("Return", StringComparison.OrdinalIgnoreCase))
      StandardHolds =
      [
        new BulkEditChangeOption("hold", "ChangeOn"),
        new BulkEditChangeOption("leave", "ChangeOff"),
      ];

    switch (field.Kind)
    {
      case BulkEditKind.Money:
        IsMoney = true;
        _moneyOperations = moneyOperationChoices;
        _moneyOperation = moneyOperationChoices[0];
        _roundings = roundingChoices;
        _rounding = roundingChoices[0];
        _directions = directionChoices;
        _direction = directionChoices[0];
        // The MRP choice is offered only when the field's last choice is something other than
        // "set-hold". A field with no choices never offers it.
        _showsMrpChoice = field.Choices is [.., var last] && last.Value != "set-hold";
        // BuildCopySources passes no texts, so every source title here starts out empty. There is
        // always at least "leg-self" for document price labels. A label that names no document
        // leg gets no source, and the copy source then starts out empty.
        _copySources = BuildCopySources(field);
        _copyFrom = _copySources.FirstOrDefault()!;
        Intro = SetIntro(texts["what_to_do"], MoneyOperation.Title, BulkEditStrings.Lower(Field.Label),
          string.Empty);
        EnterKey = texts["value"];
        break;

      case BulkEditKind.Text:
        IsText = true;
        _textOperations = textOperationChoices;
        _textOperation = textOperationChoices[0];
        Intro = SetIntro(texts["what_to_do"], TextOperation.Title, BulkEditStrings.Lower(Field.Label),
          string.Empty);
        EnterKey = texts["text"];
        break;

      case BulkEditKind.Choice:
        IsChoice = true;
        // The field must supply at least one choice, because the first one becomes the starting
        // selection.
        Choices = [.. field.Choices!];
        _selectedChoice = Choices[0];
        Intro = SetIntro(texts["what_to_do"], BulkEditStrings.Lower(Field.Label), SelectedChoice.Title,
          string.Empty);
        break;

      case BulkEditKind.Flag:
        IsFlag = true;
        _flagChoices = onOff;
        _flagChoice = onOff[0];
        Intro = SetIntro(texts["what_to_do"], FlagChoice.Title, BulkEditStrings.Lower(Field.Label),
          string.Empty);
        break;

      case BulkEditKind.HoldPrice:
        Intro = SetIntro(texts["what_to_do"], texts["hold_the"], BulkEditStrings.Lower(Field.Label),
          texts["hold_at_the"]);
        EnterKey = texts["tax_method"];
        break;

      case BulkEditKind.Quantity:
        IsQuantity = true;
        Intro = SetIntro(texts["what_to_do"], BulkEditStrings.Lower(Field.Label),
          BulkEditStrings.Lower(texts["set_to"]), string.Empty);
        EnterKey = texts["value"];
        break;

      case BulkEditKind.Text1:
        Intro = SetIntro(texts["what_to_do"], BulkEditStrings.Lower(Field.Label),
          BulkEditStrings.Lower(texts["change_to"]), string.Empty);
        EnterKey = texts["text"];
        break;
    }

    // Every kind is set up before the first sentence is built, because SetApplyText reads the
    // chosen options.
    _applyText = SetApplyText(string.Empty);
  }

  /// <summary>What this panel edits. Used to find the panels that depend on one another.</summary>
  public BulkEditField Field { get; }

  /// <summary>The title and help text shown above the field.</summary>
  public BulkEditGuide Guide { get; }

  /// <summary>The input-key letters that open this panel, used by the tab badges.</summary>
  public string InputKeys => Guide.InputKeys;

  /// <summary>The long form of <see cref="InputKeys"/>, kept for screen-reader announcements.</summary>
  public string InputKeysLong => Guide.InputKeysLong;

  /// <summary>The tool-tip naming the zone the cursor drives while this panel is open.</summary>
  public string Zone => Guide.Zone;

  /// <summary>What one chosen action will do to the list, including its effect on the other fields.</summary>
  public string ApplyText
  {
    get => _applyText;
    private set => SetProperty(ref _applyText, value);
  }

  /// <summary>What the field is, shown before the first change is made.</summary>
  public string Intro
  {
    get => _intro;
    private set => SetProperty(ref _intro, value);
  }

  /// <summary>Tells the keyboard user what Enter does right now.</summary>
  public string EnterKey
  {
    get => _enterKey;
    private set => SetProperty(ref _enterKey, value);
  }

  public bool IsMoney
  {
    get => _isMoney;
    private set => SetProperty(ref _isMoney, value);
  }

  public IReadOnlyList<BulkEditChangeOption> MoneyOperations => _moneyOperations;

  public BulkEditChangeOption MoneyOperation
  {
    get => _moneyOperation;
    set
    {
      // A null selection, as a list control may send while it rebuilds, leaves the rest of the
      // panel untouched.
      if (!SetProperty(ref _moneyOperation, value) || value is null)
        return;
      OnPropertyChanged(nameof(ShowsOperand));
      RefreshApplyText();
    }
  }

  /// <summary>The number the chosen operation uses, for Raise and Reduce; blank for Set.</summary>
  public string OperandText
  {
    get => _operandText;
    set
    {
      if (!SetProperty(ref _operandText, value))
        return;
      RefreshApplyText();
    }
  }

  /// <summary>Whether the operand box is offered.</summary>
  public bool ShowsOperand => CopySources.Count > 1 || MoneyOperation.Value != "set";

  public bool ShowsCopySource => CopySources.Count > 1;

  /// <summary>The fields the Copy operation can copy from — the selection's own price plus every other price leg of the same document.</summary>
  public ObservableCollection<BulkEditChangeOption> CopySources { get; } = [];

  public BulkEditChangeOption CopyFrom
  {
    get => _copyFrom;
    set
    {
      if (!SetProperty(ref _copyFrom, value) || value is null)
        return;
      RefreshCopySource();
      RefreshApplyText();
    }
  }

  public BulkEditChangeOption Rounding
  {
    get => _rounding;
    set
    {
      if (!SetProperty(ref _rounding, value) || value is null)
        return;
      RefreshApplyText();
    }
  }

  public BulkEditChangeOption Direction
  {
    get => _direction;
    set
    {
      if (!SetProperty(ref _direction, value) || value is null)
        return;
      RefreshApplyText();
    }
  }

  public IReadOnlyList<BulkEditChangeOption> Roundings => _roundings;

  public IReadOnlyList<BulkEditChangeOption> Directions => _directions;

  /// <summary>False for a quick change — a fast list with no add-ons — which has no MRP choice at all.</summary>
  public bool ShowsMrpChoice
  {
    get => _showsMrpChoice;
    private set
    {
      if (!SetProperty(ref _showsMrpChoice, value))
        return;
      OnPropertyChanged(nameof(ShowsMrpChoiceHidden));
      RefreshApplyText();
    }
  }

  /// <summary>The negation of <see cref="ShowsMrpChoice"/>, for XAML bindings.</summary>
  public bool ShowsMrpChoiceHidden => !ShowsMrpChoice;

  public bool HoldAtMrp
  {
    get => _holdAtMrp;
    set
    {
      if (!SetProperty(ref _holdAtMrp, value))
        return;
      RefreshApplyText();
    }
  }

  public bool LeaveAtMrp
  {
    get => _leaveAtMrp;
    set
    {
      if (!SetProperty(ref _leaveAtMrp, value))
        return;
      RefreshApplyText();
    }
  }

  /// <summary>Sales orders' hold choice — at the time of sale, or not. Null when the field has no hold price to set.</summary>
  public IReadOnlyList<BulkEditChangeOption>? StandardHolds { get; }

  public bool IsText
  {
    get => _isText;
    private set => SetProperty(ref _isText, value);
  }

  public IReadOnlyList<BulkEditChangeOption> TextOperations => _textOperations;

  public BulkEditChangeOption TextOperation
  {
    get => _textOperation;
    set
    {
      if (!SetProperty(ref _textOperation, value) || value is null)
        return;
      // Find and replace shows the Find box and hides the plain text note, so the two flags flip
      // together.
      ShowsFind = value.Value == "find";
      OnPropertyChanged(nameof(ShowsText));
      RefreshApplyText();
    }
  }

  /// <summary>The Find box, offered only for the Find and replace text operation.</summary>
  public bool ShowsFind
  {
    get => _showsFind;
    private set => SetProperty(ref _showsFind, value);
  }

  public string FindText
  {
    get => _findText;
    set
    {
      if (!SetProperty(ref _findText, value))
        return;
      RefreshApplyText();
    }
  }

  /// <summary>The negation of <see cref="ShowsFind"/>, so a panel can offer an empty-means-remove note instead.</summary>
  public bool ShowsText => !ShowsFind;

  public string ReplaceText
  {
    get => _replaceText;
    set
    {
      if (!SetProperty(ref _replaceText, value))
        return;
      RefreshApplyText();
    }
  }

  /// <summary>Whether Find matches whole words only — so "ea" stays inside "weak" and does not match. Off by default: a cashier usually wants every match replaced.</summary>
  public bool WholeWord
  {
    get => _wholeWord;
    set
    {
      if (!SetProperty(ref _wholeWord, value))
        return;
      RefreshApplyText();
    }
  }

  /// <summary>Whether Find is sensitive to capital letters, so "milk" and "Milk" are different words. Off by default.</summary>
  public bool MatchCase
  {
    get => _matchCase;
    set
    {
      if (!SetProperty(ref _matchCase, value))
        return;
      RefreshApplyText();
    }
  }

  public bool IsChoice
  {
    get => _isChoice;
    private set => SetProperty(ref _isChoice, value);
  }

  public ObservableCollection<BulkEditChoiceItem> Choices { get; } = [];

  public BulkEditChoiceItem SelectedChoice
  {
    get => _selectedChoice;
    set
    {
      if (!SetProperty(ref _selectedChoice, value) || value is null)
        return;
      RefreshApplyText();
    }
  }

  public bool IsFlag
  {
    get => _isFlag;
    private set => SetProperty(ref _isFlag, value);
  }

  public IReadOnlyList<BulkEditChangeOption> FlagChoices => _flagChoices;

  public BulkEditChangeOption FlagChoice
  {
    get => _flagChoice;
    set
    {
      if (!SetProperty(ref _flagChoice, value) || value is null)
        return;
      RefreshApplyText();
    }
  }

  public bool IsQuantity
  {
    get => _isQuantity;
    private set => SetProperty(ref _isQuantity, value);
  }

  public string ValueText
  {
    get => _valueText;
    set
    {
      if (!SetProperty(ref _valueText, value))
        return;
      RefreshApplyText();
    }
  }

  /// <summary>The example rows shown under the panel.</summary>
  public ObservableCollection<BulkEditChangePreviewRow> Preview
  {
    get => _preview;
    private set => SetProperty(ref _preview, value);
  }

  /// <summary>Whether the entered change can be saved.</summary>
  public bool IsUsable => Field.Kind switch
  {
    BulkEditKind.Text => TextOperation.Value == "set" || !string.IsNullOrWhiteSpace(ValueText),
    BulkEditKind.Text1 => !string.IsNullOrWhiteSpace(ValueText),
    BulkEditKind.Quantity =>
      int.TryParse(ValueText, NumberStyles.None, CultureInfo.InvariantCulture, out var quantity) &&
      quantity != -1,
    _ => true,
  };

  /// <summary>What to type in the save box to apply this change.</summary>
  public string ApplyValue => Field.Kind switch
  {
    BulkEditKind.Money => BuildMoneyValue(),
    BulkEditKind.Text => BuildTextValue(),
    BulkEditKind.Choice => SelectedChoice.Value,
    BulkEditKind.Flag => FlagChoice.Value,
    BulkEditKind.HoldPrice => HoldAtMrp ? "hold" : "leave",
    BulkEditKind.Quantity => ValueText.Trim(),
    BulkEditKind.Text1 => ValueText.Trim(),
    _ => string.Empty,
  };

  /// <summary>How a preview length is measured.</summary>
  public static Func<string, int> TextLength { get; set; } = text => text.Length;

  /// <summary>Whether the save box can hold this value. Set at startup by the edit dialog.</summary>
  public static Func<string, bool> FitsTextLimit { get; set; } = _ => true;

  /// <summary>
  /// The form <see cref="ApplyValue"/> has to take before it is typed into the save box.
  /// Set at startup by the edit dialog.
  /// </summary>
  public static Func<string, string> HandleForBox { get; set; } = value => value;

  public static BulkEditChangeModel ForField(BulkEditField field, IReadOnlyDictionary<string, string> texts)
  {
    var model = new BulkEditChangeModel(field, texts);
    // Only money panels re-check the copy source when the source list changes. No other kind has
    // one.
    if (field.Kind == BulkEditKind.Money)
      model.CopySources.CollectionChanged += (_, _) => model.RefreshCopySource();
    return model;
  }

  /// <summary>The Copy sources this document offers — nothing when there is no other price to copy from, which leaves the choice off the panel.</summary>
  public static IReadOnlyList<BulkEditChangeOption> OptionsForDocument(
    BulkEditField field, IReadOnlyDictionary<string, string> texts, PriceCopyLegs legs) =>
    legs.HasOtherLegs ? priceSources(field, stringTexts(texts), legs) : [];

  /// <summary>True only when the selection's prices are identical *and* the document has no other price to copy from — i.e. the edit has nothing to choose and can skip straight to review.</summary>
  public static bool HasNothingToTake(bool allFieldsMatch, PriceCopyLegs legs) =>
    allFieldsMatch && !legs.HasOtherLegs;

  /// <summary>One row per price leg the Copy operation can copy from. Independent of the model instance so the dialog can build the list before creating the model.</summary>
  public static IReadOnlyList<BulkEditChangeOption> PriceSources(
    BulkEditField field, IReadOnlyDictionary<string, string> texts, PriceCopyLegs legs) =>
    priceSources(field, stringTexts(texts), legs);

  /// <summary>The money operations offered for an online or POS price field, or null for any other field.</summary>
  public static IReadOnlyList<BulkEditChangeOption>? OperationChoicesFor(BulkEditField field)
  {
    if (field.Kind != BulkEditKind.Money)
      return null;
    // Labels are matched by substring with no regard to case, so any label containing these words
    // qualifies.
    return field.Label.Contains("Online price", StringComparison.OrdinalIgnoreCase) ||
           field.Label.Contains("POS price", StringComparison.OrdinalIgnoreCase)
      ? moneyOperationChoices
      : null;
  }

  /// <summary>Switches the operation and the MRP choice as the Copy source changes underneath the panel.</summary>
  private void RefreshCopySource()
  {
    if (Field.Kind != BulkEditKind.Money)
      return;
    // Any source other than "leg-self" counts as copying from another leg. Each property set below
    // raises its own change notifications and refreshes the sentence.
    var copying = CopyFrom is { Value: not "leg-self" };
    MoneyOperation = copying ? moneyOperationChoices[2] : moneyOperationChoices[0];
    ShowsMrpChoice = !copying;
    OnPropertyChanged(nameof(ShowsCopySource));
    OnPropertyChanged(nameof(ShowsOperand));
  }

  /// <summary>What the panel does right now, worded from the choices themselves.</summary>
  private string SetApplyText(string quantityFallback)
  {
    switch (Field.Kind)
    {
      case BulkEditKind.Money:
      {
        // Here copying means the Copy source is another leg, not the selection's own price, the
        // same test RefreshCopySource and BuildMoneyValue use.
        var copying = CopyFrom is { Value: not "leg-self" };
        var target = copying
          ? string.Format(CultureInfo.CurrentCulture, Texts.Get("ApplyCopyPrice"), moneyOperationChoices[2].Title)
          : MoneyOperation.Title;
        ShowsMrpChoice = !copying;
        var effect = copying || MoneyOperation.Value == "set"
          ? MrpClause()
          : string.Format(CultureInfo.CurrentCulture, Texts.Get("ApplyMrpOnlyOnASet"), ChosenMrp());
        return string.Format(CultureInfo.CurrentCulture, Texts.Get("ApplyMoney"),
          target, Rounding.Title.ToLowerInvariant(), OperationWord(), OperandOrPlaceholder(), effect);
      }
      case BulkEditKind.Text:
        var remove = TextOperation.Value == "set" && ValueText.Length == 0;
        return string.Format(CultureInfo.CurrentCulture,
          remove ? Texts.Get("ApplyTextRemove") : Texts.Get("ApplyText"),
          TextOperation.Title, FindText, ReplaceText, ValueText);
      case BulkEditKind.Choice:
        return string.Format(CultureInfo.CurrentCulture, Texts.Get("ApplyChoice"),
          Field.Label.ToLowerInvariant(), SelectedChoice.Title);
      case BulkEditKind.Flag:
        return string.Format(CultureInfo.CurrentCulture, Texts.Get("ApplyFlag"),
          FlagChoice.Title, Field.Label.ToLowerInvariant());
      case BulkEditKind.HoldPrice:
        return string.Format(CultureInfo.CurrentCulture,
          HoldAtMrp ? Texts.Get("ApplyHold") : Texts.Get("ApplyHoldLeave"));
      case BulkEditKind.Quantity:
        var value = ValueText.Trim();
        return string.Format(CultureInfo.CurrentCulture,
          value.Length == 0 ? quantityFallback : Texts.Get("ApplyQuantity"),
          Field.Label.ToLowerInvariant(), value);
      case BulkEditKind.Text1:
        return string.Format(CultureInfo.CurrentCulture, Texts.Get("ApplyFlag"),
          Texts.Get("ChangeSet"), Field.Label);
      default:
        return Texts.Get("ApplyNone");
    }
  }

  /// <summary>What the panel will do, recomputed after each change, together with the preview rows.</summary>
  private void RefreshApplyText()
  {
    switch (Field.Kind)
    {
      case BulkEditKind.Money:
      {
        ApplyText = SetApplyText(string.Empty);
        // Without example rows there is nothing to recompute beyond the sentence.
        if (_preview.Count == 0)
          return;
        // The operand is prefixed with '+' for Raise and '-' for Reduce, so the preview applies
        // the same signed change the saved value will. For Set, ValueText is used as it is.
        var normalised = BasketAdjustment.Normalise(ValueText);
        if (BasketAdjustment.TryParse(OperandText) is { } operand)
        {
          // Formatting the parsed operand rewrites what the user typed in one form before the sign
          // is added, falling back to its plain text.
          var canonical = BasketAdjustment.Format(operand) ?? operand.ToString();
          if (MoneyOperation.Value == "raise")
            normalised = BasketAdjustment.Normalise("+" + canonical);
          else if (MoneyOperation.Value == "reduce")
            normalised = BasketAdjustment.Normalise("-" + canonical);
        }
        // The preview keeps the old held value only when the same three conditions as the saved
        // value hold. Otherwise the Now column is blank for rows that have an old value.
        var hold = (CopyFrom is null || CopyFrom.Value == "leg-self") && ShowsMrpChoice && HoldAtMrp;
        foreach (var row in _preview)
        {
          // Rows without an old value show their current value. Rows with one show it only when it
          // is held.
          row.Now = row.OldValue is not null ? hold ? row.OldValue : string.Empty : row.Before;
          row.After = QuotePreview.Preview(row.OldValue, normalised, hold,
            Texts.Get("PreviewMrpKept"), Texts.Get("PreviewMrp"));
        }
        return;
      }
      default:
        ApplyText = SetApplyText(string.Empty);
        return;
    }
  }

  /// <summary>Describes what a Money change does to the held price too.</summary>
  private string MrpClause()
  {
    if (CopyFrom?.Value == "leg-self")
      return ShowsMrpChoice ? ChosenMrp() : string.Empty;

    return MoneyOperation.Value switch
    {
      "set" => ChosenMrp(),
      "raise" => Texts.Get("ApplyMrpFollowsBase"),
      _ => Texts.Get("ApplyMrpStaysPut"),
    };
  }

  private string ChosenMrp() =>
    HoldAtMrp ? Texts.Get("ApplyMrpHoldSet") : Texts.Get("ApplyMrpLeftAutomatic");

  private string BuildMoneyValue()
  {
    // Copying from another leg overrides the chosen operation. Its operand is still written, with
    // a '-' sign, followed by "copy-from" and the source id.
    var copying = CopyFrom is { Value: not "leg-self" };
    var operation = copying ? moneyOperationChoices[2] : MoneyOperation;
    var operand = operation.Value == "set"
      ? string.Empty
      : $" {(operation.Value == "raise" ? '+' : '-')}{OperandText.Trim()}";
    var source = copying ? $" copy-from {CopyFrom.Value}" : string.Empty;
    // The hold flag is sent only when the selection's own price is used and the MRP choice is on
    // screen.
    var hold = !copying && ShowsMrpChoice && HoldAtMrp ? " hold" : string.Empty;
    // Example: rounding "50", direction "up", Raise with operand "1.20" and hold on gives "50 up
    // +1.20 hold".
    return $"{Rounding.Value} {Direction.Value}{operand}{source}{hold}";
  }

  private string BuildTextValue()
  {
    var value = ValueText.Trim();
    // An empty Set is sent as "-", which clears the text. Values that are empty after trimming are
    // sent as the operation alone.
    if (TextOperation.Value == "set" && value.Length == 0)
      return "-";
    if (TextOperation.Value != "find")
      return $"{TextOperation.Value} {value}";
    // Flags come in the fixed order "w" then "c". Example: whole word plus match case with "milk"
    // gives "find-wc: milk".
    var flags = (WholeWord ? "w" : string.Empty) + (MatchCase ? "c" : string.Empty);
    return flags.Length == 0 ? $"find {value}" : $"find-{flags}: {value}";
  }

  private string TrimmedOperand() => OperandText.Trim();

  private static string OperationWord(string op) => op switch
  {
    "set" => Texts.Get("SetTheRoundedPrice").ToLowerInvariant(),
    "raise" => Texts.Get("RaiseWord").ToLowerInvariant(),
    _ => Texts.Get("ReduceWord").ToLowerInvariant(),
  };

  /// <summary>The operand word for the current operation, for the plainer sentences that need one word rather than the operation's own title.</summary>
  private string OperationWord() => OperationWord(MoneyOperation.Value);

  /// <summary>The operand the user typed, or a sample amount as an example while they have not typed one yet — so the sentence still shows the shape of what it will do.</summary>
  private string OperandOrPlaceholder() =>
    TrimmedOperand() is { Length: > 0 } op ? op : UiDecimal.AppendZeros("5.00");

  /// <summary>Fills the example rows from the products' current values, without saving anything.</summary>
  public void ShowPreview(
    IReadOnlyDictionary<string, string> products,
    IReadOnlyDictionary<string, string>? oldValues)
  {
    // Only money fields have example rows. Other kinds keep an empty preview.
    if (Field.Kind != BulkEditKind.Money)
      return;
    Preview = [.. products.Select(row => new BulkEditChangePreviewRow
    {
      Before = row.Value,
      OldValue = oldValues?.GetValueOrDefault(row.Key),
    })];
    RefreshApplyText();
  }

  private static IReadOnlyList<BulkEditChangeOption> BuildCopySources(BulkEditField field)
  {
    var texts = new Dictionary<string, string>(StringComparer.Ordinal);
    return priceSources(field, texts, PriceCopyLegs.None);
  }

  /// <summary>Builds one row per price leg the Copy operation can copy from. The ids are sent
  /// as a `copy-from` value.</summary>
  private static IReadOnlyList<BulkEditChangeOption> priceSources(
    BulkEditField field, IReadOnlyDictionary<string, string> texts, PriceCopyLegs legs)
  {
    var sources = new List<BulkEditChangeOption>();
    void Add(string id, string titleKey) =>
      sources.Add(new BulkEditChangeOption(id, texts.GetValueOrDefault(titleKey) ?? string.Empty));

    // The leg a field belongs to is judged from words in its label. Renaming a label changes which
    // sources it offers.
    var onAnOrder = field.Label.Contains("Normal", StringComparison.OrdinalIgnoreCase) ||
                    field.Label.Contains("Order price", StringComparison.OrdinalIgnoreCase) ||
                    field.Label.Contains("Sale price", StringComparison.OrdinalIgnoreCase);
    var onADocument = onAnOrder || field.Label.Contains("Refund price", StringComparison.OrdinalIgnoreCase);

    if (onADocument)
      Add("leg-self", "CopyThisPrice");
    // A Refund field offers the sale leg, and any other document field offers the refund leg.
    if (onADocument && legs.HasOtherLegs)
      Add(field.Label.Contains("Refund", StringComparison.OrdinalIgnoreCase) ? "leg-sale" : "leg-refund",
        field.Label.Contains("Refund", StringComparison.OrdinalIgnoreCase) ? "CopyFromSalePrice" : "CopyFromRefundPrice");
    // The field's own channel comes first, so it is the first entry after any document legs.
    if (legs.HasOtherLegs && (field.Label.Contains("Online price", StringComparison.OrdinalIgnoreCase) ||
        field.Label.Contains("exclusive-price", StringComparison.OrdinalIgnoreCase)))
    {
      Add("leg-online", "CopyFromOnline");
      Add("leg-pos", "CopyFromPos");
    }
    else if (legs.HasOtherLegs && (field.Label.Contains("POS price", StringComparison.OrdinalIgnoreCase) ||
             field.Label.Contains("inclusive-price", StringComparison.OrdinalIgnoreCase)))
    {
      Add("leg-pos", "CopyFromPos");
      Add("leg-online", "CopyFromOnline");
    }

    return sources;
  }

  private static IReadOnlyDictionary<string, string> stringTexts(IReadOnlyDictionary<string, string> texts) => texts;

  /// <summary>What the panel began with — restored when the user abandons it, or before the
  /// first change, so the sentence stops reporting a change that was never made.</summary>
  public BulkEditChangeModelBaseline SaveBaseline() => new(
    ApplyText,
    ValueText,
    OperandText,
    CopyFrom,
    RoundingTitle: Rounding?.Title,
    ReplaceText,
    FindText,
    TextOperation?.Value,
    MatchCase,
    WholeWord,
    HoldAtMrp,
    LeaveAtMrp: LeaveAtMrp);

  /// <summary>Puts the panel back to <paramref name="baseline"/>, clearing every box the user
  /// filled in and showing the sentence the panel began with.</summary>
  public void RestoreBaseline(BulkEditChangeModelBaseline baseline)
  {
    if (IsMoney)
    {
      ValueText = baseline.ValueText ?? string.Empty;
      OperandText = baseline.OperandText ?? string.Empty;
      CopyFrom = baseline.CopyFrom ?? _copySources.FirstOrDefault()!;
      // The operation always returns to Set, whatever the baseline held. The rounding is matched
      // by its localised title.
      MoneyOperation = moneyOperationChoices[0];
      Rounding = roundingChoices.FirstOrDefault(choice => choice.Title == baseline.RoundingTitle) ??
                 roundingChoices[0];
      Direction = directionChoices[0];
    }
    else if (IsText)
    {
      ValueText = baseline.ValueText ?? string.Empty;
      FindText = baseline.FindText ?? string.Empty;
      ReplaceText = baseline.ReplaceText ?? string.Empty;
      TextOperation = textOperationChoices.FirstOrDefault(choice => choice.Value == baseline.TextOperationValue) ??
                      textOperationChoices[0];
      MatchCase = baseline.MatchCase ?? false;
      WholeWord = baseline.WholeWord ?? false;
    }
    else
    {
      ValueText = baseline.ValueText ?? string.Empty;
      OperandText = baseline.OperandText ?? string.Empty;
      // This sentence is overwritten by SetApplyText at the end of the method.
      ApplyText = baseline.ApplyText ?? string.Empty;
      if (IsChoice)
        SelectedChoice = Choices.FirstOrDefault() ?? SelectedChoice;
    }
    HoldAtMrp = baseline.HoldAtMrp ?? false;
    LeaveAtMrp = baseline.LeaveAtMrp ?? false;

    // The sentence is rebuilt after every box is restored, so it reflects the restored state and
    // not an intermediate one.
    ApplyText = SetApplyText(string.Empty);
    RefreshApplyText();
  }
}

/// <summary>What a <see cref="BulkEditChangeModel"/> looks like just after it is built, before
/// the user has chosen anything.</summary>
public sealed record BulkEditChangeModelBaseline(
  string? ApplyText = null,
  string? ValueText = null,
  string? OperandText = null,
  BulkEditChangeOption? CopyFrom = null,
  string? RoundingTitle = null,
  string? ReplaceText = null,
  string? FindText = null,
  string? TextOperationValue = null,
  bool? MatchCase = null,
  bool? WholeWord = null,
  bool? HoldAtMrp = null,
  bool? LeaveAtMrp = null,
  string? IntroOfEnteredValue = null);

/// <summary>One choice on a change panel: a row in a dropdown, a radio, or a checkbox.</summary>
public sealed record BulkEditChangeOption(string Value, string LabelKey)
{
  /// <summary>The localised words for this choice.</summary>
  public string Title { get; set; } = BulkEditStrings.Text(LabelKey);
}

/// <summary>One entry of a choice list shown as a dropdown.</summary>
/// <param name="Value">What gets typed to select it, such as 2 or 50.</param>
/// <param name="LabelKey">The message key for its wording.</param>
public sealed record BulkEditChoiceItem(string Value, string LabelKey)
{
  /// <summary>The localised words for this choice.</summary>
  public string Title => BulkEditStrings.Text(LabelKey);
}
