// Stand-in: the screen and the touch (text tree of the top page, commands from stdin) — headless replacement for MAUI's Windows renderer, not MAUI itself.
using System.Text;
using Microsoft.Maui.Controls;

namespace Microsoft.Maui.Headless;

/// <summary>Prints the top page as an indented, numbered text tree and carries out the commands
/// tap, hold, type, pick, toggle, refresh, photo, answer, back, slide, swipe, pan, drag, blebox, shelly, qr, wait, screen, quit (one per line), settling the UI loop after each.</summary>
public static partial class ScreenHost
{
    static readonly TimeSpan SettleTime = TimeSpan.FromSeconds(2);
    // Longer than the app's longest hold (the map's man-overboard button, 2 s).
    const int DefaultHoldMs = 2500;
    static List<Item> _items = new();

    sealed record Item(int Number, Element Element, string? Text, bool Covered);

    /// <summary>Reads commands until end of input or quit, printing the screen first and after each command.</summary>
    public static void Run(TextReader input, TextWriter output)
    {
        UiLoop.Settle(SettleTime);
        output.Write(Render()); output.Flush();
        while (input.ReadLine() is { } line)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            output.Write(Execute(line)); output.Flush();
            if (line.Trim().Equals("quit", StringComparison.OrdinalIgnoreCase)) break;
        }
    }

    /// <summary>The top page as text, numbered (the numbers commands use), then any open dialogs.</summary>
    public static string Render()
    {
        var sb = new StringBuilder();
        UiLoop.Invoke(() =>
        {
            var items = new List<Item>();
            var page = TopPage();
            if (page == null) sb.AppendLine("(no window)");
            else Walk(page, 0, false, sb, items);
            List<PendingDialog> dialogs;
            lock (DialogHost.Open) dialogs = DialogHost.Open.ToList();
            foreach (var d in dialogs)
                sb.AppendLine($"[dialog{(d.IsPrompt ? " prompt" : "")}] {Quote(d.Title)} {Quote(d.Message)} " + string.Join(" ", d.Buttons.Select(b => "[" + b + "]")));
            _items = items;
        });
        return sb.ToString();
    }

    /// <summary>Carries out one command, lets the UI loop settle and returns "> command", any message and the screen.</summary>
    public static string Execute(string command)
    {
        command = command.Trim();
        var sp = command.IndexOf(' ');
        var verb = (sp < 0 ? command : command[..sp]).ToLowerInvariant();
        var rest = sp < 0 ? "" : command[(sp + 1)..].Trim();
        string? message = null;
        if (verb == "wait") Thread.Sleep(int.TryParse(rest, out var ms) ? ms : 0);
        else if (verb == "hold") message = Hold(rest);
        else if (verb is not ("screen" or "quit")) message = OnUi(verb, () => Do(verb, rest));
        UiLoop.Settle(SettleTime);
        var sb = new StringBuilder("> ").AppendLine(command);
        if (message != null) sb.AppendLine(message);
        if (verb != "quit") sb.Append(Render());
        return sb.ToString();
    }

    static string? OnUi(string verb, Func<string?> action)
    {
        string? message = null;
        UiLoop.Invoke(() =>
        {
            try { message = action(); }
            catch (Exception e) { message = $"! {verb} raised {e.GetType().Name}: {e.Message}"; UiLoop.Report(e); }
        });
        return message;
    }

    static string? Do(string verb, string rest)
    {
        switch (verb)
        {
            case "tap": return Find(rest, out var e) is { } missing ? TapSpan(rest) ?? missing : Tap(e!);
            case "toggle": return Find(rest, out e) ?? Toggle(e!) ?? "! not a switch or check box";
            case "type":
            {
                var sp = rest.IndexOf(' ');
                var (target, text) = sp < 0 ? (rest, "") : (rest[..sp], rest[(sp + 1)..]);
                return Find(target, out e) ?? Type(e!, text);
            }
            case "pick":
            {
                var sp = rest.IndexOf(' ');
                if (sp < 0) return "! usage: pick N index|text";
                return Find(rest[..sp], out e) ?? Pick(e!, rest[(sp + 1)..].Trim());
            }
            case "refresh": return Find(rest, out e) ?? Refresh(e!);
            case "photo": return Photo(rest);
            case "answer": return Answer(rest);
            case "back": return Back();
            case "slide": return Slide(rest);
            case "swipe": return Swipe(rest);
            case "pan": return Pan(rest);
            case "drag": return Drag(rest);
            case "blebox": case "shelly": case "qr": return Device(verb, rest);
            default: return $"! unknown command '{verb}' (tap, hold, type, pick, toggle, refresh, photo, answer, back, slide, swipe, pan, drag, blebox, shelly, qr, wait, screen, quit)";
        }
    }

    // ---- the top page --------------------------------------------------------------------------

    static Window? MainWindow => Application.Current?.Windows.FirstOrDefault();

    static Page? Current(Page? p) => p switch
    {
        NavigationPage n => Current(n.CurrentPage),
        Shell s => Current(s.CurrentPage),
        _ => p,
    };

    internal static Page? TopPage()
    {
        var w = MainWindow;
        if (w?.Page == null) return null;
        var modal = w.ModalStack;
        return Current(modal.Count > 0 ? modal[^1] : w.Page);
    }

    // ---- printing ------------------------------------------------------------------------------

    static void Walk(Element e, int depth, bool covered, StringBuilder sb, List<Item> items)
    {
        if (e is VisualElement { IsVisible: false }) return;
        if (e is VisualElement ve)
        {
            var text = TextOf(e);
            var item = new Item(items.Count + 1, e, text, covered);
            items.Add(item);
            sb.Append(' ', depth * 2).Append(item.Number).Append(' ').Append(e.GetType().Name);
            if (NameOf(e) is { } name) sb.Append(" #").Append(name);
            if (text != null) sb.Append(' ').Append(text);
            if (e.Parent is SelectableItemsView sv && e.BindingContext != null && !Equals(e.BindingContext, sv.BindingContext)
                && (Equals(sv.SelectedItem, e.BindingContext) || sv.SelectedItems?.Contains(e.BindingContext) == true)) sb.Append(" [selected]");
            if (!ve.IsEnabled) sb.Append(" [disabled]");
            if (covered) sb.Append(" [covered]");
            sb.AppendLine();
            depth++;
        }
        var children = ShownChildren(e).Where(c => c != null).ToList();
        for (int i = 0; i < children.Count; i++)
            Walk(children[i], depth, covered || (e is Grid g && IsCovered(g, children, i)), sb, items);
    }

    // A later (or higher ZIndex), visible, not input-transparent child of the same Grid that spans the
    // child's cells and whose laid-out area lies over it covers it; one with no laid-out size covers nothing.
    static bool IsCovered(Grid grid, List<Element> children, int i)
    {
        if (children[i] is not View c) return false;
        var (r, cl, rs, cs) = (Grid.GetRow(c), Grid.GetColumn(c), Grid.GetRowSpan(c), Grid.GetColumnSpan(c));
        for (int j = 0; j < children.Count; j++)
        {
            if (j == i || children[j] is not View d || !d.IsVisible || d.InputTransparent) continue;
            if ((d.ZIndex, j).CompareTo((c.ZIndex, i)) < 0) continue;
            var (dr, dc) = (Grid.GetRow(d), Grid.GetColumn(d));
            if (dr > r || dc > cl || dr + Grid.GetRowSpan(d) < r + rs || dc + Grid.GetColumnSpan(d) < cl + cs) continue;
            // Only siblings in the same Grid are checked, so a view overlapped from another
            // layout, or one inside a non-Grid parent, is never marked covered, unlike real hit
            // testing.
            if (d.Width <= 0 || d.Height <= 0 || !d.Bounds.Contains(c.Bounds)) continue;
            return true;
        }
        return false;
    }

    static string? NameOf(Element e) => string.IsNullOrEmpty(e.StyleId) ? (string.IsNullOrEmpty(e.AutomationId) ? null : e.AutomationId) : e.StyleId;

    static string Quote(string? s) => "\"" + (s ?? "").Replace("\r", "").Replace("\n", "\\n") + "\"";

    /// <summary>What a control shows: its text or state; null for plain containers.</summary>
    static string? TextOf(Element e) => e switch
    {
        Label l => Quote(l.FormattedText is { } f ? string.Concat(f.Spans.Select(s => s.Text)) : l.Text),
        Button b => Quote(b.Text),
        RadioButton rb => $"{Quote(rb.Content?.ToString())} {(rb.IsChecked ? "(o)" : "( )")}",
        SearchBar s => Quote(s.Text) + (string.IsNullOrEmpty(s.Text) && !string.IsNullOrEmpty(s.Placeholder) ? $" placeholder={Quote(s.Placeholder)}" : ""),
        InputView i => Quote(i.Text) + (string.IsNullOrEmpty(i.Text) && !string.IsNullOrEmpty(i.Placeholder) ? $" placeholder={Quote(i.Placeholder)}" : ""),
        Picker p => $"{Quote(PickerText(p, p.SelectedIndex))}{(string.IsNullOrEmpty(p.Title) ? "" : $" title={Quote(p.Title)}")} ({PickerCount(p)} items)",
        Switch s => s.IsToggled ? "on" : "off",
        DatePicker d => DateText(d),
        TimePicker t => Quote(t.DisplayText),
        CheckBox c => c.IsChecked ? "[x]" : "[ ]",
        Slider s => $"value={s.Value:0.##} ({s.Minimum:0.##}..{s.Maximum:0.##})",
        Stepper s => $"value={s.Value:0.##}",
        ProgressBar p => $"progress={p.Progress:0.##}",
        CarouselView c => "item " + CarouselText(c),
        ActivityIndicator a => a.IsRunning ? "running" : "idle",
        GraphicsView g => Drawn(g),
        Page p when !string.IsNullOrEmpty(p.Title) => Quote(p.Title),
        _ => null,
    };

    static string? Drawn(GraphicsView g)
    {
        if (g.Drawable == null) return null;
        var canvas = new RecordingCanvas();
        // The drawable is drawn on a RecordingCanvas outside any render pass, at the view's
        // laid-out size or 100 by 100 when it has none, so only its strings are seen.
        try { g.Drawable.Draw(canvas, new RectF(0, 0, (float)(g.Width > 0 ? g.Width : 100), (float)(g.Height > 0 ? g.Height : 100))); }
        catch (Exception ex) { return $"(draw failed: {ex.GetType().Name})"; }
        return canvas.Strings.Count == 0 ? null : "draws " + string.Join(" ", canvas.Strings.Select(Quote));
    }

    static System.Collections.IList? PickerList(Picker p) => p.ItemsSource ?? (System.Collections.IList)p.Items;
    static int PickerCount(Picker p) => PickerList(p)?.Count ?? 0;

    static string? PickerText(Picker p, int index)
    {
        var list = PickerList(p);
        if (list == null || index < 0 || index >= list.Count) return null;
        return p.ItemsSource != null ? p.GetDisplayText(list[index]) : list[index]?.ToString();
    }

    // ---- finding ---------------------------------------------------------------------------------

    // N = the number on the last screen; else an x:Name/AutomationId; else an element's shown text (first one not covered).
    static string? Find(string target, out Element? element)
    {
        element = null;
        if (_items.Count == 0) Render();
        var items = _items;
        Item? hit = int.TryParse(target, out var n)
            ? items.FirstOrDefault(i => i.Number == n)
            : items.Where(i => NameOf(i.Element) == target).OrderBy(i => i.Covered).FirstOrDefault()
              ?? items.Where(i => i.Text != null && (i.Text.Trim('"').Equals(target, StringComparison.OrdinalIgnoreCase) || i.Text.Equals(target, StringComparison.OrdinalIgnoreCase)))
                  .OrderBy(i => i.Covered).FirstOrDefault();
        if (hit == null) return $"! no element '{target}' on the screen";
        if (hit.Covered) return $"! {hit.Number} {hit.Element.GetType().Name} is covered, not tappable";
        for (Element? e = hit.Element; e != null; e = e.Parent)
            if (e is VisualElement v && (!v.IsEnabled || (v.InputTransparent && (e == hit.Element || e is not Layout l || l.CascadeInputTransparent))))
                return $"! {hit.Number} {hit.Element.GetType().Name} does not take input ({(v.IsEnabled ? "input transparent" : "disabled")})";
        element = hit.Element;
        return null;
    }

    // ---- commands --------------------------------------------------------------------------------

    static string Tap(Element target)
    {
        if (Toggle(target) is { } toggled) return toggled;
        for (Element? e = target; e != null; e = e.Parent)
        {
            // Clicked is raised and the button's command runs directly, without the Pressed and
            // Released events that a real finger on a Button raises first.
            if (e is Button b) { b.SendClicked(); return $"clicked {Describe(b)}"; }
            if (e is ImageButton ib) { ib.SendClicked(); return $"clicked {Describe(ib)}"; }
            if (e is View v && v.GestureRecognizers.OfType<TapGestureRecognizer>().ToList() is { Count: > 0 } taps)
            {
                // A finger presses and lifts before the tap.
                foreach (var pointer in v.GestureRecognizers.OfType<PointerGestureRecognizer>().ToList()) { pointer.SendPointerPressed(v); pointer.SendPointerReleased(v); }
                foreach (var tap in taps) tap.SendTapped(v);
                return $"tapped {Describe(v)}";
            }
            // An item view of a selectable items view (not its header/footer, which share the view's context).
            if (e.Parent is SelectableItemsView items && items.SelectionMode != SelectionMode.None && !Equals(e.BindingContext, items.BindingContext))
            {
                if (items.SelectionMode == SelectionMode.Multiple)
                {
                    if (!items.SelectedItems.Remove(e.BindingContext)) items.SelectedItems.Add(e.BindingContext);
                }
                else items.SelectedItem = e.BindingContext;
                return $"selected {e.BindingContext} in {Describe(items)}";
            }
        }
        return $"! nothing reacts to a tap on {Describe(target)}";
    }

    // A tappable span, by its text, in the formatted text of a label on the screen.
    static string? TapSpan(string text)
    {
        foreach (var item in _items.Where(i => i.Element is Label { FormattedText: not null }))
            foreach (var span in ((Label)item.Element).FormattedText!.Spans)
                if (span.Text?.Trim().Equals(text.Trim(), StringComparison.OrdinalIgnoreCase) == true
                    && span.GestureRecognizers.OfType<TapGestureRecognizer>().ToList() is { Count: > 0 } taps)
                {
                    if (Find(item.Number.ToString(), out _) is { } refused) return refused;
                    foreach (var tap in taps) tap.SendTapped(span);
                    return $"tapped {Quote(span.Text)} in {Describe(item.Element)}";
                }
        return null;
    }

    // hold N|name|text [ms]: pressed as a finger does, the UI loop runs ms, then released; no tap after it.
    static string? Hold(string rest)
    {
        int ms = DefaultHoldMs, sp = rest.LastIndexOf(' ');
        if (sp > 0 && int.TryParse(rest[(sp + 1)..], out var given)) (ms, rest) = (given, rest[..sp].Trim());
        Action? release = null;
        var message = OnUi("hold", () => Find(rest, out var e) ?? Press(e!, out release));
        if (release == null) return message;
        Thread.Sleep(ms);
        return OnUi("hold", () => { release(); return message + $" for {ms} ms, released"; });
    }

    static string Press(Element target, out Action? release)
    {
        for (Element? e = target; e != null; e = e.Parent)
        {
            if (e is Button b) { b.SendPressed(); release = b.SendReleased; return $"pressed {Describe(b)}"; }
            if (e is View v && v.GestureRecognizers.OfType<PointerGestureRecognizer>().ToList() is { Count: > 0 } pointers)
            {
                foreach (var pointer in pointers) pointer.SendPointerPressed(v);
                release = () => { foreach (var pointer in pointers) pointer.SendPointerReleased(v); };
                return $"pressed {Describe(v)}";
            }
        }
        release = null;
        return $"! nothing reacts to a press on {Describe(target)}";
    }

    static string? Toggle(Element e)
    {
        switch (e)
        {
            case Switch s: s.IsToggled = !s.IsToggled; return $"{Describe(s)} is {(s.IsToggled ? "on" : "off")}";
            case CheckBox c: c.IsChecked = !c.IsChecked; return $"{Describe(c)} is {(c.IsChecked ? "checked" : "unchecked")}";
            case RadioButton r: r.IsChecked = true; return $"{Describe(r)} is checked";
            default: return null;
        }
    }

    static string Type(Element e, string text)
    {
        switch (e)
        {
            // The text is set in one assignment, so TextChanged fires once instead of once per
            // keystroke as with real typing, and the search or Completed follows at once.
            case SearchBar s: s.Text = text; s.OnSearchButtonPressed(); return $"typed into {Describe(s)} and searched";
            case Entry en: en.Text = text; en.SendCompleted(); return $"typed into {Describe(en)}";
            case Editor ed: ed.Text = text; ed.SendCompleted(); return $"typed into {Describe(ed)}";
            case DatePicker d: return TypeDate(d, text);
            case TimePicker t: return TypeTime(t, text);
            default: return $"! {Describe(e)} takes no text";
        }
    }

    static string Pick(Element e, string choice)
    {
        if (e is not Picker p) return $"! {Describe(e)} is not a picker";
        int count = PickerCount(p), index = -1;
        if (!int.TryParse(choice, out index))
            index = Enumerable.Range(0, count).FirstOrDefault(i => string.Equals(PickerText(p, i), choice, StringComparison.OrdinalIgnoreCase), -1);
        if (index < 0 || index >= count) return $"! {Describe(p)} has no item '{choice}'";
        // The index is set directly, without opening the picker's list as a real tap would.
        p.SelectedIndex = index;
        return $"picked {Quote(PickerText(p, index))} in {Describe(p)}";
    }

    static string Answer(string answer)
    {
        PendingDialog? d;
        lock (DialogHost.Open) d = DialogHost.Open.LastOrDefault();
        if (d == null) return "! no open dialog";
        d.Answer(answer);
        return $"answered {Quote(d.Title)} with {Quote(answer)}";
    }

    static string Back()
    {
        var w = MainWindow;
        if (w?.Page == null) return "! no window";
        var modal = w.ModalStack;
        var container = modal.Count > 0 ? modal[^1] : w.Page;
        // A pop here bypasses the page's OnBackButtonPressed, which a real back press consults
        // first; the page is asked only when nothing can be popped. The pops are started and not
        // awaited, and Execute settles the UI loop after this call.
        if (container is NavigationPage nav && nav.Navigation.NavigationStack.Count > 1) { _ = nav.PopAsync(); return "popped page"; }
        if (modal.Count > 0) { _ = w.Page.Navigation.PopModalAsync(); return "popped modal page"; }
        var top = TopPage();
        return top != null && top.SendBackButtonPressed() ? "back handled by the page" : "back not handled";
    }

    static string Describe(Element e) =>
        (_items.FirstOrDefault(i => i.Element == e) is { } i ? i.Number + " " : "") + e.GetType().Name + (NameOf(e) is { } n ? " #" + n : "");
}
