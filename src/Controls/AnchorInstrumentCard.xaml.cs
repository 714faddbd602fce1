/*
 * Shows an anchor-watch card: each Refresh reads the store's position and the geofence from its
 * alarm settings, shows the boat and anchor coordinates and the radius, and colours the boat's
 * distance from the anchor point by how it compares with the radius.
 */
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using GeoMath = Seltabex.Display.Core.GeoMath;

namespace Seltabex.Display.Controls;

public partial class AnchorInstrumentCard : ContentView, IInstrumentCard
{
    private static readonly Color OkColor     = Color.FromArgb("#6BC97A");
    private static readonly Color WarnColor   = Color.FromArgb("#E8A040");
    private static readonly Color AlarmColor  = Color.FromArgb("#E85050");

    public AnchorInstrumentCard() { InitializeComponent(); }

    public void Refresh(LiveDataStore store)
    {
        var geofence = store.AlarmSettings?.Geofence;
        var pos      = store.Position;

        BoatPositionLabel.Text = pos != null
            ? $"{GeoMath.FormatCoordinate(pos.LatitudeDegrees, pos.LatitudeDegrees >= 0 ? "N" : "S")}   " +
              $"{GeoMath.FormatCoordinate(pos.LongitudeDegrees, pos.LongitudeDegrees >= 0 ? "E" : "W")}"
            : Strings.Get("Anchor_NoGpsYet");

        // If either centre coordinate is missing, the anchor fields show placeholders and the
        // distance stays in the OK colour, even when a GPS fix exists.
        if (geofence?.CenterLatitude is not double cLat ||
            geofence?.CenterLongitude is not double cLon)
        {
            AnchorPositionLabel.Text = Strings.Get("Anchor_NoAnchorPointYet");
            RadiusLabel.Text         = Strings.Format("Anchor_Radius", "--");
            DistanceValueLabel.Text  = "--";
            DistanceValueLabel.TextColor = OkColor;
            return;
        }

        AnchorPositionLabel.Text = $"{GeoMath.FormatCoordinate(cLat, cLat >= 0 ? "N" : "S")}   " +
                                   $"{GeoMath.FormatCoordinate(cLon, cLon >= 0 ? "E" : "W")}";

        RadiusLabel.Text = Strings.Format("Anchor_Radius", geofence.RadiusMeters.ToString("0"));

        // Anchor point known but no fix yet, so there is no distance to show.
        if (pos == null)
        {
            DistanceValueLabel.Text      = "--";
            DistanceValueLabel.TextColor = OkColor;
            return;
        }

        double dist = GeoMath.HaversineMeters(cLat, cLon, pos.LatitudeDegrees, pos.LongitudeDegrees);
        DistanceValueLabel.Text      = dist.ToString("0");
        // With a 50 m radius, 36 m exceeds 35 (70%) and shows warning, while 51 m shows alarm;
        // exactly 50 m stays warning because both tests are strict.
        DistanceValueLabel.TextColor = dist > geofence.RadiusMeters         ? AlarmColor
                                     : dist > geofence.RadiusMeters * 0.7   ? WarnColor
                                     : OkColor;
    }
}
