using Seltabex.Display.Core;

namespace Seltabex.Display.Models;

/// <summary>
/// Aylos MMSI-områder.
///
///   1.000.000.000 – 1.999.999.999  Seltabex kort           SELTABEX-xxxxx
///   2.000.000.000 – 2.016.711.679  Seltabex-radar           Radar x
///   2.016.711.680 – 2.016.777.215  MARPA-mål            MARPA x
/// </summary>
public static class SeltabexMmsi
{
    public const uint Foerste = 1_000_000_000;
    public const uint FoersteRadar = 2_000_000_000;
    public const uint FoersteMarpa = 2_016_711_680;

    /// <summary>
    /// A half-open range, from 1,000,000,000 up to but not including 2,000,000,000.
    /// </summary>
    public static bool ErSeltabex(uint mmsi) => mmsi is >= Foerste and < FoersteRadar;

    public static bool ErSeltabex(long mmsi) => mmsi is >= Foerste and < FoersteRadar;

    /// <summary>
    /// There is no upper bound, so every MARPA number also counts as radar.
    /// </summary>
    public static bool ErRadar(long mmsi) => mmsi >= FoersteRadar;

    public static bool ErMarpa(long mmsi) =>
        mmsi is >= FoersteMarpa and < FoersteMarpa + 65_536;

    /// <summary>Det MMSI-mærkat appen viser i stedet for det lange tal.</summary>
    public static string Vis(uint mmsi) => Vis((long)mmsi);

    public static string Vis(long mmsi)
    {
        // MARPA must be tested before radar, since every MARPA number also passes ErRadar. Both
        // labels keep only mmsi modulo 65,536.
        if (ErMarpa(mmsi)) return $"MARPA {mmsi % 65_536}";
        if (ErRadar(mmsi)) return $"Radar {mmsi % 65_536}";
        // Shows the last five digits, zero-padded. For example, 1,000,000,042 shows as
        // SELTABEX-00042.
        if (ErSeltabex(mmsi)) return $"SELTABEX-{mmsi % 100_000:00000}";
        return mmsi.ToString();
    }

    /// <summary>Kort form til AIS-mål uden navn.</summary>
    public static string MedMaerkat(uint mmsi) => MedMaerkat((long)mmsi);

    /// <summary>
    /// Only ordinary numbers get the MMSI prefix.
    /// </summary>
    public static string MedMaerkat(long mmsi) => ErSeltabex(mmsi) || ErRadar(mmsi) || ErMarpa(mmsi)
        ? Vis(mmsi)
        : $"MMSI {mmsi}";
}
