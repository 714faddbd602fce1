/*
 * Builds and refreshes the map view's data band, where each numbered slot shows one live value
 * chosen by a key kept in preferences as a comma-separated list. DataItems assembles a catalogue
 * of every selectable field: fixed navigation values plus one entry per field for each engine,
 * battery and tank in the store, each with a lambda that reads its value at refresh time.
 * UpdateDataBar rebuilds the grid through ByggDataBar only when a layout signature changes, and
 * otherwise just rewrites the texts in the existing cells. The same pass moves the weather chips
 * between the band and the landscape panel and restyles them to match where they land.
 */
using System.Linq;
using System.Runtime.InteropServices;
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Microsoft.Maui.Controls.Shapes;

namespace Seltabex.Display.Views;

public partial class MapPage : ContentView
{
    /// <summary>
    /// The getter pads the list to 20 entries, so any slot index below 20 is valid. The setter cuts
    /// the list to 20 and drops trailing empty keys but keeps empty keys in the middle, so
    /// ["sog","","depth","",""] is stored as "sog,,depth" and depth stays in slot 2.
    /// </summary>
    private static List<string> DataBarKeys
    {
        get
        {
            // An empty stored string splits into a single "" entry, which the padding then extends
            // to 20 empty slots.
            var keys = Preferences.Default.Get(DataBarPref, DataBarDefault).Split(',').Select(k => k.Trim()).ToList();
            while (keys.Count < 20) keys.Add("");
            return keys;
        }
        set
        {
            var keys = value.Take(20).ToList();
            while (keys.Count > 0 && keys[^1].Length == 0) keys.RemoveAt(keys.Count - 1);
            Preferences.Default.Set(DataBarPref, string.Join(",", keys));
        }
    }

    // Alle mulige felter. Key bestemmer placeringen (1 eller 2); tom = ikke vist.
    private List<DataItem> DataItems()
    {
        // Values are formatted with the user's culture, so decimal separators follow the device
        // settings.
        var kultur = System.Globalization.CultureInfo.CurrentCulture;
        // A null result means "no reading", which UpdateDataBar shows as "--". Speeds are
        // multiplied by 1.944: 5 gives 9.72, shown as "9.7". Angles go from radians to degrees,
        // then +360 and %360 wrap negatives into 0–359: -0.5 rad gives -28.6, then 331.4, shown as
        // "331°". STW, AWS and TWS count zero as missing. Rudder shows the absolute angle, so both
        // sides read the same. The next-waypoint distance is divided by 1000 when metric and by
        // 1852.12 otherwise: 3704.24 gives "2.0".
        var liste = new List<DataItem>
        {
            new("sog", Strings.Get("DataBar_sog"), () => _sog.HasValue ? (_sog.Value * 1.944).ToString("F1", kultur) : null),
            new("cog", Strings.Get("DataBar_cog"), () => _cog.HasValue ? ((_cog.Value * 180 / Math.PI + 360) % 360).ToString("F0", kultur) + "°" : null),
            new("depth", Strings.Get("DataBar_depth"), () => _depth?.ToString("F1", kultur)),
            new("autopilot", Strings.Get("DataBar_autopilot"), PilotZoneVaerdi, PilotZoneFarve),
            new("stw", Strings.Get("DataBar_stw"), () => _vessel.Speedthroughwater > 0 ? (_vessel.Speedthroughwater * 1.944).ToString("F1", kultur) : null),
            new("cogonly", Strings.Get("DataBar_cogonly"), () => _vessel.Courseovergroundrad is double a
                ? ((a * 180 / Math.PI + 360) % 360).ToString("F0", kultur) + "°" : null),
            new("hdg", Strings.Get("DataBar_hdg"), () => PilotHeading()),
            new("aws", Strings.Get("DataBar_aws"), () => _vessel.Speedapparent > 0 ? (_vessel.Speedapparent * 1.944).ToString("F1", kultur) : null),
            new("awa", Strings.Get("DataBar_awa"), () => _vessel.Windangleapparent is double wa
                ? ((wa * 180 / Math.PI + 360) % 360).ToString("F0", kultur) + "°" : null),
            new("tws", Strings.Get("DataBar_tws"), () => _vessel.Speedtrue > 0 ? (_vessel.Speedtrue * 1.944).ToString("F1", kultur) : null),
            new("twd", Strings.Get("DataBar_twd"), () => _vessel.Winddirection is double da
                ? ((da * 180 / Math.PI + 360) % 360).ToString("F0", kultur) + "°" : null),
            new("rudder", Strings.Get("DataBar_rudder"), () => _vessel.Rudderposition is double dr ? Math.Abs(dr * 180 / Math.PI).ToString("F0", kultur) + "°" : null),
            new("next", Strings.Get("DataBar_next"), () => _vessel.Nextwaypointdistance is double nd
                ? (nd / (_metricUnits ? 1000.0 : 1852.12)).ToString("F1", kultur) : null),
            new("clock", Strings.Get("DataBar_clock"), () => (_vessel.Timestamp ?? DateTime.Now).ToLocalTime().ToString("t", kultur)),
        };
        // Motorer: én datapunkt pr. felt pr. motor
        foreach (var m in _store.Engines.OrderBy(e => e.Instance).ToList())
        {
            // The value lambda captures the instance rather than the engine object and looks it up
            // again on every refresh, so it follows store updates and gives null once that engine
            // is gone.
            var i = m.Instance;
            // A suffix is added only when there are several engines. The user's sensor name wins;
            // otherwise the number is 1-based, so instance 0 becomes engine 1. The short form
            // feeds the cell caption.
            var lang = _store.Engines.Count > 1 ? " · " + (SensorNavn("engine", i) ?? Strings.Format("Onboarding_EngineN", i + 1)) : "";
            var kort = _store.Engines.Count > 1 ? " · " + (SensorNavn("engine", i) ?? (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture)) : "";
            (string Key, string LabelKey, Func<EngineSummary, string?> Raw)[] felter =
            {
                ("rpm", "DataBar_rpm", e => e.Rapid?.Rpm is double r && r > 0 ? Math.Round(r, 0).ToString(kultur) : null),
                ("coolant", "DataBar_coolant", e => e.Dynamic?.CoolantTempK is double k ? Math.Round(_metricUnits ? k - 273.15 : (k - 273.15) * 9 / 5 + 32, 0).ToString(kultur) + (_metricUnits ? "°C" : "°F") : null),
                ("oiltemp", "DataBar_oiltemp", e => e.Dynamic?.OilTempK is double o ? Math.Round(_metricUnits ? o - 273.15 : (o - 273.15) * 9 / 5 + 32, 0).ToString(kultur) + (_metricUnits ? "°C" : "°F") : null),
                ("oilpress", "DataBar_oilpress", e => e.Dynamic?.OilPressureKpa is double p ? Math.Round(p / (_metricUnits ? 1 : 6.89476), 0).ToString(kultur)
                    + (_metricUnits ? " " + Strings.Get("Onboarding_UnitKpa") : " psi") : null),
                ("fuelrate", "DataBar_fuelrate", e => e.Dynamic?.FuelRateLh is double f ? (f / 3.78541).ToString("F2", kultur) + " gal/h" : null),
                ("load", "DataBar_load", e => e.Dynamic?.EngineLoadPercent is int l ? Math.Round((double)l, 0).ToString(kultur) + "%" : null),
                ("alt", "DataBar_alt", e => e.Dynamic?.AlternatorVoltage is double a ? a.ToString("F1", kultur) + " V" : null),
                ("hours", "DataBar_hours", e => e.Dynamic?.EngineHoursSeconds is double h ? $"{Math.Floor(h / 3600):F0}:{Math.Floor(h % 3600 / 60):00}" : null),
            };
            // Keys take the form "field:instance", e.g. "rpm:1". Temperatures arrive in kelvin:
            // 353.15 K gives 80 °C, or 176 °F when not metric. Oil pressure is divided by 6.89476
            // for psi: 300 kPa shows as "44 psi". Hours split seconds into h:mm, so 9000 s shows
            // as "2:30". An RPM of 0 counts as missing.
            foreach (var (Key, LabelKey, Raw) in felter)
                liste.Add(new DataItem($"{Key}:{i}", Strings.Get(LabelKey) + lang,
                    () => _store.Engines.FirstOrDefault(e => e.Instance == i) is { } motor ? Raw(motor) : null,
                    null, Strings.Get(LabelKey) + kort));
        }
        // Batterier
        var batterier = _store.Batteries.OrderBy(b => b.Instance).ThenBy(b => b.Key).ToList();
        // n is the position in the sorted list, so a default name like "Battery 2" follows the
        // sort order, not the instance number.
        for (var n = 0; n < batterier.Count; n++)
        {
            var b = batterier[n];
            // A non-empty battery key identifies the battery; otherwise its instance number as an
            // invariant string does, so ids never depend on culture.
            var id = b.Key.Length > 0 ? b.Key : b.Instance.ToString(System.Globalization.CultureInfo.InvariantCulture);
            var lang = SensorNavn("battery", b.Instance, b.Key) ?? Strings.Format("Onboarding_BatteryN", n + 1);
            var kort = SensorNavn("battery", b.Instance, b.Key) ?? Strings.Format("Onboarding_BatteryN", n + 1);
            (string Key, string LabelKey, Func<BatteryValue, string?> Raw)[] felter =
            {
                ("batv", "DataBar_volt", v => v.VoltageV is double u ? u.ToString("F2", kultur) + " V" : null),
                ("batsoc", "DataBar_charge", v => v.SocPercent is double s ? Math.Round(s, 0).ToString(kultur) + "%" : null),
                ("bata", "DataBar_current", v => v.CurrentA is double a ? a.ToString("F1", kultur) + " A" : null),
            };
            // The value lambda applies the same id rule to every stored battery on each refresh,
            // so a slot key such as "batv:3" keeps matching as long as that id exists.
            foreach (var (Key, LabelKey, Raw) in felter)
                liste.Add(new DataItem($"{Key}:{id}", Strings.Get(LabelKey) + " · " + lang,
                    () => _store.Batteries.FirstOrDefault(x => (x.Key.Length > 0 ? x.Key : x.Instance.ToString(System.Globalization.CultureInfo.InvariantCulture)) == id) is { } batteri ? Raw(batteri) : null,
                    null, Strings.Get(LabelKey) + " · " + kort));
        }
        // Tanke — liste-kilde
        foreach (var t in _store.Tanks.OrderBy(t => t.Instance))
        {
            var i = t.Instance;
            // A tank is numbered only if another tank shares its fluid type: with two fuel tanks
            // at instances 0 and 1 the names end in " 1" and " 2", while a single water tank gets
            // no number.
            var gestor = _store.Tanks.Count(x => x.FluidType == t.FluidType) > 1;
            // Fluid codes 0, 1, 2 and 5 map to their own label keys; every other code falls back
            // to the generic tank label.
            var koen = t.FluidType switch
            {
                0 => "DataBar_tank_fuel",
                1 => "DataBar_tank_water",
                2 => "DataBar_tank_grey",
                5 => "DataBar_tank_black",
                _ => "DataBar_tank_other",
            };
            // Brugerens eget navn (fra Tilslutning) vinder; ellers standardnavnet på antal.
            var navn = SensorNavn("tank", i) ?? Strings.Get(koen) + (gestor ? $" {i + 1}" : "");
            // Tank items pass no caption, so the cell falls back to this name. The level is
            // rounded: 47.6 shows as "48%".
            liste.Add(new DataItem($"tank:{i}", navn, () =>
            {
                var v = _store.Tanks.FirstOrDefault(x => x.Instance == i);
                return v?.LevelPercent is double niv ? $"{Math.Round(niv, 0).ToString(kultur)}%" : null;
            }));
        }
        return liste;
    }

    /// <summary>Brugerens eget sensor-navn, hvis en har taget over — ellers null.</summary>
    private string? SensorNavn(string type, int instance, string? key = null)
    {
        // Only names saved for this sensor type are considered.
        var kandidater = _store.SensorNames.Where(s => s.SensorType == type).ToList();
        // Endepunktets egen kendte instance først — ændrer det sensorens nummer,
        // følger navnet med sensoren i stedet for at forsvinde fra skærmen.
        var eget = key is { Length: > 0 } ? kandidater.FirstOrDefault(s => s.InstanceKey == key) : null;
        // If no name matches the endpoint key, the instance number parsed from each stored key is
        // compared instead.
        eget ??= kandidater.FirstOrDefault(s => InstanceFra(s.InstanceKey) == instance);
        // A blank saved name counts as none, so callers fall back to their default labels.
        return string.IsNullOrWhiteSpace(eget?.Name) ? null : eget.Name;
    }

    /// <summary>Landskabsformat, når bredden er mindst lige så stor som højden.</summary>
    private bool BarLandscape => Width >= Height;

    /// <summary>Data-felterne i landskab i tre størrelses-trin efter skærmens bredde.</summary>
    private int LandscapeTrin => Width >= 1600 ? 2 : Width >= 1100 ? 1 : 0;
    /// <summary>
    /// Cell size follows the width step: at width 1200 the step is 1, giving cells 158 wide and 66
    /// high, with value text 24 and caption 10.
    /// </summary>
    private double LandscapeCellWidth => LandscapeTrin == 2 ? 198 : LandscapeTrin == 1 ? 158 : 132;
    private double LandscapeValueSize => LandscapeTrin == 2 ? 30 : LandscapeTrin == 1 ? 24 : 20;
    private double LandscapeCaptionSize => LandscapeTrin == 2 ? 12 : LandscapeTrin == 1 ? 10 : 9;
    /// <summary>Celle-højden skrumper med celle-bredden.</summary>
    private double LandscapeCellHeight => LandscapeTrin == 2 ? 76 : LandscapeTrin == 1 ? 66 : 56;

    /// <summary>Hvor mange felter der kan stå på én linje i data-båndet: i portræt deler
    /// de bredden, i landskab lægges de oven under hinanden.</summary>
    private int DataBarPerLine()
    {
        if (BarLandscape)
        {
            // Vertical space is taken up by the pilot extra height (only when the pilot sits in
            // the band and "autopilot" is a chosen key), the visible compass tape, and the bottom
            // nav band, which counts as 56 until it has a measured height.
            var ekstra = (PilotIBaandet && DataBarKeys.Contains("autopilot") ? PilotEkstraHoejde : 0)
                + (CompassTape.IsVisible ? CompassTape.HeightRequest : 0)
                + (NavBandBottom.Height > 0 ? NavBandBottom.Height : 56);
            // With height 800, 56 of extras and 66-high cells: (800-12-56)/66 = 11.09, truncated
            // to 11 and clamped to 10.
            return Math.Clamp((int)((Height - 12 - ekstra) / LandscapeCellHeight), 3, 10);
        }
        // In portrait the side margin is removed and the rest is divided by the cell width, using
        // 400 before the first layout. A 390-wide phone gives (390-70)/92 = 3.47, so 3 fields; a
        // 1024-wide tablet gives (1024-86)/128 = 7.3, so 7.
        return Math.Clamp((int)(((Width > 0 ? Width : 400) - (IsPhone ? 70 : 86)) / (IsPhone ? 92 : 128)), 3, 10);
    }

    /// <summary>Tegner data-båndet: værdier ændres direkte i hvert felt, og felterne
    /// bygges først forfra, når indstillingerne (layout/rækkefølge) faktisk ændrer sig.</summary>
    private void UpdateDataBar()
    {
        // Before the first layout pass the width is 0, and there is nothing to size against.
        if (Width <= 0) return;
        PlacerVejrFelter();
        var perLinje = DataBarPerLine();
        var keys = DataBarKeys;
        // The band holds at most two lines of fields.
        var linjer = perLinje * 2;
        // With 4 per line and keys "sog,,depth", the last filled index in the first 8 slots is 2,
        // so 3 slots are shown. With no filled key the index is -1 and nothing is shown.
        var sidsteFyldte = keys.Take(linjer).ToList().FindLastIndex(k => k.Length > 0);
        // Under redigering vises alle pladser, ellers frem til det sidste udfyldte felt.
        var antal = _dataBarEditing ? linjer : Math.Max(sidsteFyldte + 1, 0);

        // Values are left out of the signature, so ordinary data updates only rewrite label texts.
        // The language is included so captions are rebuilt in the new language.
        var layout = $"{BarLandscape}|{LandscapeTrin}|{perLinje}|{antal}|{_dataBarEditing}|{PilotIBaandet}|{string.Join(",", keys.Take(antal))}|{Strings.Language}";
        // The catalogue is rebuilt on every refresh, so newly seen engines, batteries and tanks
        // become available. Its keys must be unique, because ToDictionary throws on a duplicate.
        var items = DataItems().ToDictionary(i => i.Key);
        if (layout != _dataBarLayout) ByggDataBar(perLinje, antal, keys, items);
        _dataBarLayout = layout;

        foreach (var (key, captionLbl, valueLbl) in _dataBarCells)
        {
            // Empty slots, which appear only while editing, have no texts to update.
            if (key.Length == 0) continue;
            // A chosen key can be missing from the catalogue, for example when its engine is no
            // longer in the store. The caption then reads "unavailable" and the value "--".
            items.TryGetValue(key, out var item);
            var værdi = item?.Value();
            // Autopilotens felt skjules, når der ingen status er (undtagen under redigering).
            var skjult = key == "autopilot" && værdi == null && !_dataBarEditing;
            // The short caption is used before the long name, and it is upper-cased in the current
            // culture.
            captionLbl.Text = skjult ? "" : (item?.Caption ?? item?.Name ?? Strings.Get("DataBar_unavailable")).ToUpper(System.Globalization.CultureInfo.CurrentCulture);
            valueLbl.Text = skjult ? "" : værdi ?? "--";
            // Cells are reused between refreshes, so when an item gives no color the theme color
            // is set again and a previous color does not stay.
            if (item?.Color?.Invoke() is { } farve) valueLbl.TextColor = farve;
            else valueLbl.SetAppThemeColor(Label.TextColorProperty, BarTekstLys, BarTekstMoerk);
        }
        OpdaterPilot();
        PlacerVejrFelter();
        OpdaterVejrKnap();
    }

    /// <summary>Vejret ligger i data-båndet i landskab, når der er højde nok; ellers i panelet.</summary>
    private bool VejrIBaand => BarLandscape && Height >= VejrIBaandMinHoejde;

    /// <summary>Flytter vejr-felterne mellem båndet og panelet og tilpasser deres udseende.</summary>
    private void PlacerVejrFelter()
    {
        var iBaand = VejrIBaand;
        // The cast gives both branches the common Layout type, so either container can take the
        // chips.
        var hjem = iBaand ? NavBandWeather : (Microsoft.Maui.Controls.Layout)NavPanelLandscape;
        foreach (var felt in new[] { NavWeatherHeaderChip, NavWindChip, NavWaveChip, NavCurrentChip })
        {
            // A chip is moved and restyled only when it sits in the wrong container, so the
            // styling runs once per move rather than on every refresh.
            if (felt.Parent != hjem)
            {
                (felt.Parent as Microsoft.Maui.Controls.Layout)?.Children.Remove(felt);
                // The chip is removed from its old parent before it is added here, because a view
                // can have only one parent.
                hjem.Children.Add(felt);
                StilVejrFelt(felt, iBaand);
            }
        }
        // Only one weather toggle is shown at a time: the band toggle in landscape, the portrait
        // toggle otherwise.
        BandWeatherToggle.IsVisible = BarLandscape;
        PortraitWeatherToggle.IsVisible = !BarLandscape;
    }

    private static void StilVejrFelt(Microsoft.Maui.Controls.Border felt, bool iBaand)
    {
        // Only labels that sit directly in the chip's content layout are styled. If the content is
        // not a Layout, the list is empty.
        var tekster = (felt.Content as Microsoft.Maui.Controls.Layout)?.Children
            .OfType<Microsoft.Maui.Controls.Label>().ToList() ?? new List<Microsoft.Maui.Controls.Label>();
        if (iBaand)
        {
            felt.StrokeThickness = 0;
            felt.StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 4 };
            felt.Padding = new Microsoft.Maui.Thickness(8, 8);
            felt.SetAppThemeColor(Microsoft.Maui.Controls.VisualElement.BackgroundColorProperty, BarFliseLys, BarFliseMoerk);
            for (var j = 0; j < tekster.Count; j++)
            {
                tekster[j].HorizontalTextAlignment = Microsoft.Maui.TextAlignment.Center;
                // The first label, the chip's heading, gets the muted colors; the rest get the
                // normal text colors.
                tekster[j].SetAppThemeColor(Microsoft.Maui.Controls.Label.TextColorProperty, j == 0 ? BarDaempetLys : BarTekstLys, j == 0 ? BarDaempetMoerk : BarTekstMoerk);
            }
        }
        else
        {
            // Removing the theme bindings set in the band branch and clearing the values lets the
            // chip fall back to its defaults inside the panel.
            foreach (var p in new[] { Microsoft.Maui.Controls.Border.StrokeThicknessProperty, Microsoft.Maui.Controls.Border.StrokeShapeProperty, Microsoft.Maui.Controls.Border.PaddingProperty, Microsoft.Maui.Controls.VisualElement.BackgroundColorProperty })
            {
                felt.RemoveBinding(p);
                felt.ClearValue(p);
            }
            foreach (var tekst in tekster)
            {
                tekst.RemoveBinding(Microsoft.Maui.Controls.Label.TextColorProperty);
                tekst.ClearValue(Microsoft.Maui.Controls.Label.TextColorProperty);
                tekst.ClearValue(Microsoft.Maui.Controls.Label.HorizontalTextAlignmentProperty);
            }
        }
    }

    private void OpdaterVejrKnap()
    {
        // An active toggle shows a full-opacity icon with a 2-wide accent border; an inactive one
        // shows the icon at half opacity with no border.
        BandWeatherToggleIcon.Opacity = _weatherOn ? 1 : 0.5;
        BandWeatherToggle.StrokeThickness = _weatherOn ? 2 : 0;
        BandWeatherToggle.SetAppTheme(Microsoft.Maui.Controls.Border.StrokeProperty, new SolidColorBrush(BarAccentLys), new SolidColorBrush(BarAccentMoerk));
        PortraitWeatherToggleIcon.Opacity = _weatherOn ? 1 : 0.5;
        PortraitWeatherToggle.StrokeThickness = _weatherOn ? 2 : 0;
        PortraitWeatherToggle.SetAppTheme(Microsoft.Maui.Controls.Border.StrokeProperty, new SolidColorBrush(BarAccentLys), new SolidColorBrush(BarAccentMoerk));
    }

    private async void OnBandWeatherToggleTapped(object sender, TappedEventArgs e)
    {
        // Samme tænd/sluk som i panelet: kører vejret, eller er panelet åbent, så begge væk;
        // ellers som vejr-knappen i panelet.
        if (_weatherOn || WeatherPanel.IsVisible)
        {
            // Weather is stopped and awaited before the panel closes, and the button state is
            // refreshed only after both steps.
            if (_weatherOn) await StopWeatherAsync();
            if (WeatherPanel.IsVisible) CloseWeatherPanel();
            OpdaterVejrKnap();
        }
        else OnWeatherToggleTapped(null, null);
    }

    private void ByggDataBar(int perLinje, int antal, List<string> keys, Dictionary<string, DataItem> items)
    {
        // The cell list and pilot reference are reset before the grid is rebuilt, so no cell from
        // the old layout stays in them.
        _dataBarCells.Clear();
        _pilot = null;
        // The container for the other orientation is also emptied, so fields never appear in both
        // bands.
        var container = BarLandscape ? NavDataLandscape : NavDataPortrait;
        (BarLandscape ? NavDataPortrait : NavDataLandscape).Children.Clear();
        container.Children.Clear();
        container.RowDefinitions.Clear();
        container.ColumnDefinitions.Clear();
        // A second line is used only when the shown slots overflow one line: 4 per line with 6
        // slots gives 2 lines.
        var linjer = antal <= perLinje ? 1 : 2;
        container.RowSpacing = container.ColumnSpacing = BarLandscape ? 3 : 0;
        // Landskab: felterne står i kolonner oven under hinanden, én kolonne pr. linje;
        // portræt: felterne deler bredden i op til to linjer.
        if (BarLandscape)
        {
            // In landscape each line becomes a fixed-width column, and each slot in a line becomes
            // a row.
            for (var k = 0; k < linjer; k++) container.ColumnDefinitions.Add(new ColumnDefinition(LandscapeCellWidth));
            for (var r = 0; r < Math.Min(antal, perLinje); r++) container.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        }
        else
        {
            for (var k = 0; k < perLinje; k++) container.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            for (var r = 0; r < linjer; r++) container.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        }
        for (var i = 0; i < antal; i++)
        {
            var key = keys[i];
            var item = key.Length > 0 ? items.GetValueOrDefault(key) : null;
            var felt = DataFelt(i, key, item);
            int col, row;
            if (!BarLandscape)
            {
                // Portrait fills row by row: with 4 per line, slot 5 goes to row 1, column 1.
                row = i / perLinje;
                col = i % perLinje;
            }
            else
            {
                // Landscape fills column by column: with 4 per line, slot 2 goes to row 2, column
                // 0, and slot 5 to row 1, column 1.
                var linje = i % perLinje;
                var kol = i / perLinje;
                row = linje;
                col = kol;
            }
            container.Add(felt, col, row);
            // A slot counts as last when it closes a line or is the final slot shown. A divider
            // shares the field's cell and sits at its right edge.
            var sidste = (i + 1) % perLinje == 0 || i == antal - 1;
            // Skillelinje efter hvert felt i portræt, undtagen det sidste i linjen
            if (!BarLandscape && !_dataBarEditing && !sidste)
                container.Add(SkilleLinje(), col, row);
        }
        // The portrait band stays visible in portrait even when empty. The landscape band shows
        // only when it has fields or editing is active.
        NavDataLandscapeBand.IsVisible = BarLandscape && (antal > 0 || _dataBarEditing);
        NavDataPortraitBand.IsVisible = antal > 0 || _dataBarEditing || !BarLandscape;
        ByggRedigeringslinje();
        AnvendSejlBaand();
    }

    /// <summary>Lodret skillelinje i højre side af et felt, i app-temaets neutrale farver.</summary>
    private static Microsoft.Maui.Controls.BoxView SkilleLinje()
    {
        // The divider is 1 wide, inset 8 at the top and bottom, and ignores input, so taps reach
        // the field beneath it.
        var linje = new Microsoft.Maui.Controls.BoxView { WidthRequest = 1, HorizontalOptions = Microsoft.Maui.Controls.LayoutOptions.End, Margin = new Microsoft.Maui.Thickness(0, 8), InputTransparent = true };
        linje.SetAppThemeColor(Microsoft.Maui.Controls.BoxView.ColorProperty, BarStregLys, BarStregMoerk);
        return linje;
    }
}
