/*
 * Builds and refreshes the data cells under the navigation banner, the autopilot controls shown
 * inside the landscape autopilot cell, the edit line for choosing what each cell shows, and the
 * fields of the route navigation banner. DataFelt records each cell's key and its two labels in
 * _dataBarCells; gestures on a cell either switch on edit mode or open VaelgDataAsync, which
 * writes the chosen key into DataBarKeys and rebuilds the bar through UpdateDataBar.
 * PilotBetjening keeps its controls in _pilot, which OpdaterPilot restyles in place, and
 * PilotAsync lets only one command run at a time through _pilotTravl. UpdateNavigationUi reads
 * _store.Navigation and fills five banner fields through SetNavField, and each field shows one of
 * its two views depending on whether its key is in _navFieldsFlipped.
 */
using Seltabex.Display.Controls;
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Seltabex.Display.Views;

public partial class MapPage
{
    // --------- Datafelter under nav-banneret ---------

    /// <summary>En datacelle: tom nøgle giver en tom celle ("+" under redigering),
    /// ellers det valgte felt fra DataItems().</summary>
    private Microsoft.Maui.Controls.View DataFelt(int plads, string key, DataItem? item)
    {
        // A filled slot shows the item's Caption, then its Name, then the localized "unavailable"
        // text when no item matched, upper-cased in the current culture; an empty key shows "+"
        // only while editing, so an empty slot gives the user something to tap.
        var caption = new Label
        {
            Text = key is not ""
                ? (item?.Caption ?? item?.Name ?? Strings.Get("DataBar_unavailable")).ToUpper(global::System.Globalization.CultureInfo.CurrentCulture)
                : (_dataBarEditing ? "+" : ""),
            FontFamily = "Outfit", FontSize = BarLandscape ? LandscapeCaptionSize : 9,
            FontAttributes = FontAttributes.Bold, CharacterSpacing = 0.6,
            LineBreakMode = LineBreakMode.TailTruncation, MaxLines = 1, HorizontalTextAlignment = TextAlignment.Center
        };
        caption.SetAppThemeColor(Label.TextColorProperty, BarDaempetLys, BarDaempetMoerk);
        // Filled cells start with "--" until a value is written; empty cells stay blank.
        var value = new Label
        {
            Text = key is "" ? "" : "--",
            FontFamily = "DMMonoLight", FontSize = BarLandscape ? LandscapeValueSize : (IsPhone ? 15 : 18),
            LineBreakMode = LineBreakMode.TailTruncation, MaxLines = 1, HorizontalTextAlignment = TextAlignment.Center
        };
        value.SetAppThemeColor(Label.TextColorProperty, BarTekstLys, BarTekstMoerk);
        // The key is stored with both labels, so the labels can be reached by key after the cell
        // is built.
        _dataBarCells.Add((key, caption, value));
        var stack = new VerticalStackLayout { Spacing = 1, Padding = BarLandscape ? new Thickness(8, 10) : new Thickness(4, 6), VerticalOptions = LayoutOptions.Center };
        stack.Children.Add(caption);
        stack.Children.Add(value);
        VerticalStackLayout content = stack;
        // Autopilot-cellen bærer betjeningspanelet under den låste kurs — kun i liggende
        // visning, kun når der er en pilot, og ikke i rediger-tilstand.
        if (key is "autopilot" && PilotIBaandet)
            content.Children.Add(PilotBetjening());
        // In edit mode a 1-unit stroke and a 2-unit margin outline each cell separately.
        var border = new Border
        {
            StrokeThickness = _dataBarEditing ? 1 : 0,
            StrokeShape = new RoundRectangle { CornerRadius = 8 },
            Margin = _dataBarEditing ? new Thickness(2) : new Thickness(0),
            BackgroundColor = Colors.Transparent,
            Content = content,
        };
        // Landscape replaces the 8-unit corner radius with 4 and gives the cell a themed tile
        // background.
        if (BarLandscape)
        {
            // Cellen som kort med egen baggrund
            border.StrokeShape = new RoundRectangle { CornerRadius = 4 };
            border.SetAppThemeColor(Border.BackgroundColorProperty, BarFliseLys, BarFliseMoerk);
        }
        if (_dataBarEditing)
        {
            border.SetAppTheme(Border.StrokeProperty, new SolidColorBrush(BarAccentLys), new SolidColorBrush(BarAccentMoerk));
            // Empty cells show their "+" in the accent colour while editing, so they stand out
            // from filled cells.
            if (key is "") caption.SetAppThemeColor(Label.TextColorProperty, BarAccentLys, BarAccentMoerk);
        }
        // The first callback handles a tap and only acts during editing. The second handles a long
        // press: outside edit mode it switches edit mode on and rebuilds the bar, and inside edit
        // mode it opens the picker for this slot.
        TapOrHold.Attach(border, () => { if (_dataBarEditing) _ = VaelgDataAsync(plads); }, () =>
        {
            if (FullscreenTapGuard.RecentlyHandled) return; // samme fingerløft kom også som knap-tap
            if (_dataBarEditing) _ = VaelgDataAsync(plads);
            else { _dataBarEditing = true; UpdateDataBar(); }
        });
        return border;
    }

    // --------- Autopilot-betjening i datacellen ---------

    /// <summary>Vis knapperne i den liggende databjælke? Kun fra trin 1 i liggende visning,
    /// uden rediger-tilstand og når piloten melder en tilstand.</summary>
    private bool PilotIBaandet => BarLandscape && LandscapeTrin >= 1 && !_dataBarEditing
        && _store.Autopilot?.Engaged is not null;

    /// <summary>Så meget højere er den liggende databjælke, når piloten vises i den.</summary>
    private double PilotEkstraHoejde => 160;

    /// <summary>Betjeningsfeltet under den låste kurs: Standby/Auto og fire kursjusteringer
    /// (±1° og ±10°).</summary>
    private Microsoft.Maui.Controls.View PilotBetjening()
    {
        // A single space rather than empty text, matching the fallback in OpdaterPilot, keeps the
        // label taking up a line before any heading is shown.
        var kaldemeddelelse = new Label
        {
            FontFamily = "DMMonoLight", FontSize = LandscapeCaptionSize + 4,
            HorizontalTextAlignment = TextAlignment.Center, Text = " ",
        };
        kaldemeddelelse.SetAppThemeColor(Label.TextColorProperty, BarAccentLys, BarAccentMoerk);
        var standby = CreatePilotButton(Strings.Get("Autopilot_Mode_standby"), () => _api.SetAutopilotEngagedAsync(false));
        var auto = CreatePilotButton(Strings.Get("Autopilot_Mode_auto"), () => _api.SetAutopilotEngagedAsync(true));
        // The order -1, +1, -10, +10 combined with column i % 2 and row 1 + i / 2 puts port steps
        // in the left column and starboard steps in the right, with ±1 above ±10.
        var justeringer = new[] { -1, +1, -10, +10 }.Select(d =>
        {
            var knap = CreatePilotButton(d switch { -10 => "◀◀ 10", -1 => "◀ 1", 1 => "1 ▶", _ => "10 ▶▶" }, () => _api.AdjustAutopilotAsync(d));
            knap.FontFamily = "DMMonoLight";
            knap.TextColor = d < 0 ? PilotBagbord : BarGroen; // rød mod bagbord, grøn mod styrbord
            return knap;
        }).ToArray();
        var raekke = new Grid { ColumnSpacing = 4, RowSpacing = 4, Margin = new Thickness(0, 4, 0, 0) };
        raekke.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        raekke.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        // Row 0 holds Standby and Auto, and rows 1 and 2 hold the four adjustments.
        for (int r = 0; r < 3; r++) raekke.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        raekke.Add(standby, 0, 0);
        raekke.Add(auto, 1, 0);
        for (int i = 0; i < justeringer.Length; i++) raekke.Add(justeringer[i], i % 2, 1 + i / 2);
        // Keeping references lets OpdaterPilot restyle the panel without rebuilding it; each new
        // call replaces the previous panel's references.
        _pilot = (kaldemeddelelse, standby, auto, justeringer);
        return new VerticalStackLayout { Spacing = 2, Children = { kaldemeddelelse, raekke } };
    }

    /// <summary>Fremhæver den knap, der svarer til pilotens tilstand, og slår justeringerne
    /// kun til, når piloten styrer.</summary>
    private void OpdaterPilot()
    {
        // Nothing to update until a panel has been built.
        if (_pilot is not { } p) return;
        var status = _store.Autopilot;
        var aktiv = status?.Engaged == true;
        // The heading is shown only while the pilot is engaged; for example, 183.6 is rounded to
        // "184".
        p.Kaldemeddelelse.Text = aktiv && status?.LockedHeadingDegrees is { } kurs
            ? Strings.Format("Autopilot_LockedHeading", Math.Round(kurs).ToString("0"))
            : " ";
        // Standby lights up only when Engaged is explicitly false, so an unknown (null) state
        // highlights neither mode button.
        PilotKnapFarve(p.Standby, status?.Engaged == false);
        PilotKnapFarve(p.Auto, aktiv);
        // Teksten følger temaets accentfarve.
        p.Standby.SetAppThemeColor(Button.TextColorProperty, BarAccentLys, BarAccentMoerk);
        p.Auto.SetAppThemeColor(Button.TextColorProperty, BarAccentLys, BarAccentMoerk);
        // Both mode buttons are disabled while a command is in flight.
        p.Standby.IsEnabled = p.Auto.IsEnabled = !_pilotTravl;
        foreach (var knap in p.Justeringer)
        {
            // Adjustment buttons are never highlighted, and they are enabled only while the pilot
            // steers and no command is running.
            PilotKnapFarve(knap, false);
            knap.IsEnabled = aktiv && !_pilotTravl;
        }
    }

    /// <summary>Farver en pilotknap efter temaet, og om den er aktiv.</summary>
    private static void PilotKnapFarve(Button b, bool aktiv)
    {
        // The theme is read at call time and the colours are assigned directly, so they follow a
        // later theme change only when this runs again.
        var mork = Application.Current?.RequestedTheme == global::Microsoft.Maui.ApplicationModel.AppTheme.Dark;
        b.BackgroundColor = aktiv ? Color.FromArgb(mork ? "#16301C" : "#E3F4E6") : Color.FromArgb(mork ? "#0D1024" : "#FFFFFF");
        b.BorderColor = aktiv ? BarGroen : (mork ? BarStregMoerk : BarStregLys);
        b.BorderWidth = aktiv ? 2 : 1;
    }

    /// <summary>Kører én pilotkommando ad gangen og viser udfaldet, hvis den ikke lykkes.</summary>
    private async System.Threading.Tasks.Task PilotAsync(Func<System.Threading.Tasks.Task<bool>> kommando)
    {
        // A second command issued while one is running is dropped, not queued.
        if (_pilotTravl) return;
        // Refreshing before the await disables the buttons for the whole duration of the command.
        _pilotTravl = true; OpdaterPilot();
        try
        {
            // A false result shows the text for the API's last autopilot outcome. If kommando
            // throws, the finally block still clears the busy flag and re-enables the buttons
            // before the exception propagates.
            if (!await kommando()) ShowActionStatusText(AutopilotOutcomeText.For(_api.LastAutopilotOutcome));
        }
        finally { _pilotTravl = false; OpdaterPilot(); }
    }

    // --------- Redigering af datalinjen: vælgerlisten og nulstilling ---------

    /// <summary>Redigeringslinjen til databjælken: i liggende visning i værten ved bjælken,
    /// i stående i en boks under den.</summary>
    private void ByggRedigeringslinje()
    {
        // The host for the current orientation gets the edit line; the other host is hidden and
        // emptied, so only one edit line exists at a time.
        var vaert = BarLandscape ? NavDataEditHostLandscape : NavDataEditHostPortrait;
        var hver = BarLandscape ? NavDataEditHostPortrait : NavDataEditHostLandscape;
        hver.IsVisible = false; hver.Content = null;
        vaert.IsVisible = _dataBarEditing;
        // Leaving edit mode clears the host's content as well as hiding it.
        if (!_dataBarEditing) { vaert.Content = null; return; }
        var hint = new Label { Text = Strings.Get("DataBar_Hint"), FontSize = 12, VerticalOptions = LayoutOptions.Center, LineBreakMode = LineBreakMode.WordWrap };
        hint.SetAppThemeColor(Label.TextColorProperty, BarDaempetLys, BarDaempetMoerk);
        var nulstil = new Button
        {
            Text = Strings.Get("DataBar_Reset"), FontSize = 13, CornerRadius = 16, Padding = new Thickness(12, 4), HeightRequest = 34, BackgroundColor = Colors.Transparent, BorderWidth = 1,
        };
        nulstil.SetAppThemeColor(Button.TextColorProperty, BarAccentLys, BarAccentMoerk);
        nulstil.SetAppThemeColor(Button.BorderColorProperty, BarAccentLys, BarAccentMoerk);
        // Reset removes the stored layout under DataBarPref and rebuilds the bar, staying in edit
        // mode.
        nulstil.Clicked += (_, _) => { Preferences.Default.Remove(DataBarPref); UpdateDataBar(); };
        var faerdig = new Button { Text = Strings.Get("DataBar_Done"), FontSize = 13, CornerRadius = 16, Padding = new Thickness(14, 4), HeightRequest = 34 };
        faerdig.SetAppThemeColor(Button.BackgroundColorProperty, BarAccentLys, BarAccentMoerk);
        faerdig.SetAppThemeColor(Button.TextColorProperty, Colors.White, Color.FromArgb("#07091A"));
        faerdig.Clicked += (_, _) => { _dataBarEditing = false; UpdateDataBar(); };
        if (BarLandscape)
        {
            // Knapperne på hver sin linje i den smalle bjælke
            nulstil.HorizontalOptions = faerdig.HorizontalOptions = LayoutOptions.Fill;
            // Databjælkens faktiske bredde
            var bjaelkeBredde = LandscapeCellWidth * Math.Max(1, NavDataLandscape.ColumnDefinitions.Count) - 16;
            // Width equals cell width times column count (at least 1) minus 16; for example, cells
            // 100 wide in 3 columns give 284.
            vaert.Content = new VerticalStackLayout { Spacing = 6, WidthRequest = bjaelkeBredde, Children = { hint, faerdig, nulstil } };
            return;
        }
        // In portrait the hint takes the star column and wraps, while both buttons size to their
        // content.
        var linje = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto) }, ColumnSpacing = 8, Padding = new Thickness(12, 8) };
        linje.Add(hint, 0, 0); linje.Add(nulstil, 1, 0); linje.Add(faerdig, 2, 0);
        var boks = new Border { StrokeThickness = 1, StrokeShape = new RoundRectangle { CornerRadius = 12 }, Content = linje };
        boks.SetAppThemeColor(VisualElement.BackgroundColorProperty, Colors.White, Color.FromArgb("#0D1024"));
        boks.SetAppTheme(Border.StrokeProperty, new SolidColorBrush(BarStregLys), new SolidColorBrush(BarStregMoerk));
        vaert.Content = boks;
    }

    /// <summary>Lader brugeren vælge, hvad cellen på pladsen skal vise, eller tømme den.</summary>
    private async Task VaelgDataAsync(int plads)
    {
        var items = DataItems();
        var tom = Strings.Get("DataBar_Empty");
        var side = VaertsSide();
        // Without a host page there is nowhere to show the sheet, so nothing changes.
        if (side is null) return;
        // The localized "empty" entry comes first, followed by every item name in the order
        // DataItems returns them.
        var valg = await side.DisplayActionSheet(Strings.Get("DataBar_Choose"), Strings.Get("Common_Cancel"), null,
            new[] { tom }.Concat(items.Select(i => i.Name)).ToArray());
        // Dismissing the sheet or choosing cancel leaves the slot unchanged.
        if (valg is null || valg == Strings.Get("Common_Cancel")) return;
        var noegler = DataBarKeys;
        // "Empty" stores an empty key. Otherwise the first item with a matching name supplies the
        // key, so duplicate names resolve to the earlier item, and a name with no match keeps the
        // old key. plads must be a valid index into DataBarKeys.
        noegler[plads] = valg == tom ? "" : items.FirstOrDefault(i => i.Name == valg)?.Key ?? noegler[plads];
        DataBarKeys = noegler;
        UpdateDataBar();
    }

    // --------- Rutenavigation ---------

    private void UpdateNavigationUi()
    {
        var nav = _store.Navigation;
        // Route sync and the action bar are updated even when there is no navigation, before the
        // banner is hidden.
        SyncNavigationRoute(nav);
        UpdateRouteActionBar();
        NavigationBanner.IsVisible = nav is not null;
        if (nav is null)
        {
            return;
        }
        NavBannerTitle.Text = nav.Arrived ? NavigationText.Title(nav) : nav.RouteName;
        // The arrival time is stamped once, when arrival is first seen, and cleared as soon as the
        // status is no longer arrived.
        if (nav.Arrived) _navArrivedSeenUtc ??= DateTime.UtcNow; else _navArrivedSeenUtc = null;
        // Efter ankomst måles sejltiden til det øjeblik, ankomsten blev set.
        var sejlet = (_navArrivedSeenUtc ?? DateTime.UtcNow) - nav.StartedUtc;
        // Each call passes the field key, then the title and value for the first view, then the
        // title and value for the second view.
        SetNavField(NavBannerEtaCaption, NavBannerEta, "eta", "Nav_Eta", nav.Arrived ? "--" : NavigationText.Eta(nav.EtaUtc), "Nav_Underway", NavigationText.Duration(sejlet));
        SetNavField(NavBannerRemainingCaption, NavBannerRemaining, "remaining", "Nav_Remaining", NavigationText.Nm(nav.RemainingNm), "Nav_TimeLeftLong", nav.Arrived ? "--" : NavigationText.TimeLeft(nav.EtaUtc));
        SetNavField(NavBannerTravelledCaption, NavBannerTravelled, "travelled", "Nav_Travelled", NavigationText.Nm(nav.TravelledNm), "Nav_AverageSpeed",
            NavigationText.Speed(sejlet.TotalHours > 0.02 ? nav.TravelledNm / sejlet.TotalHours : null));
        // Math.Min keeps the position within the count: with 5 waypoints, index 4 gives "5 of 5",
        // and index 5 still gives 5.
        SetNavField(NavBannerNextCaption, NavBannerNext, "next", "Nav_NextWaypoint", NavigationText.Next(nav),
            "Nav_Waypoint", Strings.Format("Nav_WaypointOf", Math.Min(nav.NextWaypointIndex + 1, nav.WaypointCount), nav.WaypointCount));
        SetNavField(NavBannerTimeCaption, NavBannerTimeLeft, "time", "Nav_TimeLeft", nav.Arrived ? "--" : NavigationText.TimeLeft(nav.EtaUtc), "Nav_Started", NavigationText.Eta(nav.StartedUtc));
        // På telefonen vises kun tre felter; de øvrige kolonner klappes sammen.
        var tilbage = IsPhone;
        NavBannerTravelledColumn.IsVisible = !tilbage; NavBannerTimeColumn.IsVisible = !tilbage;
        NavBannerTravelledDivider.IsVisible = !tilbage; NavBannerTimeDivider.IsVisible = !tilbage;
        // On a phone these two grid columns collapse to zero width along with the hidden columns
        // and dividers, so the three remaining fields share the width.
        NavBannerValues.ColumnDefinitions[4].Width = tilbage ? new GridLength(0) : GridLength.Star;
        NavBannerValues.ColumnDefinitions[8].Width = tilbage ? new GridLength(0) : GridLength.Star;
        PlaceNavigationBanner();
    }

    /// <summary>Sætter et navigationsfelt: normalt dets første visning, efter tryk den anden.</summary>
    private void SetNavField(Label caption, Label value, string felt, string titel, string tal, string andenTitel, string andetTal)
    {
        // A key in _navFieldsFlipped means the field shows its second view.
        var viser = _navFieldsFlipped.Contains(felt);
        var caption_tekst = Strings.Get(viser ? andenTitel : titel);
        // Teksten sættes kun, når den faktisk ændres.
        if (caption.Text != caption_tekst) caption.Text = caption_tekst;
        var value_tekst = viser ? andetTal : tal;
        if (value.Text != value_tekst) value.Text = value_tekst;
    }

    /// <summary>Tryk på et felt skifter mellem dets to visninger.</summary>
    private void OnNavFieldTapped(object? sender, TappedEventArgs e)
    {
        if (e.Parameter is string felt) ToggleNavField(felt);
    }

    private void ToggleNavField(string felt)
    {
        // Remove returns false when the key was absent, so one line toggles membership.
        if (!_navFieldsFlipped.Remove(felt)) _navFieldsFlipped.Add(felt);
        // The set is saved as a comma-joined list. A failed save is ignored, and the toggle still
        // applies for the current session.
        try { Preferences.Default.Set("nav.flippedFields", string.Join(",", _navFieldsFlipped)); } catch { }
        UpdateNavigationUi();
    }

    /// <summary>Tryk skifter feltet for næste waypoint, langt tryk åbner dets menu.</summary>
    private void AttachNextWaypointMenu()
    {
        // A tap flips the field between its views, and a long press opens the waypoint menu.
        TapOrHold.Attach(NavBannerNextColumn,
            () => ToggleNavField("next"),
            ShowNextWaypointMenu);
    }

    /// <summary>Menu til at springe et waypoint frem eller gå et tilbage.</summary>
    private void ShowNextWaypointMenu()
    {
        // There is no menu while running as a remote or without an active route.
        if (_remote.IsRemote || _store.Navigation is not { } nav) return;
        var valg = new List<IconMenuOption>();
        // Skipping forward needs a later waypoint and no arrival; for example, with 5 waypoints
        // and next index 3, the option skips to index 4, labelled "5".
        if (!nav.Arrived && nav.NextWaypointIndex < nav.WaypointCount - 1)
            valg.Add(new IconMenuOption("⏭", Strings.Format("Nav_MenuSkipTo", WaypointLabel(nav, nav.NextWaypointIndex + 1)), false,
                () => SetNextWaypointAsync(nav.NextWaypointIndex + 1), false));
        // After arrival the back target is the current index itself; before arrival it is the
        // previous one, so next index 0 gives -1 and no back option.
        var tilbage = nav.Arrived ? nav.NextWaypointIndex : nav.NextWaypointIndex - 1;
        if (tilbage >= 0)
            valg.Add(new IconMenuOption("⏮", Strings.Format("Nav_MenuBackTo", WaypointLabel(nav, tilbage)), false,
                () => SetNextWaypointAsync(tilbage), false));
        // With no options the menu is not shown at all.
        if (valg.Count == 0) return;
        ShowIconMenuBelow(NavBannerNextColumn, valg.ToArray());
    }

    private static string WaypointLabel(RouteNavigationStatus nav, int index)
    {
        // An index beyond the Waypoints list, or a blank name, falls back to the 1-based number
        // alone; index 2 with name "X" gives "3 · X".
        var navn = index < nav.Waypoints.Count ? nav.Waypoints[index].Name : null;
        return string.IsNullOrWhiteSpace(navn) ? $"{index + 1}" : $"{index + 1} · {navn}";
    }
}
