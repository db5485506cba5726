// Stand-in for the TelmeZo cloud: one refused call, answered with the error envelope the client reads.
namespace TelmeZoCloud;

/// <summary>A refused call: its status, its <c>error_code</c>, and the <c>field</c> a validation refusal names.</summary>
public sealed record Refusal(int Status, string Code, string Field = "");
