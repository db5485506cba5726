/*
 * Records whether a spooled job exists, with its job and printer status values.
 */
namespace TalroVia.Adapters.Hardware.Transports.Windows;

public readonly record struct SpooledJobState(
    bool Exists,
    uint JobStatus,
    uint PrinterStatus);
