/*
 * Builds the licence lock-out screen entirely in code as two overlapping panels: a code step and a
 * phone step. Which panel shows depends only on the IsCodeStep and IsPhoneStep bindings. Every
 * binding path resolves against the DataContext, and each click handler acts only when that
 * context is a LicenceActivationViewModel. A handler calls the view model, then moves keyboard
 * focus to the control that suits the next step. Most focus moves are queued on the UI dispatcher
 * instead of run inline, so they happen after the handler returns and bound visibility has had a
 * chance to switch panels.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using FluentIcons.Avalonia;
using FluentIcons.Avalonia.Internals;
using FluentIcons.Common;
using TalroVia.Domain.Licensing;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Licensing;

/// <summary>
/// Screen shown while the licence locks the app out.
/// </summary>
[Core.Editions.EditionFeatureAttribute(Core.Editions.Feature.Security)]
public sealed partial class LicenceLockedOutView : UserControl
{
    /// <summary>
    /// These references are filled in by the Build methods during InitializeComponent, so they are
    /// null only before the constructor finishes. The handlers use them later as focus targets.
    /// </summary>
    private StackPanel FirstBody;
    private StackPanel PhoneBody;
    private Button CheckNowButton;
    private Button ByPhoneButton;
    private Button WhatsAppButton;
    /// <summary>
    /// ResponseBox sits inside PhoneBody and is the focus target after sending a code or after a
    /// failed phone submission.
    /// </summary>
    private ValidatedTextBox ResponseBox;

    /// <inheritdoc/>
    public LicenceLockedOutView()
    {
        // Builds the whole visual tree, registers the named controls and attaches the name scope
        // before the control is used.
        InitializeComponent();
    }

    #region Code delivery

    /// <summary>
    /// Both WhatsApp buttons, the one on the code step and the one on the phone step, share this
    /// handler. When SendViaWhatsAppAsync returns true, focus is left where it is. Otherwise focus
    /// is queued to the response box so a code can be typed in.
    /// </summary>
    private async void OnWhatsApp(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // A null or differently typed DataContext makes the click a no-op; every handler below
        // opens with the same guard.
        if (DataContext is not LicenceActivationViewModel vm) return;
        if (await vm.SendViaWhatsAppAsync())
        {
            return;
        }
        Dispatcher.UIThread.Post(() => ResponseBox.Focus());
    }

    /// <summary>
    /// The result of SendUnsentAsync is not inspected, so focus moves to the response box whether
    /// or not the send succeeded.
    /// </summary>
    private async void OnByPhone(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is not LicenceActivationViewModel vm) return;
        await vm.SendUnsentAsync();
        Dispatcher.UIThread.Post(() => ResponseBox.Focus());
    }

    /// <summary>
    /// Asks the view model to return to the primary code, then queues focus onto WhatsAppButton,
    /// which lives in the code-step panel.
    /// </summary>
    private void OnBack(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is not LicenceActivationViewModel vm) return;
        vm.ShowPrimaryCode();
        Dispatcher.UIThread.Post(() => WhatsAppButton.Focus());
    }

    #endregion

    /// <summary>
    /// On a true result, focus goes straight to WhatsAppButton without queuing. On false, focus is
    /// queued back to the response box so the entry can be corrected.
    /// </summary>
    private async void OnSubmitPhone(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is not LicenceActivationViewModel vm) return;
        bool working = await vm.ConfirmPhoneAsync();
        if (working)
        {
            WhatsAppButton.Focus();
            return;
        }
        Dispatcher.UIThread.Post(() => ResponseBox.Focus());
    }

    /// <summary>
    /// CheckLicenceNow is called synchronously, and focus is then queued back to the same button.
    /// That button's IsEnabled is bound to IsIdle, so it is disabled whenever IsIdle is false.
    /// </summary>
    private void OnCheckNow(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is not LicenceActivationViewModel vm) return;
        vm.CheckLicenceNow();
        Dispatcher.UIThread.Post(() => CheckNowButton.Focus());
    }

    /// <summary>
    /// Adds a style that hides the part named PART_Copy inside every CodeDisplay template in this
    /// view. It then lays out a grid with a 56-pixel header row holding the logo and a star row
    /// holding a 520-wide centred Panel. Both bodies are added to that one Panel and stacked on top
    /// of each other, so their visibility bindings alone decide which one is seen. The name scope
    /// is set and completed only after both bodies have registered their names.
    /// </summary>
    private void InitializeComponent()
    {
        var scope = new NameScope();

        Styles.Add(new Style(x => x.OfType<CodeDisplay>().Template().OfType<Button>().Name("PART_Copy"))
        {
            Setters = { new Setter(IsVisibleProperty, false) }
        });

        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        UseResource(root, Panel.BackgroundProperty, "SurfacePageBrush");
        Content = root;

        var header = new Border { Height = 56, BorderThickness = new Thickness(0, 0, 0, 1) };
        Grid.SetRow(header, 0);
        UseResource(header, Border.BackgroundProperty, "SurfaceCardBrush");
        UseResource(header, Border.BorderBrushProperty, "BorderSubtleBrush");
        var logo = new Border
        {
            Width = 130,
            Height = 32,
            Margin = new Thickness(24, 0, 24, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            IsHitTestVisible = false
        };
        UseResource(logo, Border.BackgroundProperty, "BrarivanLogoFullBrush");
        header.Child = logo;
        root.Children.Add(header);

        var center = new Panel
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Width = 520
        };
        Grid.SetRow(center, 1);
        root.Children.Add(center);

        center.Children.Add(BuildFirstBody(scope));
        center.Children.Add(BuildPhoneBody(scope));

        NameScope.SetNameScope(this, scope);
        scope.Complete();
    }

    /// <summary>
    /// Builds the code-step panel. From top to bottom it holds the business heading, the lock icon,
    /// the title and messages, the code details box, the action buttons with their status line, and
    /// the support text.
    /// </summary>
    private StackPanel BuildFirstBody(NameScope scope)
    {
        FirstBody = new StackPanel { Name = "FirstBody", Spacing = 0, HorizontalAlignment = HorizontalAlignment.Center };
        scope.Register("FirstBody", FirstBody);
        // This panel shows only while IsCodeStep is true; PhoneBody uses IsPhoneStep for the
        // opposite step.
        BindTo(FirstBody, IsVisibleProperty, "IsCodeStep");

        var business = new TextBlock
        {
            FontWeight = FontWeight.ExtraBold,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 2)
        };
        // The business name and its detail line each collapse on their own when the
        // HasBusinessName or HasBusinessDetail flags are false.
        BindTo(business, TextBlock.TextProperty, "BusinessName");
        BindTo(business, IsVisibleProperty, "HasBusinessName");
        UseResource(business, TextBlock.FontSizeProperty, "BrarivanFontHeading");
        UseResource(business, TextBlock.ForegroundProperty, "TextPrimaryBrush");
        FirstBody.Children.Add(business);

        var detail = new TextBlock { TextAlignment = TextAlignment.Center };
        BindTo(detail, TextBlock.TextProperty, "BusinessDetail");
        BindTo(detail, IsVisibleProperty, "HasBusinessDetail");
        UseResource(detail, TextBlock.FontSizeProperty, "BrarivanFontCaption");
        UseResource(detail, TextBlock.LineHeightProperty, "BrarivanLineCaption");
        UseResource(detail, TextBlock.ForegroundProperty, "TextMutedBrush");
        FirstBody.Children.Add(detail);

        // An empty 12-pixel-high border serves as a vertical spacer, because the panel's Spacing
        // is zero.
        FirstBody.Children.Add(new Border { Height = 12 });

        FirstBody.Children.Add(IconTile(48, Symbol.LockClosed, new Thickness(0, 0, 0, 12)));

        var title = new TextBlock
        {
            FontWeight = FontWeight.ExtraBold,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8)
        };
        BindTo(title, TextBlock.TextProperty, "Title");
        UseResource(title, TextBlock.FontSizeProperty, "BrarivanFontTitle");
        UseResource(title, TextBlock.LineHeightProperty, "BrarivanLineTitle");
        UseResource(title, TextBlock.ForegroundProperty, "TextPrimaryBrush");
        // Marks the title as a level-one heading for accessibility tools.
        AutomationProperties.SetHeadingLevel(title, 1);
        FirstBody.Children.Add(title);

        var message = new TextBlock
        {
            MaxWidth = 460,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8)
        };
        BindTo(message, TextBlock.TextProperty, "Message");
        UseResource(message, TextBlock.FontSizeProperty, "BrarivanFontBody");
        UseResource(message, TextBlock.LineHeightProperty, "BrarivanLineBody");
        UseResource(message, TextBlock.ForegroundProperty, "TextSecondaryBrush");
        FirstBody.Children.Add(message);

        var instructions = new TextBlock
        {
            MaxWidth = 460,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        BindTo(instructions, TextBlock.TextProperty, "Instructions");
        UseResource(instructions, TextBlock.FontSizeProperty, "BrarivanFontBody");
        UseResource(instructions, TextBlock.LineHeightProperty, "BrarivanLineBody");
        UseResource(instructions, TextBlock.ForegroundProperty, "TextSecondaryBrush");
        FirstBody.Children.Add(instructions);

        FirstBody.Children.Add(BuildCodeDetails());

        // Holds the action buttons in a fixed 340-pixel column so their stretched widths match the
        // code details box above.
        var actions = new StackPanel { Width = 340, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center };

        CheckNowButton = new Button
        {
            Name = "CheckNowButton",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
        scope.Register("CheckNowButton", CheckNowButton);
        // The "!" prefix negates the bound boolean, so exactly one of the primary and secondary
        // classes applies at a time. Which one depends on CheckNowIsPrimary.
        CheckNowButton.BindClass("primary", new Binding("CheckNowIsPrimary"), null);
        CheckNowButton.BindClass("secondary", new Binding("!CheckNowIsPrimary"), null);
        UseResource(CheckNowButton, Layoutable.HeightProperty, "BrarivanControlHeight");
        BindTo(CheckNowButton, IsVisibleProperty, "ShowCheckNow");
        // Disabled whenever IsIdle is false.
        BindTo(CheckNowButton, IsEnabledProperty, "IsIdle");
        CheckNowButton.Click += OnCheckNow;
        BindTo(CheckNowButton, AutomationProperties.NameProperty, "CheckNowText");
        // The Enter keycap is shown only while this button is the primary one. The phone button
        // follows the same rule with ByPhoneIsPrimary.
        var checkKeycap = Keycap("EnterKeyText", true);
        BindTo(checkKeycap, IsVisibleProperty, "CheckNowIsPrimary");
        CheckNowButton.Content = ButtonContent(ButtonText("CheckNowText"), checkKeycap);
        actions.Children.Add(CheckNowButton);

        ByPhoneButton = new Button
        {
            Name = "ByPhoneButton",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
        scope.Register("ByPhoneButton", ByPhoneButton);
        // Uses the same primary and secondary class switching as the check button, driven by
        // ByPhoneIsPrimary.
        ByPhoneButton.BindClass("primary", new Binding("ByPhoneIsPrimary"), null);
        ByPhoneButton.BindClass("secondary", new Binding("!ByPhoneIsPrimary"), null);
        UseResource(ByPhoneButton, Layoutable.HeightProperty, "BrarivanControlHeight");
        BindTo(ByPhoneButton, IsVisibleProperty, "ShowByPhone");
        ByPhoneButton.Click += OnByPhone;
        BindTo(ByPhoneButton, AutomationProperties.NameProperty, "ByPhoneText");
        var phoneKeycap = Keycap("EnterKeyText", true);
        BindTo(phoneKeycap, IsVisibleProperty, "ByPhoneIsPrimary");
        ByPhoneButton.Content = ButtonContent(ButtonText("ByPhoneText"), phoneKeycap);
        actions.Children.Add(ByPhoneButton);

        WhatsAppButton = new Button
        {
            Name = "WhatsAppButton",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
        scope.Register("WhatsAppButton", WhatsAppButton);
        // Unlike the two buttons above, this one has no visibility or class bindings, so it always
        // appears as a secondary button while the code step is visible.
        WhatsAppButton.Classes.Add("secondary");
        UseResource(WhatsAppButton, Layoutable.HeightProperty, "BrarivanControlHeight");
        WhatsAppButton.Click += OnWhatsApp;
        BindTo(WhatsAppButton, AutomationProperties.NameProperty, "WhatsAppText");
        WhatsAppButton.Content = ButtonContent(WhatsAppIcon(), ButtonText("WhatsAppText"));
        actions.Children.Add(WhatsAppButton);

        // Each call to Status creates a new indicator, so the code step and the phone step each
        // have their own copy bound to the same properties.
        actions.Children.Add(Status());
        FirstBody.Children.Add(actions);

        var support = new TextBlock { Margin = new Thickness(0, 12, 0, 0), TextAlignment = TextAlignment.Center };
        BindTo(support, TextBlock.TextProperty, "SupportText");
        UseResource(support, TextBlock.FontSizeProperty, "BrarivanFontCaption");
        UseResource(support, TextBlock.ForegroundProperty, "TextMutedBrush");
        FirstBody.Children.Add(support);

        return FirstBody;
    }

    /// <summary>
    /// The whole box collapses when HasCodeDetails is false. Inside it, the request-code row and
    /// the device-id row also hide on their own through HasRequestCode and HasDeviceId.
    /// </summary>
    private static Border BuildCodeDetails()
    {
        var details = new Border
        {
            Width = 340,
            Margin = new Thickness(0, 12, 0, 14),
            Padding = new Thickness(18, 10, 18, 10),
            HorizontalAlignment = HorizontalAlignment.Center,
            BorderThickness = new Thickness(1)
        };
        BindTo(details, IsVisibleProperty, "HasCodeDetails");
        UseResource(details, Border.BackgroundProperty, "SurfaceMutedBrush");
        UseResource(details, Border.BorderBrushProperty, "BorderSubtleBrush");
        UseResource(details, Border.CornerRadiusProperty, "BrarivanRadiusControl");

        var rows = new StackPanel { Spacing = 6 };
        details.Child = rows;

        var requestRow = new StackPanel { Spacing = 1 };
        BindTo(requestRow, IsVisibleProperty, "HasRequestCode");
        var requestLabel = new TextBlock { FontWeight = FontWeight.SemiBold };
        BindTo(requestLabel, TextBlock.TextProperty, "RequestCodeLabel");
        UseResource(requestLabel, TextBlock.FontSizeProperty, "BrarivanFontCaption");
        UseResource(requestLabel, TextBlock.ForegroundProperty, "TextMutedBrush");
        requestRow.Children.Add(requestLabel);
        var requestCode = new SelectableTextBlock
        {
            FlowDirection = FlowDirection.LeftToRight,
            FontWeight = FontWeight.Bold,
            LetterSpacing = 2
        };
        requestCode.Classes.Add("tabular");
        BindTo(requestCode, TextBlock.TextProperty, "RequestCode");
        UseResource(requestCode, TextBlock.FontSizeProperty, "BrarivanFontHeading");
        UseResource(requestCode, TextBlock.ForegroundProperty, "TextPrimaryBrush");
        // Screen readers announce the code under its visible label text instead of reading the
        // code with no label.
        BindTo(requestCode, AutomationProperties.NameProperty, "RequestCodeLabel");
        requestRow.Children.Add(requestCode);
        rows.Children.Add(requestRow);

        var deviceRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        BindTo(deviceRow, IsVisibleProperty, "HasDeviceId");
        var deviceLabel = new TextBlock { FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        BindTo(deviceLabel, TextBlock.TextProperty, "DeviceIdLabel");
        UseResource(deviceLabel, TextBlock.FontSizeProperty, "BrarivanFontCaption");
        UseResource(deviceLabel, TextBlock.ForegroundProperty, "TextMutedBrush");
        deviceRow.Children.Add(deviceLabel);
        // Uses the same left-to-right rule as the request code. The font and letter spacing are
        // smaller here, because the device id is secondary information.
        var deviceId = new SelectableTextBlock
        {
            FlowDirection = FlowDirection.LeftToRight,
            FontWeight = FontWeight.Bold,
            LetterSpacing = 1,
            VerticalAlignment = VerticalAlignment.Center
        };
        deviceId.Classes.Add("tabular");
        BindTo(deviceId, TextBlock.TextProperty, "DeviceId");
        UseResource(deviceId, TextBlock.FontSizeProperty, "BrarivanFontCaption");
        UseResource(deviceId, TextBlock.ForegroundProperty, "TextSecondaryBrush");
        BindTo(deviceId, AutomationProperties.NameProperty, "DeviceIdLabel");
        deviceRow.Children.Add(deviceId);
        rows.Children.Add(deviceRow);

        return details;
    }

    /// <summary>
    /// Builds the phone-step panel. It holds the call icon, the title and message, the read-only
    /// code, a second WhatsApp button, the response entry field, a status line, and the back and
    /// submit footer.
    /// </summary>
    private StackPanel BuildPhoneBody(NameScope scope)
    {
        PhoneBody = new StackPanel
        {
            Name = "PhoneBody",
            Spacing = 0,
            Width = 340,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        scope.Register("PhoneBody", PhoneBody);
        BindTo(PhoneBody, IsVisibleProperty, "IsPhoneStep");

        PhoneBody.Children.Add(IconTile(56, Symbol.Call, new Thickness(0, 0, 0, 18)));

        var title = new TextBlock
        {
            FontWeight = FontWeight.ExtraBold,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8)
        };
        BindTo(title, TextBlock.TextProperty, "PhoneTitle");
        UseResource(title, TextBlock.FontSizeProperty, "BrarivanFontTitle");
        UseResource(title, TextBlock.LineHeightProperty, "BrarivanLineTitle");
        UseResource(title, TextBlock.ForegroundProperty, "TextPrimaryBrush");
        AutomationProperties.SetHeadingLevel(title, 1);
        PhoneBody.Children.Add(title);

        var message = new TextBlock
        {
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 14)
        };
        BindTo(message, TextBlock.TextProperty, "PhoneMessage");
        UseResource(message, TextBlock.FontSizeProperty, "BrarivanFontBody");
        UseResource(message, TextBlock.LineHeightProperty, "BrarivanLineBody");
        UseResource(message, TextBlock.ForegroundProperty, "TextSecondaryBrush");
        PhoneBody.Children.Add(message);

        var code = new CodeDisplay();
        // Nested path: the code comes from the PhoneActivation object's Code property. Its copy
        // button is hidden by the style added in InitializeComponent.
        BindTo(code, CodeDisplay.CodeProperty, "PhoneActivation.Code");
        PhoneBody.Children.Add(code);

        // This button is not named and not stored in a field, so no handler can move focus to it.
        // Its clicks go to OnWhatsApp just as the code-step button's do.
        var whatsApp = new Button
        {
            Width = 340,
            Margin = new Thickness(0, 12, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
        whatsApp.Classes.Add("secondary");
        UseResource(whatsApp, Layoutable.HeightProperty, "BrarivanControlHeight");
        whatsApp.Click += OnWhatsApp;
        BindTo(whatsApp, AutomationProperties.NameProperty, "WhatsAppText");
        whatsApp.Content = ButtonContent(WhatsAppIcon(), ButtonText("WhatsAppText"));
        PhoneBody.Children.Add(whatsApp);

        var field = new FormField
        {
            Width = 340,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 16, 0, 0)
        };
        BindTo(field, FormField.LabelProperty, "PhoneActivation.Label");
        // The field wrapper and the inner text box are both bound to PhoneActivation.Field, so the
        // label area and the input share one field object.
        BindTo(field, FormField.FieldProperty, "PhoneActivation.Field");
        ResponseBox = new ValidatedTextBox { Name = "ResponseBox" };
        scope.Register("ResponseBox", ResponseBox);
        BindTo(ResponseBox, ValidatedTextBox.FieldProperty, "PhoneActivation.Field");
        BindTo(ResponseBox, TextBox.PlaceholderTextProperty, "PhoneActivation.Placeholder");
        BindTo(ResponseBox, AutomationProperties.NameProperty, "PhoneActivation.Label");
        field.Content = ResponseBox;
        PhoneBody.Children.Add(field);

        // The shared Status builder is given explicit width, alignment and margin here so it lines
        // up with the 340-pixel phone column.
        var status = Status();
        status.Width = 340;
        status.HorizontalAlignment = HorizontalAlignment.Center;
        status.Margin = new Thickness(0, 8, 0, 0);
        PhoneBody.Children.Add(status);

        // The Auto, star, Auto columns pin the back button to the left and the submit button to
        // the right, with the star column taking up the space between them.
        var footer = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Width = 340,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 16, 0, 0)
        };

        var back = new Button();
        Grid.SetColumn(back, 0);
        back.Classes.Add("secondary");
        UseResource(back, Layoutable.HeightProperty, "BrarivanControlHeight");
        back.Click += OnBack;
        BindTo(back, AutomationProperties.NameProperty, "BackText");
        var backIcon = new SymbolIcon { Symbol = Symbol.ArrowLeft, VerticalAlignment = VerticalAlignment.Center };
        UseResource(backIcon, GenericIcon.FontSizeProperty, "BrarivanIconInline");
        // The Escape keycap is built without the on-brand class, because it sits on a secondary
        // button.
        back.Content = ButtonContent(backIcon, ButtonText("BackText"), Keycap("EscapeKeyText", false));
        footer.Children.Add(back);

        var submit = new Button();
        Grid.SetColumn(submit, 2);
        submit.Classes.Add("primary");
        UseResource(submit, Layoutable.HeightProperty, "BrarivanControlHeight");
        // Submitting is possible only while CanSubmitPhone is true.
        BindTo(submit, IsEnabledProperty, "CanSubmitPhone");
        submit.Click += OnSubmitPhone;
        BindTo(submit, AutomationProperties.NameProperty, "SubmitText");
        submit.Content = ButtonContent(ButtonText("SubmitText"), Keycap("EnterKeyText", true));
        footer.Children.Add(submit);

        PhoneBody.Children.Add(footer);

        return PhoneBody;
    }

    /// <summary>
    /// The ellipse fills the square panel, for example 48 by 48 for the lock tile. The icon is
    /// centred on top of it, and both take their colours from warning resources.
    /// </summary>
    private static Panel IconTile(double size, Symbol symbol, Thickness margin)
    {
        var tile = new Panel
        {
            Width = size,
            Height = size,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = margin
        };
        var circle = new Ellipse();
        UseResource(circle, Shape.FillProperty, "WarningSubtleBrush");
        tile.Children.Add(circle);
        var icon = new SymbolIcon
        {
            Symbol = symbol,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        UseResource(icon, GenericIcon.FontSizeProperty, "BrarivanIconTile");
        UseResource(icon, TemplatedControl.ForegroundProperty, "WarningBrush");
        tile.Children.Add(icon);
        return tile;
    }

    /// <summary>
    /// The icon's path geometry, size and colour all come from dynamic resources, so a change of
    /// theme or resources updates the icon.
    /// </summary>
    private static PathIcon WhatsAppIcon()
    {
        var icon = new PathIcon { VerticalAlignment = VerticalAlignment.Center };
        UseResource(icon, PathIcon.DataProperty, "BrarivanWhatsAppGlyph");
        UseResource(icon, Layoutable.WidthProperty, "BrarivanIconControl");
        UseResource(icon, Layoutable.HeightProperty, "BrarivanIconControl");
        UseResource(icon, TemplatedControl.ForegroundProperty, "BrandAccentTextBrush");
        return icon;
    }

    private static ModalStatus Status()
    {
        var status = new ModalStatus();
        BindTo(status, ModalStatus.IsBusyProperty, "IsBusy");
        BindTo(status, ModalStatus.TextProperty, "StatusText");
        BindTo(status, ModalStatus.ToneProperty, "StatusTone");
        return status;
    }

    /// <summary>
    /// Children are laid out horizontally in the order given, 8 pixels apart. For example, the back
    /// button passes icon, text and keycap in that order.
    /// </summary>
    private static StackPanel ButtonContent(params Control[] children)
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center
        };
        panel.Children.AddRange(children);
        return panel;
    }

    private static TextBlock ButtonText(string textPath)
    {
        var text = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        BindTo(text, TextBlock.TextProperty, textPath);
        return text;
    }

    /// <summary>
    /// The text direction is fixed to left-to-right so key names are not reversed under a
    /// right-to-left layout. The on-brand class is added only when onBrand is true.
    /// </summary>
    private static Border Keycap(string textPath, bool onBrand)
    {
        var text = new TextBlock { FlowDirection = FlowDirection.LeftToRight };
        BindTo(text, TextBlock.TextProperty, textPath);
        var keycap = new Border { Child = text };
        keycap.Classes.Add("keycap");
        if (onBrand)
        {
            keycap.Classes.Add("on-brand");
        }
        return keycap;
    }

    /// <summary>
    /// Because the Binding has only a path, it resolves against the target's inherited DataContext.
    /// This is why every path in this view refers to the view model.
    /// </summary>
    private static void BindTo(AvaloniaObject target, AvaloniaProperty property, string path) =>
        target.Bind(property, new Binding(path));

    /// <summary>
    /// A dynamic resource binding re-reads the resource each time it changes, so brushes and sizes
    /// follow theme switches without the tree being rebuilt.
    /// </summary>
    private static void UseResource(AvaloniaObject target, AvaloniaProperty property, string key) =>
        target.Bind(property, new DynamicResourceExtension(key));
}
