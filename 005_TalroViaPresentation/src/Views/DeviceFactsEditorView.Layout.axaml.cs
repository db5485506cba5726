/*
 * Builds the device facts editor form in code, not markup: one vertical page of labelled fields,
 * each control created, given a name, registered in a single name scope and bound by path to its
 * inherited DataContext. BuildLayout adds two local styles, then adds sections in page order:
 * refusal notice, variant, condition, prices and cost, cost reason, battery, fact ticks, note,
 * warranty and installed-on date. Many sections bind IsVisible to their own flag, so the view
 * model decides what shows. AmountBox and FactTick build the repeated controls. Register collects
 * names, and the scope is attached to the view and completed only after every control is
 * registered.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using TalroVia.Application.Inventory;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

public sealed partial class DeviceFactsEditorView : UserControl
{
    /// <summary>
    /// These fields are null until BuildLayout assigns them, so no code may read them before
    /// BuildLayout has run.
    /// </summary>
    private InlineNotice GeneralRefusal = null!;
    private ComboBox VariantSelect = null!;
    private ListBox ConditionChoices = null!;
    private AffixBox PriceBox = null!;
    private AffixBox MinPriceBox = null!;
    private AffixBox CostBox = null!;
    private AffixBox CostEditBox = null!;
    private ValidatedTextBox CostReasonBox = null!;
    private AffixBox BatteryBox = null!;
    private ValidatedTextBox CyclesBox = null!;
    private CheckBox PtaTick = null!;
    private CheckBox CarrierTick = null!;
    private CheckBox LocksTick = null!;
    private ValidatedTextBox NoteBox = null!;
    private StackPanel WarrantySection = null!;
    private CheckBox WarrantyLeftTick = null!;
    private ItemsControl WarrantyEnds = null!;
    private StackPanel InstalledOnSection = null!;
    private DatePickerBox InstalledOnBox = null!;

    /// <summary>
    /// Every binding here is a path string with no source. It resolves against the DataContext each
    /// control inherits at runtime, or against a DataContext rebound on a parent. Each call adds
    /// the two styles to Styles again and replaces Content.
    /// </summary>
    private void BuildLayout()
    {
        // One scope gathers every named control. It is attached and completed only at the end,
        // because a completed scope refuses further registration.
        NameScope names = new();

        // The selector reaches into the template of an AffixBox with class "amount" and
        // right-aligns its inner TextBox named PART_Box. The three price boxes and BatteryBox all
        // carry that class.
        Style amountBox = new(x => x.OfType<AffixBox>().Class("amount").Template().OfType<TextBox>().Name("PART_Box"));
        amountBox.Add(new Setter(TextBox.TextAlignmentProperty, TextAlignment.Right));
        Styles.Add(amountBox);
        // Keeps each tick at the top of its cell, so a tick beside a neighbour with a taller,
        // wrapped hint is not stretched.
        Style factTick = new(x => x.OfType<CheckBox>().Class("fact-tick"));
        factTick.Add(new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Top));
        Styles.Add(factTick);

        StackPanel page = new() { Spacing = 12 };
        page.Classes.Add("form-page");
        Content = page;

        // General refusal notice
        GeneralRefusal = Register(names, new InlineNotice { Name = "GeneralRefusal", Tone = InlineNoticeTone.Danger });
        // The text and its visibility come from separate properties, so an empty refusal is hidden
        // by HasGeneralRefusal rather than by the text.
        BindTo(GeneralRefusal, InlineNotice.TextProperty, "GeneralRefusal");
        BindTo(GeneralRefusal, IsVisibleProperty, "HasGeneralRefusal");
        page.Children.Add(GeneralRefusal);

        // Variant
        VariantSelect = Register(names, new ComboBox
        {
            Name = "VariantSelect",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemTemplate = new FuncDataTemplate<DeviceVariantChoice>((_, _) => BuildVariantChoiceItem()),
        });
        BindTo(VariantSelect, ItemsControl.ItemsSourceProperty, "Variants");
        ComboBoxSearch.SetDynamic(VariantSelect, true);
        // TwoWay binding writes the user's pick back to SelectedVariant. ItemsSource is bound
        // first, so a selected item can be matched against the loaded list.
        BindTo(VariantSelect, SelectingItemsControl.SelectedItemProperty, "SelectedVariant", BindingMode.TwoWay);
        // The accessible name reuses the visible label path, so screen readers announce the same
        // text as the field label.
        BindTo(VariantSelect, AutomationProperties.NameProperty, "VariantLabel");
        FormField variantField = new() { Content = VariantSelect };
        BindTo(variantField, FormField.LabelProperty, "VariantLabel");
        BindTo(variantField, FormField.HintProperty, "VariantHint");
        BindTo(variantField, FormField.MessageProperty, "VariantMessage");
        // Only the variant field can be hidden. The condition field below has no visibility
        // binding and shows required text instead.
        BindTo(variantField, IsVisibleProperty, "ShowsVariant");
        page.Children.Add(variantField);

        // Device condition
        ConditionChoices = Register(names, new ListBox
        {
            Name = "ConditionChoices",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemTemplate = new FuncDataTemplate<DeviceConditionChoice>((_, _) => BuildConditionChoiceItem()),
        });
        ConditionChoices.Classes.Add("segmented");
        BindTo(ConditionChoices, ItemsControl.ItemsSourceProperty, "Conditions");
        // Selection is TwoWay, like the variant, so picking a segment sets SelectedCondition.
        BindTo(ConditionChoices, SelectingItemsControl.SelectedItemProperty, "SelectedCondition", BindingMode.TwoWay);
        BindTo(ConditionChoices, AutomationProperties.NameProperty, "ConditionLabel");
        FormField conditionField = new() { Content = ConditionChoices };
        BindTo(conditionField, FormField.LabelProperty, "ConditionLabel");
        BindTo(conditionField, FormField.RequiredTextProperty, "RequiredText");
        BindTo(conditionField, FormField.MessageProperty, "ConditionMessage");
        page.Children.Add(conditionField);

        // Prices and cost
        FieldRow prices = new() { MaxColumns = 3, MinColumnWidth = 150, ColumnSpacing = 12, RowSpacing = 0 };
        page.Children.Add(prices);

        PriceBox = AmountBox(names, "PriceBox", "PriceLabel");
        // The box and its FormField bind to the same PriceField path, so the input and the field's
        // message area share one field object.
        BindTo(PriceBox, AffixBox.FieldProperty, "PriceField");
        FormField priceField = new() { Content = PriceBox };
        BindTo(priceField, FormField.LabelProperty, "PriceLabel");
        BindTo(priceField, FormField.RequiredTextProperty, "PriceRequiredText");
        BindTo(priceField, FormField.HintProperty, "PriceHint");
        BindTo(priceField, FormField.FieldProperty, "PriceField");
        prices.Children.Add(priceField);

        MinPriceBox = AmountBox(names, "MinPriceBox", "MinPriceLabel");
        BindTo(MinPriceBox, AffixBox.FieldProperty, "MinPriceField");
        FormField minPriceField = new() { Content = MinPriceBox };
        BindTo(minPriceField, FormField.LabelProperty, "MinPriceLabel");
        BindTo(minPriceField, FormField.FieldProperty, "MinPriceField");
        prices.Children.Add(minPriceField);

        // This is a display-only cost: Text is bound OneWay from CostText and the box is disabled.
        // It has no Field binding, so it carries no validation state.
        CostBox = AmountBox(names, "CostBox", "CostLabel");
        BindTo(CostBox, AffixBox.TextProperty, "CostText", BindingMode.OneWay);
        CostBox.IsEnabled = false;
        FormField costField = new() { Content = CostBox };
        BindTo(costField, FormField.LabelProperty, "CostLabel");
        BindTo(costField, FormField.HintProperty, "CostHint");
        BindTo(costField, IsVisibleProperty, "ShowsFixedCost");
        prices.Children.Add(costField);

        // This is the editable counterpart, sharing CostLabel. It is bound to CostField and shown
        // only when CanCorrectCost is true.
        CostEditBox = AmountBox(names, "CostEditBox", "CostLabel");
        BindTo(CostEditBox, AffixBox.FieldProperty, "CostField");
        FormField costEditField = new() { Content = CostEditBox };
        BindTo(costEditField, FormField.LabelProperty, "CostLabel");
        BindTo(costEditField, FormField.HintProperty, "CostCorrectHint");
        BindTo(costEditField, FormField.FieldProperty, "CostField");
        BindTo(costEditField, IsVisibleProperty, "CanCorrectCost");
        prices.Children.Add(costEditField);

        // Cost correction reason
        CostReasonBox = Register(names, new ValidatedTextBox
        {
            Name = "CostReasonBox",
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 64,
            VerticalContentAlignment = VerticalAlignment.Top,
        });
        BindTo(CostReasonBox, ValidatedTextBox.FieldProperty, "CostReasonField");
        BindTo(CostReasonBox, TextBox.PlaceholderTextProperty, "CostReasonPlaceholder");
        BindTo(CostReasonBox, AutomationProperties.NameProperty, "CostReasonLabel");
        FormField costReasonField = new() { Content = CostReasonBox };
        BindTo(costReasonField, FormField.LabelProperty, "CostReasonLabel");
        BindTo(costReasonField, FormField.RequiredTextProperty, "CostReasonRequiredText");
        BindTo(costReasonField, FormField.HintProperty, "CostReasonHint");
        BindTo(costReasonField, FormField.FieldProperty, "CostReasonField");
        BindTo(costReasonField, IsVisibleProperty, "ShowsCostReason");
        page.Children.Add(costReasonField);

        // Battery
        FieldRow battery = new() { MaxColumns = 2, MinColumnWidth = 180, ColumnSpacing = 12, RowSpacing = 0 };
        BindTo(battery, IsVisibleProperty, "ShowsBattery");
        page.Children.Add(battery);

        // This box is built directly rather than through AmountBox. Its affix comes from
        // PercentMark and always sits after the value, instead of following the Affix.Text and
        // Affix.Before paths.
        BatteryBox = Register(names, new AffixBox
        {
            Name = "BatteryBox",
            AffixBefore = false,
            FlowDirection = FlowDirection.LeftToRight,
        });
        // Adding the class by hand applies the right-aligning amount style that AmountBox would
        // otherwise add.
        BatteryBox.Classes.Add("amount");
        BindTo(BatteryBox, AffixBox.FieldProperty, "BatteryField");
        BindTo(BatteryBox, AffixBox.AffixProperty, "PercentMark");
        BindTo(BatteryBox, AffixBox.BoxNameProperty, "BatteryLabel");
        FormField batteryField = new() { Content = BatteryBox };
        BindTo(batteryField, FormField.LabelProperty, "BatteryLabel");
        BindTo(batteryField, FormField.HintProperty, "BatteryHint");
        BindTo(batteryField, FormField.FieldProperty, "BatteryField");
        battery.Children.Add(batteryField);

        // A ValidatedTextBox is not matched by the amount style, so right alignment is set here
        // directly.
        CyclesBox = Register(names, new ValidatedTextBox
        {
            Name = "CyclesBox",
            HorizontalContentAlignment = HorizontalAlignment.Right,
            TextAlignment = TextAlignment.Right,
            FlowDirection = FlowDirection.LeftToRight,
        });
        BindTo(CyclesBox, ValidatedTextBox.FieldProperty, "CyclesField");
        BindTo(CyclesBox, AutomationProperties.NameProperty, "CyclesLabel");
        FormField cyclesField = new() { Content = CyclesBox };
        BindTo(cyclesField, FormField.LabelProperty, "CyclesLabel");
        BindTo(cyclesField, FormField.HintProperty, "CyclesHint");
        BindTo(cyclesField, FormField.FieldProperty, "CyclesField");
        battery.Children.Add(cyclesField);

        // Fact ticks
        Grid ticks = new() { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = 12 };
        page.Children.Add(ticks);

        PtaTick = FactTick(names, "PtaTick", "IsTicked", "Label", "Hint");
        // The tick's DataContext is rebound to the Pta fact, so its own bindings made in
        // FactTick (IsTicked, Label, Hint) and the IsVisible visibility binding below resolve
        // against that fact, not against the page's view model.
        BindTo(PtaTick, DataContextProperty, "Pta");
        BindTo(PtaTick, IsVisibleProperty, "IsVisible");
        Grid.SetColumn(PtaTick, 0);
        ticks.Children.Add(PtaTick);

        CarrierTick = FactTick(names, "CarrierTick", "IsTicked", "Label", "Hint");
        BindTo(CarrierTick, DataContextProperty, "Carrier");
        BindTo(CarrierTick, IsVisibleProperty, "IsVisible");
        Grid.SetColumn(CarrierTick, 1);
        ticks.Children.Add(CarrierTick);

        // LocksTick goes straight onto the page, below the grid, and spans the full width.
        LocksTick = FactTick(names, "LocksTick", "IsTicked", "Label", "Hint");
        BindTo(LocksTick, DataContextProperty, "Locks");
        BindTo(LocksTick, IsVisibleProperty, "IsVisible");
        page.Children.Add(LocksTick);

        // Price adjustment note
        NoteBox = Register(names, new ValidatedTextBox
        {
            Name = "NoteBox",
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 96,
            VerticalContentAlignment = VerticalAlignment.Top,
        });
        BindTo(NoteBox, ValidatedTextBox.FieldProperty, "NoteField");
        BindTo(NoteBox, TextBox.PlaceholderTextProperty, "NotePlaceholder");
        BindTo(NoteBox, AutomationProperties.NameProperty, "NoteLabel");
        FormField noteField = new() { Content = NoteBox };
        BindTo(noteField, FormField.LabelProperty, "NoteLabel");
        BindTo(noteField, FormField.HintProperty, "NoteHint");
        BindTo(noteField, FormField.FieldProperty, "NoteField");
        page.Children.Add(noteField);

        // Warranty
        WarrantySection = Register(names, new StackPanel { Name = "WarrantySection", Spacing = 10 });
        BindTo(WarrantySection, IsVisibleProperty, "ShowsWarranty");
        page.Children.Add(WarrantySection);

        Border separator = new() { Height = 1, Margin = new Thickness(0, 2, 0, 0) };
        // The brush is bound to the resource observable rather than read once, so a theme change
        // that replaces BorderSubtleBrush restyles the line.
        separator.Bind(Border.BackgroundProperty, separator.GetResourceObservable("BorderSubtleBrush"));
        WarrantySection.Children.Add(separator);

        TextBlock warrantyHeading = new();
        warrantyHeading.Classes.Add("section-heading");
        BindTo(warrantyHeading, TextBlock.TextProperty, "WarrantyHeading");
        WarrantySection.Children.Add(warrantyHeading);

        InlineNotice warrantyNotice = new() { Tone = InlineNoticeTone.Info };
        BindTo(warrantyNotice, InlineNotice.TextProperty, "WarrantyNotice");
        BindTo(warrantyNotice, IsVisibleProperty, "HasWarrantyNotice");
        WarrantySection.Children.Add(warrantyNotice);

        // Unlike the three fact ticks, this tick keeps the inherited DataContext. Its paths name
        // view-model properties directly.
        WarrantyLeftTick = FactTick(names, "WarrantyLeftTick", "WarrantyLeft", "WarrantyLeftLabel", "WarrantyLeftHint");
        WarrantySection.Children.Add(WarrantyLeftTick);

        // The left margin of 28 indents the end entries under the tick above. BuildCoverEndItem
        // builds each row for a CoverEndBox item.
        WarrantyEnds = Register(names, new ItemsControl
        {
            Name = "WarrantyEnds",
            Margin = new Thickness(28, 0, 0, 0),
            ItemTemplate = new FuncDataTemplate<CoverEndBox>((_, _) => BuildCoverEndItem()),
        });
        BindTo(WarrantyEnds, ItemsControl.ItemsSourceProperty, "CoverEnds");
        BindTo(WarrantyEnds, IsVisibleProperty, "ShowsEnds");
        WarrantySection.Children.Add(WarrantyEnds);

        TextBlock warrantyEmpty = new() { TextWrapping = TextWrapping.Wrap };
        warrantyEmpty.Classes.Add("hint");
        BindTo(warrantyEmpty, TextBlock.TextProperty, "WarrantyEmptyText");
        // The empty text and the end list have independent flags, ShowsWarrantyEmpty and
        // ShowsEnds, so the view model must keep them exclusive.
        BindTo(warrantyEmpty, IsVisibleProperty, "ShowsWarrantyEmpty");
        WarrantySection.Children.Add(warrantyEmpty);

        // Installed on
        InstalledOnSection = Register(names, new StackPanel { Name = "InstalledOnSection" });
        BindTo(InstalledOnSection, IsVisibleProperty, "ShowsInstalledOn");
        page.Children.Add(InstalledOnSection);

        StackPanel installedOn = new();
        BindTo(installedOn, DataContextProperty, "InstalledOn");
        InstalledOnSection.Children.Add(installedOn);

        InstalledOnBox = Register(names, new DatePickerBox
        {
            Name = "InstalledOnBox",
            Width = 260,
            HorizontalAlignment = HorizontalAlignment.Left,
        });
        BindTo(InstalledOnBox, DatePickerBox.RuleProperty, "Rule");
        // Text and SelectedDate are both TwoWay, so typed text and a calendar pick each flow back.
        // Keeping them consistent is left to the bound object.
        BindTo(InstalledOnBox, DatePickerBox.TextProperty, "Text", BindingMode.TwoWay);
        BindTo(InstalledOnBox, DatePickerBox.SelectedDateProperty, "SelectedDate", BindingMode.TwoWay);
        BindTo(InstalledOnBox, DatePickerBox.PlaceholderProperty, "Placeholder");
        BindTo(InstalledOnBox, DatePickerBox.AccessibleNameProperty, "Label");
        BindTo(InstalledOnBox, DatePickerBox.CalendarLabelProperty, "CalendarLabel");
        FormField installedOnField = new() { Content = InstalledOnBox };
        BindTo(installedOnField, FormField.LabelProperty, "Label");
        BindTo(installedOnField, FormField.HintProperty, "Hint");
        // The field's message comes from Error on the InstalledOn object, not from a Field binding
        // as on the other inputs.
        BindTo(installedOnField, FormField.MessageProperty, "Error");
        installedOn.Children.Add(installedOnField);

        // The scope is attached to the view before Complete is called, and all Register calls come
        // earlier in this method.
        NameScope.SetNameScope(this, names);
        names.Complete();
    }

    /// <summary>
    /// Affix text and position come from the fixed paths Affix.Text and Affix.Before, relative to
    /// the DataContext. The three amount boxes therefore share one affix. Only the accessible box
    /// name differs, taken from labelPath.
    /// </summary>
    private static AffixBox AmountBox(INameScope names, string name, string labelPath)
    {
        AffixBox box = Register(names, new AffixBox { Name = name, FlowDirection = FlowDirection.LeftToRight });
        box.Classes.Add("amount");
        BindTo(box, AffixBox.AffixProperty, "Affix.Text");
        BindTo(box, AffixBox.AffixBeforeProperty, "Affix.Before");
        BindTo(box, AffixBox.BoxNameProperty, labelPath);
        return box;
    }

    /// <summary>
    /// All three paths resolve against the tick's DataContext at runtime, so callers can rebind it
    /// to point them at another object. The content is a semibold title over a wrapping hint, and
    /// the title path also supplies the accessible name.
    /// </summary>
    private static CheckBox FactTick(INameScope names, string name, string checkedPath, string titlePath,
        string hintPath)
    {
        CheckBox tick = Register(names, new CheckBox { Name = name });
        tick.Classes.Add("fact-tick");
        // TwoWay is explicit so that ticking writes the value back through checkedPath.
        BindTo(tick, ToggleButton.IsCheckedProperty, checkedPath, BindingMode.TwoWay);
        BindTo(tick, AutomationProperties.NameProperty, titlePath);

        TextBlock title = new() { FontWeight = FontWeight.SemiBold };
        BindTo(title, TextBlock.TextProperty, titlePath);
        TextBlock hint = new() { TextWrapping = TextWrapping.Wrap };
        hint.Classes.Add("hint");
        BindTo(hint, TextBlock.TextProperty, hintPath);

        StackPanel content = new();
        content.Children.Add(title);
        content.Children.Add(hint);
        tick.Content = content;
        return tick;
    }

    /// <summary>
    /// Register reads element.Name, so every caller sets Name in the initializer first. Returning
    /// the element lets creation, registration and field assignment happen in one expression.
    /// </summary>
    private static T Register<T>(INameScope names, T element) where T : StyledElement
    {
        names.Register(element.Name!, element);
        return element;
    }

    /// <summary>
    /// Default lets each property's registered default mode apply. Callers pass TwoWay or OneWay
    /// only where they need a different flow.
    /// </summary>
    private static void BindTo(AvaloniaObject target, AvaloniaProperty property, string path,
        BindingMode mode = BindingMode.Default)
        => target.Bind(property, new Binding(path) { Mode = mode });
}
