namespace Seltabex.Display.Services;

/// <summary>Svaret fra låsen (adgangskoden).</summary>
public enum AccessCodeCheck { Ok, Wrong, LockedOut, TooShort, Unreachable }

/// <summary>Hvad autopiloten svarede på den seneste kommando.</summary>
public enum AutopilotOutcome { Confirmed, NotConfirmed, NotSupported, Failed }

/// <summary>En kontaktknap, der ikke blev sat (null = udført).</summary>
public enum SwitchButtonSetResult { ConfirmRequired, Failed }
