/*
 * Supports the editing side of the instruments page: template previews, applying a template to the
 * current page, drag-and-drop moves between pages and containers, and the edit-mode visuals. The
 * mutating methods change the store's shared `settings.InstrumentLayout` list and then call
 * SaveLayoutAsync. In that list, list order is card order and `Page` names the owning page or
 * container, with null meaning the main page. FindEntry maps a displayed CardSlot back to its
 * layout entry, which lets drop handling work on the stored entries instead of views. The file
 * also holds the label and group tables and the alert helpers that fall back when no page is
 * shown.
 */
namespace Seltabex.Display.Views;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Seltabex.Display.Controls;
using Seltabex.Display.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

public partial class InstrumentsPage
{
    /// <summary>
    /// Bygger forhåndsvisningen til skabelonvælgeren ud fra en skabelons layout-liste med samme
    /// pakningsregel som selve siden.
    /// </summary>
    private Controls.LayoutPreviewItem BuildTemplatePreview(string name, string description, List<Models.InstrumentCardSetting> layout)
    {
        // Grid occupancy for the simulated packing; FindFreeSlot and MarkOccupied read and update
        // it so that boxes never overlap.
        var occupied = new List<bool[]>();
        var boxes = new List<Controls.LayoutPreviewBox>();
        // When FillsHoles is false, this becomes the row of the last placed card, so the search
        // for each later card starts there and cannot backfill gaps higher up.
        var firstRowFreeStart = 0;
        var maxRow = 0;

        // Disabled entries, unparsable type names, and Anchor and BusInfo entries produce no box.
        foreach (var e in layout.Where(c => c.Enabled))
        {
            if (!Enum.TryParse<Models.InstrumentCardType>(e.Type, out var type)) continue;
            if (type is Models.InstrumentCardType.Anchor or Models.InstrumentCardType.BusInfo) continue;

            var size = Models.CardSizeCodes.Parse(e.Size);
            // A stored size is used only if it parses and is allowed for the type; anything else
            // falls back to the type's default size.
            var cardSize = size is { } parsed && AllowedSizes(type).Contains(parsed) ? parsed : DefaultSize(type);
            var (colSpan, rowSpan) = BoxFor(type, cardSize);
            // MapWide always spans the full width. The clamp below keeps every box within the
            // grid, so a 4-wide box on a 3-column grid becomes 3 wide.
            if (type == Models.InstrumentCardType.MapWide) colSpan = Columns;
            colSpan = Math.Min(colSpan, Columns);

            var (row, col) = FindFreeSlot(occupied, colSpan, rowSpan, firstRowFreeStart);
            MarkOccupied(occupied, row, col, colSpan, rowSpan);
            if (!FillsHoles) firstRowFreeStart = row;
            // Tracks the lowest bottom edge as the preview height; a card at row 2 spanning 2 rows
            // gives 4.
            maxRow = Math.Max(maxRow, row + rowSpan);

            var label = CardTypeLabel(type);
            // A card with a parseable source reference is labelled by its source; unreferenced
            // light cards share the lights group label.
            if (CardSource.TryParse(e.Ref, out _)) label = SourceText(new CardSlot(type, e.Ref, null));
            else if (type is Models.InstrumentCardType.Light or Models.InstrumentCardType.LightWide)
                label = Core.Strings.Get("CardPicker_GroupLights");

            boxes.Add(new Controls.LayoutPreviewBox(col, row, colSpan, rowSpan, label, Controls.CardIcons.For(type)));
        }

        return new Controls.LayoutPreviewItem(name, description, Columns, maxRow, boxes);
    }

    /// <summary>
    /// Erstatter kortene på den aktuelle side med skabelonens kort og gemmer layoutet.
    /// </summary>
    private async Task ApplyTemplateAsync(IReadOnlyList<TemplateCard> cards)
    {
        var settings = _store.BoatSettings;
        // Without boat settings there is nothing to change or save.
        if (settings == null) return;

        // The new layout is built before the removal because BuildTemplateLayout copies this
        // page's existing light entries out of the current list.
        var built = BuildTemplateLayout(cards, settings);
        // Removes only card entries of the current page; page entries and entries of other pages
        // stay, and the light entries come back through `built`.
        settings.InstrumentLayout.RemoveAll(c => !Models.InstrumentPages.IsPageEntry(c) && PageOf(c) == _currentPage);
        settings.InstrumentLayout.AddRange(built);
        await SaveLayoutAsync();
    }

    /// <summary>
    /// Bygger den fulde layout for en skabelon: skabelonens kort (kun typer der er set før),
    /// sidens eksisterende lyskort og, på hovedsiden, skjulte poster for alle øvrige korttyper.
    /// </summary>
    private List<Models.InstrumentCardSetting> BuildTemplateLayout(IReadOnlyList<TemplateCard> cards, Models.BoatSettings settings)
    {
        var layout = new List<Models.InstrumentCardSetting>();
        foreach (var c in cards)
        {
            // Template cards whose type has never been seen are skipped.
            if (!HasEverBeenSeen(new CardSlot(c.Type, null, null))) continue;
            // A size is stored only when it is allowed and differs from the default, so null means
            // default size.
            var size = c.Size is { } s && s != DefaultSize(c.Type) && AllowedSizes(c.Type).Contains(s)
                ? Models.CardSizeCodes.Code(s) : null;
            // With exactly two engines, an RPM card expands into one entry per engine, ordered by
            // instance and each referencing its engine; otherwise one unreferenced entry is added.
            if (c.Type == Models.InstrumentCardType.EngineRpm && _store.Engines.Count == 2)
            {
                foreach (var engine in _store.Engines.OrderBy(x => x.Instance))
                    layout.Add(new Models.InstrumentCardSetting
                        { Type = c.Type.ToString(), Enabled = true, Ref = CardSource.MakeRef(engine.Instance.ToString()), Size = size });
                continue;
            }
            layout.Add(new Models.InstrumentCardSetting
                { Type = c.Type.ToString(), Enabled = true, Size = size });
        }
        // Existing light entries are kept as the same objects, so their settings survive the
        // template.
        layout.AddRange(PageEntries(settings.InstrumentLayout).Where(c => c.Type is "Light" or "LightWide"));

        // Only the main page gets a disabled entry for every type not already present
        // unreferenced; lights and spacers are excluded.
        if (_currentPage == "")
            foreach (Models.InstrumentCardType type in Enum.GetValues<Models.InstrumentCardType>())
            {
                var light = type is Models.InstrumentCardType.Light or Models.InstrumentCardType.LightWide
                    or Models.InstrumentCardType.Spacer;
                if (!light && !layout.Any(c => c.Type == type.ToString() && c.Ref == null))
                    layout.Add(new Models.InstrumentCardSetting { Type = type.ToString(), Enabled = false });
            }

        // The main page is stored as a null Page. This loop also re-stamps the carried-over light
        // entries.
        var page = _currentPage == "" ? null : _currentPage;
        foreach (var c in layout) c.Page = page;
        return layout;
    }

    /// <summary>
    /// Flytter et trukket kort: på en container lægges det i boksen, på et andet kort placeres det
    /// ved siden af dette, og uden for kortene håndteres det af <see cref="DropOnEmptyAsync"/>.
    /// </summary>
    private async Task DropCardAsync(CardSlot dragged, Microsoft.Maui.Graphics.Point droppedCentre)
    {
        var settings = _store.BoatSettings;
        if (settings == null) return;

        // No card or container under the drop point means an empty-area drop.
        if (DropTargetAt(droppedCentre, dragged) is not { } drop)
        {
            await DropOnEmptyAsync(settings, dragged, droppedCentre);
            return;
        }
        var (target, _) = drop;

        var from = FindEntry(settings, dragged);
        var to = FindEntry(settings, target);
        // Unresolvable entries, or a drop of a card onto its own entry, change nothing.
        if (from == null || to == null || ReferenceEquals(from, to)) return;

        if (target.Type == Models.InstrumentCardType.Container)
        {
            // En boks kan ikke ligge i en anden boks.
            if (dragged.Type == Models.InstrumentCardType.Container || from.Page == target.Ref) return;
            from.Page = target.Ref;
            // Remove and re-add moves the entry to the end of the list, making it the last card in
            // the container.
            settings.InstrumentLayout.Remove(from);
            settings.InstrumentLayout.Add(from);
            await SaveLayoutAsync();
            return;
        }

        // A container cannot be placed beside a card that itself lives inside a container.
        if (dragged.Type == Models.InstrumentCardType.Container && (to.Page?.StartsWith(ContainerPrefix) ?? false)) return;

        from.Page = to.Page;
        // `after` is computed before the removal. Removing an earlier entry shifts the target
        // left, so +1 lands after it: for [A,B,C], dropping A on C gives [B,C,A], and dropping C
        // on A gives [C,A,B].
        bool after = settings.InstrumentLayout.IndexOf(from) < settings.InstrumentLayout.IndexOf(to);
        settings.InstrumentLayout.Remove(from);
        int idx = settings.InstrumentLayout.IndexOf(to) + (after ? 1 : 0);
        settings.InstrumentLayout.Insert(idx, from);

        await SaveLayoutAsync();
    }

    /// <summary>
    /// Et kort fra en boks, der slippes uden for kortene, flyttes ud på boksens side efter det
    /// sidste kort før droppunktet.
    /// </summary>
    private async Task DropOnEmptyAsync(Models.BoatSettings settings, CardSlot dragged, Microsoft.Maui.Graphics.Point droppedCentre)
    {
        var from = FindEntry(settings, dragged);
        if (from == null) return;
        // Cards already on a page have no empty-area move; only cards in a container can be
        // dropped out.
        if (!(from.Page?.StartsWith(ContainerPrefix) ?? false)) return; // kun kort i en boks kan trækkes ud

        Models.InstrumentCardSetting? beforeSlot = null;
        double best = double.MinValue;
        foreach (var (slot, view) in _activeCards)
        {
            // Skips the dragged card and the cards inside containers, and measures each remaining
            // card by its host's bounds in the grid.
            if (slot.Equals(dragged) || _containerChildren.ContainsKey(slot)) continue;
            if (view.Parent is not View parent) continue;
            var r = BoundsInGrid(parent);
            // Skips cards that start at or below the drop point, and cards overlapping its height
            // that begin at or right of it.
            if (r.Top >= droppedCentre.Y || (r.Bottom > droppedCentre.Y && r.Left >= droppedCentre.X)) continue;
            // Det sidste kort før droppunktet (række først, så kolonne).
            double key = r.Top * 100000 + r.Left;
            // The key orders by top and then left, provided Left stays below 100000: top 200 and
            // left 50 gives 20000050, which beats top 100 and left 900 at 10000900.
            if (key > best) { best = key; beforeSlot = FindEntry(settings, slot); }
        }

        // The container's own entry is the one whose Ref equals the card's Page. The card moves to
        // that entry's page, or to the main page if none is found.
        var contPage = settings.InstrumentLayout.FirstOrDefault(c => c.Ref == from.Page);
        from.Page = contPage?.Page;
        settings.InstrumentLayout.Remove(from);
        // The index is read after the removal, so the card lands directly after `beforeSlot`; with
        // no earlier card it goes first.
        int idx = beforeSlot == null ? 0 : settings.InstrumentLayout.IndexOf(beforeSlot) + 1;
        settings.InstrumentLayout.Insert(Math.Max(0, idx), from);

        await SaveLayoutAsync();
    }

    /// <summary>
    /// Gives each type a picker group label key and a sort order; types not listed fall into the
    /// system group at 7.
    /// </summary>
    private static (string LabelKey, int Order) CardGroup(Models.InstrumentCardType type) => type switch
    {
        Models.InstrumentCardType.Speed or Models.InstrumentCardType.Depth or Models.InstrumentCardType.Position
            or Models.InstrumentCardType.Autopilot or Models.InstrumentCardType.Wind or Models.InstrumentCardType.Rudder
            or Models.InstrumentCardType.Navigation or Models.InstrumentCardType.Motion
            or Models.InstrumentCardType.DistanceLog => ("CardPicker_GroupNavigation", 2),
        Models.InstrumentCardType.Battery or Models.InstrumentCardType.Fuel or Models.InstrumentCardType.EngineRpm
            or Models.InstrumentCardType.EngineTemp or Models.InstrumentCardType.ShorePower or Models.InstrumentCardType.Charger
            or Models.InstrumentCardType.Drive or Models.InstrumentCardType.Windlass or Models.InstrumentCardType.Switches
            or Models.InstrumentCardType.Solar => ("CardPicker_GroupEngine", 1),
        Models.InstrumentCardType.Weather or Models.InstrumentCardType.Climate
            or Models.InstrumentCardType.Temperatures => ("CardPicker_GroupClimate", 3),
        Models.InstrumentCardType.Anchor or Models.InstrumentCardType.Map or Models.InstrumentCardType.Marina
            or Models.InstrumentCardType.MarinaWide or Models.InstrumentCardType.MapWide => ("CardPicker_GroupCharts", 4),
        Models.InstrumentCardType.Clock or Models.InstrumentCardType.ClockWide
            or Models.InstrumentCardType.ClockLarge => ("CardPicker_GroupClock", 5),
        Models.InstrumentCardType.Light or Models.InstrumentCardType.LightWide => ("CardPicker_GroupLights", 9),
        Models.InstrumentCardType.Spacer or Models.InstrumentCardType.Container => ("CardPicker_GroupLayout", 8),
        _ => ("CardPicker_GroupSystem", 7),
    };

    /// <summary>
    /// Labels are either fixed text or looked up through Core.Strings; types not listed show their
    /// enum name.
    /// </summary>
    private static string CardTypeLabel(Models.InstrumentCardType type) => type switch
    {
        Models.InstrumentCardType.Speed => "Fart",
        Models.InstrumentCardType.Depth => "Dybde",
        Models.InstrumentCardType.Battery => "Batteri",
        Models.InstrumentCardType.Fuel => "Brændstof",
        Models.InstrumentCardType.EngineRpm => "Omdrejninger",
        Models.InstrumentCardType.EngineTemp => "Motortemperatur",
        Models.InstrumentCardType.Position => "Position",
        Models.InstrumentCardType.Anchor => "Anker",
        Models.InstrumentCardType.Weather => "Vejrudsigt",
        Models.InstrumentCardType.Autopilot => "Autopilot",
        Models.InstrumentCardType.Wind => "Vind",
        Models.InstrumentCardType.Rudder => "Ror",
        Models.InstrumentCardType.ShorePower => "Landstrøm",
        Models.InstrumentCardType.Navigation => Core.Strings.Get("InstrumentCard_Navigation"),
        Models.InstrumentCardType.Climate => Core.Strings.Get("InstrumentCard_Climate"),
        Models.InstrumentCardType.Temperatures => Core.Strings.Get("InstrumentCard_Temperatures"),
        Models.InstrumentCardType.Motion => Core.Strings.Get("InstrumentCard_Motion"),
        Models.InstrumentCardType.DistanceLog => Core.Strings.Get("InstrumentCard_DistanceLog"),
        Models.InstrumentCardType.Charger => Core.Strings.Get("InstrumentCard_Charger"),
        Models.InstrumentCardType.Solar => Core.Strings.Get("InstrumentCard_Solar"),
        Models.InstrumentCardType.Drive => Core.Strings.Get("InstrumentCard_Drive"),
        Models.InstrumentCardType.Windlass => Core.Strings.Get("InstrumentCard_Windlass"),
        Models.InstrumentCardType.Switches => Core.Strings.Get("InstrumentCard_Switches"),
        Models.InstrumentCardType.BusInfo => Core.Strings.Get("InstrumentCard_BusInfo"),
        Models.InstrumentCardType.Clock => "Tid",
        Models.InstrumentCardType.Map => "Kort",
        Models.InstrumentCardType.Marina => "Havne i nærheden",
        Models.InstrumentCardType.ClockWide => "Tid · bred (3×1)",
        Models.InstrumentCardType.ClockLarge => "Tid · stor (3×2)",
        Models.InstrumentCardType.MarinaWide => "Havne i nærheden · bred (3×2)",
        Models.InstrumentCardType.MapWide => "Kort · fuld bredde (4×3)",
        Models.InstrumentCardType.Spacer => "Tom plads",
        Models.InstrumentCardType.Container => "Container",
        Models.InstrumentCardType.Alarms => "Alarmer",
        _ => type.ToString(),
    };

    private static Task DisplayAlertAsync(string title, string message, string cancel)
    {
        // Uses the first window's page; with no window or page the alert is skipped and the task
        // completes at once.
        var page = Application.Current?.Windows.Count > 0 ? Application.Current.Windows[0].Page : null;
        return page == null ? Task.CompletedTask : page.DisplayAlert(title, message, cancel);
    }

    private static Task<string> DisplayActionSheetAsync(string title, string cancel, string[] buttons)
    {
        var page = Application.Current?.Windows.Count > 0 ? Application.Current.Windows[0].Page : null;
        // Without a page the result is a completed task holding null.
        return page == null ? Task.FromResult<string>(null!) : page.DisplayActionSheet(title, cancel, null, buttons);
    }

    private void ExitEditMode()
    {
        // Repeat calls outside edit mode do nothing. Leaving edit mode ends drag visuals before
        // resetting the card visuals, and data is refreshed last.
        if (!_editMode) return;
        _editMode = false;
        EndDragVisuals();
        EditToolbar.IsVisible = false;
        ApplyEditModeVisuals();
        EditModeChanged?.Invoke(this, false);
        RefreshData();
    }

    private async void OnCardsRefreshing(object? sender, EventArgs e)
    {
        // Pull-to-refresh asks the polling service for an immediate refresh; failures are ignored
        // and the spinner always stops.
        try { await _services.GetRequiredService<Services.DataPollingService>().RefreshNowAsync(); }
        catch { /* best effort */ }
        finally { CardsRefresh.IsRefreshing = false; }
    }

    // --- redigeringstilstand ---
    private void ApplyEditModeVisuals()
    {
        // Each card's parent view is the host that gets animated. The wiggle is aborted in both
        // modes, then the host is set to EditScale in edit mode and reset to scale 1 outside it.
        foreach (var (slot, view) in _activeCards)
        {
            var host = view.Parent as View;
            if (host == null) continue;
            AnimationExtensions.AbortAnimation(host, WiggleName);
            if (_editMode) { host.Scale = EditScale(host); host.Rotation = 0; }
            else { host.Rotation = 0; host.Scale = 1; }
        }

        foreach (var b in _removeBadges) b.IsVisible = _editMode;
        // Adds 96 units of bottom margin to the grid only in edit mode.
        CardsGrid.Margin = _editMode ? new Thickness(0, 0, 0, 96): new Thickness(0);

        // A size badge appears only when the type allows more than one size.
        foreach (var (badge, slot) in _sizeBadges)
            badge.IsVisible = _editMode && AllowedSizes(slot.Type).Count > 1;

        // A source badge appears for containers or when there are more than two source options.
        foreach (var (badge, slot) in _sourceBadges)
            badge.IsVisible = _editMode && (SourceOptions(slot.Type).Count > 2 || slot.Type == Models.InstrumentCardType.Container);
        foreach (var (slot, view) in _activeCards)
            if (view is ContainerCard c) c.SetEditMode(_editMode, Core.Strings.Get("Container_EmptyHint"));
        foreach (var (slot, view) in _activeCards)
            if (view is MapInstrumentCard m) m.SetEditMode(_editMode);
        foreach (var (slot, view) in _activeCards)
            if (view is SpacerCard spacer) spacer.SetEditMode(_editMode);

        // Page tabs are rebuilt so they reflect the new mode.
        if (_store.BoatSettings?.InstrumentLayout is { } cfg)
            BuildPageTabs(cfg);
        // These views catch input only while editing and let it pass through otherwise.
        foreach (var v in _editOnlyCatchers) v.InputTransparent = !_editMode;
    }

    /// <summary>
    /// A 26×26 red circle offset by -6 to overlap the card's top-left corner; it stays hidden until
    /// ApplyEditModeVisuals shows it.
    /// </summary>
    private static View BuildRemoveBadge(Action onTapped) => new Border
    {
        IsVisible = false,
        WidthRequest = 26,
        HeightRequest = 26,
        Padding = 0,
        HorizontalOptions = LayoutOptions.Start,
        VerticalOptions = LayoutOptions.Start,
        Margin = new Thickness(-6, -6, 0, 0),
        BackgroundColor = Color.FromArgb("#D45F5F"),
        StrokeThickness = 0,
        StrokeShape = new RoundRectangle { CornerRadius = 13 },
        Content = new Label
        {
            Text = "✕",
            FontSize = 13,
            TextColor = Colors.White,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
        },
        InputTransparent = true,
    };

    /// <summary>
    /// A null Page means the main page, which is keyed as "".
    /// </summary>
    private static string PageOf(Models.InstrumentCardSetting c) => c.Page ?? "";

    /// <summary>
    /// Returns card entries of the current page; entries of containers are excluded because their
    /// Page is the container's ref.
    /// </summary>
    private IEnumerable<Models.InstrumentCardSetting> PageEntries(IEnumerable<Models.InstrumentCardSetting> layout)
        => layout.Where(c => !Models.InstrumentPages.IsPageEntry(c)
            && PageOf(c) == _currentPage);

    private Models.InstrumentCardSetting? FindEntry(Models.BoatSettings settings, CardSlot slot)
    {
        // Ids are ensured first so that the Id lookup can match.
        Models.InstrumentCardIds.Ensure(settings.InstrumentLayout);
        var entries = PageAndContainerEntries(settings.InstrumentLayout);
        var id = slot.Id;
        if (id != null)
        {
            var byId = entries.FirstOrDefault(c => c.Id == id);
            if (byId != null) return byId;
        }
        // Falls back to matching type and ref, preferring an enabled entry because true sorts
        // before false in a descending order.
        return entries
            .Where(c => c.Type == slot.Type.ToString() && c.Ref == slot.Ref)
            .OrderByDescending(c => c.Enabled)
            .FirstOrDefault();
    }
}
