namespace TalroVia.Presentation.ViewModels;

using global::Avalonia.Media.Imaging;
using FluentIcons.Common;
using TalroVia.Application.Integration;
using TalroVia.Application.Sync;
using TalroVia.Core.Editions;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Inventory;

/// <summary>One stock batch offered for selection.</summary>
[EditionFeature(Feature.Inventory)]
public readonly record struct ConsignmentChoiceViewModel(Guid BatchUid, string ProductName, string BatchNo, string Expiry);
