namespace Seltabex.Display.Models;

// Bådens tilstand, som boksen gemmer den i alarmindstillingerne (tallet går over tråden).
public enum BoatMode { Home, Away, Anchored, Standby }

// Kortstørrelser på instrumentsiden; rækkefølgen bruges (>= LargeHigh er "bred").
public enum CardSize { Small, Medium, Large, LargeHigh, LargeWide, ExtraLarge, Fill }

// Lysets funktion; General er standarden (default).
public enum LightFunction { General, Navigation, Anchor, Underwater, ShorePower }

// Hvor et AIS-mål kommer fra (boksen sender tallet; ingen værdier læses i appen).
public enum AisTargetSource { }

// Instrumentkortenes typer — gemmes som navn (InstrumentCardSetting.Type). Rækkefølgen bruges:
// typerne fra SailTrim til SailArea lægges ikke af sig selv på instrumentbrættet
// (BoatSettings.EnsureKnownInstrumentCardTypes): kort der kræver en Ref, gamle brede typer og typer uden kort.
public enum InstrumentCardType
{
    /// <summary>
    /// Saved by name, so renaming a member loses saved cards of that type; reordering can move a
    /// type in or out of the range below.
    /// </summary>
    Speed, Depth, Wind, Position, Map, Navigation, Autopilot, Rudder, Battery, Fuel, EngineRpm, EngineTemp,
    Drive, Charger, Solar, ShorePower, Switches, Temperatures, Climate, Motion, Windlass, Weather,
    Marina, Clock, Alarms, Anchor, BusInfo, DistanceLog,
    /// <summary>
    /// SailTrim opens the range kept off the board by default; a type placed from here through
    /// SailArea is not added on its own.
    /// </summary>
    SailTrim, Light, LightWide, Spacer, Container, MapWide, MarinaWide, ClockWide, ClockLarge, Media, MediaMini, MediaWide,
    ContainerCenter, ContainerGroup, Column, Row, Split, Group, Condition, Current, Monitor,
    Entity, EntityChart, EntityComparison, LightingDevice, LightingZone, WindPower,
    PageLeft, PageCenter, PageRight, PageHidden, SailArea
}

// NMEA 2000 temperaturkilder (PGN 130312/130316).
public static class TemperatureSource
{
    /// <summary>
    /// These are the bus's source codes and must match them; the gaps are codes not used here.
    /// </summary>
    public const int Sea = 0, Outside = 1, Cabin = 4, FreezerOperating = 7;
}

// NMEA 2000 fugtighedskilder (PGN 130313).
public static class HumiditySource
{
    public const int Inside = 0;
}

// NMEA 2000 væsketyper (PGN 127505).
public static class NmeaFluidType
{
    public const int Fuel = 0;
}
