/*
 * Carries four display strings for one picture that raised a problem: its row, product, picture
 * and reason.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Interchange;

[EditionFeature(Feature.Interchange)]
public sealed record PictureProblemLine(string Row, string Product, string Picture, string Why);
