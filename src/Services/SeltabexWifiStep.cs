namespace Seltabex.Display.Services;

/// <summary>Et trin boksen melder mens den kommer på wifi: Step er "associated", "done" eller "failed"; Code er fejlkoden.</summary>
public sealed record SeltabexWifiStep(string Step, string? Code);
