/*
 * Shows a modal overlay on a host Grid that lets the user pick one card from a grouped gallery,
 * and hands back the choice as a task. ShowAsync builds the overlay, adds it to the host, sizes it
 * with Fit and fades it in. Fit rebuilds the gallery through BuildGallery only when the content
 * width really changes, and BuildGallery packs each group's tiles into a column grid using Place.
 * Each tile first shows an icon placeholder, and its preview builder is queued in _toBuild. A
 * dispatcher timer then swaps in one real preview per tick, nearest the visible area first, once
 * scrolling has been quiet. Close stops the timer, removes the overlay and completes the task
 * once.
 */
using System.Diagnostics;
using System.Threading.Tasks;
using Seltabex.Display.Core;
using Seltabex.Display.Services;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Storage;

namespace Seltabex.Display.Controls;

/// <summary>
/// A panel that offers every card as a preview, grouped by family.
/// Choosing a card returns its index in the item list; dismissing returns null.
/// </summary>
public sealed class CardPickerSheet : Grid
{
    private static readonly Color AccentDark = Color.FromArgb("#7EB8D4");
    private static readonly Color AccentLight = Color.FromArgb("#2E7EA8");
    private static readonly Color TextDark = Color.FromArgb("#E8EDF5");
    private static readonly Color TextLight = Color.FromArgb("#0F1A2E");

    // The compact card's natural size in device-independent points.
    private const double NativeColumnWidth = 320d;
    /// <summary>
    /// Tiles keep this 320:176 aspect ratio, so tileHeight is this height times the scale factor
    /// that BuildGallery derives from tileWidth.
    /// </summary>
    private const double NativeRowHeight = 176d;

    private const double NativeSpacing = 6d;

    // Upsize toward this width so cards read comfortably; SizeChanged refits on
    // rotation or window resize.
    private const double TileTargetWidth = 210d;
    /// <summary>
    /// Used as the grid gap, in the column-count formula and in the header padding, so changing it
    /// shifts all three.
    /// </summary>
    private const double TileSpacing = 12d;

    /// <summary>
    /// This is the task that ShowAsync returns, and only Close completes it: with the original item
    /// index, or with null on dismissal.
    /// </summary>
    private readonly TaskCompletionSource<int?> _result = new();
    private readonly Grid _host;
    private readonly Border _panel;
    private readonly VerticalStackLayout _sections = new() { Spacing = 6, Padding = new Thickness(16, 0, 16, 16) };
    private readonly IReadOnlyList<CardPickerItem> _items;
    private readonly LiveDataStore? _store;
    /// <summary>
    /// Pending preview builds. Tile only ever queues Scale 1 and Left 0, and OnBuildTick ignores
    /// Scale when it unpacks an entry.
    /// </summary>
    private readonly List<(AbsoluteLayout Slot, Func<View> Build, double Scale, double Width, double Height, double Left)> _toBuild = new();
    private readonly ScrollView _scroll = new();
    private IDispatcherTimer? _buildTimer;
    /// <summary>
    /// Content width of the last gallery build. It starts at 0, so the first Fit always builds.
    /// </summary>
    private double _laidOutForWidth;
    /// <summary>
    /// Environment.TickCount64 at the latest Scrolled event. OnBuildTick compares it against
    /// ScrollQuiet.
    /// </summary>
    private long _lastScrollTicks;

    // Previews are built only after scrolling has been quiet this long.
    private static readonly TimeSpan ScrollQuiet = TimeSpan.FromMilliseconds(300);
    private readonly Stopwatch _buildClock = new();
    private int _builtCount;

    private CardPickerSheet(Grid host, string title, IReadOnlyList<CardPickerItem> items, LiveDataStore? store)
    {
        _host = host;
        _items = items;
        _store = store;
        // The high ZIndex and the spans of 99 rows and columns let the overlay cover the host
        // whatever row and column layout the host uses.
        ZIndex = 1000;
        Grid.SetRowSpan(this, 99);
        Grid.SetColumnSpan(this, 99);

        // Tapping the dimmed backdrop dismisses the sheet, which completes the task with null.
        var scrim = new BoxView { Color = Colors.Black, Opacity = 0.5 };
        scrim.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => Close(null)) });
        Children.Add(scrim);

        var heading = new Label
        {
            Text = title,
            FontFamily = "Outfit",
            FontSize = 20,
            FontAttributes = FontAttributes.Bold,
            VerticalOptions = LayoutOptions.Center,
        };
        heading.SetAppThemeColor(Label.TextColorProperty, TextLight, TextDark);
        var closeGlyph = new Microsoft.Maui.Controls.Shapes.Path
        {
            Data = Geometry("M 0,0 L 12,12 M 12,0 L 0,12"),
            StrokeThickness = 2,
            StrokeLineCap = PenLineCap.Round,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
        };
        closeGlyph.SetAppTheme(Microsoft.Maui.Controls.Shapes.Shape.StrokeProperty,
            new SolidColorBrush(Color.FromArgb("#7A8699")), new SolidColorBrush(Color.FromArgb("#8A97AD")));
        // A 44-point transparent box around the 12-point glyph gives a larger tap target; the
        // Background makes the empty area hit-testable.
        var close = new Grid
        {
            WidthRequest = 44,
            HeightRequest = 44,
            Background = Colors.Transparent,
            Children = { closeGlyph },
        };
        close.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => Close(null)) });

        var header = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            Padding = new Thickness(20, TileSpacing, TileSpacing - 4, TileSpacing - 4),
        };
        header.Add(heading, 0, 0);
        header.Add(close, 1, 0);

        var panel = new Grid { RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) } };
        panel.Add(header, 0, 0);
        _scroll.Content = _sections;
        // Every scroll event pushes back preview building, so previews are not built while the
        // user is moving.
        _scroll.Scrolled += (_, _) => _lastScrollTicks = Environment.TickCount64;
        panel.Add(_scroll, 0, 1);

        // The panel starts at Opacity 0 so that ShowAsync can fade it in.
        _panel = new Border
        {
            Style = Find("CardBorder"),
            Padding = 0,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            Content = panel,
            Opacity = 0,
        };
        Children.Add(_panel);
        // Fit is dispatched rather than run inside the event, and it refits the panel on rotation
        // or window resize.
        SizeChanged += (_, _) => Dispatcher.Dispatch(Fit);
    }

    public static Task<int?> ShowAsync(Grid host, string title, IReadOnlyList<CardPickerItem> items, LiveDataStore? store = null)
    {
        var picker = new CardPickerSheet(host, title, items, store);
        host.Add(picker);
        picker.Fit();
        // The fade is not awaited, so the caller gets the task at once.
        _ = picker._panel.FadeToAsync(1, 140);
        return picker._result.Task;
    }

    private void Fit()
    {
        // Falls back to 800 by 700 while the host has not been measured yet, for example when its
        // Width is still 0 or -1.
        var hostWidth = _host.Width > 0 ? _host.Width : 800;
        var hostHeight = _host.Height > 0 ? _host.Height : 700;
        // Keeps a 12-point margin each side, with the width capped at 1200. For example, a
        // 1000-wide host gives a 976 panel, and a 1400-wide host gives 1200.
        _panel.WidthRequest = Math.Min(1200, hostWidth - 24);
        _panel.HeightRequest = hostHeight * 0.92;
        // The 32 subtracted here matches the 16-point left and right padding of _sections.
        var contentWidth = _panel.WidthRequest - 32;
        // Changes under 8 points, such as 744 to 750, keep the existing gallery and its built
        // previews.
        if (Math.Abs(contentWidth - _laidOutForWidth) < 8) return;
        _laidOutForWidth = contentWidth;
        BuildGallery(contentWidth);
    }

    private void BuildGallery(double width)
    {
        // Stops the timer and drops the queue so that entries pointing at discarded slots are
        // never built.
        _buildTimer?.Stop();
        _toBuild.Clear();
        _sections.Children.Clear();

        // For a width of 944: (944+12)/(210+12) = 4.3, which gives 4 columns, and tileWidth =
        // (944-36)/4 = 227, so scale is about 0.709 and tileHeight about 124.8. Narrow widths
        // still get at least 2 columns.
        var columns = Math.Max(2, (int)((width + TileSpacing) / (TileTargetWidth + TileSpacing)));
        var tileWidth = (width - TileSpacing * (columns - 1)) / columns;
        var scale = tileWidth / NativeColumnWidth;
        var tileHeight = NativeRowHeight * scale;

        // Index is the position in the full _items list, so it survives grouping and is what a tap
        // returns. Groups appear in the order their keys first occur.
        foreach (var group in _items.Select((item, index) => (Item: item, Index: index)).GroupBy(x => x.Item.Group))
        {
            // A divider goes between groups but not above the first one.
            if (_sections.Children.Count > 0)
            {
                var rule = new BoxView { HeightRequest = 1, Margin = new Thickness(0, 26, 0, 0) };
                rule.SetAppThemeColor(BoxView.ColorProperty, Color.FromArgb("#D8DEE9"), Color.FromArgb("#1E2A48"));
                _sections.Children.Add(rule);
            }
            _sections.Children.Add(new Label
            {
                Text = group.Key,
                Style = Find("SectionLabel"),
                FontSize = 13,
                CharacterSpacing = 1.4,
                TextTransform = TextTransform.Uppercase,
                Margin = new Thickness(2, _sections.Children.Count == 0 ? 4 : 16, 0, 10),
            });
            var grid = new Grid { ColumnSpacing = TileSpacing, RowSpacing = TileSpacing };
            for (int c = 0; c < columns; c++) grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            // One bool row per grid row marks which cells are taken, for packing tiles of mixed
            // span.
            var occupied = new List<bool[]>();

            foreach (var (item, index) in group)
            {
                // Items without a preview are always 1x1. Otherwise the span is capped at 2 and at
                // the column count, which keeps Place able to fit it.
                var span = Math.Clamp(item.Preview == null ? 1 : item.Columns, 1, Math.Min(2, columns));
                var rows = Math.Clamp(item.Preview == null ? 1 : item.Rows, 1, 2);
                var (rowIndex, columnIndex) = Place(occupied, columns, span, rows);
                // Adds Auto rows until the grid reaches the bottom row of the placed tile.
                while (grid.RowDefinitions.Count < rowIndex + rows)
                    grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                var tile = Tile(item, index, span, rows, tileWidth, tileHeight, scale);
                grid.Add(tile, columnIndex, rowIndex);
                Grid.SetColumnSpan(tile, span);
                Grid.SetRowSpan(tile, rows);
            }

            _sections.Children.Add(grid);
        }

        StartBuilding();
    }

    /// <summary>
    /// First-fit packing: it scans rows from the top and columns from the left, and claims the
    /// first free span-by-rows rectangle. New rows are added empty, so a span no wider than columns
    /// always fits eventually. For example, with 4 columns, a 2x2 tile takes (0,0) and a following
    /// 1x1 tile takes (0,2).
    /// </summary>
    private static (int Row, int Column) Place(List<bool[]> occupied, int columns, int span, int rows)
    {
        for (var row = 0; ; row++)
        {
            while (occupied.Count < row + rows) occupied.Add(new bool[columns]);
            // The last start column is columns minus span, so the tile never runs past the right
            // edge.
            for (var column = 0; column <= columns - span; column++)
            {
                var fits = true;
                for (var r = row; r < row + rows && fits; r++)
                    for (var c = column; c < column + span && fits; c++)
                        fits = !occupied[r][c];
                if (!fits) continue;
                for (var r = row; r < row + rows; r++)
                    for (var c = column; c < column + span; c++)
                        occupied[r][c] = true;
                return (row, column);
            }
        }
    }

    private View Tile(CardPickerItem item, int index, int span, int rows, double tileWidth, double tileHeight, double scale)
    {
        // The slot covers the gaps it spans. With tileWidth 227, a span of 2 gives 227*2+12 = 466.
        var slotWidth = tileWidth * span + TileSpacing * (span - 1);
        var slotHeight = tileHeight * rows + TileSpacing * (rows - 1);

        // Clipping keeps an oversized preview inside the slot. InputTransparent lets taps fall
        // through to the tile's recognizer.
        var slot = new AbsoluteLayout { HeightRequest = Math.Max(60, slotHeight), IsClippedToBounds = true, InputTransparent = true };
        // The icon fills the slot as a placeholder until OnBuildTick clears the slot and inserts
        // the preview.
        var icon = IconTile(item.Icon);
        slot.Add(icon);
        AbsoluteLayout.SetLayoutBounds(icon, new Rect(0, 0, 1, 1));
        AbsoluteLayout.SetLayoutFlags(icon, AbsoluteLayoutFlags.All);

        // The preview is queued at the full slot size, which the builder's view is later forced
        // to.
        if (item.Preview != null)
            _toBuild.Add((slot, item.Preview, 1, slotWidth, Math.Max(60, slotHeight), 0));

        var nameLabel = new Label
        {
            Text = string.IsNullOrWhiteSpace(item.Detail) ? item.Label : item.Label + " · " + item.Detail,
            FontFamily = "Outfit",
            FontSize = 13,
            MaxLines = 1,
            LineBreakMode = LineBreakMode.TailTruncation,
            HorizontalOptions = LayoutOptions.Center,
        };
        nameLabel.SetAppThemeColor(Label.TextColorProperty, TextLight, TextDark);

        var stack = new Grid { RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto) }, RowSpacing = 6 };
        // Without a background, only the glyph and name capture a tap.
        stack.Background = Colors.Transparent;
        var tile = stack;
        tile.Add(slot, 0, 0);
        tile.Add(nameLabel, 0, 1);
        // The tap first plays a brief shrink and then reports the item's original index.
        tile.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new Command(async () =>
            {
                await tile.ScaleToAsync(0.96, 60);
                Close(index);
            }),
        });
        return tile;
    }

    private static View IconTile(CardIcon icon)
    {
        var tile = new Border { StrokeThickness = 0 };
        tile.StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 14 };
        // The 24-point icon is scaled by 1.6 so that it reads inside the larger tile.
        tile.Content = new Grid { Children = { Icon(icon) }, Scale = 1.6 };
        tile.SetAppThemeColor(VisualElement.BackgroundColorProperty, AccentLight.WithAlpha(0.08f), AccentDark.WithAlpha(0.10f));
        return tile;
    }

    /// <summary>
    /// Drains the preview queue on a timer, one preview per tick, nearest the
    /// visible area first, once scrolling has paused.
    /// </summary>
    private void StartBuilding()
    {
        // One timer is reused across rebuilds. Removing the handler before adding it keeps
        // repeated StartBuilding calls from firing OnBuildTick twice per tick.
        _buildTimer ??= Dispatcher.CreateTimer();
        _buildTimer.Interval = TimeSpan.FromMilliseconds(40);
        _buildTimer.Tick -= OnBuildTick;
        _buildTimer.Tick += OnBuildTick;
        // The clock and count cover one build pass, for the log line written when the queue
        // empties.
        _buildClock.Restart();
        _builtCount = 0;
        _buildTimer.Start();
    }

    private void OnBuildTick(object? sender, EventArgs e)
    {
        if (_toBuild.Count == 0)
        {
            _buildTimer?.Stop();
            return;
        }
        // While scrolling was recent, the tick does nothing and the entry stays queued for a later
        // tick.
        if (Environment.TickCount64 - _lastScrollTicks < ScrollQuiet.TotalMilliseconds) return;

        var index = NearestToView();
        var (slot, build, _, width, height, left) = _toBuild[index];
        // The entry is removed before building, so a builder that throws is dropped for good
        // rather than retried each tick.
        _toBuild.RemoveAt(index);

        View preview;
        try
        {
            preview = build();
        }
        catch
        {
            // A failed build leaves the icon placeholder in the slot.
            return;
        }
        preview.InputTransparent = true;
        // Fixed natural size.
        preview.WidthRequest = width;
        preview.HeightRequest = height;
        preview.HorizontalOptions = LayoutOptions.Start;
        preview.VerticalOptions = LayoutOptions.Start;
        // Cards that implement IInstrumentCard get one Refresh from the store, when a store was
        // given. A Refresh failure is ignored and the preview is still shown.
        if (preview is IInstrumentCard card && _store != null)
        {
            try { card.Refresh(_store); }
            catch { }
        }
        // Clearing removes the icon placeholder before the preview goes in.
        slot.Children.Clear();
        slot.Add(preview);
        AbsoluteLayout.SetLayoutBounds(preview, new Rect(left, 0, width, height));
        _builtCount++;
        // Logs the number of previews built and the elapsed milliseconds once, when the queue
        // drains.
        if (_toBuild.Count == 0)
            PerfLog.Info($"Tilføj kort: {_builtCount} kort bygget på {_buildClock.ElapsedMilliseconds} ms");
    }

    /// <summary>Index of the pending preview nearest the middle of the visible area.</summary>
    private int NearestToView()
    {
        // The vertical centre of the visible window, in the coordinates of the scroll content.
        var viewMid = _scroll.ScrollY + _scroll.Height / 2;
        var nearest = 0;
        var nearestDistance = double.MaxValue;
        for (int i = 0; i < _toBuild.Count; i++)
        {
            var slot = _toBuild[i].Slot;
            var y = 0d;
            Element? e = slot;
            // Adds up the Y offsets from the slot through the tile and the section grid up to
            // _sections, which gives the slot's position within the scrolled content.
            while (e is VisualElement ve && !ReferenceEquals(e, _sections))
            {
                y += ve.Y;
                e = e.Parent;
            }
            var distance = Math.Abs(y + slot.Height / 2 - viewMid);
            if (distance < nearestDistance)
            {
                nearestDistance = distance;
                nearest = i;
            }
        }
        return nearest;
    }

    private void Close(int? picked)
    {
        // The scrim, the close button and any tile can all call Close, and only the first call
        // takes effect.
        if (_result.Task.IsCompleted) return;
        _buildTimer?.Stop();
        // The overlay is removed from the host before the awaiting caller resumes.
        _host.Children.Remove(this);
        _result.TrySetResult(picked);
    }

    private static View Icon(CardIcon icon)
    {
        // The rotation turns the whole 24-point box, so the fill and stroke layers turn together.
        var g = new Grid { WidthRequest = 24, HeightRequest = 24, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center, Rotation = icon.Rotation };
        // Both layers are optional. When both are present, the stroke is drawn above the fill.
        if (icon.Fill is { } fill)
        {
            var p = new Microsoft.Maui.Controls.Shapes.Path { Data = Geometry(fill), Aspect = Stretch.None, WidthRequest = 24, HeightRequest = 24 };
            p.SetAppTheme(Microsoft.Maui.Controls.Shapes.Shape.FillProperty, new SolidColorBrush(AccentLight), new SolidColorBrush(AccentDark));
            g.Children.Add(p);
        }
        if (icon.Stroke is { } stroke)
        {
            var p = new Microsoft.Maui.Controls.Shapes.Path { Data = Geometry(stroke), Aspect = Stretch.None, WidthRequest = 24, HeightRequest = 24, StrokeThickness = 1.9, StrokeLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round };
            p.SetAppTheme(Microsoft.Maui.Controls.Shapes.Shape.StrokeProperty, new SolidColorBrush(AccentLight), new SolidColorBrush(AccentDark));
            g.Children.Add(p);
        }
        return g;
    }

    /// <summary>
    /// Parses path markup such as "M 0,0 L 12,12" using the invariant culture.
    /// </summary>
    private static Microsoft.Maui.Controls.Shapes.Geometry Geometry(string data) =>
        (Microsoft.Maui.Controls.Shapes.Geometry)new PathGeometryConverter().ConvertFromInvariantString(data)!;

    /// <summary>
    /// Returns null when there is no current application, when the key is missing or when the
    /// resource is not a Style.
    /// </summary>
    private static Style? Find(string key)
    {
        return Microsoft.Maui.Controls.Application.Current?.Resources.TryGetValue(key, out var value) == true
            ? value as Style
            : null;
    }
}
