/*
 * Builds the cards of the instruments grid, fills container cards, and saves layout changes made
 * by removing cards. CreateCard goes through CreateCardCore, which uses CreateFixedCard and
 * WithSource for types with no special case. FillContainer lays a container's enabled child cards
 * into its horizontal row and records each child in _containerChildren. RemoveCardAsync edits
 * _store.BoatSettings.InstrumentLayout and then calls SaveLayoutAsync. SaveLayoutAsync redraws
 * through ApplyLayout and either stores the layout as pending or sends it to the server.
 */
using Seltabex.Display.Controls;
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Shapes;

namespace Seltabex.Display.Views;

/// <summary>
/// Instrumenter-fanen: viser bådens live-data (<see cref="LiveDataStore"/>)
/// som et gitter af instrumentkort. Her bygges kortene, beholdere fyldes,
/// kilder for batteri- og motorkort vælges, og layoutet gemmes.
/// </summary>
public partial class InstrumentsPage : ContentView
{
    // ---- Beholdere ---------------------------------------------------------

    /// Fylder en beholder med de aktive kort, hvis side er beholderens ref,
    /// lagt i én vandret række inden for beholderens bredde og højde.
    private void FillContainer(CardSlot slot, BuiltCard built, List<InstrumentCardSetting> fuldListe, int bredde, int rad)
    {
        // Only a built ContainerCard is filled; any other card leaves the method at once.
        if (built.Card is not ContainerCard beholder) return;

        // Alignment comes from the container's own entry, matched on Type "Container" and the
        // slot's Ref; with no entry it falls back to "left".
        var kommando = fuldListe.FirstOrDefault(c => c.Type == "Container" && c.Ref == slot.Ref);
        beholder.SetAlignment(kommando is null ? "left" : ContainerAlignmentOf(kommando));

        // The grid's column spacing is also used between cards in the row. Example for the column
        // width: a grid 940 wide with spacing 20 and 4 columns gives (940 - 60) / 4 = 220. Before
        // the grid has a width, 220 is used.
        double sjel = CardsGrid.ColumnSpacing;
        // Bredden af én kolonne ud fra hele tavlens bredde, så kortene i
        // beholderen får samme bredde som på tavlen.
        double spalte = CardsGrid.Width > 0
            ? (CardsGrid.Width - sjel * (Columns - 1)) / Columns
            : 220;
        beholder.Row.Spacing = sjel;

        // svar holds the wrappers in layout order, and brugt counts the columns already used in
        // the row.
        var svar = new List<View>();
        int brugt = 0;
        // Children are the enabled entries whose Page equals the container's Ref, taken in list
        // order.
        foreach (var kommando2 in fuldListe.Where(c => c.Enabled && c.Page == slot.Ref))
        {
            // Entries with an unknown type name and nested containers are skipped.
            if (!Enum.TryParse(kommando2.Type, out InstrumentCardType type) || type == InstrumentCardType.Container) continue;
            var slot2 = new CardSlot(type, kommando2.Ref, kommando2.Id);
            // Cards for which HasEverBeenSeen is false take no space in the row.
            if (!HasEverBeenSeen(slot2)) continue;

            // BoxFor gives the card's span in columns and rows. A Fill card takes all container
            // rows and every column not yet used: with bredde 4 and brugt 1 it gets 3.
            var (greCol, greRow) = BoxFor(slot2);
            if (SizeOf(slot2) == CardSize.Fill) { greRow = rad; greCol = bredde - brugt; }
            // The width is clamped to the columns still free. With bredde 4, brugt 3 and a
            // 2-column card, the card gets 1. When no columns are left, the loop stops and later
            // children are not shown.
            greCol = Math.Min(greCol, bredde - brugt);
            if (greCol <= 0) break;
            // The height never exceeds the container's row count.
            greRow = Math.Min(greRow, rad);

            // A wrapper can have only one parent, so it is taken out of any other layout first. A
            // wrapper already in this row stays where it is.
            var gemIgen = GetOrBuildCard(slot2, slot.Ref);
            if (gemIgen.Wrapper.Parent is Layout fraLayout && !ReferenceEquals(fraLayout, beholder.Row))
                fraLayout.Children.Remove(gemIgen.Wrapper);

            // Kortets størrelse regnes som i gitteret: kolonner og rækker
            // inklusive mellemrummene imellem dem.
            gemIgen.Wrapper.WidthRequest = spalte * greCol + sjel * (greCol - 1);
            // Sizes span cells plus the gaps between them. With spalte 220, spacing 20 and 2
            // columns, the width is 460. With a row height of 100, row spacing 10 and 2 rows, the
            // height is 210.
            gemIgen.Wrapper.HeightRequest = EffectiveRowHeight * greRow + CardsGrid.RowSpacing * (greRow - 1);
            // The wrapper's lift is reset and it is made visible before it goes into the row.
            ResetLift(gemIgen.Wrapper);
            gemIgen.Wrapper.IsVisible = true;
            svar.Add(gemIgen.Wrapper);
            // The child slot is mapped to the container slot that holds it.
            _containerChildren[slot2] = slot;
            brugt += greCol;
        }

        // Children are cleared and re-added only when the list or its order differs, so an
        // unchanged row is not rebuilt.
        if (!beholder.Row.Children.OfType<View>().SequenceEqual(svar))
        {
            beholder.Row.Children.Clear();
            foreach (var v in svar) beholder.Row.Children.Add(v);
        }
        // The container gets the current edit mode and the hint text for an empty container.
        beholder.SetEditMode(_editMode, Strings.Get("Container_EmptyHint"));
    }

    // ---- Kilde ---------------------------------------------------------

    /// Mulige kilder for et batteri- eller motorkort; den første (null) står
    /// for alle. Kun når der er mere end én kilde.
    private IReadOnlyList<string> SourceOptions(InstrumentCardType type) => type switch
    {
        InstrumentCardType.Battery when _store.Batteries.Count > 1 => new string?[] { null }
            .Concat(_store.Batteries.OrderBy(b => b.Source).ThenBy(b => b.Instance).Select(b => b.Key))
            .Cast<string>()
            .ToArray(),
        InstrumentCardType.EngineRpm or InstrumentCardType.EngineTemp
            when _store.Engines.Count > 1
            => new string?[] { null }.Concat(_store.Engines.OrderBy(e => e.Instance).Select(e => e.Instance.ToString())).Cast<string>().ToArray(),
        _ => Array.Empty<string>(),
    };

    /// <summary>
    /// A Ref with no source key shows the "all" text. A battery key is shown through BatteryLabel,
    /// or as the raw key if no battery matches. An engine key uses the sensor name if one is found.
    /// </summary>
    private string SourceText(CardSlot slot)
    {
        if (!CardSource.TryParse(slot.Ref, out var key)) return Strings.Get("CardSource_All");
        if (slot.Type == InstrumentCardType.Battery)
        {
            var b = _store.Batteries.FirstOrDefault(x => x.Key == key);
            return b is null ? key : BatteryLabel.For(_store, b, _store.Batteries.Count);
        }
        // Motor: sensornavnet, ellers motorens nummer.
        if (_store.FindSensorName("engine", key) is { } navn) return navn;
        // Engine numbers are zero-based in the key, so "0" is shown as "Motor 1". A key that is
        // not a number is shown unchanged.
        return int.TryParse(key, out var nr) ? $"Motor {nr + 1}" : key;
    }

    /// Mærket nederst til venstre på et kort, der viser kortets kilde.
    private static (View Badge, Label Tekst) BuildSourceBadge()
    {
        var tekst = new Label
        {
            FontSize = 12,
            FontAttributes = FontAttributes.Bold,
            TextColor = Color.FromArgb("#C8A96E"),
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            LineBreakMode = LineBreakMode.TailTruncation,
            MaxLines = 1,
        };
        // The badge starts hidden and lets taps pass through to the card. The negative margin
        // pulls it 6 units past the card's bottom-left corner.
        var badge = new Border
        {
            IsVisible = false, InputTransparent = true, HeightRequest = 26, MaximumWidthRequest = 160,
            Padding = new Thickness(10, 0), HorizontalOptions = LayoutOptions.Start, VerticalOptions = LayoutOptions.End,
            Margin = new Thickness(-6, 0, 0, -6),
            BackgroundColor = Color.FromArgb("#1F1810"), Stroke = Color.FromArgb("#C8A96E"), StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = 13 }, Content = tekst,
        };
        // Both views are returned, so the caller can later set the label text and the badge's
        // visibility.
        return (badge, tekst);
    }

    // ---- Størrelse -----------------------------------------------------

    /// Mærket nederst til højre på et kort, der viser kortets størrelse.
    private static (View Badge, Label Tekst) BuildSizeBadge()
    {
        var tekst = new Label
            { FontSize = 12, FontAttributes = FontAttributes.Bold, TextColor = Color.FromArgb("#0F1A2E"), HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center };
        // Same shape as the source badge, mirrored to the bottom-right corner, with filled colours
        // and no stroke.
        var badge = new Border
        {
            IsVisible = false, InputTransparent = true, MinimumWidthRequest = 34, HeightRequest = 26,
            Padding = new Thickness(8, 0), HorizontalOptions = LayoutOptions.End, VerticalOptions = LayoutOptions.End,
            Margin = new Thickness(0, 0, -6, -6), BackgroundColor = Color.FromArgb("#C8A96E"), StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = 13 }, Content = tekst,
        };
        return (badge, tekst);
    }

    // ---- Fjernelse --------------------------------------------------------

    private async Task RemoveCardAsync(CardSlot slot)
    {
        // With no boat settings, or no layout entry for the slot, nothing is removed or saved.
        var settings = _store.BoatSettings;
        if (settings is null) return;

        var kommando = FindEntry(settings, slot);
        if (kommando is null) return;

        // Child entries are moved to the container's own page before the container entry is
        // removed, so they are not left pointing at a container that no longer exists.
        if (slot.Type == InstrumentCardType.Container)
        {
            // Beholderen fjernes; kortene i den flyttes til den side,
            // beholderen lå på.
            foreach (var indre in settings.InstrumentLayout.Where(c => c.Page == slot.Ref))
                indre.Page = kommando.Page;
            settings.InstrumentLayout.Remove(kommando);
            await SaveLayoutAsync();
            return;
        }

        // A card whose page starts with ContainerPrefix lives inside a container, and its entry is
        // removed outright.
        if (kommando.Page?.StartsWith(ContainerPrefix) ?? false)
        {
            settings.InstrumentLayout.Remove(kommando);
            await SaveLayoutAsync();
            return;
        }

        // Kort på andre sider end forsiden slettes fra layoutet.
        if (_currentPage != "")
        {
            settings.InstrumentLayout.Remove(kommando);
            await SaveLayoutAsync();
            return;
        }

        // Lys, brede lys og mellemrum samt kort med valgt kilde slettes;
        // andre kort slås blot fra.
        bool felt = slot.Type is InstrumentCardType.Light or InstrumentCardType.LightWide or InstrumentCardType.Spacer;
        // A Ref that parses as a source key marks a card bound to one chosen source.
        bool udmarkeds = CardSource.TryParse(slot.Ref, out _);

        if (felt || udmarkeds)
        {
            settings.InstrumentLayout.Remove(kommando);
        }
        else
        {
            // The entry stays in the list at its position and is only disabled, with its size
            // cleared.
            kommando.Enabled = false;
            kommando.Size = null;
        }

        await SaveLayoutAsync();
    }

    // ---- Lager ----------------------------------------------------------

    /// Viser det ændrede layout med det samme og gemmer det: ved fjernforbindelse
    /// lægges det til side som ventende, ellers sendes det til serveren. Lykkes
    /// det ikke, glemmes det lokale layout igen.
    private async Task SaveLayoutAsync()
    {
        var settings = _store.BoatSettings;
        if (settings is null) return;

        // The applied signature is cleared before ApplyLayout, and again after a failed save.
        _appliedLayoutSignature = null;
        ApplyLayout();

        // Each entry is copied into a new InstrumentCardSetting. The list handed to the store and
        // to pending storage is therefore made of separate objects from settings.InstrumentLayout.
        var layout = settings.InstrumentLayout.Select(c => new InstrumentCardSetting
            { Type = c.Type, Enabled = c.Enabled, Ref = c.Ref, Size = c.Size, Page = c.Page, Name = c.Name, Color = c.Color, Id = c.Id }).ToList();
        _store.ApplyLocalInstrumentLayout(layout);

        // On a remote connection, the layout is stored as pending together with the box id, and
        // the server is not called.
        if (_services.GetRequiredService<RemoteConnectionState>().IsRemote)
        {
            _settings.SetPendingInstrumentLayout(layout, _store.BoatSettings?.BoxId);
            ApplyLayout();
            return;
        }

        // Otherwise the whole settings object is sent with this device's id. If the call returns
        // false, the local layout is dropped again.
        if (!await _api.SetBoatSettingsAsync(settings, _settings.GetOrCreateDeviceId()))
        {
            _store.ForgetLocalInstrumentLayout();
            _appliedLayoutSignature = null;
        }

        // ApplyLayout runs after both outcomes of the server call.
        ApplyLayout();
    }

    // ---- Kortfabrik ---------------------------------------------------------

    private View CreateCard(CardSlot slot)
    {
        // The tile check comes first, so a card shown as a tile never gets the compact corners.
        var kort = CreateCardCore(slot);
        // Som flise vises instrumentkortet som en kompakt værdiflise.
        if (UseTile(slot) && kort is IInstrumentCard ik) return new CompactInstrumentTile(ik);
        // Kompakte kort (bortset fra kort) får mindre hjørner og polstring.
        if (CompactCards && !IsMapCard(slot.Type)) TilpasRigtKortTilTelefon(kort);
        return kort;
    }

    /// <summary>
    /// Only a ContentView whose content is a Border is changed. Padding is replaced only when it is
    /// non-zero, so cards that draw edge to edge keep zero padding.
    /// </summary>
    private static void TilpasRigtKortTilTelefon(View kort)
    {
        if (kort is not ContentView { Content: Border bindfase }) return;
        bindfase.StrokeShape = new RoundRectangle { CornerRadius = 12 };
        if (bindfase.Padding != new Thickness(0)) bindfase.Padding = new Thickness(14, 12);
    }

    /// Bygger kortet for en plads; ur og havn vælger variant efter størrelsen.
    private View CreateCardCore(CardSlot slot)
    {
        switch (slot.Type)
        {
            // An unparsable light Ref gives an empty ContentView. The last constructor argument is
            // false here and true for LightWide.
            case InstrumentCardType.Light:
                return LightInstrumentCard.TryParseRef(slot.Ref, out var lysArt, out var lysEnhed)
                    ? new LightInstrumentCard(lysArt, lysEnhed, _api, _remote, false)
                    : new ContentView();
            case InstrumentCardType.LightWide:
                return LightInstrumentCard.TryParseRef(slot.Ref, out var bredArt, out var bredEnhed)
                    ? new LightInstrumentCard(bredArt, bredEnhed, _api, _remote, true)
                    : new ContentView();
            case InstrumentCardType.Spacer:
                return new SpacerCard();
            case InstrumentCardType.Container:
                return new ContainerCard();
            // Clock variant by size: Medium gives the wide clock; LargeHigh, LargeWide or Fill
            // give the large clock; any other size gives the small clock.
            case InstrumentCardType.Clock:
                return SizeOf(slot) switch
                {
                    CardSize.Medium => new ClockWideInstrumentCard(ClockCardSize.Wide),
                    CardSize.LargeHigh or CardSize.LargeWide or CardSize.Fill
                        => new ClockWideInstrumentCard(ClockCardSize.Large),
                    _ => new ClockInstrumentCard(),
                };
            case InstrumentCardType.Marina:
                // The comparison uses enum order, so LargeHigh and every later size build the wide
                // marina card.
                return BuildMarinaCard(SizeOf(slot) >= CardSize.LargeHigh);
            default:
                // All remaining types go through CreateFixedCard, and then the slot's source key
                // is applied.
                return WithSource(CreateFixedCard(slot.Type), slot.Ref); // kilde
        }
    }

    /// Hvilken variant kortet er bygget som: "flise", størrelsen for ur og
    /// havn, ellers tom streng.
    private string CardVariant(CardSlot slot)
    {
        // For example, a clock at Medium gives "Medium", while a speed card that is not a tile
        // gives "".
        if (UseTile(slot)) return "flise";
        return slot.Type is InstrumentCardType.Clock or InstrumentCardType.Marina
            ? SizeOf(slot).ToString() : "";
    }

    /// Sætter kortets kilde, når kortet kan filtreres og pladsen har en kilde.
    private static View WithSource(View card, string reference)
    {
        // The key is set only when the card implements ISourceFilterable and the Ref parses;
        // otherwise the card is returned unchanged.
        if (card is ISourceFilterable filterable && CardSource.TryParse(reference, out var key))
            filterable.SourceKey = key;
        return card;
    }

    private Seltabex.Display.Controls.ShorePowerInstrumentCard BuildShorePowerCard()
    {
        var kort = new Seltabex.Display.Controls.ShorePowerInstrumentCard(_api, _store);
        // Asking for full screen is handled like a tap on a shore power card.
        kort.FullscreenRequested += (_, _) => OnCardTapped(InstrumentCardType.ShorePower);
        return kort;
    }

    private Seltabex.Display.Controls.AutopilotInstrumentCard BuildAutopilotCard()
    {
        var kort = new Seltabex.Display.Controls.AutopilotInstrumentCard(_api, _remote);
        // The open request is routed to OnCardTapped as an autopilot tap.
        kort.OpenRequested += (_, _) => OnCardTapped(InstrumentCardType.Autopilot);
        return kort;
    }

    /// <summary>
    /// Maps each fixed type to a new card. Map and MapWide are built with the same arguments,
    /// MarinaWide passes true, and any type not listed falls back to a depth card.
    /// </summary>
    private View CreateFixedCard(InstrumentCardType type) => type switch
    {
        InstrumentCardType.Speed => new SpeedInstrumentCard(),
        InstrumentCardType.Depth => new DepthInstrumentCard(),
        InstrumentCardType.Battery => new BatteryInstrumentCard(),
        InstrumentCardType.Fuel => new FuelInstrumentCard(),
        InstrumentCardType.EngineRpm => new EngineRpmInstrumentCard(),
        InstrumentCardType.EngineTemp => new EngineTempInstrumentCard(),
        InstrumentCardType.Position => new PositionInstrumentCard(),
        InstrumentCardType.Anchor => new AnchorInstrumentCard(),
        InstrumentCardType.Weather => new WeatherInstrumentCard(_weatherCache),
        InstrumentCardType.Autopilot => BuildAutopilotCard(),
        InstrumentCardType.Wind => new WindInstrumentCard(),
        InstrumentCardType.Rudder => new RudderInstrumentCard(),
        InstrumentCardType.ShorePower => BuildShorePowerCard(),
        InstrumentCardType.Navigation => new NavigationInstrumentCard(),
        InstrumentCardType.Climate => new ClimateInstrumentCard(),
        InstrumentCardType.Temperatures => new TemperaturesInstrumentCard(),
        InstrumentCardType.Motion => new MotionInstrumentCard(),
        InstrumentCardType.DistanceLog => new DistanceLogInstrumentCard(),
        InstrumentCardType.Charger => new ChargerInstrumentCard(),
        InstrumentCardType.Solar => new SolarInstrumentCard(),
        InstrumentCardType.Drive => new DriveInstrumentCard(),
        InstrumentCardType.Windlass => new WindlassInstrumentCard(),
        InstrumentCardType.Switches => new SwitchesInstrumentCard(),
        InstrumentCardType.BusInfo => new BusInfoInstrumentCard(),
        InstrumentCardType.Clock => new ClockInstrumentCard(),
        InstrumentCardType.ClockWide => new ClockWideInstrumentCard(ClockCardSize.Wide),
        InstrumentCardType.ClockLarge => new ClockWideInstrumentCard(ClockCardSize.Large),
        InstrumentCardType.Map => new MapInstrumentCard(_api, false),
        InstrumentCardType.Alarms => new AlarmInstrumentCard(_api, _remote),
        InstrumentCardType.MapWide => new MapInstrumentCard(_api, false),
        InstrumentCardType.Marina => BuildMarinaCard(false),
        InstrumentCardType.MarinaWide => BuildMarinaCard(true),
        _ => new DepthInstrumentCard(),
    };
}
