namespace Seltabex.Display.Services;

/// <summary>Hvorfor en bluetooth-scanning ikke kunne køre.</summary>
public enum BleScanProblem { None, NoRadio, NoPermission, Off, Failed }
