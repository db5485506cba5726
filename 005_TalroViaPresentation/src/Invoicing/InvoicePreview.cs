using System;

using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Invoicing;




/// <summary>Faturanın JPEG görüntüsü + gösterilecek kalem sayısı.</summary>
[EditionFeature(Feature.InvoiceAssistant)]
public sealed record InvoicePreview(byte[] Jpeg, Int32 Items);
