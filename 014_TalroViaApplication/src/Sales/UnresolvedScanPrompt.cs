namespace TalroVia.Application.Sales;

/// <summary>
/// The question a code that matched nothing raises.
/// </summary>
/// <remarks>
/// The flags say whether each choice exists, which depends on what the code looks
/// like — a weigh-scale code with embedded weight is nothing a blank product could
/// match after saving, nor a code to attach to an existing product.
/// </remarks>
public readonly record struct UnresolvedScanPrompt(
    string Code,
    BarcodeOrigin Origin,
    bool MayCreateProduct,
    bool MayAttachBarcode);
