namespace Seltabex.Display.Services;

/// <summary>Hvad båden laver lige nu (BoatActivityService).</summary>
public enum BoatActivity { Still, Sailing, InHarbour, Anchored, Standby }
