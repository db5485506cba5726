/*
 * Gathers what an alerts settings page needs: a record of services and callbacks, fixed glyph
 * strings, and a record describing one alert kind, each marked with the SettingsConfiguration
 * edition feature.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using TalroVia.Application.Alerts;
using TalroVia.Application.Settings;
using TalroVia.Presentation.Localisation;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Navigation;

namespace TalroVia.Presentation.Setup;

/// <summary>
/// MayRead is the only required callback; Actor, Evaluate, Audience, CanNavigate and InBuild are
/// nullable, so callers must handle their absence, and Evaluate may also complete with null.
/// </summary>
[EditionFeature (Feature.SettingsConfiguration)]
public sealed record AlertsPageServices (
	ISettingsService Settings
	, SettingsAdministration Administration
	, Func<UserActor>? Actor
	, SettingScopeContext Scope
	, TalroVia.Core.Formatting.IValueFormatter Formatter
	, Func<CancellationToken, Task<AlertEvaluation?>>? Evaluate
	, Func<PermissionKey, bool> MayRead
	, Func<PermissionKey, IReadOnlyList<string>>? Audience
	, Func<NavigationDestination, bool>? CanNavigate
	, Func<Feature?, bool>? InBuild);

/// <summary>
/// Each glyph is an expression-bodied property returning a fixed literal rather than a stored
/// field.
/// </summary>
[EditionFeature (Feature.SettingsConfiguration)]
public static class AlertsPageGlyphs
{
	public static string Critical => "‼";
	public static string Warning => "⚠";
	public static string Information => "ℹ";
	public static string Tick => "✓";
	public static string Chevron => "›";
	public static string Dot => "•";
}

/// <summary>
/// Threshold is optional; most display fields default to null or false, and OpenText falls back to
/// the ResourceKey default.
/// </summary>
[EditionFeature (TalroVia.Core.Editions.Feature.SettingsConfiguration)]
public sealed record AlertKind (
	AlertDefinition Definition
	, SettingDefinition<bool> Enabled
	, SettingDefinition<long>? Threshold
	, AlertCardKind Card
	, ResourceKey Label
	, ResourceKey Hint
	, ResourceKey? Prefix = null
	, ResourceKey? Unit = null
	, ResourceKey? CountKey = null
	, ResourceKey OpenText = default
	, string? OpenTab = null
	, bool ThisComputer = false
	, Feature? Feature = null
	, ResourceKey? ConfirmTitle = null
	, ResourceKey? ConfirmStill = null
	, string? SiblingId = null
	, bool OpensSales = false)
{
	/// <summary>
	/// Notable only when the enabled setting's consequence is at least Notable, so this relies on
	/// the ConsequenceClass members being declared in increasing order of effect.
	/// </summary>
	public bool IsNotable => Enabled.Consequence >= ConsequenceClass.Notable;
}
