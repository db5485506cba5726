namespace TalroVia.Presentation.Features.Labels;

using TalroVia.Application.Printing;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Receipts;

/// <summary>
/// Every write the editor's workspace performs, each a typed seam:
/// the read snapshot and the preview samples, the two envelopes
/// (<see cref="SaveDesign"/> / <see cref="SaveStock"/>), <see cref="Assign"/>'s
/// assignment, <see cref="SaveTemplate"/>'s template upsert, and <see cref="Delay"/>, the
/// preview's settle clock.
///
/// The five seams without an envelope (<see cref="ReadSnapshot"/>,
/// <see cref="ReadDevice"/>, <see cref="ReadSamples"/>, <see cref="NewComposer"/>, and
/// <see cref="Delay"/>) are plain delegates.
/// </summary>
/// <param name="Localiser">The one localiser every sentence goes through.</param>
/// <param name="Formatter">The one formatter every rendered figure goes through.</param>
/// <param name="ReadSnapshot">The designs snapshot.</param>
/// <param name="ReadDevice">The device facts the fit check works from.</param>
/// <param name="ReadSamples">The preview's sample set.</param>
/// <param name="NewComposer">A new designed-label composer.</param>
/// <param name="SaveDesign">Persists one design.</param>
/// <param name="SaveStock">Persists one stored stock.</param>
/// <param name="Assign">Applies one design assignment request.</param>
/// <param name="SaveTemplate">Persists one label template.</param>
/// <param name="Delay">The debounce's clock.</param>
[EditionFeature(Feature.BarcodeLabels)]
public sealed record DesignsServices(
	ILocaliser Localiser,
	IValueFormatter Formatter,
	Func<DesignsSnapshot> ReadSnapshot,
	Func<LabelDeviceFacts> ReadDevice,
	Func<LabelPreviewSampleSet> ReadSamples,
	Func<DesignedLabelComposer> NewComposer,
	Func<LabelDesign, Task<GuardedOutcome<LabelDesignOutcome>>> SaveDesign,
	Func<StoredLabelStock, Task<GuardedOutcome<LabelStockOutcome>>> SaveStock,
	Func<LabelDesignAssignmentRequest, Task<GuardedOutcome<LabelDesignOutcome>>> Assign,
	Func<LabelTemplate, Task<GuardedOutcome<LabelTemplateOutcome>>> SaveTemplate,
	Func<TimeSpan, CancellationToken, Task> Delay)
{
	/// <summary>How long a change settles before the preview renders.</summary>
	public static readonly TimeSpan PreviewDebounce = TimeSpan.FromMilliseconds(150);

	/// <summary>
	/// How many catalogue products the preview takes at most.
	/// </summary>
	public const int MaximumPreviewProducts = 30;

	/// <summary>
	/// The <see cref="Delay"/> seam's production implementation: a literal
	/// wait on the timer the debounce stands on.
	/// </summary>
	public static Task RealDelay(TimeSpan duration, CancellationToken cancellationToken)
		=> Task.Delay(duration, cancellationToken);
}
