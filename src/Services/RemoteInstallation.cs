using System.Text.Json.Nodes;

namespace Seltabex.Display.Services;

/// <summary>En installation med licensnøgle, navn, aktiveringstid og
/// udløbstid.</summary>
public sealed record RemoteInstallation(
    string LicenseKey,
    string Label,
    bool IsActivated,
    DateTime? ActivatedUtc,
    DateTime ExpiresUtc);
