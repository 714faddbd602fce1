namespace Seltabex.Display.Models;

/// <summary>Outcome of a diagnostics upload — success means the server has the data.</summary>
public sealed class DiagnosticsSendResult
{
    /// <summary>
    /// Defaults to false, so a result built without setting it reads as a failure.
    /// </summary>
    public bool Success { get; init; }

    /// <summary>
    /// Null on success. On failure: a friendly, actionable message — shown verbatim,
    /// so it names exactly what the customer should do next.
    /// </summary>
    public string? Message { get; init; }
}
