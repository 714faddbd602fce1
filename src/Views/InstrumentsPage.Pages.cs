using System.Windows.Input;
using Seltabex.Display.Controls;
using Seltabex.Display.Core;
using Seltabex.Display.Services;
using Seltabex.Display.Models;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Layouts;

namespace Seltabex.Display.Views;

public partial class InstrumentsPage : ContentView
{
    // The entries shown on the current page: its own entries plus every entry
    // inside a container that the page itself holds.
    IEnumerable<InstrumentCardSetting> PageAndContainerEntries(IEnumerable<InstrumentCardSetting> layout)
    {
        IList<InstrumentCardSetting> items = layout as IList<InstrumentCardSetting> ?? layout.ToList();
        HashSet<string?> containers = ContainerRefsOnPage(items);
        return items.Where(c => !InstrumentPages.IsPageEntry(c)
            && (PageOf(c) == _currentPage || (c.Page != null && containers.Contains(c.Page))));
    }

    // All named pages, with the unnamed initial page first; pages without a
    // name fall back to an untitled label.
    static List<(string Id, string Name, string? Color)> Pages(IEnumerable<InstrumentCardSetting> layout)
    {
        var named = layout.Where(InstrumentPages.IsPageEntry).ToList();
        var main = named.FirstOrDefault(p => string.IsNullOrEmpty(p.Ref));
        var all = new List<(string, string, string?)> { ("", string.IsNullOrWhiteSpace(main?.Name) ? Strings.Get("Pages_Main") : main!.Name!, main?.Color) };
        all.AddRange(named.Where(p => !string.IsNullOrEmpty(p.Ref)).Select(p =>
            (p.Ref!, string.IsNullOrWhiteSpace(p.Name) ? Strings.Get("Pages_Untitled") : p.Name!, p.Color)));
        return all;
    }

    /// <summary>
    /// Name of the current page, or null while there is only one page.
    /// See BuildPageTabs.
    /// </summary>
    public string? CurrentPageTitle { get; private set; }

    /// <summary>Raised after a page switch updates <see cref="CurrentPageTitle"/>.</summary>
    public event EventHandler? PageChanged;

    // The current page's color as the wash behind its cards.
    void ApplyPageColor(string? colorKey)
    {
        string? hex = InstrumentPages.HexFor(colorKey);
        if (hex is null)
        {
            NormalContent.BackgroundColor = Colors.Transparent;
            return;
        }
        Color color = Color.FromArgb(hex);
        NormalContent.SetAppThemeColor(VisualElement.BackgroundColorProperty,
            color.WithAlpha(0.07f), color.WithAlpha(0.11f));
    }

    // Tab bar content (page names, and the Add button while editing) and a
    // small dot for every page when there is more than one.
    // Skips the rebuild entirely when nothing that the bar displays changed.
    void BuildPageTabs(List<InstrumentCardSetting> layout)
    {
        List<(string Id, string Name, string? Color)> pages = Pages(layout);
        string signature = string.Join("|", pages.Select(p => p.Id + ":" + p.Name + ":" + p.Color)) + $"#{_currentPage}#{_editMode}";
        if (signature == _pageTabsSignature)
            return;

        _pageTabsSignature = signature;
        var current = pages.FirstOrDefault(p => p.Id == _currentPage);
        ApplyPageColor(current.Color);
        string? currentTitle = pages.Count > 1 ? current.Name : null;
        if (currentTitle != CurrentPageTitle)
        {
            CurrentPageTitle = currentTitle;
            PageChanged?.Invoke(this, EventArgs.Empty);
        }

        PageTabs.Children.Clear();
        PageTabs.IsVisible = _editMode;
        foreach (var (id, name, color) in pages)
        {
            bool active = id == _currentPage;
            var pill = new Border
            {
                Padding = new Thickness(14, 6),
                StrokeThickness = 1,
                StrokeShape = new RoundRectangle { CornerRadius = 12 },
                Content = new Label { Style = Application.Current?.Resources["BadgeLabel"] as Style, Text = name, FontSize = 12, }
            };
            if (active)
            {
                pill.SetAppThemeColor(Border.BackgroundColorProperty,
                    Color.FromArgb("#F5EDD8"), Color.FromArgb("#1F1810"));
                pill.SetAppThemeColor(Border.StrokeProperty,
                    Color.FromArgb("#D97706"), Color.FromArgb("#C8A96E"));
            }
            else
            {
                // Inactive pills get a transparent background and dimmed text.
                pill.BackgroundColor = Colors.Transparent;
                pill.SetAppThemeColor(Border.StrokeProperty,
                    Color.FromArgb("#DFDFDF"), Color.FromArgb("#2A2F3A"));
                ((Label)pill.Content).Opacity = 0.7;
            }
            string pageId = id;
            pill.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() =>
                {
                    if (_editMode && pageId == _currentPage)
                        _ = EditPageAsync(pageId);
                    else
                        SwitchPage(pageId);
                }),
            });
            PageTabs.Children.Add(pill);
        }

        PageDotsRow.Children.Clear();
        PageDots.IsVisible = pages.Count > 1 && !_editMode;
        foreach (var (id, _, color) in pages)
        {
            string dotId = id;
            var dot = new Ellipse { WidthRequest = 8, HeightRequest = 8, VerticalOptions = LayoutOptions.Center };
            string? hex;
            if (id == _currentPage && (hex = InstrumentPages.HexFor(color)) != null)
                dot.Fill = new SolidColorBrush(Color.FromArgb(hex));
            else if (id == _currentPage)
                dot.SetAppTheme(Ellipse.FillProperty,
                    new SolidColorBrush(Color.FromArgb("#D97706")),
                    new SolidColorBrush(Color.FromArgb("#C8A96E")));
            else
                dot.SetAppTheme(Ellipse.FillProperty,
                    new SolidColorBrush(Color.FromArgb("#C3CAD8")),
                    new SolidColorBrush(Color.FromArgb("#3A4460")));
            // Generous hit area around the small dot.
            var hit = new Grid
            {
                WidthRequest = 22,
                HeightRequest = 22,
                Children = { dot },
            };
            hit.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => SwitchPage(dotId)) });
            PageDotsRow.Children.Add(hit);
        }

        if (_editMode && DeviceInfo.Current.Idiom != DeviceIdiom.Phone)
        {
            // Add button lives in the tab bar so it never obscures a card.
            var add = new Border
            {
                Padding = new Thickness(14, 6),
                StrokeThickness = 1,
                StrokeDashArray = new DoubleCollection { 3, 3 },
                StrokeShape = new RoundRectangle { CornerRadius = 12 },
                BackgroundColor = Colors.Transparent,
                Content = new Label { Style = Application.Current?.Resources["BadgeLabel"] as Style, Text = Strings.Get("Pages_Add"), FontSize = 12, },
            };
            add.SetAppThemeColor(Border.StrokeProperty,
                Color.FromArgb("#D97706"), Color.FromArgb("#C8A96E"));
            add.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => _ = AddPageAsync()) });
            PageTabs.Children.Add(add);
        }
    }

    void OnAddPageTapped(object? sender, TappedEventArgs e) => _ = AddPageAsync();

    // Swipe to switch pages, anywhere on the page. The handlers also see the
    // events that the children have already handled.
    void HookPageSwipe()
    {
#if WINDOWS
        if (_pageSwipeHooked || NormalContent.Handler?.PlatformView is not Microsoft.UI.Xaml.UIElement element)
            return;
        _pageSwipeHooked = true;
        // A panel without a background isn't hit-tested on WinUI, so pointers
        // over its empty space would never reach these handlers.
        if (element is Microsoft.UI.Xaml.Controls.Panel panel && panel.Background is null)
            panel.Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent);

        element.AddHandler(Microsoft.UI.Xaml.UIElement.PointerPressedEvent, new Microsoft.UI.Xaml.Input.PointerEventHandler((_, e) =>
        {
            Microsoft.UI.Input.PointerPoint point = e.GetCurrentPoint(null);
            // A mouse needs the left button; right/middle clicks stay out.
            if (e.Pointer.PointerDeviceType == Microsoft.UI.Input.PointerDeviceType.Mouse
                && !point.Properties.IsLeftButtonPressed)
                return;
            _pageSwipeDown = point.Position;
        }), handledEventsToo: true);
        element.AddHandler(Microsoft.UI.Xaml.UIElement.PointerReleasedEvent, new Microsoft.UI.Xaml.Input.PointerEventHandler((_, e) =>
        {
            if (_pageSwipeDown is not { } down)
                return;
            _pageSwipeDown = null;
            Windows.Foundation.Point up = e.GetCurrentPoint(null).Position;
            int direction = SwipeDirection(up.X - down.X, up.Y - down.Y);
            if (direction != 0)
                CardSwiped(direction);
        }), handledEventsToo: true);
        element.AddHandler(Microsoft.UI.Xaml.UIElement.PointerCanceledEvent, new Microsoft.UI.Xaml.Input.PointerEventHandler((_, _) =>
            _pageSwipeDown = null), handledEventsToo: true);
#else
        // Uden WinUI: MAUI's swipe på hele siden.
        if (_pageSwipeHooked)
            return;
        _pageSwipeHooked = true;
        var swipe = new SwipeGestureRecognizer { Direction = Microsoft.Maui.Controls.SwipeDirection.Left | Microsoft.Maui.Controls.SwipeDirection.Right };
        swipe.Swiped += (_, e) => CardSwiped(e.Direction == Microsoft.Maui.Controls.SwipeDirection.Left ? 1 : -1);
        NormalContent.GestureRecognizers.Add(swipe);
#endif
    }

    async void SwitchPage(string id)
    {
        if (id == _currentPage || _switchingPage || _store.BoatSettings is not { } settings)
            return;
        _switchingPage = true;
        try
        {
            var pages = Pages(settings.InstrumentLayout);
            int direction = pages.FindIndex(p => p.Id == id) > pages.FindIndex(p => p.Id == _currentPage) ? 1 : -1;
            // Travel a fraction of the width, not the full width.
            double distance = Math.Max(60, CardsScroll.Width * 0.12);

            Tick();

            await Task.WhenAll(
                CardsScroll.TranslateToAsync(-direction * distance, 0, 80, Easing.CubicIn),
                CardsScroll.FadeToAsync(0, 80));

            _currentPage = id;
            Preferences.Default.Set(CurrentPageKey, id);
            _appliedLayoutSignature = null;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            ApplyLayout();
            long applyMs = sw.ElapsedMilliseconds;
            _forceFullRefresh = true;
            RefreshData();
            Console.WriteLine($"[SeltabexSwipe] layout {applyMs} ms, refresh {sw.ElapsedMilliseconds - applyMs} ms");
            _ = CardsScroll.ScrollToAsync(0, 0, false);

            CardsScroll.TranslationX = direction * distance;
            CardsScroll.Opacity = 0.02;
            await Task.Delay(48);
            await Task.WhenAll(
                CardsScroll.TranslateToAsync(0, 0, 140, Easing.CubicOut),
                CardsScroll.FadeToAsync(1, 140));
        }
        finally
        {
            CardsScroll.TranslationX = 0;
            CardsScroll.Opacity = 1;
            _switchingPage = false;
        }
    }

    // A horizontal drag has started once it moves more than 8 px sideways and
    // at least as far sideways as vertically.
    static bool HorizontalSwipeStarted(float dxPx, float dyPx)
        => Math.Abs(dxPx) > 8 && Math.Abs(dxPx) >= Math.Abs(dyPx);

    // Swipe threshold: at least 60 px sideways and mostly horizontal; a swipe
    // to the left goes to the next page.
    static int SwipeDirection(double dx, double dy)
        => Math.Abs(dx) >= 60 && Math.Abs(dx) > 1.2 * Math.Abs(dy)
            ? (dx < 0 ? 1 : -1)
            : 0;

    // Swipe / trackpad navigation in the cards area, in either direction,
    // except while editing or while a card shows fullscreen.
    void CardSwiped(int direction)
    {
        if (_editMode || _fullscreenActive || _store.BoatSettings is not { } settings)
            return;
        var pages = Pages(settings.InstrumentLayout);
        if (pages.Count < 2)
            return;
        int index = pages.FindIndex(p => p.Id == _currentPage) + direction;
        if (index < 0 || index >= pages.Count)
            return;
        SwitchPage(pages[index].Id);
    }

    async Task AddPageAsync()
    {
        if (_store.BoatSettings is null || Content is not Grid grid)
            return;
        var result = await PageEditorSheet.ShowAsync(grid, Strings.Get("Pages_NewTitle"), "", null, canDelete: false);
        if (result is null || string.IsNullOrWhiteSpace(result.Name))
            return;
        var settings = _store.BoatSettings;
        if (settings is null)
            return;
        string id = "s" + Guid.NewGuid().ToString("N")[..6];
        settings.InstrumentLayout.Add(new InstrumentCardSetting
        {
            Type = "Page",
            Enabled = true,
            Ref = id,
            Name = result.Name,
            Color = result.Color,
        });
        _currentPage = id;
        Preferences.Default.Set(CurrentPageKey, id);
        _pageTabsSignature = null;
        await SaveLayoutAsync();
    }

    // Edit name/color, or delete the page; its cards and containers go too.
    // The initial page can be renamed and recolored, but never deleted.
    async Task EditPageAsync(string id)
    {
        if (_store.BoatSettings is not { } settings || Content is not Grid grid)
            return;
        var page = Pages(settings.InstrumentLayout).First(p => p.Id == id);
        var result = await PageEditorSheet.ShowAsync(grid, Strings.Get("Pages_EditTitle"),
            page.Name, page.Color, canDelete: id != "");
        if (result is null || _store.BoatSettings is not { } s)
            return;
        if (result.Delete)
        {
            s.InstrumentLayout.RemoveAll(c => InstrumentPages.IsPageEntry(c) && c.Ref == id || c.Page == id);
            _currentPage = "";
            Preferences.Default.Set(CurrentPageKey, _currentPage);
        }
        else
        {
            if (string.IsNullOrWhiteSpace(result.Name))
                return;
            var entry = s.InstrumentLayout.FirstOrDefault(c => InstrumentPages.IsPageEntry(c) && (c.Ref ?? "") == id);
            if (entry is null)
            {
                entry = new InstrumentCardSetting { Type = "Page", Enabled = true, Ref = id };
                s.InstrumentLayout.Add(entry);
            }
            entry.Name = result.Name;
            entry.Color = result.Color;
        }
        _pageTabsSignature = null;
        await SaveLayoutAsync();
    }

    static string ContainerAlignmentOf(InstrumentCardSetting entry)
    {
        // Alignment token, with the optional ";half" width flag kept separate.
        string? alignment = entry.Name?.Split(';')[0];
        return alignment is "center" or "right"
            ? entry.Name!.Split(';')[0]
            : "left";
    }

    // Width index from the name's suffix: 2 for a quarter, 1 for a half,
    // 0 for full width.
    static int ContainerWidthIndex(InstrumentCardSetting entry)
        => entry.Name?.EndsWith(QuarterSuffix) == true ? 2
         : entry.Name?.EndsWith(HalfSuffix) == true ? 1 : 0;

    // Width flag shown on containers, as a fraction.
    static string WidthPrefix(int divisor) => divisor switch { 2 => "½ · ", 4 => "¼ · ", _ => "" };

    string SourceBadgeText(CardSlot slot)
    {
        if (slot.Type != InstrumentCardType.Container)
            return Strings.Format("CardSource_Label", SourceText(slot));
        InstrumentCardSetting? entry = _store.BoatSettings is { } settings ? FindEntry(settings, slot) : null;
        string key = (entry is null ? "left" : ContainerAlignmentOf(entry)) switch
        {
            "center" => "Container_Center",
            "right" => "Container_Right",
            _ => "Container_Left",
        };
        return Strings.Format("Container_AlignLabel", Strings.Get(key));
    }

    // Refs of the containers placed on the current page.
    HashSet<string?> ContainerRefsOnPage(IEnumerable<InstrumentCardSetting> layout)
        => PageEntries(layout).Where(c => c.Type == "Container" && c.Ref is not null).Select(c => c.Ref).ToHashSet();

    double EditScale(View wrapper)
        // Cards shrink a little while editing; containers keep their size.
        => _editMode
            ? (wrapper is Microsoft.Maui.Controls.Layout l && l.FirstOrDefault() is ContainerCard ? 1 : 0.97)
            : 1;

    // Map a point from grid coordinates into the wrapper's own coordinate
    // space. Both corners involved scale by the same factor around the
    // wrapper's center, so this simple scale-about-center mapping is exact.
    static Point ToLocal(View wrapper, Rect wrapperBounds, Point point)
    {
        double scale = wrapper.Scale > 0 ? wrapper.Scale : 1;
        double cx = wrapperBounds.Width / 2, cy = wrapperBounds.Height / 2;
        return new Point(
            cx + (point.X - wrapperBounds.X - cx) / scale,
            cy + (point.Y - wrapperBounds.Y - cy) / scale);
    }

    // Bounds of a view in CardsGrid coordinates. VisualElement.Bounds is
    // parent-relative only and can't be compared against the grid directly.
    Rect BoundsInGrid(VisualElement view)
    {
        double x = view.X, y = view.Y;
        for (VisualElement? parent = view.Parent as VisualElement;
             parent is not null && parent != CardsGrid;
             parent = parent.Parent as VisualElement)
        {
            x += parent.X;
            y += parent.Y;
        }
        return new Rect(x, y, view.Width, view.Height);
    }
}
