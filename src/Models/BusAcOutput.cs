/*
 * One AC output reading for an instance and line, with nullable voltage, current, real power and
 * frequency and the UTC time it was received.
 */
namespace Seltabex.Display.Models;

/// <summary>Vekselstrømsudgangen — der hvor 230 V'en kommer ud af vekselretteren.</summary>
public sealed class BusAcOutput
{
    public int Instance { get; set; }

    public int Line { get; set; }

    public double? VoltageV { get; set; }
    public double? CurrentA { get; set; }
    public double? RealPowerW { get; set; }
    public double? FrequencyHz { get; set; }
    public DateTime ReceivedUtc { get; set; }
}
