/*
 * Displays the store's rudder angle as an unsigned number, a side caption and a badge, and passes
 * the actual and ordered angles to a gauge drawable that is redrawn on every refresh.
 */
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using Microsoft.Maui.Graphics;

namespace Seltabex.Display.Controls;

public partial class RudderInstrumentCard : ContentView, IInstrumentCard
{
    private readonly RudderGaugeDrawable _gauge = new();

    public RudderInstrumentCard()
    {
        InitializeComponent();
        RudderGauge.Drawable = _gauge;
    }

    public CompactReading? Compact { get; private set; }

    public void Refresh(LiveDataStore store)
    {
        var rudder = store.Rudder;
        var angle = rudder?.AngleDegrees;
        // The sign is dropped here, so -12.4 shows as "12"; the caption carries the side.
        RudderValueLabel.Text = angle is null ? "--" : Math.Abs(angle.Value).ToString("0");
        Compact = new CompactReading(
            Strings.Get("RudderInstrumentCard_ROR"),
            RudderValueLabel.Text,
            "°");

        // Arm order matters: -0.3 hits the midships arm before the negative one.
        RudderCaptionLabel.Text = angle switch
        {
            null => "Rorstilling",
            > -0.5 and < 0.5 => "Midtskibs",
            < 0 => "Bagbord",
            _ => "Styrbord"
        };

        // Orders below half a degree either way fall back to the feedback badge.
        RudderBadgeLabel.Text = rudder?.OrderedAngleDegrees is { } ordered && Math.Abs(ordered) >= 0.5
            ? $"BEORDRET {Math.Abs(ordered):0}°"
            : "FEEDBACK";

        _gauge.AngleDegrees = angle;
        _gauge.OrderedAngleDegrees = rudder?.OrderedAngleDegrees;
        RudderGauge.Invalidate();
    }
}
