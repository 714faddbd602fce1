/*
 * Lays out one arc gauge per engine in a centred row inside a given container and reuses those
 * gauges across calls. Show builds the gauges with the configure callback given to the
 * constructor. On every call it then sets each gauge's caption and value and runs the optional
 * update callback. Reset clears the cache so the next Show rebuilds. Fits reports whether the
 * engine count fits one grid row.
 */
using Microsoft.Maui.Controls;

namespace Seltabex.Display.Controls;

// Ein Motor passt immer in eine Rasterzeile, zwei nur ausserhalb der
// kompakten Ansicht.
internal sealed class EngineGaugeStrip
{
    private readonly Action<ArcGaugeView> _configure;
    private ArcGaugeView[]? _gauges;
    /// <summary>
    /// Stores the gauge size used at the last build, so a change of more than 1 triggers a rebuild.
    /// </summary>
    private double _builtSize;

    public EngineGaugeStrip(Action<ArcGaugeView> configure)
    {
        _configure = configure;
    }

    public static bool Fits(int engines, bool compact) => engines == 1 || (engines == 2 && !compact);

    public void Reset() => _gauges = null;

    // Ein Rundinstrument je Motor nebeneinander im Container; neu gebaut nur,
    // wenn sich die Anzahl oder die verfuegbare Groesse aendert.
    public void Show(View card, Layout container, IReadOnlyList<(string Name, double? Value)> engines,
        Action<ArcGaugeView>? update, double maxSize)
    {
        // Example: a card 432 wide with two engines and a maxSize of 180 leaves 400, or 200 each,
        // which is capped to 180. Before layout the width is 0, so each gauge gets maxSize.
        double width = card.Width > 0 ? card.Width - 32 : maxSize * engines.Count;
        double size = Math.Min(maxSize, width / Math.Max(1, engines.Count));
        if (_gauges is null || _gauges.Length != engines.Count || Math.Abs(_builtSize - size) > 1)
        {
            _builtSize = size;
            _gauges = engines.Select(_ =>
            {
                var gauge = new ArcGaugeView { ShowScaleLabels = true, Decimals = 0, WidthRequest = size, HeightRequest = size, InputTransparent = true };
                _configure(gauge);
                return gauge;
            }).ToArray();
            var row = new HorizontalStackLayout { Spacing = 8, HorizontalOptions = LayoutOptions.Center };
            foreach (var gauge in _gauges) row.Children.Add(gauge);
            // Clearing the container replaces any earlier row instead of stacking another one
            // beside it.
            container.Children.Clear();
            container.Children.Add(row);
        }
        for (int i = 0; i < engines.Count; i++)
        {
            var gauge = _gauges[i];
            gauge.Caption = engines[i].Name;
            gauge.HasValue = engines[i].Value is not null;
            // A missing value clears HasValue and parks the needle at MinValue.
            gauge.Value = engines[i].Value ?? gauge.MinValue;
            update?.Invoke(gauge);
        }
    }
}
