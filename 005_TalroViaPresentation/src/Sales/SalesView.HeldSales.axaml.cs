/*
 * Builds the control tree for one held-sale row entirely in code and returns it as a RecordRow.
 * Every text, visibility, label and tag value is bound to the row's data context, so the same tree
 * serves any held sale without code setting values. Only the discard button's Click is wired, and
 * its Tag carries the bound Uid so one handler can tell rows apart.
 */
using System.Collections.Immutable;
using System.IO;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using FluentIcons.Avalonia;
using FluentIcons.Common;
using TalroVia.Application.Reporting;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Security;
using TalroVia.Domain.Sales;
using TalroVia.Domain.Payments;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Receipts;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Sales;

public sealed partial class SalesView : UserControl, IPageViewLifecycle
{
    // Row shown for each held (parked) sale.
    private RecordRow BuildHeldSaleRow()
    {
        // The path gets no geometry here, so anything it draws comes from the record-arrow style
        // class.
        var arrow = new Avalonia.Controls.Shapes.Path();
        arrow.Classes.Add("record-arrow");

        // Left-to-right flow with right alignment keeps the stamp reading left-to-right and pinned
        // to the right edge, even when the view flows right-to-left.
        var heldAt = new StampText
        {
            FlowDirection = FlowDirection.LeftToRight,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        heldAt.Classes.Add("record-subtitle");
        heldAt.Bind(StampText.StampProperty, new Binding("Time"));

        var total = new TextBlock
        {
            FlowDirection = FlowDirection.LeftToRight,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        total.Classes.Add("record-subtitle");
        total.Bind(TextBlock.TextProperty, new Binding("CustomerName"));

        var meta = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 3,
            VerticalAlignment = VerticalAlignment.Center,
        };
        meta.Children.Add(heldAt);
        meta.Children.Add(total);

        var discard = new Button();
        discard.Classes.Add("icon");
        discard.Classes.Add("compact");
        discard.Classes.Add("danger");
        // Tag receives the held sale's Uid, which sets this button apart from other rows' discard
        // buttons that share OnHeldRowDiscarded.
        discard.Bind(Control.TagProperty, new Binding("Uid"));
        discard.Click += OnHeldRowDiscarded;
        // The accessible name and the tooltip come from the same DiscardOneLabel binding, so
        // screen readers and hover text stay in step.
        discard.Bind(AutomationProperties.NameProperty, new Binding("DiscardOneLabel"));
        discard.Bind(ToolTip.TipProperty, new Binding("DiscardOneLabel"));

        var discardIcon = new SymbolIcon { Symbol = Symbol.Delete };
        discard.Content = discardIcon;
        // Font size is bound through a resource observable rather than read once, so it follows
        // later changes to that resource.
        discardIcon.Bind(SymbolIcon.FontSizeProperty, discardIcon.GetResourceObservable("BrarivanIconControl"));

        var trailing = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 14,
        };
        trailing.Children.Add(meta);
        trailing.Children.Add(discard);

        var title = new TextBlock
        {
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        title.Classes.Add("record-title");
        title.Bind(TextBlock.TextProperty, new Binding("Name"));

        var summary = new TextBlock
        {
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        summary.Classes.Add("record-subtitle");
        summary.Bind(TextBlock.TextProperty, new Binding("Items"));
        // The "!" negates HasNote, so the summary and the note are never shown together: with
        // HasNote true only the note shows, and with false only the summary.
        summary.Bind(Visual.IsVisibleProperty, new Binding("!HasNote"));

        var note = new TextBlock
        {
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        note.Classes.Add("record-subtitle");
        note.Bind(TextBlock.TextProperty, new Binding("Note"));
        note.Bind(Visual.IsVisibleProperty, new Binding("HasNote"));

        var body = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 2,
        };
        body.Children.Add(title);
        body.Children.Add(summary);
        body.Children.Add(note);

        // The arrow fills the leading slot and the text block fills the content slot. The time,
        // customer and discard button fill the trailing slot.
        return new RecordRow
        {
            Leading = arrow,
            Trailing = trailing,
            Content = body,
        };
    }
}
