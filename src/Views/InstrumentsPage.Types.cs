using System.ComponentModel;
using System.Text.Json;
using Seltabex.Display.Controls;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
#if WINDOWS
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Input;
using Windows.Foundation;
using Point = Windows.Foundation.Point;
using UIElement = Microsoft.UI.Xaml.UIElement;
#endif

namespace Seltabex.Display.Views;

public partial class InstrumentsPage
{
    /// <summary>
    /// Widget footprint per instrument type, in home cells (W × H).
    /// </summary>
    private static readonly Dictionary<InstrumentCardType, (int Width, int Height)> CardSizes = new()
    {
        [InstrumentCardType.Light] = (1, 1),
        [InstrumentCardType.Speed] = (2, 2),
        [InstrumentCardType.Depth] = (1, 1),
        [InstrumentCardType.Battery] = (1, 1),
        [InstrumentCardType.Fuel] = (2, 1),
        [InstrumentCardType.EngineRpm] = (1, 2),
        [InstrumentCardType.EngineTemp] = (1, 2),
        [InstrumentCardType.Position] = (1, 1),
        [InstrumentCardType.Anchor] = (1, 2),
        [InstrumentCardType.Weather] = (1, 1),
        [InstrumentCardType.Autopilot] = (1, 1),
        [InstrumentCardType.Wind] = (1, 1),
        [InstrumentCardType.Rudder] = (1, 1),
        [InstrumentCardType.ShorePower] = (1, 1),
        [InstrumentCardType.Navigation] = (2, 1),
        [InstrumentCardType.Climate] = (2, 1),
        [InstrumentCardType.Temperatures] = (2, 1),
        [InstrumentCardType.Motion] = (2, 1),
        [InstrumentCardType.DistanceLog] = (1, 1),
        [InstrumentCardType.Charger] = (2, 1),
        [InstrumentCardType.Solar] = (2, 1),
        [InstrumentCardType.Drive] = (2, 1),
        [InstrumentCardType.Windlass] = (2, 1),
        [InstrumentCardType.Switches] = (2, 1),
        [InstrumentCardType.BusInfo] = (2, 1),
        [InstrumentCardType.Clock] = (1, 1),
        [InstrumentCardType.Map] = (2, 2),
        [InstrumentCardType.Marina] = (2, 2),
        [InstrumentCardType.ClockWide] = (3, 1),
        [InstrumentCardType.ClockLarge] = (3, 2),
        [InstrumentCardType.MarinaWide] = (3, 2),
        [InstrumentCardType.MapWide] = (4, 3),
        [InstrumentCardType.Spacer] = (1, 1),
        [InstrumentCardType.Container] = (1, 1),
        [InstrumentCardType.Alarms] = (2, 1),
        [InstrumentCardType.LightWide] = (4, 1)
    };
    private static readonly int[] ContainerDivisors = [1, 2, 4];
    private static readonly string[] ContainerWidthSuffixes = ["", ";half", ";quarter"];

    /// <summary>A cell on the board, identified by its type and an optional reference. An optional
    /// <see cref="Id"/> tells several cards of one type apart.</summary>
    private readonly record struct CardSlot(InstrumentCardType Type, string? Ref, string? Id = null)
    {
        public override string ToString() =>
            (Ref is null ? Type.ToString() : $"{Type}:{Ref}") + (Id is null ? "" : "@" + Id);
    }

    private sealed record BuiltCard(
        View Card, Grid Wrapper, View Badge, View TouchTarget, View EditOnlyCatcher,
        View SizeBadge, Label SizeLabel, string Variant, View SourceBadge, Label SourceLabel);

    /// <summary>A card slot together with the home it was built for.</summary>
    private readonly record struct CardKey(string Home, CardSlot Slot);

    /// <summary>A card is stale when its device has not reported within this window.</summary>
    private static readonly TimeSpan StaleAfter = TimeSpan.FromMinutes(2);

    /// <summary>Longer staleness window for remote devices.</summary>
    private static readonly TimeSpan StaleAfterRemote = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan LongPressDelay = Seltabex.Display.Controls.HoldRing.Total;
    private static readonly TimeSpan ScrollQuiet = TimeSpan.FromMilliseconds(250);

#if WINDOWS
    /// <summary>Pointer gestures on a card host: tap, long-press, drag when dragging is allowed,
    /// and horizontal swipe. The card shows the press feedback while the long-press delay runs.</summary>
    private sealed class CardPointerHandler
    {
        private const double MoveSlop = 8;

        private readonly UIElement _element;
        private readonly TimeSpan _delay;
        private readonly Func<float, float, bool> _onDown;
        private readonly Func<bool> _canDrag;
        private readonly Action _onLongPress;
        private readonly Action? _onTap;
        private readonly Action<bool> _onPress;
        private readonly Action<double, double> _onDragMove;
        private readonly Action<double, double> _onDragEnd;
        private readonly Action<int>? _onSwipe;

        /// <summary>Scroll offset of the surface that vertical mouse drags scroll; null leaves
        /// mouse dragging inert like any other pointer.</summary>
        public Func<double>? ScrollY { get; init; }
        public Action<double>? ScrollTo { get; init; }

        private Point _down;
        private Point _last;
        private DateTime _downAtUtc;
        private bool _active;
        private bool _dragging;
        private bool _longPressFired;
        private bool _mouse;
        private bool _mouseScrolling;
        private double _scrollOrigin;
        private CancellationTokenSource? _hold;

        public CardPointerHandler(UIElement element, TimeSpan delay, Func<float, float, bool> onDown,
            Func<bool> canDrag, Action onLongPress, Action? onTap, Action<bool> onPress,
            Action<double, double> onDragMove, Action<double, double> onDragEnd, Action<int>? onSwipe = null)
        {
            _onSwipe = onSwipe;
            _element = element;
            _delay = delay;
            _onDown = onDown;
            _canDrag = canDrag;
            _onLongPress = onLongPress;
            _onTap = onTap;
            _onPress = onPress;
            _onDragMove = onDragMove;
            _onDragEnd = onDragEnd;
            element.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler(OnPressed), true);
            element.AddHandler(UIElement.PointerMovedEvent, new PointerEventHandler(OnMoved), true);
            element.AddHandler(UIElement.PointerReleasedEvent, new PointerEventHandler(OnReleased), true);
            element.AddHandler(UIElement.PointerCanceledEvent, new PointerEventHandler(OnCanceled), true);
            element.AddHandler(UIElement.PointerCaptureLostEvent, new PointerEventHandler(OnCanceled), true);
        }

        private static Point Where(PointerRoutedEventArgs e) =>
            e.GetCurrentPoint(null).Position;

        private void OnPressed(object sender, PointerRoutedEventArgs e)
        {
            // Only the left mouse button counts as a press; right or middle clicks are ignored.
            var point = e.GetCurrentPoint(null);
            if (e.Pointer.PointerDeviceType == Microsoft.UI.Input.PointerDeviceType.Mouse &&
                !point.Properties.IsLeftButtonPressed)
            {
                return;
            }
            var at = point.Position;
            if (!_onDown((float)at.X, (float)at.Y))
            {
                return;
            }
            _active = true;
            _down = _last = at;
            _downAtUtc = DateTime.UtcNow;
            _dragging = false;
            _longPressFired = false;
            _mouse = e.Pointer.PointerDeviceType == Microsoft.UI.Input.PointerDeviceType.Mouse;
            _mouseScrolling = false;
            _scrollOrigin = ScrollY?.Invoke() ?? 0;
            CancelHold();
            _element.CapturePointer(e.Pointer);
            if (_canDrag())
            {
                _dragging = true;
            }
            else
            {
                _onPress(true);
                StartHold();
            }
        }

        private void OnMoved(object sender, PointerRoutedEventArgs e)
        {
            if (!_active) return;
            var at = Where(e);
            _last = at;
            if (_dragging)
            {
                _onDragMove(at.X - _down.X, at.Y - _down.Y);
                return;
            }
            if (_mouseScrolling)
            {
                ScrollTo?.Invoke(_scrollOrigin - (at.Y - _down.Y));
                return;
            }
            if (Math.Abs(at.X - _down.X) > MoveSlop || Math.Abs(at.Y - _down.Y) > MoveSlop)
            {
                CancelHold();
                _onPress(false);
                if (_mouse && ScrollTo is not null && Math.Abs(at.Y - _down.Y) > Math.Abs(at.X - _down.X))
                {
                    _mouseScrolling = true;
                }
            }
        }

        private void OnReleased(object sender, PointerRoutedEventArgs e)
        {
            if (!_active) return;
            _last = Where(e);
            Finish(released: true);
            _element.ReleasePointerCapture(e.Pointer);
        }

        private void OnCanceled(object sender, PointerRoutedEventArgs e)
        {
            if (!_active) return;
            Finish(released: false);
        }

        private void Finish(bool released)
        {
            _active = false;
            _mouseScrolling = false;
            CancelHold();
            _onPress(false);
            if (_dragging)
            {
                _dragging = false;
                _onDragEnd(_last.X - _down.X, _last.Y - _down.Y);
                return;
            }
            // A tap is a release that stayed still, ended before the long-press delay,
            // and did not fire the long press.
            if (released && !_longPressFired &&
                Math.Abs(_last.X - _down.X) <= MoveSlop && Math.Abs(_last.Y - _down.Y) <= MoveSlop &&
                DateTime.UtcNow - _downAtUtc < _delay)
            {
                _onTap?.Invoke();
            }
            if (released && !_longPressFired)
            {
                var direction = SwipeDirection(_last.X - _down.X, _last.Y - _down.Y);
                if (direction != 0) _onSwipe?.Invoke(direction);
            }
        }

        private void StartHold()
        {
            var token = new CancellationTokenSource();
            _hold = token;
            Task.Delay(_delay, token.Token).ContinueWith(task =>
            {
                if (task.IsCanceled)
                {
                    return;
                }
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }
                    _longPressFired = true;
                    _onPress(false);
                    _onLongPress();
                });
            }, TaskScheduler.Default);
        }

        private void CancelHold()
        {
            _hold?.Cancel();
            _hold?.Dispose();
            _hold = null;
        }
    }
#endif

    /// <summary>One card of a board template, with an optional size.</summary>
    private sealed partial record TemplateCard(InstrumentCardType Type, CardSize? Size = null);
}
