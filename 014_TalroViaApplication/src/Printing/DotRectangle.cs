namespace TalroVia.Application.Printing;

using TalroVia.Core.Editions;

/// <summary>
///     One axis-aligned raster rectangle, in printer dots, with its origin at the top-left corner of the usable
///     print area. This is the bridge between the font subsystem and the page assembler: a measured
///     object carries one of these sized to its rendered dot image, the assembler stacks them, and the GDI seam
///     transforms them into position-independent raster payloads. Coordinates are integers throughout, so
///     nothing finer than a dot is representable or needed.
/// </summary>
/// <param name="X">
///     The distance, in dots, from the left edge of the usable area to this rectangle's left
///     edge; the right edge is <c>X + Width</c>.
/// </param>
/// <param name="Y">
///     The distance, in dots, from the top edge of the usable area to this rectangle's top edge;
///     the bottom edge is <c>Y + Height</c>.
/// </param>
/// <param name="Width">
///     The rectangle's width, in dots.
/// </param>
/// <param name="Height">
///     The rectangle's height, in dots.
/// </param>
[EditionFeature(Feature.Label)]
public readonly record struct DotRectangle(int X, int Y, int Width, int Height);
