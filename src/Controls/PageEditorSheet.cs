/*
 * Shows a modal sheet over a host Grid where the user can edit a page's name and color or delete
 * the page, and returns the outcome as a task. ShowAsync builds the sheet, adds it over the host,
 * fades the panel in, focuses the name entry and returns the task of a TaskCompletionSource. Taps
 * on the scrim, Cancel, Save, a color chip or the two-step Delete label change the sheet's state.
 * Save, Cancel and the scrim go through Close, while Delete removes the sheet and completes the
 * task itself. The first completion wins, and later taps see a completed task and do nothing.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Seltabex.Display.Core;
using Seltabex.Display.Models;

namespace Seltabex.Display.Controls;

/// <summary>Result of the page editor: a name, a color — or Delete.</summary>
public sealed record PageEditorResult(string Name, string? Color, bool Delete);

/// <summary>
/// Modal overlay for renaming/recoloring and deleting a page.
/// </summary>
public sealed class PageEditorSheet : Grid
{
    /// <summary>
    /// Accent colors for the light and dark themes, used for the ring around the selected swatch
    /// and for the primary button.
    /// </summary>
    private static readonly Color AccentLight = Color.FromArgb("#D97706");
    private static readonly Color AccentDark = Color.FromArgb("#C8A96E");
    private static readonly Color TextLight = Color.FromArgb("#0F1A2E");
    private static readonly Color TextDark = Color.FromArgb("#E8EDF5");

    /// <summary>
    /// The grid the sheet is added to by ShowAsync and removed from when it closes.
    /// </summary>
    private readonly Grid _host;
    private readonly Border _panel;
    private readonly Entry _name;
    /// <summary>
    /// One entry per color in InstrumentPages.Colors, pairing its key with the outer chip Border
    /// whose stroke marks the selection.
    /// </summary>
    private readonly List<(string Key, Border Dot)> _swatches = new();
    /// <summary>
    /// Completed once with the outcome, or with null when the sheet is dismissed.
    /// </summary>
    private readonly TaskCompletionSource<PageEditorResult> _result = new();
    /// <summary>
    /// Null means no color, because PickColor maps the empty key to null.
    /// </summary>
    private string? _color;
    /// <summary>
    /// Set by the first Delete tap so that the second tap confirms.
    /// </summary>
    private bool _deleteArmed;

    private PageEditorSheet(Grid host, string title, string name, string? color, bool canDelete)
    {
        _host = host;
        _color = color;
        // The high ZIndex and the 99-row and 99-column spans make the sheet cover the host grid's
        // cells above its other children.
        ZIndex = 1000;
        Grid.SetRowSpan(this, 99);
        Grid.SetColumnSpan(this, 99);

        // Scrim.
        var scrim = new BoxView { Color = Colors.Black, Opacity = 0.5 };
        // Tapping outside the panel dismisses the sheet with a null result, the same as Cancel.
        scrim.GestureRecognizers.Add(
            new TapGestureRecognizer { Command = new Command(() => Close(null)) });
        Children.Add(scrim);

        // Title.
        var titleLabel = new Label
        {
            Text = title,
            FontFamily = "Outfit",
            FontSize = 20,
            FontAttributes = FontAttributes.Bold
        };
        titleLabel.SetAppThemeColor(Label.TextColorProperty, TextLight, TextDark);

        // Name.
        var nameCaption = Caption(Strings.Get("Pages_NamePrompt"));
        _name = new Entry
        {
            Text = name,
            MaxLength = 24,
            FontFamily = "Outfit",
            FontSize = 16,
            Placeholder = Strings.Get("Pages_NamePrompt"),
            TextColor = TextLight,
            PlaceholderColor = Color.FromArgb("#8A93A6"),
            BackgroundColor = Colors.White
        };
        var nameBorder = new Border
        {
            StrokeThickness = 1,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 10 },
            Padding = new Thickness(10, 2),
            BackgroundColor = Colors.White,
            Content = _name
        };
        nameBorder.SetAppThemeColor(Border.StrokeProperty,
            Color.FromArgb("#DFDFDF"), Color.FromArgb("#C8A96E"));

        // Color swatches.
        var colorCaption = Caption(Strings.Get("Pages_Color"));
        var swatchRow = new HorizontalStackLayout { Spacing = 10 };
        // Each entry is a key and a hex value, and the empty key is the no-color option.
        foreach (var (key, hex) in InstrumentPages.Colors)
        {
            var dot = new Border
            {
                WidthRequest = 30,
                HeightRequest = 30,
                StrokeThickness = 0,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 15 },
                BackgroundColor = key == "" ? Colors.Transparent : Color.FromArgb(hex),
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            };
            // The no-color dot keeps a transparent fill and uses its hex for an outline and a
            // diagonal from (7,23) to (23,7) across the 30x30 dot.
            if (key == "")
            {
                // "None" = an outline circle with a slash.
                dot.StrokeThickness = 1.5;
                dot.Stroke = Color.FromArgb(hex);
                dot.Content = new Microsoft.Maui.Controls.Shapes.Line
                {
                    X1 = 7, Y1 = 23, X2 = 23, Y2 = 7,
                    Stroke = new SolidColorBrush(Color.FromArgb(hex)),
                    StrokeThickness = 1.5
                };
            }
            // The 40-pixel chip around the 30-pixel dot leaves a 5-pixel gap where the selection
            // ring shows, and PickColor sets that ring's stroke.
            var chip = new Border
            {
                WidthRequest = 40,
                HeightRequest = 40,
                StrokeThickness = 2,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 20 },
                BackgroundColor = Colors.Transparent,
                Content = dot
            };
            // Captured per chip so that each tap command picks its own key.
            string swatchKey = key;
            chip.GestureRecognizers.Add(
                new TapGestureRecognizer { Command = new Command(() => PickColor(swatchKey)) });
            swatchRow.Children.Add(chip);
            _swatches.Add((key, chip));
        }
        // Highlights the starting color, with null mapped to the empty key so the no-color chip is
        // ringed. A key that matches no chip leaves every chip unringed while _color keeps that
        // key.
        PickColor(color ?? "");

        // Buttons.
        var cancel = Button(Strings.Get("Common_Cancel"), false);
        cancel.GestureRecognizers.Add(
            new TapGestureRecognizer { Command = new Command(() => Close(null)) });
        var save = Button(Strings.Get("Pages_Save"), true);
        save.GestureRecognizers.Add(
            new TapGestureRecognizer { Command = new Command(Save) });

        var buttons = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 10,
            Margin = new Thickness(0, 8, 0, 0)
        };
        // Delete sits in the star-width column 0, so it is pushed left while Cancel and Save keep
        // their auto widths on the right. Without canDelete, column 0 stays empty.
        if (canDelete)
        {
            var deleteLabel = new Label
            {
                Text = Strings.Get("Pages_Delete"),
                FontFamily = "Outfit",
                FontSize = 14,
                TextColor = Color.FromArgb("#D2504A"),
                VerticalOptions = LayoutOptions.Center
            };
            var delete = new Grid
            {
                Padding = new Thickness(4, 10),
                Children = { deleteLabel }
            };
            delete.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() =>
                {
                    // Two taps: first arms it, second confirms.
                    if (!_deleteArmed)
                    {
                        _deleteArmed = true;
                        deleteLabel.Text = Strings.Get("Pages_DeleteAgain");
                        return;
                    }
                    // Stops a confirming tap once the sheet has already closed by another path.
                    if (_result.Task.IsCompleted)
                    {
                        return;
                    }
                    // Deleting skips Save's name check, so the trimmed name, possibly empty, is
                    // passed along with Delete set to true.
                    _host.Children.Remove(this);
                    _result.TrySetResult(new PageEditorResult(
                        _name.Text?.Trim() ?? "", _color, true));
                })
            });
            buttons.Add(delete, 0, 0);
        }
        buttons.Add(cancel, 1, 0);
        buttons.Add(save, 2, 0);

        var stack = new VerticalStackLayout
        {
            Spacing = 10,
            Padding = new Thickness(22, 18, 22, 18),
            Children =
            {
                titleLabel,
                nameCaption,
                nameBorder,
                colorCaption,
                swatchRow,
                buttons
            }
        };

        // The panel starts transparent at width 420, and ShowAsync fades it in and may narrow it.
        // Its style comes from the app's "InstrumentCardBorder" resource if one exists, and is
        // null otherwise.
        _panel = new Border
        {
            Style = Application.Current?.Resources.TryGetValue("InstrumentCardBorder", out var res) == true
                ? res as Style
                : null,
            Padding = 0,
            WidthRequest = 420,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            Content = stack,
            Opacity = 0
        };
        Children.Add(_panel);
    }

    /// <summary>Shows the sheet; awaits the user's choice or dismissal.</summary>
    public static Task<PageEditorResult?> ShowAsync(
        Grid host, string title, string name, string? color, bool canDelete)
    {
        var sheet = new PageEditorSheet(host, title, name, color, canDelete);
        host.Children.Add(sheet);
        // Before the host is laid out its width is not positive, so the 420 request stays. For
        // example, a host 360 wide gives min(420, 328) = 328, which leaves 16 pixels on each side.
        if (host.Width > 0)
        {
            // Keep the panel within the host's width.
            sheet._panel.WidthRequest = Math.Min(420, host.Width - 32);
        }
        // The fade is not awaited, so the task is returned at once.
        _ = sheet._panel.FadeToAsync(1, 140);
        // Focus is dispatched so that it runs after the sheet has joined the host's children.
        sheet.Dispatcher.Dispatch(() => sheet._name.Focus());
        // The task completes with null on Cancel or a scrim tap.
        return sheet._result.Task!;
    }

    private void PickColor(string key)
    {
        _color = key == "" ? null : key;
        foreach (var (swatchKey, dot) in _swatches)
        {
            // Only the chip whose key matches gets the theme-aware ring, and every other chip's
            // stroke is cleared, so at most one ring shows.
            if (swatchKey == key)
            {
                dot.SetAppThemeColor(Border.StrokeProperty, AccentLight, AccentDark);
            }
            else
            {
                dot.Stroke = Colors.Transparent;
            }
        }
    }

    private void Save()
    {
        // A null or whitespace-only name counts as empty, so the sheet stays open and the entry is
        // focused again. For example, "  Drums " is saved as "Drums".
        var name = _name.Text?.Trim();
        if (string.IsNullOrEmpty(name))
        {
            _name.Focus();
            return;
        }
        Close(new PageEditorResult(name, _color, false));
    }

    private void Close(PageEditorResult? result)
    {
        // Makes Close idempotent, so later taps on the scrim, Cancel or Save neither remove the
        // sheet again nor change the result.
        if (_result.Task.IsCompleted)
        {
            return;
        }
        _host.Children.Remove(this);
        // Result is null for a dismissal, and the null-forgiving operator only silences the
        // nullable warning.
        _result.TrySetResult(result!);
    }

    /// <summary>
    /// Captions use the app's "CaptionLabel" style if it exists. The FontSize and Margin set here
    /// are local values, so they take precedence over that style.
    /// </summary>
    private static Label Caption(string text)
    {
        return new Label
        {
            Text = text,
            Style = Application.Current?.Resources.TryGetValue("CaptionLabel", out var res) == true
                ? res as Style
                : null,
            FontSize = 12,
            Margin = new Thickness(0, 4, 0, 0)
        };
    }

    /// <summary>
    /// Builds a pill from a Border and a Label instead of a Button, and the caller attaches the tap
    /// handling. The primary pill has an accent fill with fixed dark text. The secondary pill is
    /// transparent, with text and outline colors that follow the theme.
    /// </summary>
    private static Border Button(string text, bool primary)
    {
        var label = new Label
        {
            Text = text,
            FontFamily = "Outfit",
            FontSize = 14,
            FontAttributes = FontAttributes.Bold,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        };
        var button = new Border
        {
            Padding = new Thickness(20, 0),
            HeightRequest = 44,
            StrokeThickness = 1,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 10 },
            Content = label
        };
        if (primary)
        {
            label.TextColor = Color.FromArgb("#0F1A2E");
            button.SetAppThemeColor(BackgroundColorProperty, AccentLight, AccentDark);
            button.SetAppThemeColor(Border.StrokeProperty, AccentLight, AccentDark);
        }
        else
        {
            label.SetAppThemeColor(Label.TextColorProperty, TextLight, TextDark);
            button.BackgroundColor = Colors.Transparent;
            button.SetAppThemeColor(Border.StrokeProperty,
                Color.FromArgb("#DFDFDF"), Color.FromArgb("#2A2F3A"));
        }
        return button;
    }
}
