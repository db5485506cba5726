using System.Runtime.CompilerServices;
using TalroVia.Application.Alerts;
using TalroVia.Application.Reporting;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Presentation.Localisation;
using FluentIcons.Common;

namespace TalroVia.Presentation.ViewModels;

/// <summary>One dashboard stat card.</summary>
[EditionFeature(global::TalroVia.Core.Editions.Feature.ProductCatalog)]
public readonly record struct DashboardCardViewModel(
	string Caption,
	string Value,
	string Note,
	bool IsPending = false,
	bool HasFailed = false,
	ReportIntent Intent = default)
{
	/// <summary>True when the card carries a figure.</summary>
	public bool HasValue => !IsPending && !HasFailed;

	/// <summary>True when a tap reaches somewhere.</summary>
	public bool CanOpen => HasValue && Intent.CanOpen;
}

/// <summary>One row of the takings trend.</summary>
[EditionFeature(global::TalroVia.Core.Editions.Feature.ProductCatalog)]
public readonly record struct DashboardTrendRowViewModel(string Day, string Takings, double Value);

/// <summary>A preset offered by the preset picker.</summary>
[EditionFeature(global::TalroVia.Core.Editions.Feature.ProductCatalog)]
public readonly record struct DashboardPresetChoiceViewModel(ReportPreset Preset, string Name);

/// <summary>An entity offered by a dashboard pick box.</summary>
[EditionFeature(global::TalroVia.Core.Editions.Feature.ProductCatalog)]
public readonly record struct DashboardChoiceViewModel(Guid? Uid, string Name)
{
    /// <summary>No particular entity: the box reads "all" and filters nothing.</summary>
    public static DashboardChoiceViewModel All { get; } = new(null, string.Empty);
}

/// <summary>What one dashboard widget shows.</summary>
[EditionFeature(global::TalroVia.Core.Editions.Feature.ProductCatalog)]
public abstract class DashboardSectionViewModel
{
	/// <summary>
	/// The flags are fixed when the section is built; a section in a new state means building a new
	/// object.
	/// </summary>
	protected DashboardSectionViewModel(
		DashboardWidget widget,
		string heading,
		bool isPending,
		bool hasFailed)
	{
		Widget = widget;
		Heading = heading;
		IsPending = isPending;
		HasFailed = hasFailed;
	}

	/// <summary>The widget.</summary>
	public DashboardWidget Widget { get; }

	/// <summary>Its caption.</summary>
	public string Heading { get; }

	/// <summary>True when its report is running.</summary>
	public bool IsPending { get; }

	/// <summary>True when its report gave up.</summary>
	public bool HasFailed { get; }

	/// <summary>True when it holds anything to show.</summary>
	public bool HasContent => !IsPending && !HasFailed;
}

/// <summary>The takings trend, as bars.</summary>
[EditionFeature(global::TalroVia.Core.Editions.Feature.ProductCatalog)]
public sealed class DashboardTrendSectionViewModel : DashboardSectionViewModel
{
	/// <summary>
	/// The widget is fixed to the takings trend; only the heading and the state flags vary.
	/// </summary>
	public DashboardTrendSectionViewModel(string heading, bool isPending, bool hasFailed)
		: base(DashboardWidget.SalesTrend, heading, isPending, hasFailed)
	{
	}
}

/// <summary>The best-selling shelves, as bars.</summary>
[EditionFeature(global::TalroVia.Core.Editions.Feature.ProductCatalog)]
public sealed class DashboardShelvesSectionViewModel : DashboardSectionViewModel
{
	/// <summary>
	/// The widget is fixed to the top shelves; only the heading and the state flags vary.
	/// </summary>
	public DashboardShelvesSectionViewModel(string heading, bool isPending, bool hasFailed)
		: base(DashboardWidget.Shelves, heading, isPending, hasFailed)
	{
	}
}
