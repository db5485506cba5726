/*
 * Builds the attendance screen in code: a warning notice, then a toolbar for day navigation,
 * missing-exit strips, summary tiles and an attendance table, each bound by path to the data
 * context. Named controls go into one name scope, which is attached and completed only after every
 * control exists.
 */
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using FluentIcons.Avalonia;
using FluentIcons.Common;
using TalroVia.Presentation.Purchases;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.StaffPay;

/// <summary>Attendance feature screen.</summary>
[global::TalroVia.Core.Editions.EditionFeature(global::TalroVia.Core.Editions.Feature.StaffPayAttendance)]
public sealed partial class AttendanceTodayView : UserControl
{
    private void InitializeComponent()
    {
        var names = new NameScope();

        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("late"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("BrarivanWarningTextBrush")),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
            },
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("time"))
        {
            Setters =
            {
                new Setter(TextBlock.FontFeaturesProperty, new FontFeatureCollection { FontFeature.Parse("+tnum") }),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                new Setter(FlowDirectionProperty, FlowDirection.LeftToRight),
            },
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("note"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("BrarivanText2Brush")),
            },
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("chip-on").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("BrarivanBrandTintBrush")),
                new Setter(ContentPresenter.BorderBrushProperty, new DynamicResourceExtension("BrarivanBrandBrush")),
                new Setter(ContentPresenter.ForegroundProperty, new DynamicResourceExtension("BrarivanBrandTextBrush")),
            },
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("chip-on").Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("BrarivanBrandTintBrush")),
            },
        });

        var root = new Panel();
        Content = root;

        var todayFailure = new InlineNotice
        {
            Name = "TodayFailure",
            Tone = InlineNoticeTone.Warning,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 16, 0, 0),
        };
        names.Register("TodayFailure", todayFailure);
        todayFailure.Bind(InlineNotice.TextProperty, new Binding("LoadFailure"));
        todayFailure.Bind(IsVisibleProperty, new Binding("HasLoadFailure"));
        root.Children.Add(todayFailure);

        var body = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto"),
            Margin = new Thickness(0, 16, 0, 0),
        };
        body.Bind(IsVisibleProperty, new Binding("ShowsContent"));
        root.Children.Add(body);

        // Toolbar: day navigation and bulk marking.
        var toolbar = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,Auto,*,Auto"),
            ColumnSpacing = 12,
            Margin = new Thickness(0, 0, 0, 16),
        };
        Grid.SetRow(toolbar, 0);
        body.Children.Add(toolbar);

        var previousDay = new Button { Name = "PreviousDay", Padding = new Thickness(0), Content = InlineIcon(Symbol.ChevronLeft) };
        names.Register("PreviousDay", previousDay);
        Grid.SetColumn(previousDay, 0);
        previousDay.Classes.Add("secondary");
        previousDay.Bind(WidthProperty, new DynamicResourceExtension("BrarivanControlHeight"));
        previousDay.Click += OnPrevious;
        previousDay.Bind(AutomationProperties.NameProperty, new Binding("Words[today_previous]"));
        toolbar.Children.Add(previousDay);

        var dayBox = new DatePickerBox { Name = "DayBox", Width = 300 };
        names.Register("DayBox", dayBox);
        Grid.SetColumn(dayBox, 1);
        dayBox.Bind(DatePickerBox.RuleProperty, new Binding("DateRule"));
        dayBox.Bind(DatePickerBox.SelectedDateProperty, new Binding("SelectedDate") { Mode = BindingMode.TwoWay });
        dayBox.Bind(DatePickerBox.AccessibleNameProperty, new Binding("Words[today_date]"));
        dayBox.Bind(DatePickerBox.CalendarLabelProperty, new Binding("Words[today_calendar]"));
        toolbar.Children.Add(dayBox);

        var nextDay = new Button { Name = "NextDay", Padding = new Thickness(0), Content = InlineIcon(Symbol.ChevronRight) };
        names.Register("NextDay", nextDay);
        Grid.SetColumn(nextDay, 2);
        nextDay.Classes.Add("secondary");
        nextDay.Bind(WidthProperty, new DynamicResourceExtension("BrarivanControlHeight"));
        nextDay.Click += OnNext;
        nextDay.Bind(AutomationProperties.NameProperty, new Binding("Words[today_next]"));
        toolbar.Children.Add(nextDay);

        var goToday = new Button { Name = "GoToday" };
        names.Register("GoToday", goToday);
        Grid.SetColumn(goToday, 3);
        goToday.Classes.Add("secondary");
        goToday.BindClass("chip-on", new Binding("IsToday"), null);
        goToday.Click += OnToday;
        goToday.Bind(ContentControl.ContentProperty, new Binding("Words[today_go_today]"));
        toolbar.Children.Add(goToday);

        var markEveryone = new Button { Name = "MarkEveryone" };
        names.Register("MarkEveryone", markEveryone);
        Grid.SetColumn(markEveryone, 5);
        markEveryone.Classes.Add("secondary");
        markEveryone.Bind(IsVisibleProperty, new Binding("CanMarkEveryone"));
        markEveryone.Click += OnMarkEveryone;
        markEveryone.Bind(AutomationProperties.NameProperty, new Binding("Words[today_mark_everyone]"));
        toolbar.Children.Add(markEveryone);

        var markContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        markEveryone.Content = markContent;
        markContent.Children.Add(InlineIcon(Symbol.CheckmarkCircle));

        var markText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        markText.Bind(TextBlock.TextProperty, new Binding("Words[today_mark_everyone]"));
        markContent.Children.Add(markText);

        var keycap = new Border { VerticalAlignment = VerticalAlignment.Center };
        keycap.Classes.Add("keycap");
        var keycapText = new TextBlock();
        keycapText.Bind(TextBlock.TextProperty, new Binding("MarkEveryoneKey"));
        keycap.Child = keycapText;
        markContent.Children.Add(keycap);

        // Staff who clocked in but never clocked out.
        var missingExits = new ItemsControl
        {
            Name = "MissingExits",
            Margin = new Thickness(0, 0, 0, 12),
            ItemTemplate = new FuncDataTemplate<MissingExitStripViewModel>((_, _) => BuildMissingExitStrip()),
        };
        names.Register("MissingExits", missingExits);
        Grid.SetRow(missingExits, 1);
        missingExits.Bind(ItemsControl.ItemsSourceProperty, new Binding("Strips"));
        missingExits.Bind(IsVisibleProperty, new Binding("HasStrips"));
        body.Children.Add(missingExits);

        var dayTiles = new SummaryTiles { Name = "DayTiles", Margin = new Thickness(0, 0, 0, 16) };
        names.Register("DayTiles", dayTiles);
        Grid.SetRow(dayTiles, 2);
        dayTiles.Bind(SummaryTiles.TilesProperty, new Binding("Tiles"));
        dayTiles.Bind(IsVisibleProperty, new Binding("ShowsTiles"));
        body.Children.Add(dayTiles);

        // Attendance table.
        var todayTable = new Border { Name = "TodayTable", Padding = new Thickness(0), ClipToBounds = true };
        names.Register("TodayTable", todayTable);
        Grid.SetRow(todayTable, 3);
        todayTable.Classes.Add("card");
        body.Children.Add(todayTable);

        var tableGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto") };
        todayTable.Child = tableGrid;

        var head = new Border();
        Grid.SetRow(head, 0);
        head.Classes.Add("att-head");
        tableGrid.Children.Add(head);

        var headGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("1.4*,176,336,336,*"),
            Margin = new Thickness(16, 0, 16, 0),
        };
        head.Child = headGrid;
        headGrid.Children.Add(HeaderCell(0, "Words[today_column_person]"));
        headGrid.Children.Add(HeaderCell(1, "Words[today_column_today]"));
        headGrid.Children.Add(HeaderCell(2, "Words[today_column_came_in]"));
        headGrid.Children.Add(HeaderCell(3, "Words[today_column_left]"));
        headGrid.Children.Add(HeaderCell(4, "Words[today_column_note]"));

        var todayRows = new ItemsControl
        {
            Name = "TodayRows",
            ItemTemplate = new FuncDataTemplate<AttendanceTodayRowViewModel>((_, _) => BuildTodayRow()),
        };
        names.Register("TodayRows", todayRows);
        Grid.SetRow(todayRows, 1);
        todayRows.Bind(ItemsControl.ItemsSourceProperty, new Binding("Rows"));
        tableGrid.Children.Add(todayRows);

        var emptyHint = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(24),
        };
        Grid.SetRow(emptyHint, 1);
        emptyHint.Bind(TextBlock.TextProperty, new Binding("EmptyText"));
        emptyHint.Classes.Add("hint");
        emptyHint.Bind(IsVisibleProperty, new Binding("IsEmpty"));
        tableGrid.Children.Add(emptyHint);

        NameScope.SetNameScope(this, names);
        names.Complete();
    }

    private static SymbolIcon InlineIcon(Symbol symbol)
    {
        var icon = new SymbolIcon { Symbol = symbol };
        // Size comes from a dynamic resource, so it follows resource changes at run time.
        icon.Bind(SymbolIcon.FontSizeProperty, new DynamicResourceExtension("BrarivanIconInline"));
        return icon;
    }

    private static TextBlock HeaderCell(int column, string labelPath)
    {
        var cell = new TextBlock();
        Grid.SetColumn(cell, column);
        cell.Classes.Add("att-th");
        // The label is a binding path such as "Words[today_column_person]".
        cell.Bind(TextBlock.TextProperty, new Binding(labelPath));
        return cell;
    }
}
