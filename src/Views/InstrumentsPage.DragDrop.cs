using System.Linq;
using Seltabex.Display.Controls;
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using Microsoft.Maui.Graphics;

namespace Seltabex.Display.Views;

/// The dashboard's instrument cards: a grid of cards that can be dragged,
/// resized, removed and switched to another source in edit mode.
public partial class InstrumentsPage : ContentView
{
    private void EndDragVisuals()
    {
        StopDragAutoScroll();
        HideDropMarker();
        if (!_dragActive) return;
        _dragActive = false;
        if (_touched is var (_, wrapper))
        {
            wrapper.TranslationX = 0;
            wrapper.TranslationY = 0;
            RaiseCard(wrapper, false);
            wrapper.Scale = _editMode ? EditScale(wrapper) : 1;
            wrapper.Opacity = 1;
        }

        if (_liftedFromContainer)
        {
            _liftedFromContainer = false;
            _appliedLayoutSignature = null;
            ApplyLayout();
        }
    }

    /// Scroll the dashboard while a card is dragged near the viewport edge.
    private void StartDragAutoScroll()
    {
        _dragScrollTimer ??= Dispatcher.CreateTimer();
        _dragScrollTimer.Interval = TimeSpan.FromMilliseconds(16);
        _dragScrollTimer.Tick -= DragAutoScrollTick;
        _dragScrollTimer.Tick += DragAutoScrollTick;
        _dragScrollTimer.Start();
    }

    private void StopDragAutoScroll() => _dragScrollTimer?.Stop();

    private void DragAutoScrollTick(object? sender, EventArgs e)
    {
        if (!_dragActive || _touched is not var (_, wrapper)) { StopDragAutoScroll(); return; }
        double cardCenterY = _dragOrigin.Y + wrapper.Height / 2 + _dragDelta.Y - _dragScrollStart;
        double maxScroll = Math.Max(0, CardsGrid.Height - CardsScroll.Height);
        double step = 0;
        double edge = 80;
        double maxStep = 16;
        if (cardCenterY < edge)
            step = -maxStep * (edge - cardCenterY) / edge;
        else if (cardCenterY > CardsScroll.Height - edge)
            step = maxStep * (cardCenterY - (CardsScroll.Height - edge)) / edge;
        double desired = Math.Clamp(CardsScroll.ScrollY + Math.Clamp(step, -maxStep, maxStep), 0, maxScroll);
        if (Math.Abs(desired - CardsScroll.ScrollY) < 0.5) return;
        // Immediate scroll: animations fight the ongoing drag translation.
        CardsScroll.ScrollToAsync(0, desired, animated: false);
        // Re-drop at the same pointer position so the marker's container hit-test also uses the new scroll offset.
        CardDragMove(_dragDelta.X, _dragDelta.Y);
    }

    private void CardDragEnded(double dx, double dy)
    {
        if (_touchedRemove is { } removeSlot
            && Math.Abs(dx) < BadgeTapSlop && Math.Abs(dy) < BadgeTapSlop)
        {
            // A tap on the badge (DragCompleted fires even for zero movement).
            _touchedRemove = null;
            _touchedSize = null;
            EndDragVisuals();
            _ = RemoveCardAsync(removeSlot);
            return;
        }

        if (_touchedSize is { } sizeSlot
            && Math.Abs(dx) < BadgeTapSlop && Math.Abs(dy) < BadgeTapSlop)
        {
            _touchedSize = null;
            _touchedRemove = null;
            _touchedSource = null;
            EndDragVisuals();
            _ = ChooseSizeAsync(sizeSlot);
            return;
        }

        if (_touchedSource is { } sourceSlot
            && Math.Abs(dx) < BadgeTapSlop && Math.Abs(dy) < BadgeTapSlop)
        {
            _touchedSource = null;
            _touchedRemove = null;
            _touchedSize = null;
            EndDragVisuals();
            _ = CycleSourceAsync(sourceSlot);
            return;
        }

        _touchedRemove = null;
        _touchedSize = null;
        _touchedSource = null;
        StopDragAutoScroll();
        HideDropMarker();
        if (!_dragActive || _touched is not var (slot, wrapper)) return;
        _dragActive = false;
        // Compensate for auto-scroll during the drag: the translation is
        // viewport-relative, so while the content scrolls under a stationary
        // pointer, the un-compensated drop is off by the content's scroll delta.
        dy += CardsScroll.ScrollY - _dragScrollStart;
        var centre = new Point(
            _dragOrigin.X + dx + wrapper.Width / 2,
            _dragOrigin.Y + dy + wrapper.Height / 2);
        wrapper.TranslationX = 0;
        wrapper.TranslationY = 0;
        RaiseCard(wrapper, false);
        wrapper.Scale = EditScale(wrapper);
        wrapper.Opacity = 1;
        _ = DropAsync(slot, centre, _liftedFromContainer);
        _liftedFromContainer = false;
    }

    private async Task DropAsync(CardSlot slot, Point centre, bool lifted)
    {
        await DropCardAsync(slot, centre);
        if (!lifted) return;
        _appliedLayoutSignature = null;
        ApplyLayout();
    }

    /// Lift a card out of its container into the grid for the drag. The card
    /// keeps its on-screen rect through its margin.
    private void LiftOutOfContainer(CardSlot slot, View wrapper)
    {
        if (!_containerChildren.ContainsKey(slot)) return;
        if (wrapper.Parent is not Layout container || container == CardsGrid) return;
        var rect = BoundsInGrid(wrapper);
        container.Children.Remove(wrapper);
        Grid.SetRow(wrapper, 0);
        Grid.SetColumn(wrapper, 0);
        Grid.SetRowSpan(wrapper, Math.Max(1, CardsGrid.RowDefinitions.Count));
        Grid.SetColumnSpan(wrapper, Math.Max(1, CardsGrid.ColumnDefinitions.Count));
        wrapper.HorizontalOptions = LayoutOptions.Start;
        wrapper.VerticalOptions = LayoutOptions.Start;
        wrapper.Margin = new Thickness(rect.X, rect.Y, 0, 0);
        CardsGrid.Children.Add(wrapper);
        _liftedFromContainer = true;
    }

    private static void ResetLift(View wrapper)
    {
        wrapper.Margin = new Thickness(0);
        wrapper.HorizontalOptions = LayoutOptions.Fill;
        wrapper.VerticalOptions = LayoutOptions.Fill;
    }

#if WINDOWS
    /// WinUI z-order for a card being dragged. z only paints, so the drop
    /// point and container hit tests are unchanged.
    private static void RaiseCard(View wrapper, bool raised)
    {
        if ((wrapper.Handler?.ContainerView ?? wrapper.Handler?.PlatformView)
            is not Microsoft.UI.Xaml.UIElement element)
            return;
        Microsoft.UI.Xaml.Controls.Canvas.SetZIndex(element, raised ? 24 : 0);
    }

    /// Hooks native pointer handling onto a card's platform view. Sets a
    /// transparent background first so the whole card is hittable.
    private void Attach(View target)
    {
        if (target.Handler?.PlatformView is not Microsoft.UI.Xaml.FrameworkElement platform) return;
        var transparent = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent);
        if (platform is Microsoft.UI.Xaml.Controls.Panel panel && panel.Background == null)
            panel.Background = transparent;
        else if (platform is Microsoft.UI.Xaml.Controls.Control control && control.Background == null)
            control.Background = transparent;
        if (_pointerHandlers.TryGetValue(platform, out _)) return;
        _pointerHandlers.Add(platform, new CardPointerHandler(platform, LongPressDelay,
            onDown: PickCardAt,
            canDrag: () => _editMode,
            onLongPress: CardLongPressed,
            onTap: CardTapped,
            onPress: CardPressed,
            onDragMove: CardDragMove,
            onDragEnd: CardDragEnded,
            onSwipe: CardSwiped)
        {
            ScrollY = () => CardsScroll.ScrollY,
            ScrollTo = y => CardsScroll.ScrollToAsync(0, Math.Max(0, y), animated: false),
        });
    }

#else
    // Uden WinUI: z-ordenen i MAUI.
    private static void RaiseCard(View wrapper, bool raised) => wrapper.ZIndex = raised ? 24 : 0;

    /// Uden WinUI's pointer-hændelser får kortets fangflade MAUI-gestus: tryk og langt
    /// tryk (TapOrHold), træk i redigering (pan); dets mærker tager imod tryk.
    private void Attach(View target)
    {
        if (!target.GestureRecognizers.OfType<PanGestureRecognizer>().Any())
        {
            // TapOrHold swallows the tap that ends a hold itself.
            TapOrHold.Attach(target, () => { if (PickCard(target)) CardTapped(); },
                () => { if (PickCard(target)) { CardLongPressed(); _suppressNextTap = false; } });
            var pan = new PanGestureRecognizer();
            Point last = default;
            pan.PanUpdated += (_, e) =>
            {
                if (!_editMode) return;
                if (e.StatusType == GestureStatus.Started) PickCard(target);
                else if (e.StatusType == GestureStatus.Running) CardDragMove((last = new Point(e.TotalX, e.TotalY)).X, last.Y);
                else CardDragEnded(last.X, last.Y);
            };
            target.GestureRecognizers.Add(pan);
        }
        if (target.Parent is not Layout host) return;
        foreach (var badge in host.Children.OfType<View>().Where(b => b.GestureRecognizers.Count == 0
                     && (_removeBadges.Contains(b) || _sizeBadges.ContainsKey(b) || _sourceBadges.ContainsKey(b))))
        {
            badge.InputTransparent = false;
            badge.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() =>
            {
                if (!PickCard(target)) return;
                var slot = _touched!.Value.Slot;
                if (_removeBadges.Contains(badge)) _touchedRemove = slot;
                else if (_sizeBadges.ContainsKey(badge)) _touchedSize = slot;
                else _touchedSource = slot;
                CardDragEnded(0, 0);
            }) });
        }
    }

    /// Kortet som fangfladen dækker (PickCardAt på WinUI).
    private bool PickCard(View target)
    {
        _touched = null;
        _touchedRemove = _touchedSize = _touchedSource = null;
        foreach (var (slot, card) in _activeCards)
            if (card.Parent is View host && host == target.Parent) { _touched = (slot, host); return true; }
        return false;
    }
#endif

    private static bool OpensOnTap(InstrumentCardType type) => type is
        InstrumentCardType.Speed
        or InstrumentCardType.EngineRpm
        or InstrumentCardType.EngineTemp
        or InstrumentCardType.Fuel
        or InstrumentCardType.Battery
        or InstrumentCardType.ShorePower
        or InstrumentCardType.Depth
        or InstrumentCardType.Weather
        or InstrumentCardType.Wind
        or InstrumentCardType.Position
        or InstrumentCardType.Navigation
        or InstrumentCardType.Map
        or InstrumentCardType.MapWide;

    private static void Tick() => TouchFeedback.Tick();

    /// Hit-tests a raw pointer position against the cards: records the card
    /// under it and whether its remove, size or source badge was hit.
#if WINDOWS
    private bool PickCardAt(float rawX, float rawY)
    {
        _touched = null;
        if (CardsGrid.Handler?.PlatformView is not Microsoft.UI.Xaml.UIElement panel) return false;
        var origin = panel.TransformToVisual(null).TransformPoint(new Windows.Foundation.Point(0, 0));
        var gridPoint = new Point(rawX - origin.X, rawY - origin.Y);
        _touchedRemove = null;
        _touchedSize = null;
        _touchedSource = null;
        // Container cards first, then the other cards topmost first; only
        // badge hits count in this pass.
        foreach (var entry in _activeCards
            .Where(c => c.Card is ContainerCard)
            .Concat(Enumerable.Reverse(_activeCards).Where(c => c.Card is not ContainerCard)))
        {
            if (entry.Card.Parent is not Layout container) continue;
            var containerRect = BoundsInGrid(container);
            var local = ToLocal(container, containerRect, gridPoint);
            foreach (var child in container.Children.OfType<View>())
            {
                if (!child.IsVisible) continue;
                var inflated = child.Bounds.Inflate(BadgeHitSlop(child), BadgeHitSlop(child));
                if (!inflated.Contains(local)) continue;
                if (_removeBadges.Contains(child))
                    _touchedRemove = entry.Slot;
                else if (_sizeBadges.ContainsKey(child))
                    _touchedSize = entry.Slot;
                else if (_sourceBadges.ContainsKey(child))
                    _touchedSource = entry.Slot;
                else continue;
                _touched = (entry.Slot, container);
                return true;
            }
        }
        // Otherwise the topmost card under the point; its badges still count.
        foreach (var entry in Enumerable.Reverse(_activeCards))
        {
            if (entry.Card.Parent is not View cardParent) continue;
            var rect = BoundsInGrid(cardParent);
            if (!rect.Contains(gridPoint)) continue;
            _touched = (entry.Slot, cardParent);
            _touchedRemove = null;
            _touchedSize = null;
            _touchedSource = null;
            var local = ToLocal(cardParent, rect, gridPoint);
            foreach (var child in ((Layout)cardParent).Children.OfType<View>())
            {
                if (!child.IsVisible || !_sizeBadges.ContainsKey(child)) continue;
                var inflated = child.Bounds.Inflate(BadgeHitSlop(child), BadgeHitSlop(child));
                if (inflated.Contains(local)) _touchedSize = entry.Slot;
            }
            foreach (var child in ((Layout)cardParent).Children.OfType<View>())
            {
                if (!child.IsVisible || !_sourceBadges.ContainsKey(child)) continue;
                var inflated = child.Bounds.Inflate(BadgeHitSlop(child), BadgeHitSlop(child));
                if (inflated.Contains(local)) _touchedSource = entry.Slot;
            }
            // Remove badges use a fixed hit halo.
            foreach (var child in ((Layout)cardParent).Children.OfType<View>())
            {
                if (!_removeBadges.Contains(child) || !child.IsVisible) continue;
                var inflated = child.Bounds.Inflate(8, 8);
                if (inflated.Contains(local)) _touchedRemove = entry.Slot;
            }
            return true;
        }

        return false;
    }
#endif

    /// Switch to edit mode: shows the edit toolbar, applies the edit visuals
    /// and raises EditModeChanged.
    private void EnterEditMode()
    {
        if (_editMode) return;
        _editMode = true;
        EditToolbar.IsVisible = true;
        ApplyEditModeVisuals();
        EditModeChanged?.Invoke(this, true);
    }

    private void OnEditDoneTapped(object? sender, TappedEventArgs e) => ExitEditMode();

    private CardPickerItem PickerItem(InstrumentCardType type, string reference, string detail)
    {
        var (span, width) = CardSizes.TryGetValue(type, out var s) ? s : (1, 1);
        bool isPlaceholder = type is InstrumentCardType.Entity
            or InstrumentCardType.EntityComparison or InstrumentCardType.EntityChart
            or InstrumentCardType.Row or InstrumentCardType.Column or InstrumentCardType.Split
            or InstrumentCardType.Group or InstrumentCardType.Condition;
        Func<View>? create = isPlaceholder ? null : () => WithSource(type switch
        {
            InstrumentCardType.Autopilot => new AutopilotInstrumentCard(_api, _remote),
            _ => CreateFixedCard(type),
        }, reference);
        return new CardPickerItem(
            Strings.Get(CardGroup(type).LabelKey),
            CardTypeLabel(type),
            CardIcons.For(type),
            detail,
            create,
            span, width);
    }
}
