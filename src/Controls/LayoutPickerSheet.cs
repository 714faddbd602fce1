/*
 * Shows a modal overlay inside a host Grid where the user picks one layout from a set of preview
 * tiles, and returns the pick as a task. ShowAsync builds the sheet, adds it to the host, places
 * the tiles with Fit, fades the panel in and returns a task that Close completes. Tapping a tile
 * calls Select, which highlights it and enables the apply button. Apply (once a tile is selected),
 * cancel, the close cross and the dimmed backdrop all go through Close, which removes the overlay
 * and completes the task with the tile index or null. Fit runs again on every size change and
 * switches between one and two tile columns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Seltabex.Display.Core;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using ArgbColor = Microsoft.Maui.Graphics.Color;
using Path = Microsoft.Maui.Controls.Shapes.Path;
using Rect = Microsoft.Maui.Graphics.Rect;

namespace Seltabex.Display.Controls;

/// Visual chooser for the dashboard card layout: one tile per layout with a
/// miniature card grid preview.
public sealed class LayoutPickerSheet : Grid
{
    private readonly Grid _host;
    private readonly Border _panel;
    private readonly Grid _tiles;
    private readonly Border _applyButton;
    /// <summary>
    /// Completed exactly once by Close. Its task is what ShowAsync hands back: a tile index on
    /// apply, or null on any dismissal.
    /// </summary>
    private readonly TaskCompletionSource<int?> _result = new();
    private readonly List<Border> _tileBorders = new();
    /// <summary>
    /// Stays null until a tile is tapped. The apply handler does nothing while it is null.
    /// </summary>
    private int? _selected;

    private LayoutPickerSheet(Grid host, string title, string note, string applyText, string cancelText,
        IReadOnlyList<LayoutPreviewItem> items)
    {
        _host = host;
        // The high ZIndex and the oversized row and column spans let the overlay sit above and
        // across every cell the host grid defines.
        ZIndex = 1000;
        Grid.SetRowSpan(this, 99);
        Grid.SetColumnSpan(this, 99);

        // The semi-transparent backdrop dismisses with null when tapped, just like cancel.
        var dim = new BoxView { Color = Colors.Black, Opacity = 0.5 };
        dim.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => Close(null)) });
        Children.Add(dim);

        var titleLabel = new Label { Text = title, FontFamily = "Outfit", FontSize = 20, FontAttributes = FontAttributes.Bold, VerticalOptions = LayoutOptions.Center };
        titleLabel.SetAppThemeColor(Label.TextColorProperty, TextLight, TextDark);
        var closeX = new Path { Data = Geometry("M 0,0 L 12,12 M 12,0 L 0,12"), StrokeThickness = 2, StrokeLineCap = PenLineCap.Round, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center };
        closeX.SetAppTheme(Shape.StrokeProperty, new SolidColorBrush(ArgbColor.FromArgb("#7A8699")), new SolidColorBrush(ArgbColor.FromArgb("#8A97AD")));
        var close = new Grid { WidthRequest = 44, HeightRequest = 44, Children = { closeX } };
        close.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => Close(null)) });

        var header = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }, Padding = new Thickness(22, 14, 8, 6) };
        header.Add(titleLabel, 0);
        header.Add(close, 1);

        _tiles = new Grid { ColumnSpacing = 14, RowSpacing = 14, Padding = new Thickness(18, 6, 18, 12) };
        // Tiles are only built here. Fit places them into rows and columns. Each tile's position
        // in the list becomes the index returned on apply.
        for (var i = 0; i < items.Count; i++)
        {
            _tileBorders.Add(Tile(items[i], i));
        }

        var noteLabel = new Label { Text = note, Style = Find("CaptionLabel"), FontSize = 12, VerticalOptions = LayoutOptions.Center, LineBreakMode = LineBreakMode.WordWrap };
        var cancel = Button(cancelText, primary: false);
        cancel.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => Close(null)) });
        _applyButton = Button(applyText, primary: true);
        // The apply button is only faded to look disabled and still receives taps. Its handler
        // relies on _selected, and Select raises the opacity to 1.
        _applyButton.Opacity = 0.4;
        _applyButton.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => { if (_selected is { } i) Close(i); }) });
        var footer = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto) }, ColumnSpacing = 10, Padding = new Thickness(22, 10, 18, 16) };
        footer.Add(noteLabel, 0); footer.Add(cancel, 1); footer.Add(_applyButton, 2);

        var panelContent = new Grid { RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star), new RowDefinition(GridLength.Auto) } };
        panelContent.Add(header, 0, 0);
        panelContent.Add(new ScrollView { Content = _tiles }, 0, 1);
        panelContent.Add(footer, 0, 2);
        // The panel starts fully transparent so that ShowAsync can fade it in.
        _panel = new Border
        {
            Style = Find("InstrumentCardBorder"),
            Padding = 0, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center,
            Content = panelContent, Opacity = 0
        };
        Children.Add(_panel);

        // Fit reads the host's size, so the layout is recomputed whenever the sheet is resized.
        SizeChanged += (_, _) => Fit();
    }

    public static Task<int?> ShowAsync(Grid host, string title, string note, string applyText, string cancelText, IReadOnlyList<LayoutPreviewItem> items)
    {
        var sheet = new LayoutPickerSheet(host, title, note, applyText, cancelText, items);
        host.Children.Add(sheet);
        // Fit is called immediately because no SizeChanged may have fired yet. It falls back to
        // default dimensions when the host has not been measured.
        sheet.Fit();
        // The fade is started but not awaited, so the caller gets the result task at once.
        _ = sheet._panel.FadeToAsync(1, 160);
        return sheet._result.Task;
    }

    private void Fit()
    {
        // A host that has not been laid out reports a non-positive size. In that case 900×700 is
        // assumed.
        var width = _host.Width > 0 ? _host.Width : 900;
        var height = _host.Height > 0 ? _host.Height : 700;
        // The panel is 32 narrower than the host, capped at 1000. A 1200-wide host gives 1000 and
        // two columns. A 900-wide host gives 868 and two columns. A 600-wide host gives 568 and
        // one column.
        _panel.WidthRequest = Math.Min(1000, width - 32);
        _panel.MaximumHeightRequest = height * 0.9;
        var columns = _panel.WidthRequest >= 640 ? 2 : 1;
        // Rebuilding happens only when the column count changes, or on the first call when no
        // tiles have been placed yet.
        if (_tiles.ColumnDefinitions.Count != columns || _tiles.Children.Count != _tileBorders.Count)
        {
            _tiles.Children.Clear();
            _tiles.ColumnDefinitions.Clear();
            _tiles.RowDefinitions.Clear();
            for (var c = 0; c < columns; c++) _tiles.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            // Rows are the tile count divided by columns, rounded up. For example, 5 tiles in 2
            // columns give (5+1)/2 = 3 rows.
            for (var r = 0; r < (_tileBorders.Count + columns - 1) / columns; r++) _tiles.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            // Tiles fill row by row. In 2 columns, tile 3 lands in column 1, row 1.
            for (var i = 0; i < _tileBorders.Count; i++) _tiles.Add(_tileBorders[i], i % columns, i / columns);
        }
    }

    private void Close(int? picked)
    {
        // A second dismissal, such as a backdrop tap after cancel, is ignored once the result is
        // set.
        if (_result.Task.IsCompleted) return;
        // The overlay is removed before the result is set, so code resuming from the awaited task
        // already sees the host without it.
        _host.Children.Remove(this);
        _result.TrySetResult(picked);
    }

    private void Select(int index)
    {
        // Selecting only marks the choice. The sheet stays open until apply is tapped.
        _selected = index;
        for (var i = 0; i < _tileBorders.Count; i++)
        {
            var on = i == index;
            // The chosen tile gets a 2-wide accent stroke. Every other tile is reset to the 1-wide
            // neutral stroke that Tile set originally.
            _tileBorders[i].StrokeThickness = on ? 2 : 1;
            // Explicit writes so a previously-accent selection reverts correctly
            if (on) _tileBorders[i].SetAppThemeColor(Border.StrokeProperty, AccentLight, AccentDark);
            else _tileBorders[i].SetAppThemeColor(Border.StrokeProperty, ArgbColor.FromArgb("#E1E6F0"), ArgbColor.FromArgb("#223061"));
        }
        _applyButton.Opacity = 1;
    }

    private Border Tile(LayoutPreviewItem item, int index)
    {
        var name = new Label { Text = item.Name, FontFamily = "Outfit", FontSize = 17, FontAttributes = FontAttributes.Bold };
        name.SetAppThemeColor(Label.TextColorProperty, TextLight, TextDark);
        // The count includes every box, even those the preview leaves out because they start below
        // its eighth row.
        var count = new Label { Text = Strings.Format("Layouts_CardCount", item.Boxes.Count), FontFamily = "Outfit", FontSize = 12, VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.End };
        count.SetAppThemeColor(Label.TextColorProperty, AccentLight, AccentDark);
        var titleRow = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) } };
        titleRow.Add(name, 0); titleRow.Add(count, 1);
        var description = new Label { Text = item.Description, Style = Find("CaptionLabel"), FontSize = 12, LineBreakMode = LineBreakMode.WordWrap };

        var inner = new VerticalStackLayout { Spacing = 6, Padding = new Thickness(14, 12), Children = { titleRow, description, Preview(item) } };
        var frame = new Border { StrokeThickness = 1, Padding = 0, Content = inner };
        frame.StrokeShape = new RoundRectangle { CornerRadius = 12 };
        frame.SetAppThemeColor(Border.StrokeProperty, ArgbColor.FromArgb("#E1E6F0"), ArgbColor.FromArgb("#223061"));
        frame.SetAppThemeColor(VisualElement.BackgroundColorProperty, ArgbColor.FromArgb("#F7F9FC"), ArgbColor.FromArgb("#0A1022"));
        // The index is captured per tile and reaches Close through Select and apply.
        frame.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => Select(index)) });
        return frame;
    }

    /// Miniature placement map: one cell per grid slot, item boxes spanning
    /// their size, showing each box's icon + label where there is room.
    private static View Preview(LayoutPreviewItem item)
    {
        var grid = new Grid { ColumnSpacing = 3, RowSpacing = 3, Margin = new Thickness(0, 6, 0, 0) };
        for (var c = 0; c < item.Columns; c++) grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        // Cells roughly square so the map reads like the dashboard grid
        var rows = Math.Min(item.Rows, 8);
        // Layouts with 6 or more columns get shorter 22-unit rows, since their cells are narrower.
        // Other layouts get 30-unit rows.
        var row = item.Columns >= 6 ? 22 : 30;
        for (var r = 0; r < rows; r++) grid.RowDefinitions.Add(new RowDefinition(row));

        foreach (var box in item.Boxes.Where(b => b.Row < rows))
        {
            // Boxes spanning more than one cell in either direction get a 16-unit icon.
            // Single-cell boxes get a 12-unit icon.
            var icon = Icon(box.Icon, box.Height > 1 || box.Width > 1 ? 16 : 12);
            // Labels are hidden on single-column boxes when the layout has more than 4 columns,
            // leaving just the icon.
            var label = new Label { Text = box.Label, FontFamily = "Outfit", FontSize = 9, MaxLines = 1, LineBreakMode = LineBreakMode.TailTruncation, HorizontalTextAlignment = TextAlignment.Center, IsVisible = box.Width > 1 || item.Columns <= 4 };
            label.SetAppThemeColor(Label.TextColorProperty, ArgbColor.FromArgb("#5A6480"), ArgbColor.FromArgb("#8A9AB8"));
            var content = new VerticalStackLayout { Spacing = 1, VerticalOptions = LayoutOptions.Center, Children = { icon, label } };
            var tile = new Border { StrokeThickness = 1, Padding = new Thickness(3, 2) };
            tile.StrokeShape = new RoundRectangle { CornerRadius = 5 };
            tile.Content = content;
            tile.SetAppThemeColor(Border.StrokeProperty, ArgbColor.FromArgb("#DCE1EC"), ArgbColor.FromArgb("#223061"));
            tile.SetAppThemeColor(VisualElement.BackgroundColorProperty, Colors.White, ArgbColor.FromArgb("#111A36"));
            grid.Add(tile, box.Column, box.Row);
            // A box with zero or negative width still spans one column.
            Grid.SetColumnSpan(tile, Math.Max(1, box.Width));
            // The row span stops at the last visible row. For example, with 8 rows, a box at row 6
            // with height 4 spans min(4, 8−6) = 2 rows.
            Grid.SetRowSpan(tile, Math.Max(1, Math.Min(box.Height, rows - box.Row)));
        }
        return grid;
    }

    private static Border Button(string text, bool primary)
    {
        var label = new Label { Text = text, FontFamily = "Outfit", FontSize = 14, FontAttributes = FontAttributes.Bold, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center };
        // A Border stands in as the button. Callers attach their own tap recognizers.
        var button = new Border { Padding = new Thickness(20, 0), HeightRequest = 44, StrokeThickness = 1, StrokeShape = new RoundRectangle { CornerRadius = 10 }, Content = label };
        if (primary)
        {
            // Primary text is fixed dark in both themes so it reads against the accent fill.
            label.TextColor = ArgbColor.FromArgb("#0F1A2E");
            button.SetAppThemeColor(VisualElement.BackgroundColorProperty, AccentLight, AccentDark);
            button.SetAppThemeColor(Border.StrokeProperty, AccentLight, AccentDark);
        }
        else
        {
            label.SetAppThemeColor(Label.TextColorProperty, TextLight, TextDark);
            button.BackgroundColor = Colors.Transparent;
            button.SetAppThemeColor(Border.StrokeProperty, ArgbColor.FromArgb("#DFDFDF"), ArgbColor.FromArgb("#2A2F3A"));
        }
        return button;
    }

    /// Paths are authored in a 24x24 viewBox.
    private static View Icon(CardIcon icon, double size)
    {
        var scale = size / 24.0;
        // Scale shrinks the 24×24 canvas visually but not its layout size. The negative margin
        // removes the difference. At size 12, scale is 0.5 and the margin is −6 on each side, so
        // the canvas takes 24−12 = 12 units.
        var canvas = new Grid { WidthRequest = 24, HeightRequest = 24, Scale = scale, Margin = new Thickness(-12 * (1 - scale)), HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center, Rotation = icon.Rotation };
        // Fill and stroke are both optional. When both are present they are stacked, with the fill
        // beneath the stroke.
        if (icon.Fill is { } fill)
        {
            var path = new Path { Data = Geometry(fill), Aspect = Stretch.None, WidthRequest = 24, HeightRequest = 24 };
            path.SetAppTheme(Shape.FillProperty, new SolidColorBrush(BlueLight), new SolidColorBrush(BlueDark));
            canvas.Children.Add(path);
        }
        if (icon.Stroke is { } stroke)
        {
            var path = new Path { Data = Geometry(stroke), Aspect = Stretch.None, WidthRequest = 24, HeightRequest = 24, StrokeThickness = 1.9, StrokeLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round };
            path.SetAppTheme(Shape.StrokeProperty, new SolidColorBrush(BlueLight), new SolidColorBrush(BlueDark));
            canvas.Children.Add(path);
        }
        return canvas;
    }

    /// <summary>
    /// Parses path markup text into a Geometry, using invariant culture for numbers.
    /// </summary>
    private static Geometry Geometry(string data) => (Geometry)new PathGeometryConverter().ConvertFromInvariantString(data)!;

    /// <summary>
    /// Returns null when there is no running application, the key is missing, or the resource is
    /// not a Style. A null Style leaves the control's default look in place.
    /// </summary>
    private static Style? Find(string key) => Application.Current?.Resources.TryGetValue(key, out var value) == true ? value as Style : null;

    /// <summary>
    /// Each colour has a light-theme and a dark-theme value, which are passed as pairs to
    /// SetAppThemeColor and SetAppTheme.
    /// </summary>
    private static readonly ArgbColor AccentDark = ArgbColor.FromArgb("#C8A96E");
    private static readonly ArgbColor AccentLight = ArgbColor.FromArgb("#D97706");
    private static readonly ArgbColor BlueDark = ArgbColor.FromArgb("#7EB8D4");
    private static readonly ArgbColor BlueLight = ArgbColor.FromArgb("#2E7EA8");
    private static readonly ArgbColor TextDark = ArgbColor.FromArgb("#E8EDF5");
    private static readonly ArgbColor TextLight = ArgbColor.FromArgb("#0F1A2E");
}
