using Microsoft.Maui.Controls.Shapes;

namespace Seltabex.Display.Controls;

/// <summary>One selectable value. <c>Code</c> is the large label on the cell itself;
/// <c>Name</c> is shown small beneath it.</summary>
public sealed record ChoiceOption(string Code, string Name);

/// <summary>A labelled row of options with the index of the currently selected one.</summary>
public sealed record ChoiceRow(string Caption, IReadOnlyList<ChoiceOption> Options, int Selected);

/// <summary>A sheet of option chips in labelled rows, centred over its host above a dimming
/// scrim. The chosen chip is filled with the accent colour.</summary>
public sealed class SizeChoiceSheet : Grid
{
    /// <summary>
    /// The grid the sheet adds itself to on show and removes itself from on close.
    /// </summary>
    private readonly Grid _host;
    private readonly Border _panel;
    /// <summary>
    /// Completes once, with the picked (row, index) or null. Close checks this, so taps arriving
    /// after completion are ignored.
    /// </summary>
    private readonly TaskCompletionSource<(int Row, int Index)?> _result = new();

    private SizeChoiceSheet(Grid host, string title, IReadOnlyList<ChoiceRow> rows)
    {
        _host = host;
        // The ZIndex keeps the sheet above the host's other children. The spans of 99 cover every
        // row and column of a host with up to 99 of each.
        ZIndex = 1000;
        Grid.SetRowSpan(this, 99);
        Grid.SetColumnSpan(this, 99);

        var scrim = new BoxView { Color = Colors.Black, Opacity = 0.5 };
        // A tap on the dimmed area closes with null.
        scrim.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => Close(null)) });
        Children.Add(scrim);

        var titleLabel = new Label { Text = title, FontFamily = "Outfit", FontSize = 20, FontAttributes = FontAttributes.Bold };
        titleLabel.SetAppThemeColor(Label.TextColorProperty, TextLight, TextDark);

        var column = new VerticalStackLayout { Spacing = 12, Padding = new Thickness(22, 18, 22, 22), Children = { titleLabel } };
        // The row index drives the caption margin and is reported back with the pick.
        for (int row = 0; row < rows.Count; row++)
        {
            var set = rows[row];
            if (!string.IsNullOrEmpty(set.Caption))
                column.Children.Add(new Label
                {
                    Text = set.Caption,
                    Style = Application.Current?.Resources.TryGetValue("CaptionLabel", out var captionStyle) == true
                        ? captionStyle as Style : null,
                    FontSize = 12,
                    // Sits close above its own cells rather than midway between rows.
                    Margin = new Thickness(0, row == 0 ? 0 : 6, 0, -4)
                });
            var line = new HorizontalStackLayout { Spacing = 10 };
            // Only the chip at Selected is filled. A Selected outside the range leaves every chip
            // unfilled.
            for (int index = 0; index < set.Options.Count; index++)
                line.Children.Add(Chip(set.Options[index], index == set.Selected, row, index));
            column.Children.Add(new ScrollView { Orientation = ScrollOrientation.Horizontal, HorizontalScrollBarVisibility = ScrollBarVisibility.Never, Content = line });
        }

        // Styled as an instrument card through the application-level style.
        _panel = new Border
        {
            Style = Application.Current?.Resources.TryGetValue("InstrumentCardBorder", out var panelStyle) == true
                ? panelStyle as Style : null,
            Padding = 0,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            Content = column,
            Opacity = 0
        };
        // The panel is added after the scrim, so it draws above it and receives taps first. It
        // starts transparent and fades in.
        Children.Add(_panel);
    }

    /// <summary>Shows <paramref name="rows"/> over <paramref name="host"/> and resolves to the
    /// tapped chip as (row index, index) in its row's order, null on the scrim.</summary>
    public static Task<(int Row, int Index)?> ShowAsync(Grid host, string title, IReadOnlyList<ChoiceRow> rows)
    {
        var sheet = new SizeChoiceSheet(host, title, rows);
        host.Children.Add(sheet);
        // Before the host has been laid out its width is not positive, so no cap is set. A
        // 400-wide host caps the panel at 368, leaving 16 per side.
        if (host.Width > 0)
            sheet._panel.MaximumWidthRequest = host.Width - 32;
        // The fade is not awaited. The returned task completes on a tap, independent of the
        // animation.
        _ = sheet._panel.FadeToAsync(1, 120);
        return sheet._result.Task;
    }

    private View Chip(ChoiceOption option, bool selected, int row, int index)
    {
        var size = new Label
        {
            Text = option.Code, FontFamily = "Outfit", FontSize = 18, FontAttributes = FontAttributes.Bold,
            HorizontalOptions = LayoutOptions.Center
        };
        var noun = new Label
        {
            Text = option.Name, FontFamily = "Outfit", FontSize = 11, MaxLines = 1,
            LineBreakMode = LineBreakMode.TailTruncation, HorizontalOptions = LayoutOptions.Center
        };
        // A selected chip uses dark ink on the accent fill in both themes.
        if (selected)
        {
            size.TextColor = OnAccent;
            noun.TextColor = OnAccent;
        }
        else
        {
            // Two grey scales so neither ink disappears against the opposite theme.
            size.SetAppThemeColor(Label.TextColorProperty, TextLight, TextDark);
            noun.SetAppThemeColor(Label.TextColorProperty,
                Color.FromArgb("#4A4F5C"), Color.FromArgb("#AEB4C4"));
        }
        var chip = new Border
        {
            // At least 72pt, but it grows with its text. Fixed height keeps the cells of a
            // row on one line.
            MinimumWidthRequest = 72, HeightRequest = 64, Padding = new Thickness(10, 0),
            StrokeThickness = 1.5, Stroke = Accent,
            StrokeShape = new RoundRectangle { CornerRadius = 12 },
            BackgroundColor = selected ? Accent : Colors.Transparent,
            Content = new VerticalStackLayout
            {
                Spacing = 2, VerticalOptions = LayoutOptions.Center,
                Children = { size, noun }
            }
        };
        chip.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => Close((row, index))) });
        return chip;
    }

    private void Close((int Row, int Index)? picked)
    {
        if (_result.Task.IsCompleted)
            return;
        // The sheet is removed before the result completes, so code resuming after the await sees
        // the host without it.
        _host.Children.Remove(this);
        _result.TrySetResult(picked);
    }

    // Chosen-cell fill.
    private static readonly Color Accent = Color.FromArgb("#C8A96E");
    private static readonly Color OnAccent = Color.FromArgb("#0F1A2E");
    private static readonly Color TextDark = Color.FromArgb("#E8EDF5");
    private static readonly Color TextLight = Color.FromArgb("#0F1A2E");
}
