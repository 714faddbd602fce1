namespace Seltabex.Display.Controls;

// Urkortets to store former (ClockWideInstrumentCard).
public enum ClockCardSize { Wide, Large }

// Farvetonen på en række i et bus-kort.
public enum BusCardAccent { None, Good, Warning, Error, Muted, Positive, Blue }

// Hvad batterihistorikkens graf viser.
public enum BatteryChartSeries { Voltage, StateOfCharge, Energy }

// Kort der kan vises for én kilde (batterikreds, motor); nøglen kommer fra kortets Ref.
public interface ISourceFilterable
{
    /// <summary>
    /// Both accessors are public and the key is nullable, so the host can assign or clear it at any
    /// time.
    /// </summary>
    string? SourceKey { get; set; }
}
