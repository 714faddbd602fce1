/*
 * Wraps another instrument card and shows that card's compact reading in a fixed-height tile: a
 * label, a value with an optional unit, and an optional detail line. Refresh passes the store to
 * the wrapped card first, then copies its Compact reading into the labels; when that reading is
 * null the tile keeps its previous text. Styles are looked up by key and skipped when they are
 * missing.
 */
using Seltabex.Display.Services;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace Seltabex.Display.Controls;

/// <summary>
/// Kompakt flise for et instrument-kort: etiket, vaerdi med enhed og en valgfri detaljelinje.
/// </summary>
public sealed class CompactInstrumentTile : ContentView, IInstrumentCard
{
    /// <summary>Ensartet hoejde for fliserne.</summary>
    public const double TileHeight = 92;
    /// <summary>
    /// Used for the RoundRectangle corners of the tile's border.
    /// </summary>
    public const double TileCornerRadius = 12;

    /// <summary>
    /// The wrapped card's own view is never shown here; the tile reads only its Compact reading,
    /// which Source and Compact expose.
    /// </summary>
    private readonly IInstrumentCard _kilde;
    private readonly Label _etiket;
    private readonly Label _tal;
    private readonly Label _enhed;
    private readonly Label _detalje;

    public IInstrumentCard Source => _kilde;

    public CompactReading? Compact => _kilde.Compact;

    public CompactInstrumentTile(IInstrumentCard kilde)
    {
        _kilde = kilde;

        _etiket = new Label();
        ApplyStyle(_etiket, "SectionLabel");
        // These values are set after ApplyStyle, and a local value takes precedence over a style
        // setter, so they override the style.
        _etiket.FontSize = 11;
        _etiket.CharacterSpacing = 1.2;
        _etiket.LineBreakMode = LineBreakMode.TailTruncation;
        _etiket.MaxLines = 1;

        _tal = new Label();
        ApplyStyle(_tal, "ValueLabel");
        _tal.FontSize = 34;
        _tal.LineBreakMode = LineBreakMode.NoWrap;
        _tal.VerticalOptions = LayoutOptions.End;

        _enhed = new Label();
        ApplyStyle(_enhed, "UnitLabel");
        _enhed.FontSize = 13;
        _enhed.VerticalOptions = LayoutOptions.End;
        // The value and unit are bottom-aligned, and this margin raises the smaller unit text
        // slightly.
        _enhed.Margin = new Thickness(0, 0, 0, 3);

        HorizontalStackLayout totaket = new HorizontalStackLayout
        {
            Spacing = 4,
            VerticalOptions = LayoutOptions.End,
            Children = { _tal, _enhed },
        };

        // Stays hidden until Refresh receives a non-empty Detail.
        _detalje = new Label { IsVisible = false };
        ApplyStyle(_detalje, "CaptionLabel");
        _detalje.FontSize = 12;
        _detalje.MaxLines = 1;
        _detalje.LineBreakMode = LineBreakMode.TailTruncation;

        // TryGetValue leaves Style null when the key is missing instead of throwing; the fixed
        // HeightRequest gives every tile the same height.
        Border border = new Border
        {
            Style = Application.Current?.Resources.TryGetValue("InstrumentCardBorder", out object stil) == true
                ? stil as Style
                : null,
            Padding = new Thickness(14, 12),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new CornerRadius(TileCornerRadius) },
            HeightRequest = TileHeight,
            Content = new VerticalStackLayout
            {
                Spacing = 2,
                Children = { _etiket, totaket, _detalje },
            },
        };

        Content = border;
    }

    private static void ApplyStyle(Label label, string key)
    {
        // Applied only when the key exists and holds a Style; otherwise the label keeps its
        // default look.
        if (Application.Current?.Resources.TryGetValue(key, out object? stil) == true && stil is Style style)
            label.Style = style;
    }

    public void Refresh(LiveDataStore store)
    {
        // Refreshing the wrapped card first ensures that Compact reflects this store.
        _kilde.Refresh(store);
        CompactReading? compact = _kilde.Compact;
        // Returning here leaves the last values on screen.
        if (compact == null)
            return;

        _etiket.Text = compact.Label;
        _tal.Text = compact.Value;
        _enhed.Text = compact.Unit;
        // The unit and detail labels are hidden when their text is null or empty.
        _enhed.IsVisible = !string.IsNullOrEmpty(compact.Unit);
        _detalje.Text = compact.Detail ?? "";
        _detalje.IsVisible = !string.IsNullOrEmpty(compact.Detail);
    }
}
