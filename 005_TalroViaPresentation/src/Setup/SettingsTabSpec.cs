using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Setup;

/// <summary>
/// One of a page's tabs, and what it is called. A page declares its tabs once,
/// before it registers a setting, and names its settings' tab by this key.
/// </summary>
/// <remarks>
/// The key is ours and is what a setting says it belongs to — never the text,
/// which may be reworded or translated.
/// </remarks>
public sealed record SettingsTabSpec(string Key, ResourceKey Title);
