using Microsoft.Maui.Controls;

namespace Seltabex.Display.Controls;

// Ein Motor passt immer in eine Rasterzeile, zwei nur ausserhalb der
// kompakten Ansicht.
internal sealed class EngineGaugeStrip
{
    private readonly Action<ArcGaugeView> _configure;
    private ArcGaugeView[]? _gauges;
    private double _builtSize;

    public EngineGaugeStrip(Action<ArcGaugeView> configure)
    {
        _configure = configure;
    }

    public static bool Fits(int engines, bool compact) => engines == 1 || (engines == 2 && !compact);

    public void Reset() => _gauges = null;
}
