/*
 * Declares the edition-gated view model record that carries the list of return device destination
 * notes.
 */
using System.Collections.Generic;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

[EditionFeature(Feature.ReceiptReturnsOnOpgave)]
public sealed record ReturnDeviceDestinationsViewModel(
    IReadOnlyList<ReturnDeviceDestinationViewModel> Notes);
