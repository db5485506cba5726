/*
 * Builds in code the visual tree for one still-clocked-in row: a warning-styled border holding a
 * grid line and an error line beneath it. The grid line holds an icon, the bold staff name with
 * its status, and an exit-time editor with its save button. Every control binds by path to the
 * row's data context, so one tree shape serves any row item. The save button's click goes to the
 * owning view, which is found through the service provider passed to Build.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using FluentIcons.Avalonia;
using FluentIcons.Avalonia.Internals;
using FluentIcons.Common;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.StaffPay;

/// <summary>
/// Manager-only timesheet capture view.
///
/// Every staff member who is still clocked in is rendered as a warning
/// notice with an exit-time editor and a save button.
/// </summary>
public sealed partial class AttendanceTodayView : UserControl
{
    /// <summary>
    /// Item template for open clock rows; Build returns a fresh control tree on each call.
    /// </summary>
    private class OpenClockRowTemplate
    {
        public static object Build(IServiceProvider services)
        {
            // The view is null when the provider offers no root object of this type; the row still
            // renders, but its save button then gets no click handler.
            var view = (services.GetService(typeof(IRootObjectProvider)) as IRootObjectProvider)?.RootObject as AttendanceTodayView;
            var names = new NameScope();

            var notice = new Border { Margin = new Thickness(0, 0, 0, 8) };
            notice.Classes.Add("warning-notice");
            // The name scope lives on the border so that ExitTime and SaveExit can be found by
            // name within this one row, separately from other rows.
            NameScope.SetNameScope(notice, names);

            var stack = new StackPanel { Spacing = 8 };
            notice.Child = stack;

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto,Auto"),
                ColumnSpacing = 12
            };
            stack.Children.Add(grid);

            var icon = new SymbolIcon { Symbol = Symbol.Warning, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(icon, 0);
            // Icon size follows a resource observable, so it updates if the resource changes.
            icon.Bind(GenericIcon.FontSizeProperty, icon.GetResourceObservable("BrarivanIconInline"));
            grid.Children.Add(icon);

            var message = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(message, 1);
            var nameRun = new Run { FontWeight = FontWeight.Bold };
            nameRun.Bind(Run.TextProperty, new Binding("StaffName"));
            // Name and status are two runs in one text block, joined by a literal space, so they
            // wrap as a single sentence.
            message.Inlines!.Add(nameRun);
            message.Inlines.Add(" ");
            var statusRun = new Run();
            statusRun.Bind(Run.TextProperty, new Binding("StatusText"));
            message.Inlines.Add(statusRun);
            grid.Children.Add(message);

            var exitLabel = new TextBlock { FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(exitLabel, 2);
            exitLabel.Bind(TextBlock.TextProperty, new Binding("Labels.ExitTime"));
            // The label, editor and button all bind visibility to CanEditExit, so they show or
            // hide together.
            exitLabel.Bind(Visual.IsVisibleProperty, new Binding("CanEditExit"));
            grid.Children.Add(exitLabel);

            var exitTime = new TimeBox { Name = "ExitTime", MinWidth = 150 };
            names.Register("ExitTime", exitTime);
            Grid.SetColumn(exitTime, 3);
            exitTime.Bind(Visual.IsVisibleProperty, new Binding("CanEditExit"));
            exitTime.Bind(TimeBox.RuleProperty, new Binding("ExitRule"));
            exitTime.Bind(TimeBox.TextProperty, new Binding("ExitTimeText") { Mode = BindingMode.TwoWay });
            // Text and Value are both two-way, so edits reach the row item through either
            // property.
            exitTime.Bind(TimeBox.ValueProperty, new Binding("ExitTime") { Mode = BindingMode.TwoWay });
            exitTime.Bind(TimeBox.PlaceholderProperty, new Binding("Labels.ExitTimePlaceholder"));
            exitTime.Bind(TimeBox.AccessibleNameProperty, new Binding("Labels.ExitTimeAccessibleName"));
            grid.Children.Add(exitTime);

            var saveExit = new Button { Name = "SaveExit" };
            names.Register("SaveExit", saveExit);
            Grid.SetColumn(saveExit, 4);
            saveExit.Classes.Add("primary");
            saveExit.Classes.Add("compact");
            saveExit.Bind(Visual.IsVisibleProperty, new Binding("CanEditExit"));
            // Visibility and enablement come from separate flags, so the button can show while
            // staying disabled.
            saveExit.Bind(InputElement.IsEnabledProperty, new Binding("CanSaveExit"));
            if (view is not null)
                saveExit.AddHandler(Button.ClickEvent, view.OnSaveExit, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            saveExit.Bind(ContentControl.ContentProperty, new Binding("Labels.SaveExit"));
            grid.Children.Add(saveExit);

            var exitHint = new TextBlock { TextWrapping = TextWrapping.Wrap };
            // The hint spans columns 3 and 4, the editor and button columns.
            Grid.SetColumn(exitHint, 3);
            Grid.SetColumnSpan(exitHint, 2);
            exitHint.Bind(TextBlock.TextProperty, new Binding("Labels.ExitHint"));
            exitHint.Classes.Add("hint");
            exitHint.Bind(Visual.IsVisibleProperty, new Binding("ShowExitHint"));
            grid.Children.Add(exitHint);

            // The error is added to the stack rather than the grid, so it sits on its own line
            // below the whole grid.
            var error = new TextBlock { TextWrapping = TextWrapping.Wrap };
            error.Bind(TextBlock.TextProperty, new Binding("Error"));
            error.Classes.Add("hint");
            error.Bind(TextBlock.ForegroundProperty, error.GetResourceObservable("BrarivanDangerTextBrush"));
            error.Bind(Visual.IsVisibleProperty, new Binding("HasError"));
            stack.Children.Add(error);

            // The border is the root of the tree, carrying the name scope set above.
            return notice;
        }
    }
}
