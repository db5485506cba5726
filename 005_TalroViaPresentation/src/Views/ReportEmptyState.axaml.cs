using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using FluentIcons.Common;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Views;

[EditionFeature(Feature.ReportCore)]
public sealed partial class ReportEmptyState : UserControl
{
    public static readonly StyledProperty<Symbol> GlyphProperty =
        AvaloniaProperty.Register<ReportEmptyState, Symbol>(nameof(Glyph), Symbol.ChartMultiple);

    public static readonly StyledProperty<string?> HeadingProperty =
        AvaloniaProperty.Register<ReportEmptyState, string?>(nameof(Heading));

    public static readonly StyledProperty<string?> ReasonProperty =
        AvaloniaProperty.Register<ReportEmptyState, string?>(nameof(Reason));

    public static readonly StyledProperty<string?> PrimaryTextProperty =
        AvaloniaProperty.Register<ReportEmptyState, string?>(nameof(PrimaryText));

    public static readonly StyledProperty<string?> SecondaryTextProperty =
        AvaloniaProperty.Register<ReportEmptyState, string?>(nameof(SecondaryText));

    public static readonly RoutedEvent<RoutedEventArgs> PrimaryRequestedEvent =
        RoutedEvent.Register<ReportEmptyState, RoutedEventArgs>(nameof(PrimaryRequested), RoutingStrategies.Bubble);

    public static readonly RoutedEvent<RoutedEventArgs> SecondaryRequestedEvent =
        RoutedEvent.Register<ReportEmptyState, RoutedEventArgs>(nameof(SecondaryRequested), RoutingStrategies.Bubble);

    public ReportEmptyState() => InitializeComponent();

    public event EventHandler<RoutedEventArgs> PrimaryRequested
    {
        add => AddHandler(PrimaryRequestedEvent, value);
        remove => RemoveHandler(PrimaryRequestedEvent, value);
    }

    public event EventHandler<RoutedEventArgs> SecondaryRequested
    {
        add => AddHandler(SecondaryRequestedEvent, value);
        remove => RemoveHandler(SecondaryRequestedEvent, value);
    }

    public Symbol Glyph
    {
        get => GetValue(GlyphProperty);
        set => SetValue(GlyphProperty, value);
    }

    public string? Heading
    {
        get => GetValue(HeadingProperty);
        set => SetValue(HeadingProperty, value);
    }

    public string? Reason
    {
        get => GetValue(ReasonProperty);
        set => SetValue(ReasonProperty, value);
    }

    public string? PrimaryText
    {
        get => GetValue(PrimaryTextProperty);
        set => SetValue(PrimaryTextProperty, value);
    }

    public string? SecondaryText
    {
        get => GetValue(SecondaryTextProperty);
        set => SetValue(SecondaryTextProperty, value);
    }

    public bool FocusPrimary() => Card.FocusPrimary();

    private void OnPrimary(object? sender, RoutedEventArgs e) =>
        RaiseEvent(new RoutedEventArgs(PrimaryRequestedEvent));

    private void OnSecondary(object? sender, RoutedEventArgs e) =>
        RaiseEvent(new RoutedEventArgs(SecondaryRequestedEvent));
}
