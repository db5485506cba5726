/*
 * Pairs a spool job id with a Win32 error code.
 */
namespace TalroVia.Adapters.Hardware.Transports.Windows;

public readonly record struct SpoolSubmission(
    int JobId,
    int Win32Error);
