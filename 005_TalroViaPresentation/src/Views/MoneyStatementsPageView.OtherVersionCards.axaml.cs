/*
 * Builds, in code, the Avalonia control tree for one statement section card, binding every part by
 * path to the card's data context. A titled card holds a vertical stack: a header grid with a
 * label column and three figure columns, an empty-section hint, a list of statement rows and a
 * bordered footnote. Boolean bindings switch each of these on or off, so one built tree fits
 * sections of any shape.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Media;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

public sealed partial class MoneyStatementsPageView : UserControl
{

    private static partial class StatementCardTemplates
    {
        /// <summary>
        /// Builds the card for one statement section: a heading row, the empty-section hint,
        /// the statement lines and an optional footnote.
        /// </summary>
        public static Control BuildStatementCard(IServiceProvider services)
        {
            // Zero padding lets the header, hint and footnote set their own insets through their
            // margins.
            var card = new TitledCard { Padding = new Thickness(0, 0, 0, 0) };
            card.Bind(TitledCard.TitleProperty, new Binding("Title"));
            card.Bind(TitledCard.CaptionProperty, new Binding("Caption"));

            var content = new StackPanel();
            card.Content = content;

            // The label column takes the leftover width. The three Auto columns each hold a
            // 116-wide figure heading, so all three shown use 348 pixels.
            var header = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto"),
                Margin = new Thickness(16, 8, 16, 8)
            };
            header.Bind(Visual.IsVisibleProperty, new Binding("ShowsHeader"));
            content.Children.Add(header);

            var label = new TextBlock();
            label.Bind(TextBlock.TextProperty, new Binding("LabelHeader"));
            label.Classes.Add("hint");
            label.Classes.Add("strong");
            // No column is set, so the label sits in column 0.
            header.Children.Add(label);

            AddFigureHeader(header, 1, "FirstAmountHeader", "ShowsFirstAmount");
            AddFigureHeader(header, 2, "SecondAmountHeader", "ShowsSecondAmount");
            AddFigureHeader(header, 3, "ThirdAmountHeader", "ShowsThirdAmount");

            var emptyHint = new TextBlock
            {
                Margin = new Thickness(16, 12, 16, 12),
                TextWrapping = TextWrapping.Wrap
            };
            // The text comes from the enclosing UserControl's DataContext, not from the section.
            // The section's IsEmpty only decides whether the hint shows.
            emptyHint.Bind(TextBlock.TextProperty, new Binding("DataContext.EmptySectionText")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
            });
            emptyHint.Classes.Add("hint");
            emptyHint.Bind(Visual.IsVisibleProperty, new Binding("IsEmpty"));
            content.Children.Add(emptyHint);

            // Each item gets a freshly built row control, and the service provider is passed on to
            // it.
            var rows = new ItemsControl
            {
                ClipToBounds = true,
                ItemTemplate = new FuncDataTemplate<MoneyStatementRow>((_, _) => BuildStatementRow(services))
            };
            rows.Bind(ItemsControl.ItemsSourceProperty, new Binding("Rows"));
            content.Children.Add(rows);

            var footer = new Border { BorderThickness = new Thickness(0, 1, 0, 0) };
            // The brush tracks the resource lookup, so the border follows later changes to that
            // resource.
            footer.Bind(Border.BorderBrushProperty, footer.GetResourceObservable("BorderSubtleBrush"));
            footer.Bind(Visual.IsVisibleProperty, new Binding("HasFootnote"));
            content.Children.Add(footer);

            var notice = new InlineNotice
            {
                Tone = InlineNoticeTone.Neutral,
                Margin = new Thickness(12, 12, 12, 12)
            };
            notice.Bind(InlineNotice.TextProperty, new Binding("Footnote"));
            footer.Child = notice;

            return card;
        }

        /// <summary>
        /// The textPath and visiblePath values are binding paths resolved against the card's data
        /// context.
        /// </summary>
        private static void AddFigureHeader(Grid header, int column, string textPath, string visiblePath)
        {
            var figure = new TextBlock { Width = 116 };
            Grid.SetColumn(figure, column);
            figure.Bind(TextBlock.TextProperty, new Binding(textPath));
            figure.Classes.Add("hint");
            figure.Classes.Add("strong");
            figure.Classes.Add("figure");
            figure.Bind(Visual.IsVisibleProperty, new Binding(visiblePath));
            header.Children.Add(figure);
        }
    }
}
