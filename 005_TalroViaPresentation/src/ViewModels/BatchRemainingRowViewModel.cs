namespace TalroVia.Presentation.ViewModels;

using global::Avalonia.Media.Imaging;
using FluentIcons.Common;
using TalroVia.Application.Integration;
using TalroVia.Application.Sync;
using TalroVia.Core.Editions;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Inventory;

/// <summary>Where a batch's remaining stock sits right now.</summary>
[EditionFeature(Feature.Inventory)]
public readonly record struct BatchRemainingRowViewModel(string Where, string Quantity);
