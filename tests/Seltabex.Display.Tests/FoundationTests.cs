/*
 * Checks the Danish catalog loaded by the shared app, both from code and through a XAML binding,
 * and the pure geo and sun helpers with fixed coordinates.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Headless;
using Seltabex.Display.Core;
using Seltabex.Display.Services;

namespace Seltabex.Display.Tests;

/// <summary>The Danish catalog the app loaded at start (MauiProgram), and the pure helpers the jobs rest on.</summary>
[Collection("app")]
public class FoundationTests(AppFixture app)
{
    [Fact]
    public void Catalog_resolves_code_and_xaml_keys_and_fills_format_arguments()
    {
        Assert.Equal("da", app.Get<TranslationService>().CurrentLanguage);
        Assert.Equal("Sejler", Strings.Get("BoatActivity_Sailing"));
        Assert.Equal("Gør Havørnen klar …", Strings.Format("BleSetup_Preparing", "Havørnen"));
        // A key missing from the catalog comes back as the key itself.
        Assert.Equal("Ukendt_Nøgle", Strings.Get("Ukendt_Nøgle"));

        var label = new Label();
        // ProvideValue gets no service provider here; its result is bound to the label's text.
        label.SetBinding(Label.TextProperty, new TranslateExtension { Key = "LicenseGateOverlay_AktiverEnhed" }.ProvideValue(null!));
        // The settle lets the binding apply before the label's text is read.
        UiLoop.Settle(TimeSpan.FromSeconds(1));
        Assert.Equal(Strings.Get("LicenseGateOverlay_AktiverEnhed"), label.Text);
        Assert.NotEqual("LicenseGateOverlay_AktiverEnhed", label.Text);
    }

    [Fact]
    public void GeoMath_distance_and_bearing()
    {
        // København (Nyhavn) → Helsingør: about 40 km due north.
        var meters = GeoMath.HaversineMeters(55.68, 12.59, 56.04, 12.61);
        Assert.InRange(meters, 39_000, 41_000);
        // The same leg in DistanceSm's unit must fall between 21 and 22.5.
        Assert.InRange(GeoMath.DistanceSm(55.68, 12.59, 56.04, 12.61), 21, 22.5);
        Assert.InRange(GeoMath.BearingDegrees(55.68, 12.59, 56.04, 12.61), 0, 3);
    }

    [Fact]
    public void SunMath_dark_at_night_light_at_noon_and_no_route_without_speed()
    {
        Assert.False(SunMath.IsDark(55.68, 12.59, new DateTime(2026, 6, 21, 11, 0, 0, DateTimeKind.Utc)));
        Assert.True(SunMath.IsDark(55.68, 12.59, new DateTime(2026, 12, 21, 23, 0, 0, DateTimeKind.Utc)));
        // With speed 0 no darkness on the route is computed, and null comes back.
        Assert.Null(SunMath.DarknessOnRoute([(55.68, 12.59), (56.04, 12.61)], 0, DateTime.UtcNow));
    }
}
