// Stand-in: the screen's finger gestures (slide, swipe, pan, drag) and how a carousel shows — headless replacement for MAUI's Windows renderer, not MAUI itself.
using System.Globalization;
using System.Reflection;
using Microsoft.Maui.Controls;

namespace Microsoft.Maui.Headless;

public static partial class ScreenHost
{
    // slide N|name value: a finger drags the slider's thumb to value (drag started, value, drag completed);
    // a drawn slider (a view with a pan and Value/Minimum/Maximum, e.g. the app's GlowSliderView) is panned there.
    static string Slide(string rest)
    {
        var sp = rest.LastIndexOf(' ');
        if (sp < 0 || !double.TryParse(rest[(sp + 1)..].Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
            return "! usage: slide N|name value";
        if (Find(rest[..sp].Trim(), out var target) is { } missing) return missing;
        for (Element? e = target; e != null; e = e.Parent)
        {
            if (e is Slider s) { s.Drag(value); return $"slid {Describe(s)} to {s.Value:0.##}"; }
            if (e is View v && DrawnSlider(v) is { } range && v.GestureRecognizers.OfType<PanGestureRecognizer>().ToList() is { Count: > 0 } pans)
            {
                var (get, min, max) = range;
                var dx = max > min ? (Math.Clamp(value, min, max) - get()) / (max - min) * Math.Max(v.Width, 1) : 0;
                foreach (var pan in pans) pan.SendPan(v, dx, 0);
                return $"slid {Describe(v)} to {get():0.##} (panned {dx:0.#} px)";
            }
        }
        return $"! {Describe(target!)} is not a slider";
    }

    // A view that is a slider of the app's own (public double Value, Minimum, Maximum): its value getter and range.
    static (Func<double> Value, double Min, double Max)? DrawnSlider(View v)
    {
        PropertyInfo? P(string name) => v.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance) is { PropertyType: var t } p && t == typeof(double) ? p : null;
        if (P("Value") is not { } value || P("Minimum") is not { } min || P("Maximum") is not { } max) return null;
        return (() => (double)value.GetValue(v)!, (double)min.GetValue(v)!, (double)max.GetValue(v)!);
    }

    // swipe N|name left|right|up|down: the nearest swipe recognizer (the element's or an ancestor's) that takes the
    // direction; a carousel moves to its next (left/up) or previous (right/down) item.
    static string Swipe(string rest)
    {
        var sp = rest.LastIndexOf(' ');
        if (sp < 0 || !Enum.TryParse<SwipeDirection>(rest[(sp + 1)..], true, out var direction)
            || direction is not (SwipeDirection.Left or SwipeDirection.Right or SwipeDirection.Up or SwipeDirection.Down))
            return "! usage: swipe N|name left|right|up|down";
        if (Find(rest[..sp].Trim(), out var target) is { } missing) return missing;
        var dir = direction.ToString().ToLowerInvariant();
        for (Element? e = target; e != null; e = e.Parent)
        {
            if (e is View v && v.GestureRecognizers.OfType<SwipeGestureRecognizer>().Where(r => (r.Direction & direction) != 0).ToList() is { Count: > 0 } swipes)
            {
                foreach (var swipe in swipes) swipe.SendSwiped(v, direction);
                return $"swiped {dir} on {Describe(v)}";
            }
            if (e is CarouselView c && c.IsSwipeEnabled)
            {
                var before = c.Position;
                c.Swipe(direction is SwipeDirection.Left or SwipeDirection.Up ? 1 : -1);
                return $"swiped {dir} on {Describe(c)}: " + (c.Position == before ? $"stays at item {CarouselText(c)}" : $"item {CarouselText(c)}");
            }
        }
        return $"! nothing takes a swipe {dir} on {Describe(target!)}";
    }

    // pan N|name dx dy: started, running to (dx, dy), completed, on the nearest pan recognizer(s) (element or ancestor).
    static string Pan(string rest)
    {
        var parts = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 3 || !double.TryParse(parts[^2], NumberStyles.Float, CultureInfo.InvariantCulture, out var dx)
            || !double.TryParse(parts[^1], NumberStyles.Float, CultureInfo.InvariantCulture, out var dy))
            return "! usage: pan N|name dx dy";
        if (Find(string.Join(' ', parts[..^2]), out var target) is { } missing) return missing;
        for (Element? e = target; e != null; e = e.Parent)
            if (e is View v && v.GestureRecognizers.OfType<PanGestureRecognizer>().ToList() is { Count: > 0 } pans)
            {
                foreach (var pan in pans) pan.SendPan(v, dx, dy);
                return $"panned {Describe(v)} by ({dx:0.#}, {dy:0.#})";
            }
        return $"! nothing takes a pan on {Describe(target!)}";
    }

    // drag N|name to M|name: a drag from the nearest draggable (N or an ancestor) dropped on the nearest drop target
    // (M or an ancestor): drag starting, drag over, drop if accepted, drop completed.
    static string Drag(string rest)
    {
        var at = rest.IndexOf(" to ", StringComparison.OrdinalIgnoreCase);
        if (at < 0) return "! usage: drag N|name to M|name";
        if (Find(rest[..at].Trim(), out var from) is { } missing) return missing;
        if (Find(rest[(at + 4)..].Trim(), out var to) is { } missingTo) return missingTo;
        var (sv, drag) = Nearest<DragGestureRecognizer>(from!, r => r.CanDrag);
        if (sv == null || drag == null) return $"! nothing can be dragged from {Describe(from!)}";
        var (tv, drop) = Nearest<DropGestureRecognizer>(to!, r => r.AllowDrop);
        if (tv == null || drop == null) return $"! nothing takes a drop on {Describe(to!)}";
        if (drag.SendDragStarting(sv) is not { } data) return $"! the drag from {Describe(sv)} did not start";
        var dropped = drop.SendDrop(tv, data);
        drag.SendDropCompleted(sv);
        return dropped ? $"dragged {Describe(sv)} onto {Describe(tv)}, dropped" : $"! {Describe(tv)} did not accept the drop from {Describe(sv)}";
    }

    // The element or its nearest ancestor with a recognizer of type T that is on.
    static (View?, T?) Nearest<T>(Element from, Func<T, bool> on) where T : GestureRecognizer
    {
        for (Element? e = from; e != null; e = e.Parent)
            if (e is View v && v.GestureRecognizers.OfType<T>().FirstOrDefault(on) is { } r) return (v, r);
        return (null, null);
    }

    // ---- carousels on the screen: only the current item is shown ----------------------------------------

    static string CarouselText(CarouselView c) => c._items.Count == 0 ? "none" : $"{c.Position + 1}/{c._items.Count}";

    // The children the screen shows: a carousel's current item view (and anything not an item view), else all.
    static IEnumerable<Element> ShownChildren(Element e)
    {
        if (e is not CarouselView c || c.CurrentEmptyView != null) return e.ChildElements();
        var current = c.Position >= 0 && c.Position < c.ItemViews.Count ? c.ItemViews[c.Position] : null;
        return c.ChildElements().Where(x => x is not View v || v == current || !c.ItemViews.Contains(v));
    }
}
