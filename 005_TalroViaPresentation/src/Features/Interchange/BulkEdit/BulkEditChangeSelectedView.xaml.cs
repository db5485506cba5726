/*
 * Builds a bulk-edit dialog's control tree in code, with every value taken by binding from
 * whatever data context the view is given. A FormPanel card holds a footer (cancel, a summary
 * heading and apply) and a body. The body has money, text, choice, flag and plain-value sections
 * that show or hide through boolean bindings, then a preview table. Static helper factories create
 * each bound control and register the named ones in one NameScope, which is attached to the view
 * and completed only after every control exists. Cancel, the card's own dismiss and apply all go
 * through OnCancel and OnApply.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.Interchange.BulkEdit
{
    [TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.Interchange)]
    public sealed partial class BulkEditChangeSelectedView : UserControl
    {
        public BulkEditChangeSelectedView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Registering each named control before NameScope.Complete runs lets the controls be found
        /// by name through the view once construction ends.
        /// </summary>
        private void InitializeComponent()
        {
            var nameScope = new NameScope();

            var panel = new FormPanel();
            Content = panel;
            panel.Bind(FormPanel.TitleProperty, new Binding("Title"));
            // The × and Escape cancel, as the Cancel button does.
            panel.LightDismiss = true;
            panel.Dismiss += OnCancel;

            // Footer: cancel, heading, apply, across the card's width so the heading wraps.
            var footer = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                ColumnSpacing = 16,
            };
            panel.FooterLeading = footer;

            var cancelButton = new Button { Name = "CancelButton" };
            nameScope.Register("CancelButton", cancelButton);
            footer.Children.Add(cancelButton);
            Grid.SetColumn(cancelButton, 0);
            cancelButton.Classes.Add("secondary");
            cancelButton.Click += OnCancel;
            cancelButton.Content = KeycapContent("Words[cancel]", "EscKey", false);

            var heading = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 2,
            };
            footer.Children.Add(heading);
            Grid.SetColumn(heading, 1);

            var headingText = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap,
            };
            headingText.Bind(TextBlock.TextProperty, new Binding("Summary"));
            heading.Children.Add(headingText);

            var headingHint = new TextBlock { TextWrapping = TextWrapping.Wrap };
            headingHint.Classes.Add("hint");
            headingHint.Bind(TextBlock.TextProperty, new Binding("Words[nothing_saved]"));
            heading.Children.Add(headingHint);

            var applyButton = new Button { Name = "ApplyButton", IsDefault = true };
            nameScope.Register("ApplyButton", applyButton);
            footer.Children.Add(applyButton);
            Grid.SetColumn(applyButton, 2);
            applyButton.Classes.Add("primary");
            applyButton.Bind(IsEnabledProperty, new Binding("CanApply"));
            applyButton.Click += OnApply;
            applyButton.Content = KeycapContent("ApplyText", "EnterKey", true);

            // Body.
            var body = new StackPanel { Spacing = 16 };
            panel.Content = body;

            var summary = new TextBlock { TextWrapping = TextWrapping.Wrap };
            summary.Bind(TextBlock.TextProperty, new Binding("Intro"));
            body.Children.Add(summary);

            // Money columns.
            var moneySection = new StackPanel { Spacing = 16 };
            moneySection.Bind(IsVisibleProperty, new Binding("IsMoney"));
            body.Children.Add(moneySection);

            var moneyOperationField = Field("Words[what_to_do]", null);
            moneySection.Children.Add(moneyOperationField);
            var moneyOperationChoice = Segmented(nameScope, "MoneyOperationChoice", "MoneyOperations", "MoneyOperation", "Words[what_to_do]");
            moneyOperationChoice.HorizontalAlignment = HorizontalAlignment.Left;
            moneyOperationChoice.ItemsPanel = new FuncTemplate<Panel?>(() => new WrapPanel());
            moneyOperationField.Content = moneyOperationChoice;

            var moneyOptions = new WrapPanel { ItemSpacing = 24, LineSpacing = 16 };
            moneySection.Children.Add(moneyOptions);

            var operandField = Field("Words[by]", "ShowsOperand");
            operandField.Width = 180;
            moneyOptions.Children.Add(operandField);
            operandField.Content = EntryBox(nameScope, "OperandBox", "OperandText", "Words[by]");

            var copySourceField = Field("Words[copy_from]", "ShowsCopySource");
            copySourceField.Width = 180;
            moneyOptions.Children.Add(copySourceField);
            var copySourceList = new ComboBox
            {
                Name = "CopySourceList",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                ItemTemplate = OptionTemplate(),
            };
            nameScope.Register("CopySourceList", copySourceList);
            copySourceList.Bind(ItemsControl.ItemsSourceProperty, new Binding("CopySources"));
            copySourceList.Bind(ComboBox.SelectedItemProperty, new Binding("CopyFrom") { Mode = BindingMode.TwoWay });
            copySourceList.Bind(AutomationProperties.NameProperty, new Binding("Words[copy_from]"));
            copySourceField.Content = copySourceList;

            var roundingField = Field("Words[round]", null);
            moneyOptions.Children.Add(roundingField);
            roundingField.Content = Segmented(nameScope, "RoundingChoice", "Roundings", "Rounding", "Words[round]");

            var directionField = Field("Words[direction]", null);
            moneyOptions.Children.Add(directionField);
            directionField.Content = Segmented(nameScope, "DirectionChoice", "Directions", "Direction", "Words[direction]");

            var mrpField = Field("Words[mrp_heading]", "ShowsMrpChoice");
            moneySection.Children.Add(mrpField);
            var mrpChoices = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 24 };
            mrpField.Content = mrpChoices;
            mrpChoices.Children.Add(MrpChoice(nameScope, "HoldChoice", "HoldAtMrp", "Words[mrp_hold]"));
            mrpChoices.Children.Add(MrpChoice(nameScope, "LeaveChoice", "LeaveAtMrp", "Words[mrp_leave]"));

            // Text columns.
            var textSection = new StackPanel { Spacing = 16 };
            textSection.Bind(IsVisibleProperty, new Binding("IsText"));
            body.Children.Add(textSection);

            var textOperationField = Field("Words[what_to_do]", null);
            textSection.Children.Add(textOperationField);
            var textOperationChoice = Segmented(nameScope, "TextOperationChoice", "TextOperations", "TextOperation", "Words[what_to_do]");
            textOperationChoice.HorizontalAlignment = HorizontalAlignment.Left;
            textOperationField.Content = textOperationChoice;

            var textInputs = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,*"),
                ColumnSpacing = 16,
            };
            textSection.Children.Add(textInputs);

            var findField = Field("Words[find]", "ShowsFind");
            textInputs.Children.Add(findField);
            Grid.SetColumn(findField, 0);
            findField.Content = EntryBox(nameScope, "FindBox", "FindText", "Words[find]");

            var replaceField = Field("Words[replace_with]", "ShowsFind");
            textInputs.Children.Add(replaceField);
            Grid.SetColumn(replaceField, 1);
            replaceField.Content = EntryBox(nameScope, "ReplaceBox", "ReplaceText", "Words[replace_with]");

            var addTextField = Field("Words[text]", "ShowsText");
            textInputs.Children.Add(addTextField);
            Grid.SetColumn(addTextField, 0);
            Grid.SetColumnSpan(addTextField, 2);
            addTextField.Content = EntryBox(nameScope, "TextBoxToAdd", "ReplaceText", "Words[text]");

            var matchOptions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 24 };
            matchOptions.Bind(IsVisibleProperty, new Binding("ShowsFind"));
            textSection.Children.Add(matchOptions);
            matchOptions.Children.Add(Tick(nameScope, "WholeWordTick", "WholeWord", "Words[whole_word]"));
            matchOptions.Children.Add(Tick(nameScope, "MatchCaseTick", "MatchCase", "Words[match_case]"));

            // Choice columns.
            var choiceField = Field("Words[value]", "IsChoice");
            body.Children.Add(choiceField);
            var choiceList = new ComboBox
            {
                Name = "ChoiceList",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                ItemTemplate = new FuncDataTemplate<BulkEditChoiceItem>((_, _) =>
                {
                    var text = new TextBlock();
                    text.Bind(TextBlock.TextProperty, new Binding("Title"));
                    return text;
                }),
            };
            nameScope.Register("ChoiceList", choiceList);
            choiceList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Choices"));
            ComboBoxSearch.SetDynamic(choiceList, true);
            choiceList.Bind(ComboBox.SelectedItemProperty, new Binding("SelectedChoice") { Mode = BindingMode.TwoWay });
            choiceList.Bind(AutomationProperties.NameProperty, new Binding("Words[value]"));
            choiceField.Content = choiceList;

            // Flag columns.
            var flagField = Field("Words[value]", "IsFlag");
            body.Children.Add(flagField);
            var flagChoiceList = Segmented(nameScope, "FlagChoiceList", "FlagChoices", "FlagChoice", "Words[value]");
            flagChoiceList.HorizontalAlignment = HorizontalAlignment.Left;
            flagField.Content = flagChoiceList;

            // Plain value columns.
            var valueField = Field("Words[value]", "IsQuantity");
            body.Children.Add(valueField);
            var valueBox = EntryBox(nameScope, "ValueBox", "ValueText", "Words[value]");
            valueBox.MaxWidth = 240;
            valueBox.HorizontalAlignment = HorizontalAlignment.Left;
            valueField.Content = valueBox;

            // Preview.
            var previewCard = new Border
            {
                Name = "PreviewCard",
                Padding = new Thickness(0),
                ClipToBounds = true,
            };
            nameScope.Register("PreviewCard", previewCard);
            previewCard.Classes.Add("card");
            body.Children.Add(previewCard);

            var previewStack = new StackPanel();
            previewCard.Child = previewStack;

            var previewHeader = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,140,140,160"),
                Margin = new Thickness(14, 10, 14, 10),
            };
            previewStack.Children.Add(previewHeader);
            previewHeader.Children.Add(HeaderText(0, "Words[preview_product]", HorizontalAlignment.Stretch));
            previewHeader.Children.Add(HeaderText(1, "Words[preview_now]", HorizontalAlignment.Right));
            previewHeader.Children.Add(HeaderText(2, "Words[preview_after]", HorizontalAlignment.Right));

            var previewRows = new ItemsControl
            {
                Name = "PreviewRows",
                ItemTemplate = new FuncDataTemplate<BulkEditChangePreviewRow>((_, _) =>
                {
                    var row = new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,140,140,160"),
                        Margin = new Thickness(14, 6, 14, 6),
                    };
                    row.Children.Add(RowText(0, "Product", HorizontalAlignment.Stretch));
                    row.Children.Add(RowText(1, "Now", HorizontalAlignment.Right));
                    row.Children.Add(RowText(2, "After", HorizontalAlignment.Right));
                    row.Children.Add(RowText(3, "Note", HorizontalAlignment.Right));
                    return row;
                }),
            };
            nameScope.Register("PreviewRows", previewRows);
            previewRows.Bind(ItemsControl.ItemsSourceProperty, new Binding("Preview"));
            previewStack.Children.Add(previewRows);

            var previewMessage = new TextBlock { Margin = new Thickness(14, 8, 14, 8) };
            previewMessage.Classes.Add("hint");
            previewMessage.Bind(TextBlock.TextProperty, new Binding("Words[preview_none]"));
            previewMessage.Bind(IsVisibleProperty, new Binding("PreviewIsEmpty"));
            previewStack.Children.Add(previewMessage);

            var moreRows = new TextBlock { Margin = new Thickness(14, 8, 14, 8) };
            moreRows.Classes.Add("hint");
            moreRows.Bind(TextBlock.TextProperty, new Binding("PreviewMore"));
            moreRows.Bind(IsVisibleProperty, new Binding("PreviewMore") { Converter = StringConverters.IsNotNullOrEmpty });
            previewStack.Children.Add(moreRows);

            NameScope.SetNameScope(this, nameScope);
            nameScope.Complete();
        }

        /// <summary>
        /// Builds a label next to a keycap showing the shortcut key; Apply passes onBrand true and
        /// Cancel passes false, so only the primary button's keycap gets the "on-brand" class.
        /// </summary>
        private static StackPanel KeycapContent(string textPath, string keyPath, bool onBrand)
        {
            var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };

            var text = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            text.Bind(TextBlock.TextProperty, new Binding(textPath));
            content.Children.Add(text);

            var keycap = new Border();
            keycap.Classes.Add("keycap");
            if (onBrand)
            {
                keycap.Classes.Add("on-brand");
            }
            var key = new TextBlock();
            key.Bind(TextBlock.TextProperty, new Binding(keyPath));
            keycap.Child = key;
            content.Children.Add(keycap);

            return content;
        }

        /// <summary>
        /// A null visiblePath leaves the field always visible. Otherwise the field follows that
        /// flag: find and replace both bind ShowsFind, so they appear and hide together.
        /// </summary>
        private static FormField Field(string labelPath, string? visiblePath)
        {
            var field = new FormField();
            field.Bind(FormField.LabelProperty, new Binding(labelPath));
            if (visiblePath != null)
            {
                field.Bind(IsVisibleProperty, new Binding(visiblePath));
            }
            return field;
        }

        /// <summary>
        /// Selection binds two-way, so picking a segment writes the chosen item back to
        /// selectedPath.
        /// </summary>
        private static ListBox Segmented(NameScope nameScope, string name, string itemsPath, string selectedPath, string automationPath)
        {
            var list = new ListBox { Name = name, ItemTemplate = OptionTemplate() };
            nameScope.Register(name, list);
            list.Classes.Add("segmented");
            // The choices wrap onto more lines rather than run past the dialog's edge.
            list.ItemsPanel = new FuncTemplate<Panel?>(() => new WrapPanel());
            // Turning off horizontal scrolling bounds the WrapPanel's width; with scrolling on,
            // the items would stay on one line and scroll instead of wrapping.
            ScrollViewer.SetHorizontalScrollBarVisibility(list, Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled);
            list.Bind(ItemsControl.ItemsSourceProperty, new Binding(itemsPath));
            list.Bind(ListBox.SelectedItemProperty, new Binding(selectedPath) { Mode = BindingMode.TwoWay });
            list.Bind(AutomationProperties.NameProperty, new Binding(automationPath));
            return list;
        }

        /// <summary>
        /// A new template is made on each call, and each option is shown by its Title.
        /// </summary>
        private static FuncDataTemplate<BulkEditChangeOption> OptionTemplate() =>
            new FuncDataTemplate<BulkEditChangeOption>((_, _) =>
            {
                var text = new TextBlock();
                text.Bind(TextBlock.TextProperty, new Binding("Title"));
                return text;
            });

        /// <summary>
        /// The field's label sits in the surrounding FormField, so automationPath gives the box its
        /// own accessible name.
        /// </summary>
        private static TextBox EntryBox(NameScope nameScope, string name, string textPath, string automationPath)
        {
            var box = new TextBox { Name = name };
            nameScope.Register(name, box);
            box.Bind(TextBox.TextProperty, new Binding(textPath) { Mode = BindingMode.TwoWay });
            box.Bind(AutomationProperties.NameProperty, new Binding(automationPath));
            return box;
        }

        /// <summary>
        /// Both choices share the group "MrpOverflow", so checking one unchecks the other, and each
        /// change is pushed back through its two-way binding.
        /// </summary>
        private static RadioButton MrpChoice(NameScope nameScope, string name, string checkedPath, string contentPath)
        {
            var choice = new RadioButton { Name = name, GroupName = "MrpOverflow" };
            nameScope.Register(name, choice);
            choice.Bind(RadioButton.IsCheckedProperty, new Binding(checkedPath) { Mode = BindingMode.TwoWay });
            choice.Bind(ContentControl.ContentProperty, new Binding(contentPath));
            return choice;
        }

        private static CheckBox Tick(NameScope nameScope, string name, string checkedPath, string contentPath)
        {
            var tick = new CheckBox { Name = name };
            nameScope.Register(name, tick);
            tick.Bind(CheckBox.IsCheckedProperty, new Binding(checkedPath) { Mode = BindingMode.TwoWay });
            tick.Bind(ContentControl.ContentProperty, new Binding(contentPath));
            return tick;
        }

        /// <summary>
        /// Header cells use "hint" styling and the same column widths as the preview rows, so
        /// headings line up over their values.
        /// </summary>
        private static TextBlock HeaderText(int column, string textPath, HorizontalAlignment alignment)
        {
            var text = new TextBlock { HorizontalAlignment = alignment };
            Grid.SetColumn(text, column);
            text.Classes.Add("hint");
            text.Bind(TextBlock.TextProperty, new Binding(textPath));
            return text;
        }

        private static TextBlock RowText(int column, string textPath, HorizontalAlignment alignment)
        {
            var text = new TextBlock { HorizontalAlignment = alignment };
            Grid.SetColumn(text, column);
            text.Bind(TextBlock.TextProperty, new Binding(textPath));
            return text;
        }
    }
}
