using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Seltabex.Display.Controls;
using Seltabex.Display.Core;
using Seltabex.Display.Services;
using Seltabex.Display.Models;
using Microsoft.Maui.Layouts;

namespace Seltabex.Display.Views;

public partial class InstrumentsPage : ContentView
{
    /// <summary>Placerer kortene ud fra indstillingerne. Kortene bygges kun ny hver for sig, når det de skal vise forandrer sig; resten bliver klogt hvor de sidder.</summary>
    private void ApplyLayout()
    {
        var isAnchored = _store.AlarmSettings?.Mode == BoatMode.Anchored;
        // Rettebæltet: har kortene fra den gamle skærm fundet frem, så kommer de tilbage på den brede plads
        var boat = _store.BoatSettings;
        // After migrating, the layout is saved and this pass stops, so nothing is laid out until
        // ApplyLayout runs again.
        if (boat != null && MigrateWideCards(boat.InstrumentLayout))
        {
            PerfLog.Info("opstilling: brede kort migreret og gemt");
            SaveLayoutAsync();    // så bæltet kun kører uden for databasen én gang
            return;
        }
        // Without boat settings the default layout is used and not stored here.
        var cards = _store.BoatSettings?.InstrumentLayout
                    ?? BoatSettings.CreateDefault().InstrumentLayout;
        InstrumentCardIds.Ensure(cards); // hvert kort i opstillingen har sit eget mærke

        // Ligger fanen i dubletten på listen, skal der stå på den side, kortene faktisk sidder på
        if (!Pages(cards).Any(p => p.Id == _currentPage))
            _currentPage = "";

        BuildPageTabs(cards);
        var sideKort = PageEntries(cards).ToList();

        // Hvilken størrelse hvert kort har lige nu - så et kort, der skifter størrelse, bliver bygget ny
        _slotSizes.Clear();
        _containerDivisors.Clear();
        foreach (var gemt in sideKort)
        {
            if (gemt.Type == "Container" && gemt.Ref != null)
            {
                var delt = ContainerWidthIndex(gemt);
                // Only containers with a Ref and a width index above 0 get a divisor.
                if (delt > 0) _containerDivisors[gemt.Ref] = ContainerDivisors[delt];
            }
        }

        foreach (var gemt in PageAndContainerEntries(cards))
        {
            if (!Enum.TryParse<InstrumentCardType>(gemt.Type, out var kortType)) continue;
            // Only parsable size codes are stored; other slots have no forced size.
            if (CardSizeCodes.Parse(gemt.Size) is { } kendt)
                _slotSizes[new CardSlot(kortType, gemt.Ref, gemt.Id)] = kendt;
        }

        // This order is the placement order below. Distinct keeps the first of identical slots.
        var slots = sideKort
            .Where(c => c.Enabled)
            .Select(c => Enum.TryParse<InstrumentCardType>(c.Type, out var t)
                ? new CardSlot(t, c.Ref, c.Id) : (CardSlot?)null)
            .Where(s => s.HasValue).Select(s => s!.Value)
            .Where(s => s.Type != InstrumentCardType.Anchor || isAnchored)
            .Where(s => s.Type != InstrumentCardType.BusInfo)
            // Et måleinstrument kort med en høre, der ikke er der (batteri 2), lader sig aldrig se: ingen standard og intet bud.
            .Where(s => s.Type is not (InstrumentCardType.Light or InstrumentCardType.LightWide)
                        || !string.IsNullOrWhiteSpace(s.Ref))
            // Et kort, der bevisligt aldrig har set rigtige data, vises ikke - i stedet for at stå fast på "henter data…"
            .Where(s => HasEverBeenSeen(s))
            .Distinct()
            .ToList();

        EmptyStatePanel.IsVisible = slots.Count == 0;

        // Hvad layoutet afhænger af: størrelserne, de tre sidder, og hvad der skal være inde i beholderne.
        // Status (grøn/rød, et nummer der skrider) berører ikke layoutet, så ændrer kun det sig, byggs bordet ikke om.
        var containerRefs = ContainerRefsOnPage(cards);
        // også et kort inde i en beholder skifter det billede der skal tones ind; ét layout for lidt er bedre end mange for mange
        var containerImageKey = containerRefs.Count == 0
            ? ""
            : "|" + string.Join(",", cards.Where(c => c.Enabled && c.Page != null && containerRefs.Contains(c.Page))
                .Select(c => $"{c.Type}:{c.Ref}:{c.Page}:{c.Size}"))
              + "|" + string.Join(",", cards.Where(c => c.Ref != null && containerRefs.Contains(c.Ref))
                .Select(c => c.Name))
              + $"|{(int)CardsGrid.Width}";
        // Any change in slot order, width, height, variant, column count, page, container contents
        // or visible rows forces a full relayout; anything else returns early below.
        var signature = string.Join(",", slots.Select(s => $"{s}@{CardWidth(s)}x{BoxFor(s).H}{CardVariant(s)}"))
                     + $"|{Columns}|{_currentPage}{containerImageKey}"
                     + $"|{VisibleRows}";
        if (signature == _appliedLayoutSignature) return;
        // Hvad der skifter signaturen - de første 30 tegn kan sige hvilken kolonne
        if (_appliedLayoutSignature == null) PerfLog.Info("opstilling: bygges om (tvunget)");
        else
        {
            var same = 0;
            while (same < signature.Length && same < _appliedLayoutSignature.Length && signature[same] == _appliedLayoutSignature[same]) same++;
            // The log shows up to 80 characters starting 30 before the first differing character,
            // in both signatures.
            var start = Math.Max(0, same - 30);
            PerfLog.Info($"opstilling: bygges om, signaturen skiftede ved '{signature.Substring(start, Math.Min(80, signature.Length - start))}'" +
                         $" (før: '{_appliedLayoutSignature.Substring(Math.Min(start, _appliedLayoutSignature.Length), Math.Min(80, Math.Max(0, _appliedLayoutSignature.Length - start)))}')");
        }
        _appliedLayoutSignature = signature;
        SchedulePrebuild();

        // Luften omkring det samlede: sideskuldrene og den nedre kant, begge tre felter. Overkanten har fanerne på siden i stedet for denne luft.
        var cardPadding = new Thickness(10, 16, 10, 0);
        NormalContent.Padding = cardPadding;
        FullscreenHost.Padding = new Thickness(cardPadding.Left, cardPadding.Top,
                                               cardPadding.Right, 16);
        UpdateFullscreenCloseButton();

        var previouslyVisible = cards
            .Where(c => c.Enabled && !InstrumentPages.IsPageEntry(c) && Enum.TryParse<InstrumentCardType>(c.Type, out _))
            .Select(c => new CardKey(HomeOf(c), new CardSlot(Enum.Parse<InstrumentCardType>(c.Type), c.Ref, c.Id)))
            .ToHashSet();

        // Hvad hver side i layoutet vedkommer - alle sider, så man også kan flytte et kort et andet sted hen.
        // Men Container-forældrene ejer også af deres egne sider; ellers sættes de kort der højere op, en gang til.
        var shownHere = slots
            .Select(s => new CardKey(_currentPage, s))
            .ToHashSet();
        var homesHere = new HashSet<string>(containerRefs) { _currentPage };

        // Kort der ikke hører til på denne side, vises ikke - men bygges ikke forfra igen næste gang. Kortet der sidder inde i en beholder har siden som dets eget, det hører til begge steder.
        foreach (var key in _builtCards.Keys.Where(k => !shownHere.Contains(k)).ToList())
        {
            var card = _builtCards[key].Wrapper;
            // Built cards that are enabled anywhere are hidden and kept for reuse; the rest are
            // removed and dropped.
            if (previouslyVisible.Contains(key))
            {
                card.IsVisible = false;
            }
            else
            {
                (card.Parent as Layout)?.Children.Remove(card);
                _builtCards.Remove(key);
            }
        }
        // Kort på disse sider, hvis variant har skiftet, tages ud og bygges ny.
        foreach (var key in _builtCards
                    .Where(kv => homesHere.Contains(kv.Key.Home)
                                 && kv.Value.Variant != CardVariant(kv.Key.Slot))
                    .Select(kv => kv.Key).ToList())
        {
            var card = _builtCards[key].Wrapper;
            (card.Parent as Layout)?.Children.Remove(card);
            _builtCards.Remove(key);
        }

        // All per-page registries are emptied here and refilled by GetOrBuildCard as cards are
        // placed; PrebuildCard depends on that to undo its own additions.
        CardsGrid.RowDefinitions.Clear();
        _activeCards.Clear();
        _containerChildren.Clear();
        _removeBadges.Clear();
        _sizeBadges.Clear();
        _sourceBadges.Clear();
        _touchTargets.Clear();
        _editOnlyCatchers.Clear();
        CardsGrid.ColumnDefinitions.Clear();
        for (var c = 0; c < Columns; c++)
            CardsGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));

        var occupied = new List<bool[]>(); // occupied[række][kolonne]
        var lastRow = 0;                   // Hvor den seneste plads blev fundet, den næste lægges højst til siden derfra
        for (var si = 0; si < slots.Count; si++)
        {
            var slot = slots[si];
            var type = slot.Type;
            // Kompakt: ét kort pr. række. Kort, der kun er mest på højden, ændrer ikke forstand - de bliver lige lange og
            // større. Et sigtekort teer nu to rækker eller hele fire, og et hvidt kort to eller fire, afhængigt af hvilken
            // rækkedeling der gælder lige nu.
            var h = BoxFor(slot).H;
            var w = CardWidth(slot);
            // Later overridden by the compact rules whenever compact cards are on.
            if (type == InstrumentCardType.Battery && Columns == 2) h = 2;
            // Sol og vind er to struktureret i højden - der skal være noget tre rækker ved siden af
            if (CompactCards && type is InstrumentCardType.Solar or InstrumentCardType.WindPower)
                h = 1;
            // In compact mode every card but a container gets: map 3, phone-full its own row
            // count, compact reading 1, otherwise 2.
            if (CompactCards && type != InstrumentCardType.Container)
                h = IsMapCard(type) ? 3
                    : PhoneFullCard(slot) ? PhoneRows(slot)
                    : HasCompactReading(type) ? 1
                    : 2;
            (int Row, int Column) spot;
            // Et kort i Fill-størrelse på en smalere inddeling udvides, så det er helt bredt og ingen hul
            // hverken mellem eller over madkortene.
            if (SizeOf(slot) == CardSize.Fill && !CompactCards && type != InstrumentCardType.Container)
                (spot.Row, spot.Column, w, h) = FillPlacement(occupied, lastRow, type);
            else
            {
                spot = FindFreeSlot(occupied, w, h, lastRow);
                // Breddens blik gælder kortet der står til at blive lagt, og det følgende kendes først
                if (type is not (InstrumentCardType.MapWide or InstrumentCardType.Container))
                {
                    // The next slot is passed so widening can take it into account. If the width
                    // changes, the spot is searched again because the wider card may not fit where
                    // the narrow one did.
                    var udvidet = WidenOverHalf(occupied, spot.Row, spot.Column, w, h,
                        si + 1 < slots.Count ? slots[si + 1] : null);
                    if (udvidet != w) (spot.Row, spot.Column) = FindFreeSlot(occupied, w = udvidet, h, lastRow);
                }
            }
            MarkOccupied(occupied, spot.Row, spot.Column, w, h);
            EnsureRowDefinitions(spot.Row + h);
            // Med "lægge kort pænt på" lægges de følgende ikke længere nedad og udad fra dette kort, men heller at
            // nœste række fra toppen - så det der blev udeladt, kommer med i mellemrummet bagefter.
            if (!FillsHoles) lastRow = spot.Row;

            var built = GetOrBuildCard(slot, _currentPage);
            if (built.Wrapper.Parent is Layout oldParent && oldParent != CardsGrid)
                oldParent.Children.Remove(built.Wrapper);
            // -1 clears any explicit size, so the row and column spans decide it.
            built.Wrapper.WidthRequest = -1;
            built.Wrapper.HeightRequest = -1;
            ResetLift(built.Wrapper); // sidste gang blev kortet flyttet ild; et nyt bord starter i ro
            Grid.SetRow(built.Wrapper, spot.Row);
            Grid.SetColumn(built.Wrapper, spot.Column);
            Grid.SetRowSpan(built.Wrapper, h);
            Grid.SetColumnSpan(built.Wrapper, w);
            if (!CardsGrid.Children.Contains(built.Wrapper))
                CardsGrid.Children.Add(built.Wrapper);
            // Needed because cards kept from other pages or prebuilt were hidden.
            built.Wrapper.IsVisible = true;

            if (slot.Type == InstrumentCardType.Container)
            {
                // Filled after placement so the container gets its final spans.
                FillContainer(slot, built, cards, w, h);
            }
        }

        // I kompakt tilstand er kortene med ét mål til den ene side - i tre kolonner ville de blive ved at vokse til alle tre kolonners overspand.
        if (CompactCards)
            foreach (var rowDef in CardsGrid.RowDefinitions)
                rowDef.Height = new GridLength(92);

        // Runs after the compact heights are set, so the shrink works on the final heights.
        SkrumpSoekortetPaaTelefon();
        ApplyEditModeVisuals();
        // Hændelserne ændrer ikke bordet - de sidder i beholderen og følger dens markise. Et hvidt kort der
        // flytter sig, tilføjer først sine hør et øjeblik efter, og hører som ikke er på banen endnu, standser.
        Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(250), AttachAllTouchTargets);
    }

    /// <summary>Et kort der inde i sig har en scroll, en tabel eller anden egen fladrering standser den del af dem selv, ligesom dagens.</summary>
    private static bool SwallowsTouch(Element element) => element switch
    {
        ScrollView => true,
        GraphicsView => true,
        ContentView cv => cv.Content != null && SwallowsTouch(cv.Content),
        Border b => b.Content != null && SwallowsTouch(b.Content),
        Layout l => l.Children.Any(c => c is Element e && SwallowsTouch(e)),
        _ => false,
    };

    /// <summary>Næsen kun når skærmen ikke selv har et synligt lukketegn (en af oversigterne). Ellers står
    /// der dobbelt, og det tomme lukketegn oven i knappen passer ikke til dens flueben.</summary>
    private void UpdateFullscreenCloseButton()
    {
        // Always shown with more than one column. In a single column it is shown only when the
        // content swallows touches, since a tap there cannot reach the close gesture.
        FullscreenCloseButton.IsVisible = Columns != 1 || _fullscreenNeedsCloseButton;
        // Luften til lukketegnet eksisterer kun når det faktisk står der - ellers ligger instrumentet med det samme
        FullscreenContentHost.Margin = FullscreenCloseButton.IsVisible
            ? new Thickness(0, 44, 0, 0)
            : new Thickness(0);
    }

    // ───── Kort ───── //

    private async void OnCardTapped(InstrumentCardType type)
    {
        // A tap ending a long press is swallowed exactly once.
        if (_suppressNextTap) { _suppressNextTap = false; return; }
        if (_editMode || _fullscreenActive) return; // Kortet der stod på et hold, er ikke også "vis dette". Og i de andre vist ligger et fuldskærmbillede der kun dækker for syn.
        _holdRing.Stop(false);                      // er der stadig en ring frem, og kortet kunne køres bort, blinker den alene tilbage

        // Sidste hændelse går over af sig selv: den zoomede ud over kanten, den forduftede og lå gennemsigtig.
        if (_touched is (_, var staleView))
        {
            // Undoes the press feedback from CardPressed.
            staleView.Scale = 1;
            staleView.Opacity = 1;
        }

        // Autopilotknappen findes ikke i en fjernstyret sejlads, og der er intet kort at ligge den i - overkørslen kom nok også ind på en tapgield
        if (type == InstrumentCardType.Autopilot && _remote.IsRemote) return;
        // Søkortet er en genvej til den rigtige fremvisning - indholdet vises allerede på det stående kort.
        if (type is InstrumentCardType.Map or InstrumentCardType.MapWide) { MapCardTapped?.Invoke(this, EventArgs.Empty); return; }
        // One fullscreen view per type is created and cached; APIs and handlers are attached only
        // at creation.
        if (!_fullscreenViews.TryGetValue(type, out var content))
        {
            content = CreateFullscreenContent(type);
            if (content == null) return;
            if (content is BatteryFullscreenView bfv) bfv.AttachApi(_api);
            if (content is EngineRpmFullscreenView rpm) rpm.AttachApi(_api);
            if (content is ShorePowerFullscreenView spv) spv.AttachApi(_api);
            AttachCloseInsideScroll(content);
            // Positionsskærmens "Sikkerhed"-fane åbner Sikkerhedskortet og bliver stående
            if (content is PositionFullscreenView pfv)
                pfv.SafetyRequested += (_, _) => SafetyRequested?.Invoke(this, EventArgs.Empty);
            _fullscreenViews[type] = content;
        }
        await OpenFullscreenAsync(content);
    }

    // ───── Fuldskærm ───── //

    private void OpenFullscreen(View content) => _ = OpenFullscreenAsync(content);

    private async Task OpenFullscreenAsync(View content)
    {
        var t = Stopwatch.StartNew();
        _fullscreenNeedsCloseButton = SwallowsTouch(content);
        UpdateFullscreenCloseButton();
        var t1 = t.ElapsedMilliseconds;
        // Set before the refresh and fade, so taps and prebuild ticks are held off meanwhile.
        _fullscreenActive = true;
        FullscreenModeChanged?.Invoke(this, true);
        var t2 = t.ElapsedMilliseconds;
        _fullscreenCard = content as IInstrumentCard;
        _fullscreenCard?.Refresh(_store);
        var t3 = t.ElapsedMilliseconds;
        if (!FullscreenContentHost.Children.Contains(content))
            FullscreenContentHost.Children.Add(content);
        foreach (var child in FullscreenContentHost.Children.OfType<View>())
        {
            var show = child == content;
            child.IsVisible = show;
            child.InputTransparent = !show;     // Kun det synlige tager imod tryk
        }
        FullscreenHost.IsVisible = true;
        FullscreenHost.InputTransparent = false;
        // The cards underneath take no input while fullscreen is shown.
        NormalContent.InputTransparent = true;
        var tKlar = t.ElapsedMilliseconds;
        await FullscreenHost.FadeTo(1, (uint)FullscreenFadeMs, Easing.CubicIn);
        if (tKlar > 250) PerfLog.Info($"fuldskaerm klar efter {tKlar}ms: knap={t1} hændelse={t2 - t1} data={t3 - t2} vis={tKlar - t3}");
        // If CloseFullscreen ran during the fade, the flag is false and the cards stay visible.
        if (_fullscreenActive) NormalContent.IsVisible = false;        // Først når den er hel væk, så den ikke sprinter ved siden af
    }

    private async void CloseFullscreen()
    {
        // A second close is ignored.
        if (!_fullscreenActive) return;
        // Cleared before the fade, so taps and prebuild ticks resume at once.
        _fullscreenActive = false;

        FullscreenHost.InputTransparent = true;
        // NOTE: NormalContent needs no animation here; only the fullscreen host fades
        NormalContent.IsVisible = true;         // Normal må ikke ligge halvdøden mens skærmen fader
        NormalContent.Opacity = 1;
        await FullscreenHost.FadeTo(0, (uint)FullscreenFadeMs, Easing.CubicOut);

        NormalContent.InputTransparent = false;
        FullscreenHost.IsVisible = false;
        // Views stay in the host and in _fullscreenViews for reuse, only hidden; the marina
        // content below is the one thing removed.
        foreach (var child in FullscreenContentHost.Children.OfType<View>())
        {
            child.IsVisible = false;            // CardsGrid mindes, hvert instrument med sig selv
            child.InputTransparent = true;
        }
        _fullscreenCard = null;
        // Marinaens lokale indhold tages væk igen, så det næste åbnes på ny forfra med kun prisen
        if (_marinaContent is { } m)
        {
            FullscreenContentHost.Children.Remove(m);
            _marinaContent = null;
        }
        _marinaDetailPage = null;
        FullscreenModeChanged?.Invoke(this, false);
        RefreshData();
    }

    private void OnCloseFullscreenTapped(object sender, TappedEventArgs e) => CloseFullscreen();

    /// <summary>Minimalt kort med liste: "tryk skærmen for at lukke" virker ikke når touchen havner i scrollviewet først.
    /// Katalogrækkerne er hver sin katalog og lukker dens fuldskærm i hovedvinduet for sig</summary>
    private void AttachCloseInsideScroll(Element root)
    {
        foreach (var scroller in Descendants(root).OfType<ScrollView>())
        {
            if (scroller.Content is not { } scrollContent) continue;
            // Uden en baggrund kan KUN de markerede dele modtage trykket (WinUI), hvilket efterlod skærmen lige
            // så uåbent som med "ingenting at trykke på". Den bliver gennemsigtig, altså modtager, men usynlig
            if (scrollContent.Background == null && scrollContent.BackgroundColor == null)
                scrollContent.Background = Colors.Transparent;
            var tap = new TapGestureRecognizer();
            // Trykket på et hvidt kort lukker ikke siden i samme nu: skygge og fane slukkes 150 ms først, derefter
            // lukkes skærmen. SwitchPage lægger FullscreenActive over til false med det samme, derfor en egen fast,
            // lille markering her på siden, som ikke går samme vej. Trykket på selve skærmen lukker med det samme.
            tap.Tapped += (_, _) => { if (!FullscreenTapGuard.RecentlyHandled) CloseFullscreen(); };
            scrollContent.GestureRecognizers.Add(tap);
        }
    }
}
