/*
 * A card that takes its figures from a live data store and shows them either as a hero reading
 * beside captioned value rows or as a grid of coloured status pills. Refresh asks the subclass's
 * Build for content and swaps between the body and a "no data" panel. It rebuilds the body's views
 * only when a layout key made from the content's shape and the measured space changes; otherwise
 * it rewrites text and colours on the existing labels. Size changes recompute how many rows and
 * columns fit, clear that key and queue one deferred Refresh with the last store seen.
 */
using Microsoft.Maui.Graphics;

namespace Seltabex.Display.Controls;

/// <summary>Bus-connected instrument card: a header with title and badge, and a body that shows a hero figure, an optional visual and captioned data rows, or status pills.</summary>
public abstract class BusDataInstrumentCard : ContentView, IInstrumentCard
{
    /// <summary>
    /// Upper bound on rows per column, and the fit used before the body has a measured height.
    /// </summary>
    private const int MaxRowsPerColumn = 5;
    /// <summary>
    /// Fallback row height used until the first value label has been measured.
    /// </summary>
    private const double RowHeight = 22;
    /// <summary>
    /// Card width from which a hero card may also use two row columns.
    /// </summary>
    private const double TwoColumnsWithHeroWidth = 520;
    private const double PillHeight = 30;
    /// <summary>
    /// A pill column is added for every full 150 units of body width.
    /// </summary>
    private const double PillMinWidth = 150;

    /// <summary>
    /// Theme pairs: value colours serve neutral text, accent colours serve the hero figure.
    /// </summary>
    private static readonly Color ValueDark = Color.FromArgb("#E8EDF5");
    private static readonly Color ValueLight = Color.FromArgb("#0F1A2E");
    private static readonly Color AccentDark = Color.FromArgb("#7EB8D4");
    private static readonly Color AccentLight = Color.FromArgb("#2E7EA8");

    private readonly bool _wide;
    private readonly Label _badgeLabel;
    private readonly Border _badge;
    private readonly Grid _body;
    private readonly VerticalStackLayout _empty;
    private readonly Label _heroCaption = new() { FontSize = 11 };
    private readonly Label _heroValue = new() { FontFamily = "DMMonoLight", FontSize = 34, LineHeight = 1, MaxLines = 1, LineBreakMode = LineBreakMode.NoWrap };
    private readonly Label _heroUnit = new() { FontSize = 13, VerticalOptions = LayoutOptions.End };
    private readonly Label _heroSub = new() { FontSize = 12, MaxLines = 1, LineBreakMode = LineBreakMode.TailTruncation };
    private readonly VerticalStackLayout _hero;
    private readonly List<(Label caption, Label value)> _rows = new();
    /// <summary>
    /// Describes the structure the body was last built for; null forces the next Refresh to rebuild
    /// it.
    /// </summary>
    private string? _layoutKey;
    private readonly GraphicsView? _visualView;
    /// <summary>
    /// Kept so that a size change can refresh the card without a new store being supplied.
    /// </summary>
    private Services.LiveDataStore? _lastStore;
    /// <summary>Rows that fit in the body's current height.</summary>
    private int _fitRows = MaxRowsPerColumn;
    /// <summary>
    /// Whether the card was last measured at least TwoColumnsWithHeroWidth wide; read by
    /// MaxColumns.
    /// </summary>
    private bool _twoColumnsWithHero;
    /// <summary>
    /// Set while a deferred refresh is pending, so a burst of size changes queues only one.
    /// </summary>
    private bool _relayoutQueued;
    /// <summary>
    /// Pill views in placement order; index i matches row i of the content.
    /// </summary>
    private readonly List<(Border plate, BoxView dot, Label label)> _pills = new();

    /// <summary>Decodes the card's content from the live data store; null when there is nothing to show.</summary>
    protected abstract BusCardContent? Build(Services.LiveDataStore store);

    protected BusDataInstrumentCard(string titleKey, bool wide = true)
    {
        _wide = wide;

        // Find returns null when no style is found, leaving the label's defaults; the explicit
        // font size takes precedence over any size the style sets.
        _heroCaption.Style = Find("CaptionLabel");
        _heroCaption.FontSize = 11;
        _heroValue.SetAppThemeColor(Label.TextColorProperty, AccentLight, AccentDark);
        _heroUnit.Style = Find("UnitLabel");
        _heroUnit.FontSize = 13;
        _heroSub.Style = Find("CaptionLabel");
        _heroSub.FontSize = 12;
        _hero = new VerticalStackLayout
        {
            Spacing = 2,
            VerticalOptions = LayoutOptions.Center,
            Children =
            {
                _heroCaption,
                new HorizontalStackLayout { Spacing = 3, Children = { _heroValue, _heroUnit } },
                _heroSub,
            }
        };

        _badgeLabel = new Label
        {
            Style = Find("BadgeLabel"),
            MaxLines = 1, LineBreakMode = LineBreakMode.TailTruncation
        };
        _badge = new Border
        {
            Style = Find("BadgeBorder"),
            HorizontalOptions = LayoutOptions.End,
            IsVisible = false,
            Content = _badgeLabel
        };

        var title = new Label
        {
            Style = Find("SectionLabel"),
            VerticalOptions = LayoutOptions.Center
        };
        title.Text = Core.Strings.Get(titleKey);
        var header = new Grid { ColumnDefinitions = Columns("Auto,*"), ColumnSpacing = 10 };
        header.Add(title, 0, 0);
        header.Add(_badge, 1, 0);

        // The body and the empty panel share the second root row; Refresh keeps exactly one of
        // them visible, so the empty panel shows until the first Refresh with data.
        _body = new Grid { IsVisible = false };
        _body.SizeChanged += OnBodySizeChanged;

        // The subclass's drawable is read once here; without one no visual lane is ever added.
        var visual = Visual;
        if (visual != null)
        {
            _visualView = new GraphicsView
            {
                Drawable = visual, InputTransparent = true, WidthRequest = 120,
                VerticalOptions = LayoutOptions.Fill
            };
        }

        var noData = new Label
        {
            Text = Core.Strings.Get("BusCard_NoData"),
            FontFamily = "Outfit", FontSize = 16, FontAttributes = FontAttributes.Bold
        };
        noData.SetAppThemeColor(Label.TextColorProperty, ValueLight, ValueDark);
        var hint = new Label { Text = Core.Strings.Get("BusCard_NoDataHint") };
        hint.Style = Find("CaptionLabel");
        hint.FontSize = 12;
        hint.LineBreakMode = LineBreakMode.WordWrap;
        _empty = new VerticalStackLayout
        {
            Spacing = 4,
            VerticalOptions = LayoutOptions.Center,
            Children = { noData, hint }
        };

        var root = new Grid { RowDefinitions = Rows("Auto,*"), RowSpacing = 8 };
        root.Add(header, 0, 0);
        root.Add(_body, 0, 1);
        root.Add(_empty, 0, 1);

        Content = new Border
        {
            Style = Find("InstrumentCardBorder"),
            Content = root
        };
    }

    /// <summary>Optional graphic shown beside the data rows.</summary>
    protected virtual IDrawable? Visual => null;

    /// <summary>Width of the visual relative to the body's height.</summary>
    protected virtual double VisualAspect => 1;

    public CompactReading? Compact { get; private set; }

    /// <summary>
    /// Uses the taller of the first row's two labels plus 2 for the column grid's row spacing, e.g.
    /// 22 tall labels give 24; before any row is measured it falls back to 22.
    /// </summary>
    private double MeasuredRowHeight => _rows.Count > 0 && _rows[0].value.Height > 0
        ? Math.Max(_rows[0].value.Height, _rows[0].caption.Height) + 2 : RowHeight;

    private void OnBodySizeChanged(object? sender, EventArgs e)
    {
        if (_visualView != null && _body.Height > 0)
        {
            // Width follows the body height times VisualAspect, kept between 60 and 40% of the
            // card width: a 100-high body with aspect 1 on a 400-wide card gives 100, limited to
            // 160 at most.
            double width = Math.Clamp(_body.Height * VisualAspect, 60, Math.Max(60, Width * 0.4));
            // Changes under one unit are ignored, so small measuring jitter does not cause another
            // layout pass.
            if (Math.Abs(_visualView.WidthRequest - width) > 1)
                _visualView.WidthRequest = width;
        }

        // The 2 added covers the spacing the last row does not need: a 118-high body with 24-unit
        // rows gives (118 + 2) / 24 = 5 rows. At least one row is always allowed.
        int fitRows = _body.Height > 0 ? Math.Max(1, (int)((_body.Height + 2) / MeasuredRowHeight)) : MaxRowsPerColumn;
        bool twoColumnsWithHero = Width >= TwoColumnsWithHeroWidth;
        // Nothing that affects the layout changed, so the current body is kept.
        if (fitRows == _fitRows && twoColumnsWithHero == _twoColumnsWithHero)
            return;

        _fitRows = fitRows;
        _twoColumnsWithHero = twoColumnsWithHero;
        // Clearing the key makes the next Refresh rebuild even if the content's shape is the same.
        _layoutKey = null;
        if (_relayoutQueued)
            return;

        _relayoutQueued = true;
        // The refresh runs later on the dispatcher rather than inside this size event, and uses
        // whichever store was stored last by then.
        Dispatcher.Dispatch(() =>
        {
            _relayoutQueued = false;
            var store = _lastStore;
            if (store != null)
                Refresh(store);
        });
    }

    /// <summary>
    /// Builds content from the store and shows it, reusing the body's views when the layout key is
    /// unchanged.
    /// </summary>
    public void Refresh(Services.LiveDataStore store)
    {
        _lastStore = store;
        BusCardContent? content;
        try
        {
            content = Build(store);
        }
        catch
        {
            content = null;
        }

        // Content counts only with a hero or at least one row, so pill content with no rows also
        // shows the empty panel.
        bool hasData = content != null && (content.Hero != null || content.Rows.Count > 0);
        _body.IsVisible = hasData;
        _empty.IsVisible = !hasData;
        // The null-forgiving access is reached only when hasData is true, which already implies
        // content is not null.
        _badge.IsVisible = hasData && !string.IsNullOrWhiteSpace(content!.Badge);
        if (!hasData)
        {
            Compact = null;
            return;
        }

        _badgeLabel.Text = content!.Badge;
        _visualView?.Invalidate();

        // Pill mode has its own layout key format, so switching to or from it always forces a
        // rebuild.
        if (content.Pills)
        {
            ShowPills(content.Rows);
            Compact = null;
            return;
        }

        bool hasHero = content.Hero != null;
        // Rows beyond what fits are dropped: a wide card with no hero and 5 fitting rows shows at
        // most 10.
        int capacity = _fitRows * MaxColumns(hasHero);
        List<BusCardRow> rows = content.Rows.Take(capacity).ToList();
        // The column count is not in the key; a change in it comes from _fitRows or
        // _twoColumnsWithHero, and OnBodySizeChanged clears the key whenever those change.
        string layoutKey = $"{hasHero}:{rows.Count}:{_fitRows}";
        if (layoutKey != _layoutKey)
        {
            Layout(hasHero, rows.Count);
            _layoutKey = layoutKey;
        }

        var hero = content.Hero;
        if (hero != null)
        {
            _heroCaption.Text = hero.Caption;
            _heroValue.Text = hero.Value;
            _heroValue.FontSize = hero.FontSize;
            _heroUnit.Text = hero.Unit;
            _heroUnit.IsVisible = !string.IsNullOrEmpty(hero.Unit);
            _heroSub.Text = hero.Sub;
            _heroSub.IsVisible = !string.IsNullOrEmpty(hero.Sub);
            // Only hero cards expose a compact reading; cards without a hero, and pill cards, set
            // it to null.
            Compact = new CompactReading(hero.Caption, hero.Value, hero.Unit, null);
        }
        else
        {
            Compact = null;
        }

        // After Layout, _rows holds exactly rows.Count label pairs in reading order, column by
        // column, so index i matches row i.
        for (int i = 0; i < rows.Count; i++)
        {
            var (caption, value) = _rows[i];
            caption.Text = rows[i].Caption;
            value.Text = rows[i].Value;
            // Colour is reapplied every time because the same value labels are reused for whatever
            // row lands in that slot.
            Colour(value, rows[i].Accent);
        }
    }

    /// <summary>Rebuilds the body: hero, visual, then the data rows split into columns.</summary>
    private void Layout(bool hasHero, int rowCount)
    {
        _body.Children.Clear();
        _body.ColumnDefinitions.Clear();
        _body.RowDefinitions.Clear();
        _rows.Clear();

        // Uses as many columns as the rows need at _fitRows per column, capped by MaxColumns, then
        // spreads rows evenly: 7 rows with 5 fitting and 2 allowed give 2 columns of 4 and 3.
        int cols = Math.Min(MaxColumns(hasHero), Math.Max(1, (int)Math.Ceiling((double)rowCount / _fitRows)));
        int rowsPerCol = rowCount == 0 ? 0 : (int)Math.Ceiling((double)rowCount / cols);
        // With no rows, only the hero and visual lanes are created.
        if (rowCount == 0)
            cols = 0;

        _body.ColumnSpacing = 18;
        _body.RowSpacing = 0;
        _body.VerticalOptions = LayoutOptions.Fill;
        // Pill views are discarded along with the body's children, so their list must not outlive
        // them.
        _pills.Clear();

        // Lanes are filled left to right: hero, then visual, then the row columns, which share the
        // remaining width equally.
        int lane = 0;
        if (hasHero)
        {
            _body.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            _body.Add(_hero, lane++, 0);
        }
        if (_visualView != null)
        {
            _body.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            _body.Add(_visualView, lane++, 0);
        }
        for (int c = 0; c < cols; c++)
            _body.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));

        for (int c = 0; c < cols; c++)
        {
            var col = new Grid
            {
                ColumnDefinitions = Columns("Auto,*"), ColumnSpacing = 10, RowSpacing = 2,
                VerticalOptions = LayoutOptions.Center
            };
            // The second condition stops the last column short when the rows do not divide evenly.
            for (int r = 0; r < rowsPerCol && c * rowsPerCol + r < rowCount; r++)
            {
                col.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                var caption = new Label
                {
                    Style = Find("CaptionLabel"),
                    FontSize = 11,
                    VerticalOptions = LayoutOptions.Center,
                    MaxLines = 1, LineBreakMode = LineBreakMode.TailTruncation
                };
                var value = new Label
                {
                    FontFamily = "DMMonoLight",
                    FontSize = 15,
                    HorizontalTextAlignment = TextAlignment.End,
                    MaxLines = 1, LineBreakMode = LineBreakMode.TailTruncation
                };
                col.Add(caption, 0, r);
                col.Add(value, 1, r);
                _rows.Add((caption, value));
            }
            _body.Add(col, lane + c, 0);
        }

        if (_rows.Count > 0)
        {
            // Watching the new first value label lets the fit be recomputed once its real height
            // replaces the 22-unit fallback.
            _rows[0].value.SizeChanged += OnBodySizeChanged;
        }
    }

    /// <summary>Draws the rows as status pills: a coloured dot and a caption in a rounded capsule, packed as many across as fit.</summary>
    private void ShowPills(IReadOnlyList<BusCardRow> rows)
    {
        // Before the body is measured, assumes 300 units wide (2 columns) and 3 rows.
        double avail = _body.Width > 0 ? _body.Width : 300;
        int cols = Math.Max(1, (int)(avail / PillMinWidth));
        // Each pill row takes 30 plus 6 spacing; the 6 added covers the last row's missing
        // spacing, so a 66-high body fits (66 + 6) / 36 = 2 rows.
        int maxRows = _body.Height > 0 ? Math.Max(1, (int)((_body.Height + 6) / 36)) : 3;

        // Pills beyond the grid's capacity are not shown: 3 columns by 2 rows show at most 6.
        int n = Math.Min(rows.Count, cols * maxRows);
        string layoutKey = $"pills:{n}:{cols}";
        if (layoutKey != _layoutKey)
        {
            // Clearing _rows as well makes the next row layout rebuild, since its key format also
            // differs.
            _layoutKey = layoutKey;
            _body.Children.Clear();
            _body.ColumnDefinitions.Clear();
            _body.RowDefinitions.Clear();
            _rows.Clear();
            _pills.Clear();
            _body.ColumnSpacing = 6;
            _body.RowSpacing = 6;
            _body.VerticalOptions = LayoutOptions.Center;
            for (int c = 0; c < cols; c++)
                _body.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            // Ceiling division: 5 pills in 3 columns need 2 rows, filled row by row through i %
            // cols and i / cols.
            int prows = (n + cols - 1) / cols;
            for (int r = 0; r < prows; r++)
                _body.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            for (int i = 0; i < n; i++)
            {
                var dot = new BoxView
                {
                    WidthRequest = 8, HeightRequest = 8,
                    CornerRadius = 4,
                    VerticalOptions = LayoutOptions.Center
                };
                var label = new Label
                {
                    FontSize = 12,
                    MaxLines = 1, LineBreakMode = LineBreakMode.TailTruncation,
                    VerticalOptions = LayoutOptions.Center
                };
                label.SetAppThemeColor(Label.TextColorProperty, ValueLight, ValueDark);

                var content = new HorizontalStackLayout { Spacing = 7 };
                content.Add(dot);
                content.Add(label);
                var plate = new Border
                {
                    HeightRequest = PillHeight,
                    Padding = new Thickness(10, 0),
                    StrokeThickness = 1,
                    StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 15 },
                    Content = content,
                };
                _body.Add(plate, i % cols, i / cols);
                _pills.Add((plate, dot, label));
            }
        }

        // The theme is read once per refresh; dot, stroke and fill colours are fixed values, so
        // they follow a theme change at the next Refresh, while the label text colour is
        // theme-bound.
        bool dark = Application.Current?.RequestedTheme == AppTheme.Dark;

        for (int i = 0; i < n; i++)
        {
            var (plate, dot, label) = _pills[i];
            label.Text = rows[i].Caption;

            Color accent;
            bool isStrong;
            switch (rows[i].Accent)
            {
                case BusCardAccent.Good:    accent = Color.FromArgb(dark ? "#5CC48A" : "#1F8A4C"); isStrong = true; break;
                case BusCardAccent.Error:   accent = Color.FromArgb(dark ? "#F06A5F" : "#B3140F"); isStrong = true; break;
                case BusCardAccent.Warning: accent = Color.FromArgb(dark ? "#E3A33B" : "#B45309"); isStrong = true; break;
                // Any other accent, including Muted, gives a neutral grey pill with no fill and a
                // dimmed label.
                default:                    accent = Color.FromArgb(dark ? "#3A4460" : "#C3CAD8"); isStrong = false; break;
            }

            dot.Color = accent;
            // Strong pills get a 70% alpha outline in the accent colour and a faint fill of it;
            // neutral ones get a plain border.
            plate.Stroke = isStrong ? accent.WithAlpha(0.7f) : Color.FromArgb(dark ? "#2A3350" : "#D8DCE6");
            plate.BackgroundColor = isStrong ? accent.WithAlpha(dark ? 0.12f : 0.1f) : Colors.Transparent;
            label.Opacity = isStrong ? 1.0 : 0.7;
        }
    }

    /// <summary>Columns the data rows may use: wide cards get two, or one beside a hero unless the card is wide enough.</summary>
    private int MaxColumns(bool hasHero)
    {
        // Narrow cards always use a single column; wide ones use two unless a hero shares the
        // space on a card narrower than 520.
        if (_wide)
        {
            if (!hasHero) return 2;
            return _twoColumnsWithHero ? 2 : 1;
        }
        return 1;
    }

    /// <summary>Applies an accent to a value label's colour for both themes.</summary>
    private static void Colour(Label label, BusCardAccent accent)
    {
        switch (accent)
        {
            case BusCardAccent.Good:
                label.SetAppThemeColor(Label.TextColorProperty, Color.FromArgb("#1F8A4C"), Color.FromArgb("#5CC48A"));
                break;
            case BusCardAccent.Warning:
                label.SetAppThemeColor(Label.TextColorProperty, Color.FromArgb("#B45309"), Color.FromArgb("#E3A33B"));
                break;
            case BusCardAccent.Error:
                label.SetAppThemeColor(Label.TextColorProperty, Color.FromArgb("#B3140F"), Color.FromArgb("#F06A5F"));
                break;
            case BusCardAccent.Muted:
                // Muted uses the same grey in both themes.
                label.SetAppThemeColor(Label.TextColorProperty, Color.FromArgb("#7A8699"), Color.FromArgb("#7A8699"));
                break;
            default:
                // Normal and any other accent fall back to the card's ordinary value colours.
                label.SetAppThemeColor(Label.TextColorProperty, ValueLight, ValueDark);
                break;
        }
    }


    /// <summary>
    /// Looks up an application resource by key; yields null when there is no application, the key
    /// is missing or the resource is not a Style.
    /// </summary>
    private static Style? Find(string key) =>
        Application.Current?.Resources.TryGetValue(key, out var v) == true ? v as Style : null;

    /// <summary>
    /// Parses a definition string such as "Auto,*" with MAUI's own type converter, the same form a
    /// XAML attribute would use.
    /// </summary>
    private static ColumnDefinitionCollection Columns(string spec) =>
        (ColumnDefinitionCollection)new ColumnDefinitionCollectionTypeConverter().ConvertFromInvariantString(spec)!;
    private static RowDefinitionCollection Rows(string spec) =>
        (RowDefinitionCollection)new RowDefinitionCollectionTypeConverter().ConvertFromInvariantString(spec)!;
}
