/*
 * View models for the alerts setup page. A card groups alert rows under a localised heading and
 * can show which roles see them. Each alert row holds its current switch state, an optional
 * threshold field and links to the report it opens, and a separate row holds how many days alerts
 * stay in view. Rows report switch changes and field edits to the owning AlertsPageViewModel
 * through OnSwitched and Reevaluate. The page in turn drives them with PutOn, Discard, ResetNumber
 * and NotifyCount. Attach links each row to setting rows whose changed and highlighted state it
 * mirrors and whose highlight requests it forwards.
 */
using System.Windows.Input;
using TalroVia.Application.Alerts;
using TalroVia.Application.Input;
using TalroVia.Application.Settings;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Setup;

/// <summary>One summary card on the alerts page: its heading, the switched-on alerts it
/// holds and who sees them.</summary>
[EditionFeature(Feature.Alerts)]
public sealed class AlertCardViewModel : LocalisedViewModel
{
   private readonly ILocaliser localiser;
   /// <summary>
   /// Mutable so SetAudience can replace it; null or an empty list leaves SeenByText empty, which
   /// hides the seen-by line through HasSeenBy.
   /// </summary>
   private IReadOnlyList<string>? audience;

   internal AlertCardViewModel(ILocaliser localiser, AlertCardKind kind, IReadOnlyList<AlertRowViewModel> rows,
         bool showsTill, IReadOnlyList<string>? audience)
   {
      this.localiser = localiser;
      this.audience = audience;
      Kind = kind;
      Rows = rows;
      ShowsTill = showsTill;
      // Runs last because Resolve reads Kind and audience, so all fields must be set first; this
      // fills every text before the card is first shown.
      Resolve();
   }

   public string Title { get; private set; } = string.Empty;
   public string SeenByText { get; private set; } = string.Empty;
   public string TillLabel { get; private set; } = string.Empty;
   public string TillLater { get; private set; } = string.Empty;
   public string TillHint { get; private set; } = string.Empty;

   public AlertCardKind Kind { get; }
   public IReadOnlyList<AlertRowViewModel> Rows { get; }
   public bool ShowsTill { get; }
   public bool HasSeenBy => SeenByText.Length > 0;

   /// <summary>
   /// Replaces the role list and leaves it to the base Refresh to update the card afterwards.
   /// </summary>
   internal void SetAudience(IReadOnlyList<string>? names)
   {
      audience = names;
      Refresh();
   }

   protected override void Resolve()
   {
      // Any kind other than Stock, Money or Backup gets the counter heading.
      Title = localiser.Text(Kind switch
      {
         AlertCardKind.Stock => SetupAlertsStringKeys.CardStock,
         AlertCardKind.Money => SetupAlertsStringKeys.CardMoney,
         AlertCardKind.Backup => SetupAlertsStringKeys.CardBackup,
         _ => SetupAlertsStringKeys.CardCounter,
      });
      // The roles are joined with the localised separator and passed as the "roles" argument. For
      // example, ["Manager", "Cashier"] with a separator of ", " gives "Manager, Cashier".
      SeenByText = audience is { Count: > 0 } roles
            ? localiser.Text(SetupAlertsStringKeys.SeenBy, AlertsPageViewModel.Arguments("roles",
                  string.Join(localiser.Text(StaffRolesStringKeys.JoinSeparator), roles)))
            : string.Empty;
      TillLabel = localiser.Text(SetupAlertsStringKeys.TillLabel);
      TillLater = localiser.Text(SetupAlertsStringKeys.TillLater);
      TillHint = localiser.Text(SetupAlertsStringKeys.TillHint);
   }
}

/// <summary>One alert's row: its switch, its optional threshold, its severity, its current
/// count and the links to the report it opens.</summary>
[EditionFeature(Feature.Alerts)]
public sealed class AlertRowViewModel : LocalisedViewModel
{
   /// <summary>
   /// The owning page supplies services, the localiser, the navigator and the counts, and it
   /// decides every switch change.
   /// </summary>
   private readonly AlertsPageViewModel page;
   private readonly SetupPartCommand openCommand;
   private readonly SetupPartCommand alsoCommand;
   private readonly SetupPartCommand resetCommand;
   private readonly NavigationDestination openDestination;
   /// <summary>
   /// Both stay null until Attach; until then IsChanged and IsHighlighted read as false and Reset
   /// does nothing.
   /// </summary>
   private SettingRowViewModel? enabledRow;
   private SettingRowViewModel? numberRow;
   /// <summary>
   /// The switch state shown now, which can differ from SavedOn until the page saves or discards.
   /// </summary>
   private bool on;

   internal AlertRowViewModel(AlertsPageViewModel page, AlertKind kind, bool savedOn, long savedNumber)
   {
      this.page = page;
      Kind = kind;
      SavedOn = savedOn;
      on = savedOn;
      SavedNumber = savedNumber;
      // Only kinds with a Threshold get a number field; for the rest NumberField is null and
      // HasNumber is false.
      if (kind.Threshold is not null)
      {
         // Accepts whole numbers from 1 to AlertsPageViewModel.MaximumNumber, read with the
         // formatter's profile, and starts from the saved value written in invariant form.
         NumberField = new InputField(InputRules.WholeNumber(page.Services.Formatter.Profile, 1L,
               AlertsPageViewModel.MaximumNumber, false), page.Localiser, true, null)
         {
            Text = AlertsPageViewModel.Invariant(savedNumber),
         };
         // Every change to the field makes the page re-evaluate its overall state.
         NumberField.PropertyChanged += (_, _) => page.Reevaluate();
      }

      // Alerts that open sales go there directly; the others use the report route of their
      // definition's target.
      openDestination = kind.OpensSales ? NavigationDestination.Sales : ReportRoutes.DestinationOf(kind.Definition.Target);
      // With no navigator set on the page, the command does nothing.
      openCommand = new SetupPartCommand(() => page.Navigator?.NavigateTo(openDestination, kind.OpenTab, null), null);
      alsoCommand = new SetupPartCommand(() => page.Navigator?.NavigateTo(NavigationDestination.StockReorder, null, null), null);
      resetCommand = new SetupPartCommand(Reset, null);
   }

   public event EventHandler? HighlightRequested;

   public string Label { get; private set; } = string.Empty;
   public string ThisComputerWord { get; private set; } = string.Empty;
   public string Hint { get; private set; } = string.Empty;
   public string SeverityText { get; private set; } = string.Empty;
   public string NumberPrefix { get; private set; } = string.Empty;
   public string NumberUnit { get; private set; } = string.Empty;
   public string NumberName { get; private set; } = string.Empty;
   public string OffText { get; private set; } = string.Empty;
   public string RecountText { get; private set; } = string.Empty;
   public string ChangedText { get; private set; } = string.Empty;
   public string ResetText { get; private set; } = string.Empty;
   public string ResetName { get; private set; } = string.Empty;
   public string OpenText { get; private set; } = string.Empty;
   public string AlsoText { get; private set; } = string.Empty;
   public string LinkDot { get; private set; } = string.Empty;

   public AlertKind Kind { get; }
   public bool SavedOn { get; internal set; }
   public long SavedNumber { get; internal set; }
   public bool ShippedOn => Kind.Enabled.ShippedDefault.AsFlag();
   public InputField? NumberField { get; }
   public bool HasNumber => NumberField != null;

   /// <summary>
   /// The setter does not change the switch itself: it asks the page, which applies the new value
   /// through PutOn.
   /// </summary>
   public bool IsOn
   {
      get => on;
      set => page.OnSwitched(this, value);
   }

   public StatusTone SeverityTone => Kind.Definition.Severity switch
   {
      AlertSeverity.Warning => StatusTone.Warn,
      AlertSeverity.Critical => StatusTone.Danger,
      _ => StatusTone.Info,
   };

   public bool ShowsDetail => on;
   public bool ShowsOff => !on;
   /// <summary>
   /// IsChanged comes from the attached setting rows, while IsDirty compares this row's own state
   /// with the saved values.
   /// </summary>
   public bool IsChanged => enabledRow?.IsChanged == true || numberRow?.IsChanged == true;
   public bool CanReset => IsChanged;
   public bool IsDirty => on != SavedOn || IsNumberDirty();
   public bool IsHighlighted => enabledRow?.IsHighlighted == true || numberRow?.IsHighlighted == true;

   /// <summary>
   /// Needs the switch on, a real destination, and permission from the services to navigate there.
   /// </summary>
   public bool CanOpen => on && openDestination != NavigationDestination.None &&
         page.Services.CanNavigate(openDestination);

   /// <summary>
   /// The second link, to stock reorder minimums, exists only for the low-stock alert.
   /// </summary>
   public bool CanAlso => on && Kind.Definition.Id == AlertCatalog.LowStock.Id &&
         page.Services.CanNavigate(NavigationDestination.StockReorder);

   /// <summary>
   /// The separator dot appears only when both links are shown.
   /// </summary>
   public bool ShowsLinkDot => CanOpen && CanAlso;

   public ICommand OpenCommand => openCommand;
   public ICommand AlsoCommand => alsoCommand;
   public ICommand ResetCommand => resetCommand;

   /// <summary>How many of this alert are showing now; null while the switch is off or
   /// unsaved, before a count has come in, or when the user may not read it.</summary>
   public int? Count
   {
      get
      {
         // No count is shown while the switch is off or unsaved, before the page has counts, or
         // when the user lacks the definition's read permission.
         if (!on || IsDirty || page.Counts is not { } counts || !page.Services.MayRead(Kind.Definition.Permission))
         {
            return null;
         }

         // An id missing from the counts reads as 0, so it shows the "none" text.
         return counts.GetValueOrDefault(Kind.Definition.Id);
      }
   }

   public bool ShowsRecount => on && IsDirty;

   public string CountText
   {
      get
      {
         if (Count is not { } count)
         {
            return string.Empty;
         }

         // Zero gets a tick and the "none" wording rather than a plural form.
         if (count == 0)
         {
            return AlertsPageGlyphs.Tick + " " + page.Localiser.Text(SetupAlertsStringKeys.CountNone);
         }

         // With a CountKey, the plural text gets the formatted count; a count of 3 picks the
         // plural form for 3 with "count" set to the formatted "3". Without a CountKey, a generic
         // "showing" text is used.
         return Kind.CountKey is { } key
               ? page.Localiser.Plural(key, count, AlertsPageViewModel.Arguments("count", page.Services.Formatter.Count(count)))
               : page.Localiser.Text(SetupAlertsStringKeys.CountShowing);
      }
   }

   /// <summary>
   /// Only a positive count takes the severity tone; zero or no count is neutral.
   /// </summary>
   public StatusTone CountTone => Count is > 0 ? SeverityTone : StatusTone.Neutral;

   /// <summary>
   /// The number row is null for kinds without a threshold. Highlight requests from either setting
   /// row are re-raised as this row's own.
   /// </summary>
   internal void Attach(SettingRowViewModel enabled, SettingRowViewModel? number)
   {
      enabledRow = enabled;
      numberRow = number;
      enabled.PropertyChanged += (_, _) => NotifyState();
      enabled.HighlightRequested += (_, _) => HighlightRequested?.Invoke(this, EventArgs.Empty);
      if (number != null)
      {
         number.PropertyChanged += (_, _) => NotifyState();
         number.HighlightRequested += (_, _) => HighlightRequested?.Invoke(this, EventArgs.Empty);
      }
   }

   /// <summary>
   /// With no field the number is never dirty. Text that does not parse counts as dirty: with a
   /// saved value of 5, "7" and an empty field are both dirty.
   /// </summary>
   internal bool IsNumberDirty() =>
         NumberField is { } field && (!field.TryGetNumber(out var number) || (long)number != SavedNumber);

   /// <summary>
   /// Unlike IsNumberDirty, text that does not parse gives false here.
   /// </summary>
   internal bool NumberDiffersFromShipped() =>
         Kind.Threshold is { } threshold && NumberField is { } field && field.TryGetNumber(out var number) &&
         (long)number != threshold.ShippedDefault.AsNumber();

   /// <summary>
   /// Writes the shipped default into the field and clears any validation message; does nothing for
   /// kinds without a threshold.
   /// </summary>
   internal void ResetNumber()
   {
      if (Kind.Threshold is { } threshold && NumberField is { } field)
      {
         field.Text = AlertsPageViewModel.Invariant(threshold.ShippedDefault.AsNumber());
         field.ClearMessage();
      }
   }

   internal void PutOn(bool value)
   {
      // Returning early avoids raising change notifications when the state is the same.
      if (on == value)
      {
         return;
      }

      on = value;
      Notify(nameof(IsOn));
      NotifyState();
   }

   /// <summary>
   /// Restores both the saved switch state and the saved number text, and clears the field's
   /// message.
   /// </summary>
   internal void Discard()
   {
      PutOn(SavedOn);
      if (NumberField is { } field)
      {
         field.Text = AlertsPageViewModel.Invariant(SavedNumber);
         field.ClearMessage();
      }
   }

   /// <summary>
   /// Raises changes for everything derived from Count, for callers that change the page's counts.
   /// </summary>
   internal void NotifyCount()
   {
      Notify(nameof(Count));
      Notify("ShowsCount");
      Notify(nameof(ShowsRecount));
      Notify(nameof(CountText));
      Notify(nameof(CountTone));
   }

   protected override void Resolve()
   {
      var localiser = page.Localiser;
      Label = localiser.Text(Kind.Label);
      Hint = localiser.Text(Kind.Hint);
      // Carries its own trailing space so it can sit directly in front of the label.
      ThisComputerWord = Kind.ThisComputer ? localiser.Text(SetupAlertsStringKeys.ThisComputer) + " " : string.Empty;

      // Each severity maps to a glyph and a dashboard label, with information as the fallback.
      var (glyph, severityKey) = Kind.Definition.Severity switch
      {
         AlertSeverity.Warning => (AlertsPageGlyphs.Warning, DashboardStringKeys.SeverityWarning),
         AlertSeverity.Critical => (AlertsPageGlyphs.Critical, DashboardStringKeys.SeverityCritical),
         _ => (AlertsPageGlyphs.Information, DashboardStringKeys.SeverityInformation),
      };
      SeverityText = glyph + " " + localiser.Text(severityKey);

      NumberPrefix = Kind.Prefix is { } prefix ? localiser.Text(prefix) : string.Empty;
      NumberUnit = Kind.Unit is { } unit ? localiser.Text(unit) : string.Empty;
      NumberName = Kind.Threshold is { } threshold ? localiser.Text(SettingsStringKeys.Label(threshold)) : string.Empty;
      OffText = localiser.Text(SetupAlertsStringKeys.Off);
      RecountText = localiser.Text(SetupAlertsStringKeys.CountRecount);
      ChangedText = localiser.Text(SetupStringKeys.RowChanged);
      ResetText = localiser.Text(SetupStringKeys.RowReset);
      // Uses the Label set above, so it must come after that assignment.
      ResetName = localiser.Text(SetupStringKeys.RowResetName, AlertsPageViewModel.Arguments("name", Label));
      OpenText = localiser.Text(Kind.OpenText) + " " + AlertsPageGlyphs.Chevron;
      AlsoText = localiser.Text(SetupAlertsStringKeys.OpenMinimums) + " " + AlertsPageGlyphs.Chevron;
      LinkDot = AlertsPageGlyphs.Dot;
   }

   /// <summary>
   /// Each attached setting row resets itself; this does nothing before Attach.
   /// </summary>
   private void Reset()
   {
      enabledRow?.Reset();
      numberRow?.Reset();
   }

   /// <summary>
   /// Raises changes for every property that depends on the switch or on the attached rows,
   /// including the count properties.
   /// </summary>
   private void NotifyState()
   {
      Notify(nameof(ShowsDetail));
      Notify(nameof(ShowsOff));
      Notify(nameof(IsChanged));
      Notify(nameof(CanReset));
      Notify(nameof(IsDirty));
      Notify(nameof(IsHighlighted));
      Notify(nameof(CanOpen));
      Notify(nameof(CanAlso));
      Notify(nameof(ShowsLinkDot));
      NotifyCount();
   }
}

/// <summary>The row for how many days an alert stays in view, drawn as a number field
/// beside the alert rows.</summary>
[EditionFeature(Feature.Alerts)]
public sealed class SeenDaysRowViewModel : LocalisedViewModel
{
   private readonly AlertsPageViewModel page;
   private readonly SetupPartCommand resetCommand;
   private SettingRowViewModel? registered;

   internal SeenDaysRowViewModel(AlertsPageViewModel page, long savedNumber)
   {
      this.page = page;
      SavedNumber = savedNumber;
      // The number of days is limited to whole numbers from 1 to 30.
      NumberField = new InputField(InputRules.WholeNumber(page.Services.Formatter.Profile, 1L, 30L, false),
            page.Localiser, true, null)
      {
         Text = AlertsPageViewModel.Invariant(savedNumber),
      };
      NumberField.PropertyChanged += (_, _) => page.Reevaluate();
      // Resets the registered setting row; it does nothing before Attach.
      resetCommand = new SetupPartCommand(() => registered?.Reset(), null);
   }

   public event EventHandler? HighlightRequested;

   public string Label { get; private set; } = string.Empty;
   public string Hint { get; private set; } = string.Empty;
   public string NumberPrefix { get; private set; } = string.Empty;
   public string NumberUnit { get; private set; } = string.Empty;
   public string ChangedText { get; private set; } = string.Empty;
   public string ResetText { get; private set; } = string.Empty;
   public string ResetName { get; private set; } = string.Empty;

   public long SavedNumber { get; internal set; }
   public InputField NumberField { get; }
   public bool IsChanged => registered?.IsChanged == true;
   public bool CanReset => IsChanged;
   /// <summary>
   /// Only the number can be unsaved here, since this row has no switch.
   /// </summary>
   public bool IsDirty => IsNumberDirty();
   public bool IsHighlighted => registered?.IsHighlighted == true;
   public ICommand ResetCommand => resetCommand;

   internal void Attach(SettingRowViewModel row)
   {
      registered = row;
      // Any change on the setting row re-raises the four properties that read from it.
      row.PropertyChanged += (_, _) =>
      {
         Notify(nameof(IsChanged));
         Notify(nameof(CanReset));
         Notify(nameof(IsDirty));
         Notify(nameof(IsHighlighted));
      };
      row.HighlightRequested += (_, _) => HighlightRequested?.Invoke(this, EventArgs.Empty);
   }

   /// <summary>
   /// Text that does not parse counts as dirty, in the same way as an alert row's number.
   /// </summary>
   internal bool IsNumberDirty() => !NumberField.TryGetNumber(out var number) || (long)number != SavedNumber;

   /// <summary>
   /// Compares with the shipped default of the seen-days setting; text that does not parse gives
   /// false.
   /// </summary>
   internal bool NumberDiffersFromShipped() =>
         NumberField.TryGetNumber(out var number) &&
         (long)number != SettingsCatalog.AlertSeenDays.ShippedDefault.AsNumber();

   internal void ResetNumber()
   {
      NumberField.Text = AlertsPageViewModel.Invariant(SettingsCatalog.AlertSeenDays.ShippedDefault.AsNumber());
      NumberField.ClearMessage();
   }

   /// <summary>
   /// Puts the saved value back as invariant text and clears any validation message.
   /// </summary>
   internal void Discard()
   {
      NumberField.Text = AlertsPageViewModel.Invariant(SavedNumber);
      NumberField.ClearMessage();
   }

   protected override void Resolve()
   {
      var localiser = page.Localiser;
      Label = localiser.Text(SettingsStringKeys.Label(SettingsCatalog.AlertSeenDays));
      Hint = localiser.Text(SetupAlertsStringKeys.SeenHint);
      NumberPrefix = localiser.Text(SetupAlertsStringKeys.SeenPrefix);
      NumberUnit = localiser.Text(SetupAlertsStringKeys.SeenUnit);
      ChangedText = localiser.Text(SetupStringKeys.RowChanged);
      ResetText = localiser.Text(SetupStringKeys.RowReset);
      // Reads Label, which was set two assignments earlier.
      ResetName = localiser.Text(SetupStringKeys.RowResetName, AlertsPageViewModel.Arguments("name", Label));
   }
}
