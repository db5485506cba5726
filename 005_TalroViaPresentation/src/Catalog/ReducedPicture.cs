namespace TalroVia.Presentation.Catalog;

/// <summary>A product picture trimmed and re-encoded small enough to store: its encoded bytes, its size in pixels and its media type.</summary>
public sealed record ReducedPicture(byte[] Bytes, int Width, int Height, string MediaType);
