/*
 * Builds a small decorative device label: a QR-like module pattern on the left and a column of
 * captions and values on the right, inside a tilted white card with a shadow. Setting Ssid updates
 * the shown name, reseeds the nested drawable from that text, and invalidates the graphics view so
 * Draw runs again. The password and serial values are fixed placeholders.
 */
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

#pragma warning disable CS0618

namespace Seltabex.Display.Controls;

/// <summary>
/// Device label: logotype, Wi-Fi and serial. The QR code is drawn as a module grid
/// seeded from the SSID. Decorative.
/// </summary>
public sealed class SeltabexLabelView : ContentView
{
    private readonly Label _ssid;
    private readonly QrMoenster _qr;
    private readonly GraphicsView _qrView;

    public SeltabexLabelView()
    {
        _qr = new QrMoenster();
        _qrView = new GraphicsView { Drawable = _qr, WidthRequest = 58, HeightRequest = 58, VerticalOptions = LayoutOptions.Center };

        _ssid = Vaerdi("SELTABEX-····", 12);

        var linje = new VerticalStackLayout { Spacing = 0, VerticalOptions = LayoutOptions.Center };
        linje.Children.Add(new Label { Text = "SELTABEX", FontFamily = "Outfit", FontSize = 12, FontAttributes = FontAttributes.Bold, TextColor = Colors.Black });
        linje.Children.Add(Overskrift("Wi-Fi"));
        linje.Children.Add(_ssid);
        linje.Children.Add(Overskrift("Password"));
        linje.Children.Add(Vaerdi("••••••••••", 11));
        linje.Children.Add(Overskrift("S/N"));
        linje.Children.Add(Vaerdi("········", 9));

        var række = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) }, ColumnSpacing = 8 };
        række.Add(_qrView, 0);
        række.Add(linje, 1);

        Content = new Border
        {
            BackgroundColor = Colors.White,
            Stroke = Color.FromArgb("#C8A96E"), StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = 8 },
            Padding = new Thickness(9, 5),
            WidthRequest = 180, HorizontalOptions = LayoutOptions.Center,
            Rotation = -2,
            Shadow = new Shadow { Brush = Brush.Black, Opacity = 0.35f, Radius = 8, Offset = new Point(0, 3) },
            Content = række
        };
    }

    public string Ssid
    {
        set
        {
            _ssid.Text = string.IsNullOrWhiteSpace(value) ? "SELTABEX-····" : value;
            // Hashing the shown text rather than value means blank input seeds from the
            // placeholder. .NET randomizes string hashes per process, so a given SSID keeps its
            // pattern only within one run.
            _qr.Seed = _ssid.Text.GetHashCode(StringComparison.OrdinalIgnoreCase);
            _qrView.Invalidate();
        }
    }

    private static Label Overskrift(string tekst) => new()
    {
        Text = tekst, FontSize = 7.5, TextColor = Color.FromArgb("#5A5A5A"), Margin = new Thickness(0, 1, 0, 0)
    };

    private static Label Vaerdi(string tekst, double str) => new()
    {
        Text = tekst, FontSize = str, FontAttributes = FontAttributes.Bold, TextColor = Colors.Black, LineBreakMode = LineBreakMode.NoWrap
    };

    /// <summary>Fake QR: three finder corners and data modules from a seed.</summary>
    private sealed class QrMoenster : IDrawable
    {
        public int Seed { get; set; } = 1;
        private const int N = 25;

        public void Draw(ICanvas canvas, RectF rect)
        {
            // Module size comes from the shorter side so the 25×25 grid stays square; for a 58×58
            // rect, m is 2.32.
            float m = Math.Min(rect.Width, rect.Height) / N;
            canvas.FillColor = Colors.Black;
            var rng = new Random(Seed);
            for (int y = 0; y < N; y++)
                for (int x = 0; x < N; x++)
                {
                    // The 8×8 zones cover each 7×7 finder plus a one-module gap.
                    bool hjørne = (x < 8 && y < 8) || (x >= 17 && y < 8) || (x < 8 && y >= 17);
                    // A number is drawn for every cell, corners included, so the pattern depends
                    // only on Seed.
                    bool data = rng.NextDouble() < 0.48;
                    if (!hjørne && data)
                        canvas.FillRectangle(x * m, y * m, m, m);
                }
            Hjoerne(canvas, 0, 0, m);
            // An offset of 18 puts the 7-module finder flush with the far edge: 18 + 7 = 25.
            Hjoerne(canvas, 18 * m, 0, m);
            Hjoerne(canvas, 0, 18 * m, m);
        }

        private static void Hjoerne(ICanvas c, float x, float y, float m)
        {
            // Black 7, white 5 and black 3 modules, each inset by one module, give the nested
            // finder squares.
            c.FillColor = Colors.Black; c.FillRectangle(x, y, 7 * m, 7 * m);
            c.FillColor = Colors.White; c.FillRectangle(x + m, y + m, 5 * m, 5 * m);
            c.FillColor = Colors.Black; c.FillRectangle(x + 2 * m, y + 2 * m, 3 * m, 3 * m);
        }
    }
}
