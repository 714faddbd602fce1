using System.ComponentModel;
using Seltabex.Display.Controls;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace Seltabex.Display.Views;

public partial class InstrumentsPage : ContentView
{
#region small helpers

    /// <summary>
    /// Walks depth-first, with the element itself first. Only ContentView, ScrollView and Border
    /// content and Layout children are followed, so any other container counts as a leaf and its
    /// content is never visited.
    /// </summary>
    private static IEnumerable<Element> Descendants(Element element)
    {
        yield return element;
        IEnumerable<Element> children = element is ContentView { Content: { } content } ? [content]
            : element is ScrollView { Content: { } scrolled } ? [scrolled]
            : element is Border { Content: { } bordered } ? [bordered]
            : element is Layout layout ? layout.Children.OfType<Element>()
            : [];
        foreach (Element child in children)
            foreach (Element nested in Descendants(child))
                yield return nested;
    }

    /// <summary>
    /// A marina card whose selected marina opens in fullscreen, embedded in this
    /// page rather than navigated to.
    /// </summary>
    private View BuildMarinaCard(bool wide)
    {
        MarinaInstrumentCard card = new(_api, wide);
        card.MarinaSelected += (_, marina) =>
        {
            // The detail page and its detached content are held in fields so CloseFullscreen can
            // remove the content and clear both.
            MarinaDetailPage page = _services.GetRequiredService<MarinaDetailPage>();
            page.SetMarina(marina);
            _marinaDetailPage = page;
            _marinaContent = page.DetachForEmbedding();
            OpenFullscreen(_marinaContent);
        };
        return card;
    }
#endregion

#region layout

    /// <summary>
    /// Types without a fullscreen view give null, and OnCardTapped then opens nothing.
    /// </summary>
    private View CreateFullscreenContent(InstrumentCardType type) => type switch
    {
        InstrumentCardType.Speed => new SpeedFullscreenView(),
        InstrumentCardType.EngineRpm => new EngineRpmFullscreenView(),
        InstrumentCardType.EngineTemp => new EngineRpmFullscreenView(),
        InstrumentCardType.Fuel => new FuelFullscreenView(),
        InstrumentCardType.Battery => new BatteryFullscreenView(),
        InstrumentCardType.Depth => new DepthFullscreenView(),
        InstrumentCardType.Weather => new WeatherFullscreenView(_weatherCache),
        InstrumentCardType.Wind => new WindFullscreenView(),
        InstrumentCardType.Position => new PositionFullscreenView(),
        InstrumentCardType.Autopilot => new AutopilotFullscreenView(_api),
        InstrumentCardType.ShorePower => new ShorePowerFullscreenView(),
        InstrumentCardType.Navigation => new NavigationInstrumentCard(),
        _ => null,
    };

    /// <summary>
    /// Finds the first free cell at or below <paramref name="minRow"/> and grows it into
    /// the largest free rectangle: as wide as the row allows, then as tall as fits.
    /// </summary>
    private (int Row, int Col, int ColSpan, int RowSpan) FillPlacement(List<bool[]> occupancy, int minRow, InstrumentCardType type)
    {
        (int row, int col) = FindFreeSlot(occupancy, 1, 1, minRow);
        int colSpan = 1;
        // Widens one column at a time and stops at the first taken cell or the last column.
        // Example: 4 columns, free at column 1, column 3 taken, colSpan 2.
        while (col + colSpan < Columns && FitsAt(occupancy, row, col + colSpan, 1, 1))
            colSpan++;
        int visibleRows = VisibleRows;
        // On a visible row the card reaches down to the last visible row; below them it takes its
        // height from CardSizes, or 1 if the type has none. Example: 4 visible rows, start row 1,
        // rowSpan 3.
        int rowSpan = row < visibleRows ? visibleRows - row : CardSizes.GetValueOrDefault(type, (Width: 1, Height: 1)).Height;
        // Shrinks from the bottom until the rectangle is free. The first cell is already known to
        // be free, so this always ends at 1 or more.
        while (rowSpan > 1 && !FitsAt(occupancy, row, col, colSpan, rowSpan))
            rowSpan--;
        return (row, col, colSpan, Math.Max(1, rowSpan));
    }

    /// <summary>Rows that fit in the instruments scroll area's current height.</summary>
    private int VisibleRows
    {
        get
        {
            // Before the first layout pass the scroll area has no height yet.
            double height = CardsScroll.Height;
            if (height <= 0)
                return 3;
            double spacing = CardsGrid.RowSpacing;
            // One spacing is added to the height because n rows have only n-1 gaps. Example:
            // height 500, spacing 10, row height 150: 510 / 160 = 3.19, so 3 rows.
            return Math.Max(1, (int)Math.Floor((height + spacing) / (EffectiveRowHeight + spacing)));
        }
    }

    /// <summary>Hole filling is off for compact cards and on pages of two columns or fewer.</summary>
    private bool FillsHoles => !CompactCards && Columns > 2;

    /// <summary>Upper-left corner search, top-to-bottom then left-to-right.</summary>
    private (int Row, int Col) FindFreeSlot(List<bool[]> occupancy, int w, int h, int minRow)
    {
        // Rows at or past occupancy.Count count as free, so for w up to Columns the search ends at
        // the latest on the first row past the end.
        for (int row = minRow; ; row++)
            for (int col = 0; col <= Columns - w; col++)
                if (FitsAt(occupancy, row, col, w, h))
                    return (row, col);
    }

    private static bool FitsAt(List<bool[]> occupancy, int row, int col, int w, int h)
    {
        for (int r = row; r < row + h; r++)
        {
            // Rows not yet in occupancy are empty and never block. Each stored row has exactly
            // Columns cells, as MarkOccupied creates them, so col + w must stay within Columns.
            if (r >= occupancy.Count)
                continue;
            bool[] cells = occupancy[r];
            for (int c = col; c < col + w; c++)
                if (cells[c])
                    return false;
        }
        return true;
    }

    private void MarkOccupied(List<bool[]> occupancy, int row, int col, int w, int h)
    {
        // Rows are appended on demand, so occupancy always covers every marked row.
        while (occupancy.Count < row + h)
            occupancy.Add(new bool[Columns]);
        for (int r = row; r < row + h; r++)
            for (int c = col; c < col + w; c++)
                occupancy[r][c] = true;
    }

    /// <summary>Two-column pages use the phone row height.</summary>
    private double EffectiveRowHeight => Columns == 2 ? PhoneRowHeight : RowHeight;

    /// <summary>
    /// On phones, shrinks the rows that a visible map card spanning all columns stands in.
    /// </summary>
    private void SkrumpSoekortetPaaTelefon()
    {
        if (Microsoft.Maui.Devices.DeviceInfo.Current.Idiom != Microsoft.Maui.Devices.DeviceIdiom.Phone)
            return;
        int columns = CardsGrid.ColumnDefinitions.Count;
        if (columns == 0)
            return;
        foreach (BuiltCard card in _builtCards.Values)
        {
            // Only visible map cards spanning every column qualify, so rows shared with other
            // cards keep their height.
            if (card.Card is not MapInstrumentCard || !card.Wrapper.IsVisible
                || Grid.GetColumnSpan(card.Wrapper) < columns)
                continue;
            int first = Grid.GetRow(card.Wrapper);
            int span = Math.Max(1, Grid.GetRowSpan(card.Wrapper));
            // Each spanned row gives up its share of the shrink.
            for (int row = first; row < first + span && row < CardsGrid.RowDefinitions.Count; row++)
            {
                double height = CardsGrid.RowDefinitions[row].Height.Value;
                // Rows are absolute, from EnsureRowDefinitions or the compact 92. Over a span of 2
                // each row loses SoekortSkrump / 2 of its height, so two equal rows together lose
                // SoekortSkrump of one row. A second call without rebuilding the rows shrinks them
                // again.
                CardsGrid.RowDefinitions[row].Height = new GridLength(height - height * SoekortSkrump / span);
            }
        }
    }

    /// <summary>Grows the grid so it has a definition for every used row.</summary>
    private void EnsureRowDefinitions(int count)
    {
        while (CardsGrid.RowDefinitions.Count < count)
            CardsGrid.RowDefinitions.Add(new RowDefinition(EffectiveRowHeight));
    }
#endregion

#region Container prebuild

    /// <summary>The page a card lives on: its container if it sits in one, otherwise its page.</summary>
    private string HomeOf(InstrumentCardSetting entry) =>
        entry.Page?.StartsWith(ContainerPrefix) == true ? entry.Page : PageOf(entry);

    /// <summary>
    /// Starts a repeating timer that builds the cards of other pages in the background,
    /// one per tick, so switching to them finds them already built.
    /// </summary>
    private void SchedulePrebuild()
    {
        // A running timer is left as is, so repeated layouts do not restart its 120 ms cadence.
        if (_prebuildTimer?.IsRunning == true)
            return;
        _prebuildTimer ??= Dispatcher.CreateTimer();
        _prebuildTimer.Interval = TimeSpan.FromMilliseconds(120);
        _prebuildTimer.IsRepeating = true;
        // Removing the handler first keeps exactly one subscription, because the same timer object
        // is reused on every call.
        _prebuildTimer.Tick -= OnPrebuildTick;
        _prebuildTimer.Tick += OnPrebuildTick;
        _prebuildTimer.Start();
    }

    /// <summary>
    /// Builds the next unbuilt card unless the user is editing, switching pages or in
    /// fullscreen; stops the timer once nothing is left to build.
    /// </summary>
    private void OnPrebuildTick(object sender, EventArgs e)
    {
        // A skipped tick leaves the timer running, so building resumes once editing, switching or
        // fullscreen ends.
        if (_editMode || _switchingPage || _fullscreenActive)
            return;
        if (NextUnbuiltSlot() is not var (slot, home, size))
        {
            // Stops only when nothing is left to build; the next ApplyLayout restarts it through
            // SchedulePrebuild.
            _prebuildTimer?.Stop();
            return;
        }
        PrebuildCard(slot, home, size);
    }

    /// <summary>
    /// The first enabled card away from the current page and its containers that has
    /// been seen before but is not built yet.
    /// </summary>
    private (CardSlot Slot, string Home, CardSize? Size)? NextUnbuiltSlot()
    {
        List<InstrumentCardSetting> entries = _store.BoatSettings?.InstrumentLayout;
        if (entries is null)
            return null;
        // The current page and the containers on it are left out because ApplyLayout builds those
        // itself.
        HashSet<string> pageSet = new(ContainerRefsOnPage(entries)) { _currentPage };
        foreach (InstrumentCardSetting entry in entries)
        {
            if (!entry.Enabled || InstrumentPages.IsPageEntry(entry))
                continue;
            string home = HomeOf(entry);
            if (pageSet.Contains(home) || !Enum.TryParse(entry.Type, out InstrumentCardType type))
                continue;
            if (type is InstrumentCardType.Light or InstrumentCardType.LightWide && string.IsNullOrWhiteSpace(entry.Ref))
                continue;
            CardSlot slot = new(type, entry.Ref, entry.Id);
            // Same filters as ApplyLayout applies to slots: light cards without a Ref and
            // never-seen cards are skipped, so nothing is prebuilt that would not be shown.
            if (_builtCards.ContainsKey(new CardKey(home, slot)) || !HasEverBeenSeen(slot))
                continue;
            return (slot, home, CardSizeCodes.Parse(entry.Size));
        }
        return null;
    }

    /// <summary>
    /// Builds one card for another page without leaving it on the current one: the
    /// card's stored size is forced for this build only, the card is taken back out of
    /// the current page's registries, and it is added to the grid hidden.
    /// </summary>
    private void PrebuildCard(CardSlot slot, string home, CardSize? size)
    {
        // The entry's stored size is forced only around GetOrBuildCard. The earlier value, or its
        // absence, is put back afterwards so the current page's sizes are unchanged.
        bool hadForce = _slotSizes.TryGetValue(slot, out CardSize previous);
        if (size is { } forced)
            _slotSizes[slot] = forced;
        else
            _slotSizes.Remove(slot);
        // Counting first means only the entries this build added are removed; the current page's
        // own entries stay.
        int activeCount = _activeCards.Count;
        BuiltCard card = GetOrBuildCard(slot, home);
        // GetOrBuildCard registered this card with the current page; undo that.
        if (activeCount < _activeCards.Count)
            _activeCards.RemoveRange(activeCount, _activeCards.Count - activeCount);
        // Taken out of the registries so AttachAllTouchTargets and the edit-mode lists leave it
        // alone until its page is laid out.
        _removeBadges.Remove(card.Badge);
        _sizeBadges.Remove(card.SizeBadge);
        _sourceBadges.Remove(card.SourceBadge);
        _touchTargets.Remove(card.TouchTarget);
        if (card.EditOnlyCatcher is { } catcher)
            _editOnlyCatchers.Remove(catcher);
        if (hadForce)
            _slotSizes[slot] = previous;
        else
            _slotSizes.Remove(slot);
        // A card that already has a parent stays where it is. A new one joins the grid hidden, so
        // it is in the tree but not shown.
        if (card.Wrapper.Parent is null)
        {
            card.Wrapper.IsVisible = false;
            CardsGrid.Children.Add(card.Wrapper);
        }
    }

    /// <summary>Attaches touch handling to every registered touch target again.</summary>
    private void AttachAllTouchTargets()
    {
        foreach (View target in _touchTargets)
            Attach(target);
    }
#endregion

#region tap handling

    /// <summary>
    /// Registers a card's touch target and attaches touch handling to it now and
    /// whenever it gets a new handler or is loaded.
    /// </summary>
    private void AttachLongPress(View target, View wrapper, CardSlot slot, Action onTap)
    {
        // Attach runs again on every handler change and load, since either may happen after this
        // call.
        _touchTargets.Add(target);
        target.HandlerChanged += (_, _) => Attach(target);
        target.Loaded += (_, _) => Attach(target);
        Attach(target);
    }

    /// <summary>A long press enters edit mode once unlocked; in fullscreen it does nothing.</summary>
    private void CardLongPressed()
    {
        if (_fullscreenActive)
        {
            _holdRing.Stop(completed: false);
            return;
        }
        // The release ending this hold would also arrive as a tap; OnCardTapped swallows it once
        // and clears the flag.
        _suppressNextTap = true;
        _holdRing.Stop(completed: true);
        // Fire-and-forget: edit mode is entered only if the access check returns true.
        _ = EnterEditModeWhenUnlockedAsync();
    }

    /// <summary>Enters edit mode once the access code check passes.</summary>
    private async Task EnterEditModeWhenUnlockedAsync()
    {
        if (!await _services.GetRequiredService<AccessCodeService>().EnsureEditUnlockedAsync())
            return;
        EnterEditMode();
    }

    private void CardTapped()
    {
        if (_touched is { Item1: var slot })
            OnCardTapped(slot.Type);
    }

    /// <summary>
    /// Shows the hold progress ring centred on the touched card while it is pressed;
    /// not in edit mode, where holds drag instead.
    /// </summary>
    private void ShowHoldRing(bool pressed)
    {
        if (!pressed || _editMode || _touched is not { Item2: var card })
        {
            _holdRing.Stop(completed: false);
            return;
        }
        // The card's centre is moved into page coordinates by adding each ancestor's offset up to
        // Content and subtracting the scroll offset of every ScrollView on the way.
        Point centre = new(card.X + card.Width / 2, card.Y + card.Height / 2);
        for (VisualElement element = card.Parent as VisualElement; element is not null && element != Content;
            element = element.Parent as VisualElement)
        {
            centre = new Point(centre.X + element.X, centre.Y + element.Y);
            if (element is ScrollView scrollView)
                centre = new Point(centre.X - scrollView.ScrollX, centre.Y - scrollView.ScrollY);
        }
        // 80% of the card's smaller side, kept between 120 and 180. Example: 300 by 200 gives 160,
        // and anything under 150 high gives 120.
        double diameter = Math.Clamp(Math.Min(card.Width, card.Height) * 0.8, 120, 180);
        _holdRing.Start(centre.X, centre.Y, diameter);
    }

    private void CardPressed(bool pressed)
    {
        ShowHoldRing(pressed);
        // Press feedback only for cards that open on tap; the hold ring is already handled above
        // for all of them.
        if (_touched is not { Item1: var slot, Item2: var target } || !OpensOnTap(slot.Type))
            return;
        target.Scale = pressed ? 0.97 : 1;
        target.Opacity = pressed ? 0.75 : 1;
        if (pressed)
            Tick();
    }
#endregion

#region badge touch passthrough

    /// <summary>How much to widen a badge's touch region: 8 for a remove badge, 16 for the others.</summary>
    private double BadgeHitSlop(View badge) =>
        _removeBadges.Contains(badge) ? 8 : 16;
#endregion

#region drag handling

    /// <summary>Moves the held card with the finger and shows where it would land.</summary>
    private void CardDragMove(double dx, double dy)
    {
        if (_touched is not { } touch)
            return;
        // A touch that starts on a badge becomes a drag only after moving BadgeTapSlop on some
        // axis.
        if (!_dragActive && (_touchedSize is not null || _touchedSource is not null || _touchedRemove is not null)
            && Math.Abs(dx) < BadgeTapSlop && Math.Abs(dy) < BadgeTapSlop)
            return; // badge taps may wobble a few pixels
        if (!_dragActive)
        {
            _dragActive = true;
            // The origin is taken once, when the drag starts; every later move is an offset from
            // it.
            _dragOrigin = BoundsInGrid(touch.Item2).Location;
            touch.Item2.AbortAnimation(WiggleName);
            touch.Item2.Rotation = 0;
            LiftOutOfContainer(touch.Item1, touch.Item2);
            // Keeps the dragged card above the others.
            RaiseCard(touch.Item2, raised: true);
            touch.Item2.Scale = 1.04;
            touch.Item2.Opacity = 0.9;
            _dragScrollStart = CardsScroll.ScrollY;
            StartDragAutoScroll();
        }
        _dragDelta = new Point(dx, dy);
        // Auto-scroll can move the page under a still finger, so the card follows the
        // scroll offset too.
        double followY = dy + (CardsScroll.ScrollY - _dragScrollStart);
        touch.Item2.TranslationX = dx;
        touch.Item2.TranslationY = followY;
        ShowDropMarker(touch, new Point(
            _dragOrigin.X + dx + touch.Item2.Width / 2,
            _dragOrigin.Y + followY + touch.Item2.Height / 2));
    }

    /// <summary>The card under the point, topmost first since cards may overlap.</summary>
    private (CardSlot Slot, Rect Bounds)? DropTargetAt(Point centre, CardSlot dragged)
    {
        for (int i = _activeCards.Count - 1; i >= 0; i--)
        {
            (CardSlot slot, View wrapper) = _activeCards[i];
            if (slot.Equals(dragged) || wrapper.Parent is not View host)
                continue;
            Rect bounds = BoundsInGrid(host);
            if (bounds.Contains(centre))
                return (slot, bounds);
        }
        // Otherwise the nearest card within reach, leaving out containers.
        (CardSlot Slot, Rect Bounds)? nearest = null;
        // A card counts only when its edge is under 140 away; the closest wins, and on equal
        // distance the earlier card stays.
        double bestGap = 140;
        foreach ((CardSlot slot, View wrapper) in _activeCards)
        {
            if (slot.Equals(dragged) || _containerChildren.ContainsKey(slot) || wrapper.Parent is not View host)
                continue;
            Rect bounds = BoundsInGrid(host);
            // Distance from the point to the card's bounds.
            double gapX = Math.Max(Math.Max(bounds.Left - centre.X, 0), centre.X - bounds.Right);
            // Zero on any axis where the point lies within the card's span. Example: 30 left of
            // and 40 above a corner gives 50.
            double gapY = Math.Max(Math.Max(bounds.Top - centre.Y, 0), centre.Y - bounds.Bottom);
            double gap = Math.Sqrt(gapX * gapX + gapY * gapY);
            if (gap >= bestGap)
                continue;
            bestGap = gap;
            nearest = (slot, bounds);
        }
        return nearest;
    }

    /// <summary>
    /// Shows where the card would land: a dashed outline over the target card and,
    /// unless the target is a container, an accent bar in the grid gap beside it --
    /// on its right when the target comes after the dragged card, on its left otherwise.
    /// </summary>
    private void ShowDropMarker((CardSlot Slot, View Wrapper) dragged, Point centre)
    {
        _dropMarker ??= new Border
        {
            StrokeThickness = 2,
            StrokeDashArray = [5.0, 4],
            StrokeShape = new RoundRectangle { CornerRadius = 16 },
            InputTransparent = true,
            HorizontalOptions = LayoutOptions.Start,
            VerticalOptions = LayoutOptions.Start,
        };
        _dropBar ??= new BoxView
        {
            WidthRequest = 5,
            CornerRadius = 3,
            InputTransparent = true,
            HorizontalOptions = LayoutOptions.Start,
            VerticalOptions = LayoutOptions.Start,
        };
        bool dark = Application.Current?.RequestedTheme == AppTheme.Dark;
        Color accent = Color.FromArgb(dark ? "#7FDBFF" : "#0EA5E9");
        _dropMarker.Stroke = accent;
        _dropMarker.BackgroundColor = accent.WithAlpha(0.1f);
        _dropBar.Color = accent;
        // Without a target both indicators are hidden but stay in the grid.
        if (DropTargetAt(centre, dragged.Slot) is not (CardSlot target, Rect targetBounds))
        {
            _dropMarker.IsVisible = _dropBar.IsVisible = false;
            return;
        }
        // Both indicators span the whole grid and are placed by Margin from its top-left, so
        // grid-space bounds apply unchanged.
        foreach (View indicator in new View[] { _dropMarker, _dropBar })
            if (indicator.Parent != CardsGrid)
            {
                Grid.SetRowSpan(indicator, Math.Max(1, CardsGrid.RowDefinitions.Count));
                Grid.SetColumnSpan(indicator, Math.Max(1, CardsGrid.ColumnDefinitions.Count));
                CardsGrid.Children.Add(indicator);
            }
        Rect bounds = targetBounds;
        _dropMarker.IsVisible = true;
        _dropMarker.WidthRequest = bounds.Width;
        _dropMarker.HeightRequest = bounds.Height;
        _dropMarker.Margin = new Thickness(bounds.X, bounds.Y, 0, 0);
        // No bar over a container.
        bool overContainer = target.Type == InstrumentCardType.Container;
        _dropBar.IsVisible = !overContainer;
        if (overContainer)
            return;
        BoatSettings settings = _store.BoatSettings;
        if (settings is null)
            return;
        InstrumentCardSetting draggedEntry = FindEntry(settings, dragged.Slot);
        InstrumentCardSetting targetEntry = FindEntry(settings, target);
        if (draggedEntry is null || targetEntry is null)
            return;
        bool targetIsAfter = settings.InstrumentLayout.IndexOf(draggedEntry) < settings.InstrumentLayout.IndexOf(targetEntry);
        double gap = CardsGrid.ColumnSpacing / 2;
        _dropBar.HeightRequest = bounds.Height;
        // The bar is centred in the gap: half the column spacing outside the edge, minus half its
        // 5 width. Example: spacing 12, right edge 300, left at 303.5.
        _dropBar.Margin = new Thickness(
            targetIsAfter ? bounds.Right + gap - 2.5 : bounds.Left - gap - 2.5,
            bounds.Y, 0, 0);
    }

    private void HideDropMarker()
    {
        // Null-conditional because neither indicator exists until the first drop marker was shown.
        foreach (View indicator in new View[] { _dropMarker, _dropBar })
            if (indicator?.Parent == CardsGrid)
                CardsGrid.Children.Remove(indicator);
    }
#endregion
}
