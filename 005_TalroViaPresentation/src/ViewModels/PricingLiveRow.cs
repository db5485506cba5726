/*
 * Declares an immutable display row holding a label, its already formatted value text, and flags
 * for bold emphasis and a separating rule above it.
 */
using System;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using FluentIcons.Common;
using Uri = System.Uri;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Procurement;
using TalroVia.Domain.Sales;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// Value is plain text, so any money or number formatting happens before the row is built.
/// </summary>
public sealed record PricingLiveRow(
    string Label,
    string Value,
    bool IsStrong,
    bool HasRuleAbove);
