namespace TalroVia.Presentation.ViewModels;

using global::Avalonia.Media.Imaging;
using FluentIcons.Common;
using TalroVia.Application.Consignment;
using TalroVia.Application.Integration;
using TalroVia.Application.Permissions;
using TalroVia.Application.Services;
using TalroVia.Application.Sync;
using TalroVia.Application.Validation;
using TalroVia.Core.Editions;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.Factories;
using TalroVia.Presentation.Security;
using TalroVia.Presentation.Services;

/// <summary>One stock batch offered for selection.</summary>
[EditionFeature(Feature.Inventory)]
public readonly record struct ConsignmentChoiceViewModel(Guid BatchUid, string ProductName, string BatchNo, string Expiry);
