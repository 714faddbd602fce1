namespace Seltabex.Display.Controls;

// Lysikonets form på lyskortene.
public enum LightIconType { Cabin, Strip }
