using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using FluentIcons.Avalonia;
using FluentIcons.Common;
using TalroVia.Presentation.Sales;

namespace TalroVia.Presentation.ViewModels;

/// <summary>One settlement row: resolved method name + already-formatted
/// amount. All value types - the widget renders it without touching
/// presentation services.</summary>
public readonly record struct CompletionPaymentLineViewModel(
    string MethodName,
    string AmountText,
    Symbol Icon);
