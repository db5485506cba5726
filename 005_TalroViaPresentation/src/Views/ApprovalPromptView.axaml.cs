/*
 * Builds the approval prompt's whole visual tree in code: a centred card with a header, a body and
 * a footer of buttons. The body holds a review step and an approver step, each shown or hidden by
 * a bound view-model flag. The approver step has a list of users with a two-way bound selection
 * and a two-way bound password entry. Text and visibility come from data-context paths through
 * BindPath, and brushes and sizes from resources through BindResource. Clicks go to OnCancel,
 * OnBack, OnContinue, OnSellAtMinimum and OnApprove.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using FluentIcons.Avalonia;
using FluentIcons.Common;
using TalroVia.Application.Security;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

public sealed partial class ApprovalPromptView : UserControl
{
    /// <summary>
    /// Set by InitializeComponent and registered in its name scope, so these stay null until it has
    /// run.
    /// </summary>
    internal Border Card;
    internal Panel Body;
    internal Grid ApproverStep;
    internal ListBox ApproverList;
    internal PasswordBox PasswordEntry;
    internal Button AuthoriseBelowButton;
    internal Button SellAtMinimumButton;
    internal Button ContinueButton;
    internal Button ApproveButton;

    /// <summary>
    /// The name scope is attached to the view and completed only after every named control has been
    /// registered.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        Styles.Add(new Style(x => x.OfType<ListBox>().Name("ApproverList").Child().OfType<ListBoxItem>())
        {
            Setters =
            {
                new Setter(HeightProperty, 56d),
                new Setter(MarginProperty, new Thickness(0, 0, 0, 3)),
            },
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("fact-hot"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("BrarivanWarningTintBrush")),
            },
        });

        Card = new Border
        {
            Name = "Card",
            BorderThickness = new Thickness(1),
            ClipToBounds = true,
            Width = LeastWidth,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        nameScope.Register("Card", Card);
        BindResource(Card, Border.BackgroundProperty, "SurfaceCardBrush");
        BindResource(Card, Border.BorderBrushProperty, "BorderStrongBrush");
        BindResource(Card, Border.CornerRadiusProperty, "BrarivanRadiusPanel");
        Content = Card;

        var layout = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
        Card.Child = layout;

        // Header
        var header = new Border
        {
            Padding = new Thickness(24, 16, 24, 16),
            BorderThickness = new Thickness(0, 0, 0, 1),
        };
        Grid.SetRow(header, 0);
        BindResource(header, Border.BorderBrushProperty, "BorderSubtleBrush");
        layout.Children.Add(header);

        var headerGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            ColumnSpacing = 12,
        };
        header.Child = headerGrid;

        var title = CreateText("Title", "BrarivanFontSubhead", "BrarivanLineSubhead", "TextPrimaryBrush");
        Grid.SetColumn(title, 0);
        BindPath(title, AutomationProperties.NameProperty, "Title");
        title.FontWeight = FontWeight.Bold;
        title.VerticalAlignment = VerticalAlignment.Center;
        headerGrid.Children.Add(title);

        var subtitle = CreateText("StepLabel", "BrarivanFontCaption", "BrarivanLineCaption", "TextMutedBrush");
        Grid.SetColumn(subtitle, 1);
        subtitle.VerticalAlignment = VerticalAlignment.Center;
        headerGrid.Children.Add(subtitle);

        var closeButton = new Button
        {
            Focusable = false,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(closeButton, 2);
        closeButton.Classes.Add("icon");
        closeButton.Classes.Add("compact");
        closeButton.Click += OnCancel;
        BindPath(closeButton, AutomationProperties.NameProperty, "CancelLabel");
        BindPath(closeButton, ToolTip.TipProperty, "CancelLabel");
        var closeIcon = new SymbolIcon { Symbol = (Symbol)112 };
        BindResource(closeIcon, SymbolIcon.FontSizeProperty, "BrarivanIconControl");
        closeButton.Content = closeIcon;
        headerGrid.Children.Add(closeButton);

        // Body
        Body = new Panel { Name = "Body" };
        Grid.SetRow(Body, 1);
        nameScope.Register("Body", Body);
        layout.Children.Add(Body);

        var reviewStep = new StackPanel
        {
            Margin = new Thickness(Room, 24, Room, 24),
            MaxWidth = 880,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 24,
        };
        BindPath(reviewStep, Visual.IsVisibleProperty, "IsReviewStep");
        Body.Children.Add(reviewStep);

        var actionPanel = new StackPanel { Spacing = 8 };
        reviewStep.Children.Add(actionPanel);

        var actionLabel = CreateText("ReviewHeading", "BrarivanFontBody", null, "TextMutedBrush");
        actionLabel.FontWeight = FontWeight.SemiBold;
        actionPanel.Children.Add(actionLabel);

        var actionCard = new Border { Padding = new Thickness(28, 26, 28, 26) };
        BindResource(actionCard, Border.BackgroundProperty, "BrarivanBrandTintBrush");
        BindResource(actionCard, Border.CornerRadiusProperty, "BrarivanRadiusPanel");
        actionPanel.Children.Add(actionCard);

        var actionSummary = CreateText("Description", "BrarivanFontTitle", null, "TextPrimaryBrush");
        actionSummary.FontWeight = FontWeight.SemiBold;
        actionSummary.TextWrapping = TextWrapping.Wrap;
        actionCard.Child = actionSummary;

        var factsBorder = new Border
        {
            BorderThickness = new Thickness(1),
            ClipToBounds = true,
        };
        BindPath(factsBorder, Visual.IsVisibleProperty, "HasFacts");
        BindResource(factsBorder, Border.BorderBrushProperty, "BorderSubtleBrush");
        BindResource(factsBorder, Border.CornerRadiusProperty, "BrarivanRadiusControl");
        reviewStep.Children.Add(factsBorder);

        var factsList = new ItemsControl
        {
            Focusable = false,
            IsTabStop = false,
            ItemTemplate = new FuncDataTemplate<ApprovalFact>((fact, _) => CreateFactRow(fact)),
        };
        BindPath(factsList, ItemsControl.ItemsSourceProperty, "Facts");
        factsBorder.Child = factsList;

        var questionPanel = new StackPanel { Spacing = 8 };
        reviewStep.Children.Add(questionPanel);

        var question = CreateText("RequestedByLine", "BrarivanFontBodyLarge", null, "TextPrimaryBrush");
        BindPath(question, Visual.IsVisibleProperty, "HasRequestedBy");
        question.TextWrapping = TextWrapping.Wrap;
        questionPanel.Children.Add(question);

        var detail = CreateText("WhoCanApproveLine", "BrarivanFontBodyLarge", null, "TextPrimaryBrush");
        BindPath(detail, Visual.IsVisibleProperty, "HasWhoCanApprove");
        detail.FontWeight = FontWeight.SemiBold;
        detail.TextWrapping = TextWrapping.Wrap;
        questionPanel.Children.Add(detail);

        var warning = new InlineNotice { Tone = InlineNoticeTone.Warning };
        BindPath(warning, InlineNotice.TextProperty, "NobodyCanApproveLine");
        BindPath(warning, Visual.IsVisibleProperty, "ShowsNobodyNotice");
        reviewStep.Children.Add(warning);

        var footnote = CreateText("Reassurance", null, null, "BrarivanText2Brush");
        footnote.TextWrapping = TextWrapping.Wrap;
        reviewStep.Children.Add(footnote);

        // Approver step
        ApproverStep = new Grid
        {
            Name = "ApproverStep",
            RowDefinitions = new RowDefinitions("Auto,*"),
        };
        nameScope.Register("ApproverStep", ApproverStep);
        BindPath(ApproverStep, Visual.IsVisibleProperty, "IsApproverStep");
        Body.Children.Add(ApproverStep);

        var approverHeader = new Border
        {
            Padding = new Thickness(Room, 16, Room, 16),
            BorderThickness = new Thickness(0, 0, 0, 1),
        };
        Grid.SetRow(approverHeader, 0);
        BindResource(approverHeader, Border.BackgroundProperty, "BrarivanBrandTintBrush");
        BindResource(approverHeader, Border.BorderBrushProperty, "BorderSubtleBrush");
        ApproverStep.Children.Add(approverHeader);

        var approverHeaderText = new StackPanel { Spacing = 2 };
        approverHeader.Child = approverHeaderText;

        var approverStepTitle = CreateText("ChooseWord", "BrarivanFontCaption", "BrarivanLineCaption", "TextMutedBrush");
        approverStepTitle.FontWeight = FontWeight.SemiBold;
        approverHeaderText.Children.Add(approverStepTitle);

        var approverSummary = CreateText("Description", "BrarivanFontSubhead", null, "TextPrimaryBrush");
        approverSummary.FontWeight = FontWeight.SemiBold;
        approverSummary.TextWrapping = TextWrapping.Wrap;
        approverHeaderText.Children.Add(approverSummary);

        var approverBody = new Grid { ColumnDefinitions = new ColumnDefinitions("360,*") };
        Grid.SetRow(approverBody, 1);
        ApproverStep.Children.Add(approverBody);

        var listPane = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
        Grid.SetColumn(listPane, 0);
        BindResource(listPane, Panel.BackgroundProperty, "SurfaceMutedBrush");
        BindPath(listPane, Visual.IsVisibleProperty, "IsApproverStep");
        approverBody.Children.Add(listPane);

        var listTitle = CreateText("ListHeading", "BrarivanFontCaption", "BrarivanLineCaption", "TextMutedBrush");
        Grid.SetRow(listTitle, 0);
        listTitle.Margin = new Thickness(22, 18, 22, 6);
        listTitle.FontWeight = FontWeight.SemiBold;
        listPane.Children.Add(listTitle);

        ApproverList = new ListBox
        {
            Name = "ApproverList",
            Margin = new Thickness(14, 0, 14, 0),
            ItemsPanel = new FuncTemplate<Panel?>(CreateApproverPanel),
            ItemTemplate = new FuncDataTemplate<SignInUserRow>((row, _) => CreateApproverRow(row)),
        };
        Grid.SetRow(ApproverList, 1);
        nameScope.Register("ApproverList", ApproverList);
        ApproverList.Classes.Add("records");
        ApproverList.Classes.Add("people");
        BindPath(ApproverList, AutomationProperties.NameProperty, "ListHeading");
        BindPath(ApproverList, ItemsControl.ItemsSourceProperty, "Users");
        BindPath(ApproverList, ListBox.SelectedItemProperty, "SelectedUser", BindingMode.TwoWay);
        listPane.Children.Add(ApproverList);

        var listFooter = new Border
        {
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(22, 12, 22, 12),
        };
        Grid.SetRow(listFooter, 2);
        BindResource(listFooter, Border.BorderBrushProperty, "BorderSubtleBrush");
        listPane.Children.Add(listFooter);

        var listHint = new KeyHint();
        BindPath(listHint, KeyHint.KeyProperty, "UpKey");
        BindPath(listHint, KeyHint.SecondKeyProperty, "DownKey");
        BindPath(listHint, KeyHint.WordProperty, "ChoosePrompt");
        listFooter.Child = listHint;

        var detailPane = new Panel();
        Grid.SetColumn(detailPane, 1);
        approverBody.Children.Add(detailPane);

        var noApprover = CreateText("NobodyCanApproveLine", "BrarivanFontBodyLarge", null, "TextMutedBrush");
        BindPath(noApprover, Visual.IsVisibleProperty, "HasNoApprovers");
        noApprover.HorizontalAlignment = HorizontalAlignment.Center;
        noApprover.VerticalAlignment = VerticalAlignment.Center;
        noApprover.TextAlignment = TextAlignment.Center;
        noApprover.TextWrapping = TextWrapping.Wrap;
        noApprover.Margin = new Thickness(28);
        detailPane.Children.Add(noApprover);

        var passwordStep = new StackPanel
        {
            Margin = new Thickness(40, 24, 40, 24),
            Spacing = 12,
            VerticalAlignment = VerticalAlignment.Center,
        };
        BindPath(passwordStep, Visual.IsVisibleProperty, "ShowsCredential");
        detailPane.Children.Add(passwordStep);

        var approverCard = new StackPanel
        {
            Spacing = 2,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 6),
        };
        BindPath(approverCard, Visual.IsVisibleProperty, "HasSelection");
        passwordStep.Children.Add(approverCard);

        var avatar = new Border { Margin = new Thickness(0, 0, 0, 10) };
        avatar.Classes.Add("avatar-large");
        approverCard.Children.Add(avatar);

        var initials = CreateText("SelectedInitials", "BrarivanFontSubhead", null, "BrandAccentTextBrush");
        initials.FontWeight = FontWeight.Bold;
        initials.HorizontalAlignment = HorizontalAlignment.Center;
        initials.VerticalAlignment = VerticalAlignment.Center;
        avatar.Child = initials;

        var approverName = CreateText("SelectedName", "BrarivanFontSection", null, "TextPrimaryBrush");
        approverName.FontWeight = FontWeight.Bold;
        approverName.HorizontalAlignment = HorizontalAlignment.Center;
        approverName.TextAlignment = TextAlignment.Center;
        approverCard.Children.Add(approverName);

        var approverRole = CreateText("SelectedRole", "BrarivanFontCaption", "BrarivanLineCaption", "TextMutedBrush");
        approverRole.HorizontalAlignment = HorizontalAlignment.Center;
        approverRole.TextAlignment = TextAlignment.Center;
        approverCard.Children.Add(approverRole);

        var passwordField = new FormField
        {
            Width = 300,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        BindPath(passwordField, FormField.MessageProperty, "Refusal");
        BindPath(passwordField, FormField.LabelProperty, "PasswordLabel");
        passwordStep.Children.Add(passwordField);

        PasswordEntry = new PasswordBox { Name = "PasswordEntry" };
        nameScope.Register("PasswordEntry", PasswordEntry);
        BindPath(PasswordEntry, PasswordBox.TextProperty, "Password", BindingMode.TwoWay);
        BindPath(PasswordEntry, PasswordBox.RuleProperty, "PasswordRule");
        BindPath(PasswordEntry, PasswordBox.BoxNameProperty, "PasswordLabel");
        BindPath(PasswordEntry, PasswordBox.ShowLabelProperty, "ShowPasswordLabel");
        BindPath(PasswordEntry, PasswordBox.HideLabelProperty, "HidePasswordLabel");
        BindPath(PasswordEntry, PasswordBox.CapsLockTextProperty, "CapsLockText");
        passwordField.Content = PasswordEntry;

        // Footer
        var footer = new Border
        {
            Padding = new Thickness(24, 14, 24, 14),
            BorderThickness = new Thickness(0, 1, 0, 0),
        };
        Grid.SetRow(footer, 2);
        BindResource(footer, Border.BackgroundProperty, "SurfaceMutedBrush");
        BindResource(footer, Border.BorderBrushProperty, "BorderSubtleBrush");
        layout.Children.Add(footer);

        var footerGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto,Auto"),
            ColumnSpacing = 12,
        };
        footer.Child = footerGrid;

        var backButton = new Button();
        Grid.SetColumn(backButton, 0);
        backButton.Classes.Add("secondary");
        BindPath(backButton, ContentControl.ContentProperty, "BackLabel");
        BindPath(backButton, Visual.IsVisibleProperty, "IsApproverStep");
        backButton.Click += OnBack;
        footerGrid.Children.Add(backButton);

        var cancelButton = new Button { Content = CreateButtonContent("CancelLabel", "EscapeKey", false) };
        Grid.SetColumn(cancelButton, 2);
        cancelButton.Classes.Add("secondary");
        cancelButton.Click += OnCancel;
        footerGrid.Children.Add(cancelButton);

        AuthoriseBelowButton = new Button { Name = "AuthoriseBelowButton" };
        Grid.SetColumn(AuthoriseBelowButton, 3);
        nameScope.Register("AuthoriseBelowButton", AuthoriseBelowButton);
        AuthoriseBelowButton.Classes.Add("secondary");
        BindPath(AuthoriseBelowButton, ContentControl.ContentProperty, "AuthoriseBelowLabel");
        BindPath(AuthoriseBelowButton, Visual.IsVisibleProperty, "ShowsAuthoriseBelow");
        AuthoriseBelowButton.Click += OnContinue;
        footerGrid.Children.Add(AuthoriseBelowButton);

        SellAtMinimumButton = new Button
        {
            Name = "SellAtMinimumButton",
            IsDefault = true,
            Content = CreateButtonContent("SellAtMinimumLabel", "EnterKey", true),
        };
        Grid.SetColumn(SellAtMinimumButton, 4);
        nameScope.Register("SellAtMinimumButton", SellAtMinimumButton);
        SellAtMinimumButton.Classes.Add("primary");
        BindPath(SellAtMinimumButton, Visual.IsVisibleProperty, "ShowsSellAtMinimum");
        SellAtMinimumButton.Click += OnSellAtMinimum;
        footerGrid.Children.Add(SellAtMinimumButton);

        ContinueButton = new Button
        {
            Name = "ContinueButton",
            IsDefault = true,
            Content = CreateButtonContent("ContinueLabel", "EnterKey", true),
        };
        Grid.SetColumn(ContinueButton, 4);
        nameScope.Register("ContinueButton", ContinueButton);
        ContinueButton.Classes.Add("primary");
        BindPath(ContinueButton, Visual.IsVisibleProperty, "ShowsContinue");
        ContinueButton.Click += OnContinue;
        footerGrid.Children.Add(ContinueButton);

        ApproveButton = new Button
        {
            Name = "ApproveButton",
            IsDefault = true,
            Content = CreateButtonContent("ApproveLabel", "EnterKey", true),
        };
        Grid.SetColumn(ApproveButton, 4);
        nameScope.Register("ApproveButton", ApproveButton);
        ApproveButton.Classes.Add("primary");
        BindPath(ApproveButton, Visual.IsVisibleProperty, "IsApproverStep");
        ApproveButton.Click += OnApprove;
        footerGrid.Children.Add(ApproveButton);

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Builds a label followed by a keycap showing the key name, both read from the data context.
    /// </summary>
    private static StackPanel CreateButtonContent(string textPath, string keyPath, bool onBrand)
    {
        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Center,
        };

        var label = CreateText(textPath);
        label.VerticalAlignment = VerticalAlignment.Center;
        content.Children.Add(label);

        var keycap = new Border();
        keycap.Classes.Add("keycap");
        // Primary buttons pass true so the keycap gets the "on-brand" class.
        if (onBrand)
        {
            keycap.Classes.Add("on-brand");
        }
        keycap.Child = CreateText(keyPath);
        content.Children.Add(keycap);

        return content;
    }

    /// <summary>
    /// Binds Text to textPath. A null resource key leaves that property unbound, so it keeps its
    /// default or inherited value.
    /// </summary>
    private static TextBlock CreateText(string textPath, string? fontSizeKey = null, string? lineHeightKey = null, string? foregroundKey = null)
    {
        var text = new TextBlock();
        BindPath(text, TextBlock.TextProperty, textPath);
        if (fontSizeKey != null)
        {
            BindResource(text, TextBlock.FontSizeProperty, fontSizeKey);
        }
        if (lineHeightKey != null)
        {
            BindResource(text, TextBlock.LineHeightProperty, lineHeightKey);
        }
        if (foregroundKey != null)
        {
            BindResource(text, TextBlock.ForegroundProperty, foregroundKey);
        }
        return text;
    }

    /// <summary>One fact of the request: its label at the start, its value at the end, the value bold when highlighted.</summary>
    private static Control CreateFactRow(ApprovalFact fact)
    {
        var label = CreateText("Label", "BrarivanFontBody", null, "TextMutedBrush");
        label.TextWrapping = TextWrapping.Wrap;
        var value = CreateText("Value", "BrarivanFontBody", null, "TextPrimaryBrush");
        value.TextWrapping = TextWrapping.Wrap;
        value.TextAlignment = TextAlignment.Right;
        // The weight is read once when the row is built, not bound, so a later change to
        // IsHighlighted does not restyle an existing row.
        value.FontWeight = fact.IsHighlighted ? FontWeight.Bold : FontWeight.Normal;
        Grid.SetColumn(value, 1);
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 12,
            Margin = new Thickness(14, 8, 14, 8),
        };
        grid.Children.Add(label);
        grid.Children.Add(value);
        return grid;
    }

    /// <summary>The approvers stack one under another.</summary>
    private static Panel CreateApproverPanel() => new StackPanel { Spacing = 2 };

    /// <summary>One person who can approve: their initials, name and role.</summary>
    private static Control CreateApproverRow(SignInUserRow row)
    {
        // PersonName is copied from the row at build time, while the name and role text stay
        // bound.
        var avatar = new PersonAvatar { PersonName = row.DisplayName, VerticalAlignment = VerticalAlignment.Center };
        var name = CreateText("DisplayName", "BrarivanFontBody", null, "TextPrimaryBrush");
        name.FontWeight = FontWeight.SemiBold;
        var role = CreateText("Role", "BrarivanFontCaption", null, "TextMutedBrush");
        var words = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        words.Children.Add(name);
        words.Children.Add(role);
        Grid.SetColumn(words, 1);
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 10, Margin = new Thickness(8, 6, 8, 6) };
        grid.Children.Add(avatar);
        grid.Children.Add(words);
        return grid;
    }

    private static void BindPath(AvaloniaObject target, AvaloniaProperty property, string path, BindingMode mode = BindingMode.Default)
    {
        // With the default mode the property's own default binding mode applies; only the password
        // and the selected user pass TwoWay.
        target.Bind(property, new Binding(path) { Mode = mode });
    }

    private static void BindResource(Control target, AvaloniaProperty property, string key)
    {
        // The value follows later changes to the resource, such as a theme switch, rather than
        // being read once.
        target.Bind(property, target.GetResourceObservable(key));
    }
}
