/*
 * Draws small instrument graphics and builds the text content of bus data cards from the live bus
 * snapshot. Four IDrawable classes (a heel gauge, a charger stage track, gear and trim columns,
 * and an anchor rode gauge) read values from settable properties and render them in Draw. Each
 * Draw returns early when the rect is under 40 by 30. The card classes derive from
 * BusDataInstrumentCard and override Build to turn LiveDataStore.BusData into an optional hero
 * value plus rows, returning null when there is nothing to show. MotionInstrumentCard owns a
 * HeelVisual, sets its roll inside Build and exposes it through Visual, so the gauge shows
 * whatever roll the last Build saw.
 */
using Seltabex.Display.Core;
using Seltabex.Display.Services;
using Microsoft.Maui.Graphics;

namespace Seltabex.Display.Controls;

/// <summary>
/// Draws a dial with a ±30° scale and a boat silhouette tilted by RollDegrees over a water band;
/// with RollDegrees null only the dial, glow and water are drawn.
/// </summary>
internal sealed class HeelVisual : IDrawable
{
    public double? RollDegrees { get; set; }

    public void Draw(ICanvas canvas, RectF rect)
    {
        if (rect.Width < 40 || rect.Height < 30)
        {
            return;
        }

        float centerX = rect.Width / 2;
        // The radius is bounded by half the width less a 6 px margin and by 0.62 of the height.
        // For a 200×100 rect that is min(94, 62) = 62, and centerY is 50 + 26 = 76, so the centre
        // sits low and the upper arc fills the space.
        float radius = Math.Min(rect.Width / 2 - 6, rect.Height * 0.62f);
        if (radius < 12)
        {
            return;
        }

        float centerY = rect.Height * 0.5f + radius * 0.42f;
        bool dark = BusVisualColors.Dark;
        // A roll under 0.5° in magnitude, or no roll, is Gold; positive roll is Starboard and
        // negative is Port. A roll of 3 therefore gives Starboard. The 0.5 threshold matches the
        // Upright cutoff in MotionInstrumentCard.
        Color rollColor = RollDegrees is { } value && Math.Abs(value) >= 0.5
            ? (value > 0 ? BusVisualColors.Starboard : BusVisualColors.Port)
            : BusVisualColors.Gold;

        canvas.SetFillPaint(new RadialGradientPaint
        {
            StartColor = dark ? Color.FromArgb("#1B2850") : BusVisualColors.Accent.WithAlpha(0.14f),
            EndColor = dark ? Color.FromArgb("#001B2850") : BusVisualColors.Accent.WithAlpha(0),
            Center = new Point(0.5, 0.55),
            Radius = 0.5,
        }, new RectF(centerX - radius * 1.15f, centerY - radius * 1.15f * 1.1f, radius * 2.3f, radius * 2.3f));
        canvas.FillCircle(centerX, centerY - radius * 0.1f, radius * 1.15f);

        canvas.StrokeLineCap = LineCap.Round;
        canvas.StrokeSize = Math.Max(3, radius * 0.06f);
        // Port and starboard halves of the scale arc. Subtracting 90° places 0° straight above the
        // centre, because the canvas y axis points down.
        foreach ((float from, float to, Color color) in new[]
        {
            (-30f, 0f, BusVisualColors.Port),
            (0f, 30f, BusVisualColors.Starboard),
        })
        {
            PathF arc = new();
            for (int i = 0; i <= 20; i++)
            {
                // Each arc is built from 21 points. For the port arc at i = 10 the angle is -15 -
                // 90 = -105°, which lands just left of the top.
                float angle = ((from + (to - from) * i / 20) - 90) * MathF.PI / 180;
                PointF point = new(centerX + radius * MathF.Cos(angle), centerY + radius * MathF.Sin(angle));
                if (i == 0)
                {
                    arc.MoveTo(point);
                }
                else
                {
                    arc.LineTo(point);
                }
            }
            canvas.StrokeColor = color.WithAlpha(0.45f);
            canvas.DrawPath(arc);
        }

        canvas.StrokeSize = 1.5f;
        canvas.StrokeColor = BusVisualColors.Label;
        // Seven ticks run from -30° to +30° in 10° steps. Each starts 3 px outside the arc, and
        // the 0° tick is longer at 0.16r against 0.09r.
        for (int values = -30; values <= 30; values += 10)
        {
            float angle = (values - 90) * MathF.PI / 180;
            float length = values == 0 ? radius * 0.16f : radius * 0.09f;
            canvas.DrawLine(centerX + (radius + 3) * MathF.Cos(angle), centerY + (radius + 3) * MathF.Sin(angle), centerX + (radius - length) * MathF.Cos(angle), centerY + (radius - length) * MathF.Sin(angle));
        }

        // The water band is drawn after the boat, starting 0.05r below the centre, so it covers
        // the part of the hull below this line.
        float keelY = centerY + radius * 0.05f;
        if (RollDegrees is { } roll)
        {
            // SaveState and RestoreState bracket the translate and rotate, so the water band
            // afterwards is drawn unrotated. The clamp draws any roll beyond ±45° at 45°.
            canvas.SaveState();
            canvas.Translate(centerX, centerY);
            canvas.Rotate((float)Math.Clamp(roll, -45, 45));

            // The sail triangle runs from 0.84r to 0.14r above the centre and reaches 0.3r to the
            // right of the mast.
            PathF mast = new();
            mast.MoveTo(0, -radius * 0.84f);
            mast.LineTo(0, -radius * 0.14f);
            mast.LineTo(radius * 0.3f, -radius * 0.14f);
            mast.Close();
            canvas.SetFillPaint(new LinearGradientPaint
            {
                StartColor = Colors.White.WithAlpha(dark ? 0.3f : 0.85f),
                EndColor = BusVisualColors.Accent.WithAlpha(dark ? 0.12f : 0.25f),
                StartPoint = new Point(0, 0),
                EndPoint = new Point(1, 1),
            }, new RectF(0, -radius * 0.84f, radius * 0.3f, radius * 0.7f));
            canvas.FillPath(mast);

            // Each glow is cleared with a zero shadow right after its shape, so it does not carry
            // over to the next shapes.
            canvas.SetShadow(new SizeF(0, 0), 6, rollColor.WithAlpha(0.5f));
            canvas.StrokeColor = dark ? Color.FromArgb("#E8EDF5") : Color.FromArgb("#2A3550");
            canvas.StrokeSize = Math.Max(2, radius * 0.035f);
            canvas.StrokeLineCap = LineCap.Round;
            canvas.DrawLine(0, -radius * 0.06f, 0, -radius * 0.88f);
            canvas.SetShadow(SizeF.Zero, 0, null);

            // The deck edge sits at -0.06r, and two quadratic curves meet at a keel point 0.3r
            // below the centre.
            float halfWidth = radius * 0.42f;
            PathF hull = new();
            hull.MoveTo(-halfWidth, -radius * 0.06f);
            hull.LineTo(halfWidth, -radius * 0.06f);
            hull.QuadTo(halfWidth * 0.9f, radius * 0.22f, 0, radius * 0.3f);
            hull.QuadTo(-halfWidth * 0.9f, radius * 0.22f, -halfWidth, -radius * 0.06f);
            hull.Close();
            canvas.SetShadow(new SizeF(0, radius * 0.05f), 10, Colors.Black.WithAlpha(dark ? 0.55f : 0.25f));
            canvas.SetFillPaint(new LinearGradientPaint
            {
                StartColor = dark ? Color.FromArgb("#A9D4EA") : Color.FromArgb("#4A9BC6"),
                EndColor = dark ? Color.FromArgb("#2E6A8A") : Color.FromArgb("#1E5878"),
                StartPoint = new Point(0, 0),
                EndPoint = new Point(0, 1),
            }, new RectF(-halfWidth, -radius * 0.06f, halfWidth * 2, radius * 0.36f));
            canvas.FillPath(hull);
            canvas.SetShadow(SizeF.Zero, 0, null);
            canvas.StrokeColor = Colors.White.WithAlpha(dark ? 0.55f : 0.8f);
            canvas.StrokeSize = Math.Max(1.2f, radius * 0.02f);
            canvas.DrawLine(-halfWidth, -radius * 0.06f, halfWidth, -radius * 0.06f);

            // The masthead dot repeats the roll colour chosen above.
            canvas.SetShadow(new SizeF(0, 0), 10, rollColor);
            canvas.FillColor = rollColor;
            canvas.FillCircle(0, -radius * 0.88f, Math.Max(3, radius * 0.06f));
            canvas.SetShadow(SizeF.Zero, 0, null);
            canvas.RestoreState();
        }

        canvas.SetFillPaint(new LinearGradientPaint
        {
            StartColor = BusVisualColors.Accent.WithAlpha(dark ? 0.35f : 0.3f),
            EndColor = BusVisualColors.Accent.WithAlpha(0),
            StartPoint = new Point(0, 0),
            EndPoint = new Point(0, 1),
        }, new RectF(centerX - radius, keelY, radius * 2, rect.Height - keelY));
        canvas.FillRectangle(centerX - radius, keelY, radius * 2, rect.Height - keelY);
        canvas.StrokeColor = BusVisualColors.Accent.WithAlpha(0.7f);
        canvas.StrokeSize = 1.5f;
        canvas.DrawLine(centerX - radius, keelY, centerX + radius, keelY);
    }
}

/// <summary>
/// Shows three nodes on a track for the charger state codes in Stages. State selects the active
/// node by its index in Stages. State 9 paints every node Port, and any other unlisted value leaves
/// all nodes muted with no progress line.
/// </summary>
internal sealed class ChargerStageVisual : IDrawable
{
    private static readonly int[] Stages = [1, 2, 5];

    public int? State { get; set; }

    public void Draw(ICanvas canvas, RectF rect)
    {
        if (rect.Width < 40 || rect.Height < 30)
        {
            return;
        }

        // IndexOf yields -1 for a null State or an unlisted code, so State 2 gives 1 and State 7
        // gives -1.
        int active = State is { } state ? Array.IndexOf(Stages, state) : -1;
        bool inhibited = State == 9;
        // Text and node sizes scale with height but are clamped; a height of 100 gives nodeSize 11
        // and radius 10.
        float nodeSize = Math.Clamp(rect.Height * 0.11f, 9, 13);
        float radius = Math.Clamp(rect.Height * 0.1f, 6, 11);
        float lineY = rect.Height * 0.42f;
        float from = radius + 4;
        float to = rect.Width - radius - 4;
        canvas.StrokeLineCap = LineCap.Round;
        canvas.StrokeSize = 3;
        canvas.StrokeColor = BusVisualColors.Track;
        canvas.DrawLine(from, lineY, to, lineY);
        // The progress line is skipped at index 0, where it would have zero length. Index 1
        // reaches halfway and index 2 reaches the end.
        if (active > 0)
        {
            canvas.StrokeColor = BusVisualColors.Starboard.WithAlpha(0.6f);
            canvas.DrawLine(from, lineY, from + ((to - from) * active / (Stages.Length - 1)), lineY);
        }

        for (int i = 0; i < Stages.Length; i++)
        {
            float x = from + ((to - from) * i / (Stages.Length - 1));
            // Inhibited overrides everything; otherwise the active node is Starboard, earlier
            // nodes are dimmed Starboard, and later ones are Muted.
            Color color = inhibited ? BusVisualColors.Port : i == active ? BusVisualColors.Starboard : i < active ? BusVisualColors.Starboard.WithAlpha(0.55f) : BusVisualColors.Muted;
            if (i == active)
            {
                canvas.SetShadow(new SizeF(0, 0), 8, color.WithAlpha(0.6f));
                canvas.FillColor = color;
                canvas.FillCircle(x, lineY, radius);
                canvas.SetShadow(SizeF.Zero, 0, null);
            }
            else
            {
                canvas.FillColor = color;
                canvas.FillCircle(x, lineY, radius * 0.7f);
            }

            canvas.FontColor = i == active ? BusVisualColors.Text : BusVisualColors.Label;
            canvas.FontSize = nodeSize;
            // Each label is as wide as the spacing between two nodes, so neighbouring labels do
            // not overlap.
            canvas.DrawTextCentered(BusDataText.Code("ChargerState", Stages[i]), x, lineY + radius + nodeSize,
                nodeSize, (to - from) / (Stages.Length - 1));
        }
    }
}

internal sealed partial class GearTrimVisual : IDrawable
{
    /// <summary>
    /// Holds one entry per engine, and each entry gets its own column of width.
    /// </summary>
    public List<int?> Gears { get; set; } = [];

    public double? TrimPortPercent { get; set; }

    public double? TrimStarboardPercent { get; set; }

    // Gearet pr. motor øverst, trimklapperne (bagbord, styrbord) som to lodrette søjler nederst.
    public void Draw(ICanvas canvas, RectF rect)
    {
        if (rect.Width < 40 || rect.Height < 30)
        {
            return;
        }

        float fontSize = Math.Clamp(rect.Height * 0.16f, 10, 16);
        // Max(1) keeps the division defined for an empty list, in which case the loop draws no
        // gear text.
        float column = rect.Width / Math.Max(1, Gears.Count);
        for (int i = 0; i < Gears.Count; i++)
        {
            // Gear code 2 is drawn in Port colour and 0 in Starboard colour; any other code,
            // including null, uses Text.
            canvas.FontColor = Gears[i] == 2 ? BusVisualColors.Port : Gears[i] == 0 ? BusVisualColors.Starboard : BusVisualColors.Text;
            canvas.FontSize = fontSize;
            canvas.DrawTextCentered(BusDataText.Code("Gear", Gears[i]), column * (i + 0.5f), fontSize, fontSize, column);
        }

        // The trim columns start below two font heights. For a height of 100 the font is 16, so
        // top is 36 and height is 60.
        float top = fontSize * 2 + 4;
        float height = rect.Height - top - 4;
        // Trim is skipped only if the area is too short or both values are null. If just one value
        // is null, its empty track is still drawn.
        if (height < 10 || (TrimPortPercent is null && TrimStarboardPercent is null))
        {
            return;
        }

        foreach ((double? percent, float x, Color color) in new[]
        {
            (TrimPortPercent, rect.Width * 0.35f, BusVisualColors.Port),
            (TrimStarboardPercent, rect.Width * 0.65f, BusVisualColors.Starboard),
        })
        {
            canvas.FillColor = BusVisualColors.Track;
            canvas.FillRoundedRectangle(x - 5, top, 10, height, 5);
            if (percent is not { } value)
            {
                continue;
            }
            // The fill grows down from the top of the track, so 50% of 60 px fills 30 px. Max(10)
            // keeps a full rounded cap visible even at 0%.
            float filled = height * (float)Math.Clamp(value / 100, 0, 1);
            canvas.FillColor = color;
            canvas.FillRoundedRectangle(x - 5, top, 10, Math.Max(10, filled), 5);
        }
    }
}

/// <summary>
/// Draws a deck marker with a dashed rode line down to an anchor symbol. The depth is scaled
/// against a rounded range, and Docked forces the rode to zero.
/// </summary>
internal sealed class WindlassVisual : IDrawable
{
    public double? RodeOutMetres { get; set; }

    public int? Motion { get; set; }

    public bool Docked { get; set; }

    public void Draw(ICanvas canvas, RectF rect)
    {
        if (rect.Width < 40 || rect.Height < 30)
        {
            return;
        }

        float x = rect.Width * 0.42f;
        float top = 10;
        float bottom = rect.Height - 12;
        double rode = Docked ? 0 : RodeOutMetres ?? 0;
        // The scale is rode plus 5, rounded up to the next 10, with a floor of 30. A rode of 42
        // gives 50, while 0 or 25 gives 30. Since the scale always exceeds the rode, the anchor
        // stays above bottom.
        double scale = Math.Max(30, Math.Ceiling((rode + 5) / 10) * 10);
        float rodeY = top + ((bottom - top) * (float)(rode / scale));

        canvas.StrokeColor = BusVisualColors.Track;
        canvas.StrokeSize = 1.5f;
        canvas.DrawLine(rect.Width - 6, top, rect.Width - 6, bottom);
        canvas.FontColor = BusVisualColors.Label;
        canvas.FontSize = 9;
        canvas.DrawString($"{scale:0} m", 0, bottom - 2, rect.Width - 8, 12, HorizontalAlignment.Right, VerticalAlignment.Top);

        PathF deck = new();
        deck.MoveTo(x - 14, top - 4);
        deck.LineTo(x + 14, top - 4);
        deck.LineTo(x, top + 6);
        deck.Close();
        canvas.FillColor = BusVisualColors.Label;
        canvas.FillPath(deck);
        canvas.StrokeColor = BusVisualColors.Accent;
        canvas.StrokeSize = 2.5f;
        canvas.StrokeDashPattern = [4, 3];
        // Max keeps the line from running upward. The dash pattern is reset afterwards so later
        // strokes are solid.
        canvas.DrawLine(x, top + 6, x, Math.Max(top + 6, rodeY));
        canvas.StrokeDashPattern = null;

        // The anchor sits at least 12 px below top, so at zero rode it hangs just under the deck
        // marker.
        float anchorY = Math.Max(top + 12, rodeY);
        canvas.StrokeColor = BusVisualColors.Gold;
        canvas.StrokeSize = 2.5f;
        canvas.DrawLine(x, anchorY - 6, x, anchorY + 8);
        PathF crown = new();
        crown.MoveTo(x - 9, anchorY + 2);
        crown.QuadTo(x - 8, anchorY + 10, x, anchorY + 10);
        crown.QuadTo(x + 8, anchorY + 10, x + 9, anchorY + 2);
        canvas.DrawPath(crown);
        canvas.DrawLine(x - 5, anchorY - 3, x + 5, anchorY - 3);

        // Motion 1 draws a downward arrow with its tip at middle + 9, and Motion 2 draws an upward
        // one. Any other value draws no arrow.
        if (Motion is 1 or 2)
        {
            float arrowX = x + 22;
            float middle = (top + anchorY) / 2;
            bool out_ = Motion == 1;
            PathF arrow = new();
            arrow.MoveTo(arrowX, middle + (out_ ? 9 : -9));
            arrow.LineTo(arrowX - 6, middle + (out_ ? -1 : 1));
            arrow.LineTo(arrowX + 6, middle + (out_ ? -1 : 1));
            arrow.Close();
            canvas.FillColor = BusVisualColors.Starboard;
            canvas.FillPath(arrow);
            canvas.StrokeColor = BusVisualColors.Starboard;
            canvas.StrokeSize = 2.5f;
            canvas.DrawLine(arrowX, middle + (out_ ? -10 : 10), arrowX, middle);
        }
    }
}

public sealed class ClimateInstrumentCard : BusDataInstrumentCard
{
    public ClimateInstrumentCard() : base("InstrumentCard_Climate", true)
    {
    }

    /// <summary>
    /// Builds rows for the first temperature with source 1 and source 0, every humidity, every
    /// pressure whose source is not 0, and the weather station. The source 0 pressure is kept for
    /// the hero.
    /// </summary>
    protected override BusCardContent? Build(LiveDataStore store)
    {
        if (store.BusData is not { } bus)
        {
            return null;
        }

        List<BusCardRow> rows = [];
        var air = bus.Temperatures.FirstOrDefault(t => t.TemperatureSource == 1);
        var sea = bus.Temperatures.FirstOrDefault(t => t.TemperatureSource == 0);
        if (air is not null)
        {
            rows.Add(new BusCardRow(Strings.Get("Bus_AirTemp"),
                BusDataText.Celsius(air.Celsius), BusCardAccent.None));
        }
        if (sea is not null)
        {
            rows.Add(new BusCardRow(Strings.Get("Bus_SeaTemp"),
                BusDataText.Celsius(sea.Celsius), BusCardAccent.None));
        }
        foreach (var humidity in bus.Humidities)
        {
            rows.Add(new BusCardRow(BusDataText.Code("HumiditySource", humidity.HumiditySource),
                BusDataText.Percent(humidity.Percent), BusCardAccent.None));
        }
        foreach (var pressure in bus.Pressures.Where(p => p.PressureSource != 0))
        {
            // An actual value with a set value shows both; an actual value alone shows by itself;
            // otherwise the set value alone is passed to Hpa.
            string value = pressure.Hpa is { } actual
                ? (pressure.SetHpa is { } set ? Strings.Format("Bus_ValueWithSet", BusDataText.Hpa(actual), set.ToString("0")) : BusDataText.Hpa(actual))
                : BusDataText.Hpa(pressure.SetHpa);
            rows.Add(new BusCardRow(BusDataText.Code("PressureSource", pressure.PressureSource),
                value,
                BusCardAccent.None));
        }
        if (bus.WeatherStation is { } station)
        {
            // The station name falls back to the station id, then to a generic label.
            string name = station.StationName ?? station.StationId ?? Strings.Get("Bus_WeatherStation");
            rows.Add(new BusCardRow(name, BusDataText.Join(
                station.WindSpeedKnots is { } s ? $"{s:0} kn" : null,
                station.WindDirectionDegrees is { } d ? $"{d:000}°" : null,
                BusDataText.Celsius(station.AirTemperatureC)), BusCardAccent.None));
        }

        double? pressureHpa = bus.Pressures.FirstOrDefault(p => p.PressureSource == 0)?.Hpa;
        BusCardHero? hero = null;
        if (pressureHpa is { } hpa)
        {
            string? sub = null;
            if (bus.PressureTrend is { } trend)
            {
                // Changes within ±0.4 hPa show a level arrow, and the change is formatted with an
                // explicit sign.
                string arrow = trend.ChangeHpa < -0.4 ? "↓" : trend.ChangeHpa > 0.4 ? "↑" : "→";
                sub = arrow + " " + Strings.Format("Bus_PressureTrend", trend.ChangeHpa.ToString("+0.0;-0.0;0.0"), trend.Hours.ToString("0.#"));
                // The change is scaled to a three-hour rate, with hours floored at 0.5. A drop of
                // -2 hPa over 1.5 h gives -4 and inserts a warning row at the top, while -1 over 2
                // h gives -1.5 and adds none.
                if (trend.ChangeHpa / Math.Max(trend.Hours, 0.5) * 3 <= -3)
                {
                    rows.Insert(0, new BusCardRow(Strings.Get("Bus_PressureFalling"), sub, BusCardAccent.Warning));
                }
            }
            hero = new BusCardHero(Strings.Get("Bus_Pressure"), hpa.ToString("0.0"), "hPa", sub, 34);
        }
        else if (air is not null)
        {
            hero = new BusCardHero(Strings.Get("Bus_AirTemp"), air.Celsius.ToString("0.0"), "°C", null, 34);
        }

        // Returns null rather than an empty card when neither a hero nor any row exists.
        return hero is null && rows.Count == 0 ? null : new BusCardContent(hero, rows);
    }
}

public sealed class TemperaturesInstrumentCard : BusDataInstrumentCard
{
    public TemperaturesInstrumentCard() : base("InstrumentCard_Temperatures", true)
    {
    }

    protected override BusCardContent? Build(LiveDataStore store)
    {
        // The property pattern rejects both a missing snapshot and an empty temperature list.
        if (store.BusData is not { Temperatures.Count: > 0 } snapshot)
        {
            return null;
        }

        List<BusCardRow> rows = snapshot.Temperatures.Select(t =>
        {
            string value = t.SetCelsius is { } set
                ? Strings.Format("Bus_ValueWithSet", BusDataText.Celsius(t.Celsius), set.ToString("0.0"))
                : BusDataText.Celsius(t.Celsius);
            // The Warning accent applies only when the reading exceeds its setpoint by more than
            // 3. A setpoint of 4 with a reading of 7.5 warns, while readings below the setpoint
            // never do.
            return new BusCardRow(BusDataText.TemperatureName(store, t), value, t.SetCelsius is { } setpoint && t.Celsius - setpoint > 3 ? BusCardAccent.Warning : BusCardAccent.None);
        }).ToList();
        return new BusCardContent(null, rows);
    }
}

public sealed class MotionInstrumentCard : BusDataInstrumentCard
{
    /// <summary>
    /// The same HeelVisual instance is reused across builds and handed to the base card through
    /// Visual.
    /// </summary>
    private readonly HeelVisual _heel = new();

    public MotionInstrumentCard() : base("InstrumentCard_Motion", true)
    {
    }

    protected override IDrawable Visual => _heel;

    protected override double VisualAspect => 1.3;

    protected override BusCardContent? Build(LiveDataStore store)
    {
        // When motion data is missing, this returns before touching _heel, so the visual keeps the
        // roll from the previous build.
        if (store.BusData?.Motion is not { } motion)
        {
            return null;
        }
        _heel.RollDegrees = motion.RollDegrees;

        List<BusCardRow> rows = [];
        if (motion.PitchDegrees is { } pitch)
        {
            // Pitch within ±0.5° shows as 0°, and positive pitch picks the bow-up text.
            rows.Add(new BusCardRow(Strings.Get("Bus_Trim"),
                Math.Abs(pitch) < 0.5 ? "0°" : Strings.Format(pitch > 0 ? "Bus_BowUp" : "Bus_BowDown", Math.Abs(pitch).ToString("0.0")), BusCardAccent.None));
        }
        if (motion.RateOfTurnDegreesPerMinute is { } rot)
        {
            // Rates under 1 °/min show as zero, and positive rates use the starboard text.
            rows.Add(new BusCardRow(Strings.Get("Bus_RateOfTurn"),
                Math.Abs(rot) < 1 ? "0 °/min" : Strings.Format(rot > 0 ? "Bus_RotStarboard" : "Bus_RotPort", Math.Abs(rot).ToString("0")), BusCardAccent.None));
        }
        if (motion.HeaveMetres is { } heave)
        {
            rows.Add(new BusCardRow(Strings.Get("Bus_Heave"), $"{heave:0.00} m", BusCardAccent.None));
        }
        if (motion.LeewayDegrees is { } leeway)
        {
            rows.Add(new BusCardRow(Strings.Get("Bus_Leeway"), BusDataText.Side(leeway, "0.0"), BusCardAccent.None));
        }
        if (motion.CurrentDriftKnots is { } drift)
        {
            // With a set direction, the current shows drift and a three-digit bearing; without one
            // it shows knots alone.
            rows.Add(new BusCardRow(Strings.Get("Bus_Current"),
                motion.CurrentSetDegrees is { } set
                    ? Strings.Format("Bus_CurrentValue", drift.ToString("0.0"), set.ToString("000"))
                    : BusDataText.Knots(drift), BusCardAccent.None));
        }
        if (motion.VariationDegrees is { } variation)
        {
            // Zero or positive variation is formatted as east and negative as west, always as a
            // magnitude.
            rows.Add(new BusCardRow(Strings.Get("Bus_Variation"), Strings.Format(variation >= 0 ? "Bus_VariationEast" : "Bus_VariationWest", Math.Abs(variation).ToString("0.0")),
                BusCardAccent.None));
        }

        BusCardHero? hero = null;
        if (motion.RollDegrees is { } roll)
        {
            // The hero shows the roll magnitude, with the side in the subtitle. The 0.5° upright
            // threshold matches the gold colour in HeelVisual.
            string side = Math.Abs(roll) < 0.5 ? Strings.Get("Bus_Upright") : Strings.Get(roll > 0 ? "Bus_Starboard" : "Bus_Port");
            hero = new BusCardHero(Strings.Get("Bus_Heel"), Math.Abs(roll).ToString("0"), "°", side, 34);
        }
        return hero is null && rows.Count == 0 ? null : new BusCardContent(hero, rows);
    }
}
