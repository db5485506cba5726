namespace TalroVia.Presentation.ViewModels;

using global::Avalonia.Media.Imaging;
using FluentIcons.Common;
using TalroVia.Application.Integration;
using TalroVia.Application.Sync;
using TalroVia.Core.Editions;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Inventory;

/// <summary>One line of a batch's override history.</summary>
[EditionFeature(Feature.Inventory)]
public readonly record struct BatchOverrideRowViewModel(string When, string What, string Who, string Reason, string Detail);
