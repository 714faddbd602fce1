/*
 * Builds a modal detail page for one bridge in code from a BridgeDetail. Each section is added
 * only when its data is non-empty, in a fixed top-to-bottom order: status and warnings, today's
 * openings, notes and notices, VHF and phone, an optional map button, the disclaimer, then
 * sources. The sections sit in a scroll view below a fixed header holding a back control and the
 * bridge name, and Tekst and Kort give labels and cards their light and dark theme colors. The
 * back control, the hardware back button and the map button all close the page through LukAsync.
 * LukAsync pops the modal at most once and can then run a follow-up action.
 */
using System;
using System.Threading.Tasks;
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel.Communication;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Graphics;
using System.Linq;

namespace Seltabex.Display.Views;

/*
 * Broens detaljeside:
 * status, advarsler, broåbninger i dag, meddelelser, VHF, telefon, kilde.
 * Præsenteres modalt — knap og navn i toppen.
 */
public sealed class BridgeDetailPage : ContentPage
{
    private readonly BridgeDetail _bro;
    /// <summary>
    /// Set when closing starts and never cleared, so later taps and back presses on this page
    /// instance are ignored.
    /// </summary>
    private bool _lukker;

    /// <summary>
    /// Raised only by the map button, after the modal has been popped, with the bridge the page was
    /// built from.
    /// </summary>
    public event EventHandler<BridgeDetail>? ShowOnMapRequested;

    /// <summary>
    /// The whole view tree is built once here from bro; visPaaKortet decides whether the map button
    /// is added.
    /// </summary>
    public BridgeDetailPage(BridgeDetail bro, bool visPaaKortet)
    {
        _bro = bro;
        this.SetAppThemeColor(BackgroundColorProperty, Color.FromArgb("#EDF0F5"), Color.FromArgb("#07091A"));

        // MaximumWidthRequest stops the content column from growing past 760 on wide screens.
        var indhold = new VerticalStackLayout { Spacing = 14, Padding = new Thickness(20, 18, 20, 32), MaximumWidthRequest = 760 };

        // Status og advarsler øverst
        var ovenover = new VerticalStackLayout { Spacing = 8 };
        if (bro.Status.Length > 0)
        {
            ovenover.Add(Tekst(bro.Status, 18, true, "#B45309", "#C8A96E"));
        }
        foreach (var advarsel in bro.Warnings)
        {
            ovenover.Add(Tekst(advarsel, 15, true, "#B42318", "#FF8A95"));
        }
        // The status and warnings card is skipped when empty; for example, an empty Status and no
        // Warnings add nothing.
        if (ovenover.Count > 0)
        {
            indhold.Add(Kort(ovenover));
        }

        // Broåbninger i dag (de overståede dulmes)
        if (bro.Today.Count > 0)
        {
            // Wrapping lets the time chips flow onto further lines, and each chip's right and
            // bottom margin of 8 spaces them apart.
            var chips = new FlexLayout { Wrap = FlexWrap.Wrap, JustifyContent = FlexJustify.Start };
            foreach (BridgeDetailTime tid in bro.Today)
            {
                // Past openings stay in the row but are drawn at 0.45 opacity and not bold, so the
                // whole day's sequence stays readable.
                var brik = new Border
                {
                    Padding = new Thickness(12, 6),
                    Margin = new Thickness(0, 0, 8, 8),
                    StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 14 },
                    StrokeThickness = 1,
                    Opacity = tid.Past ? 0.45 : 1.0,
                    Content = Tekst(tid.Text, 15, !tid.Past, "#0F1A2E", "#E8EDF5"),
                };
                brik.SetAppThemeColor(BackgroundColorProperty, Color.FromArgb("#F5F7FB"), Color.FromArgb("#141A33"));
                brik.SetAppThemeColor(Border.StrokeProperty, Color.FromArgb("#D8DEE9"), Color.FromArgb("#1A2240"));
                chips.Add(brik);
            }
            indhold.Add(Kort(new VerticalStackLayout
            {
                Spacing = 10,
                Children = { Tekst(bro.TodayTitle, 14, true, "#0F1A2E", "#E8EDF5"), chips },
            }));
        }

        // Meddelelser
        if (bro.Notes.Count > 0 || bro.Notices.Count > 0)
        {
            var meddelelser = new VerticalStackLayout { Spacing = 10 };
            foreach (string linje in bro.Notes)
            {
                meddelelser.Add(Tekst(linje, 14, false, "#0F1A2E", "#E8EDF5"));
            }
            foreach (BridgeDetailNotice m in bro.Notices)
            {
                var blok = new VerticalStackLayout { Spacing = 2 };
                // Trim removes the leftover space when Id or Title is empty; for example, Id ""
                // and Title "Closed" gives "Closed".
                blok.Add(Tekst((m.Id + " " + m.Title).Trim(), 14, true, "#0F1A2E", "#E8EDF5"));
                if (m.Text.Length > 0)
                {
                    blok.Add(Tekst(m.Text, 13, false, "#0F1A2E", "#E8EDF5"));
                }
                meddelelser.Add(blok);
            }
            indhold.Add(Kort(meddelelser));
        }

        // VHF og telefon
        if (bro.Vhf.Length > 0 || bro.Phone.Length > 0)
        {
            var kontakt = new VerticalStackLayout { Spacing = 10 };
            if (bro.Vhf.Length > 0)
            {
                kontakt.Add(Tekst("VHF " + bro.Vhf, 15, true, "#0F1A2E", "#E8EDF5"));
            }
            if (bro.Phone.Length > 0)
            {
                // Uses the same trim as the notice headers, so a missing PhoneLabel leaves just
                // the number.
                var telefon = Tekst((bro.PhoneLabel + " " + bro.Phone).Trim(), 15, true, "#1E6FD9", "#7FB0FF");
                telefon.TextDecorations = TextDecorations.Underline;
                // A tap runs Ring, which dials a cleaned copy of Phone rather than the displayed
                // text.
                telefon.GestureRecognizers.Add(new TapGestureRecognizer
                {
                    Command = new Command(Ring)
                });
                kontakt.Add(telefon);
            }
            indhold.Add(Kort(kontakt));
        }

        if (visPaaKortet)
        {
            var kortKnap = new Button
            {
                Text = Strings.Get("BridgeDetail_ShowOnMap"),
                FontSize = 14,
                HeightRequest = 44,
                CornerRadius = 22,
                TextColor = Colors.White,
                BackgroundColor = Color.FromArgb("#1E6FD9"),
            };
            // The handler awaits LukAsync, so ShowOnMapRequested fires only after this modal is
            // off the stack.
            kortKnap.Clicked += async (_, _) =>
            {
                await LukAsync(() => ShowOnMapRequested?.Invoke(this, _bro));
            };
            indhold.Add(kortKnap);
        }

        // Ansvarsfraskrivelse og kilde
        if (bro.Disclaimer.Length > 0)
        {
            var fraskrivelse = new Border
            {
                Padding = new Thickness(14, 12),
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 12 },
                StrokeThickness = 1,
                Content = Tekst(bro.Disclaimer, 13, true, "#9A4B00", "#F2B36B"),
            };
            fraskrivelse.SetAppThemeColor(BackgroundColorProperty, Color.FromArgb("#FFF4E5"), Color.FromArgb("#2A1A10"));
            fraskrivelse.SetAppThemeColor(Border.StrokeProperty, Color.FromArgb("#E59A3A"), Color.FromArgb("#C8792E"));
            indhold.Add(fraskrivelse);
        }
        // Sources are not wrapped in a card; they appear as small grey lines at the very end.
        if (bro.Source.Count > 0)
        {
            var kilder = new VerticalStackLayout { Spacing = 3 };
            foreach (string kilde in bro.Source)
            {
                kilder.Add(Tekst(kilde, 12, false, "#5A6880", "#8A9AB8"));
            }
            indhold.Add(kilder);
        }

        // Hoved: knap og navn øverst, indholdet scroller
        var ramme = new Grid { RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) } };
        ramme.Add(Hoved(), 0, 0);
        ramme.Add(new ScrollView { Content = indhold }, 0, 1);
        Content = ramme;
    }

    // MARK: Hoved med tilbage-knap og broens navn

    private View Hoved()
    {
        // The back control is a 40x40 rounded Border with a drawn chevron, not a Button, so taps
        // come through a gesture recognizer.
        var knap = new Border
        {
            WidthRequest = 40,
            HeightRequest = 40,
            Padding = 0,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 20 },
            StrokeThickness = 1,
            VerticalOptions = LayoutOptions.Center,
            Content = new Microsoft.Maui.Controls.Shapes.Polyline
            {
                Points = new PointCollection { new Point(9, 3), new Point(3, 11), new Point(9, 19) },
                StrokeThickness = 2.5,
                StrokeLineCap = Microsoft.Maui.Controls.Shapes.PenLineCap.Round,
                StrokeLineJoin = Microsoft.Maui.Controls.Shapes.PenLineJoin.Round,
                WidthRequest = 12,
                HeightRequest = 22,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
            },
        };
        knap.SetAppThemeColor(BackgroundColorProperty, Color.FromArgb("#F5EDD8"), Color.FromArgb("#1F1810"));
        knap.SetAppThemeColor(Border.StrokeProperty, Color.FromArgb("#D97706"), Color.FromArgb("#C8A96E"));
        ((Microsoft.Maui.Controls.Shapes.Polyline)knap.Content).SetAppThemeColor(Microsoft.Maui.Controls.Shapes.Shape.StrokeProperty, Color.FromArgb("#D97706"), Color.FromArgb("#C8A96E"));
        // This tap passes no follow-up action, so it only closes the page.
        knap.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(async () => await LukAsync(null)) });

        // The name may wrap to two lines before being cut off with an ellipsis.
        var navn = Tekst(_bro.Name, 20, true);
        navn.MaxLines = 2;
        navn.LineBreakMode = LineBreakMode.TailTruncation;
        // Kind and Place are joined with " · ", and empty parts are dropped. "Bascule" and "" give
        // "Bascule", and if both are empty the subtitle label is still added but blank.
        var undertekst = string.Join(" · ", new[] { _bro.Kind, _bro.Place }.Where(s => s.Length > 0));

        var hovede = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 12,
            Padding = new Thickness(16, 12),
        };
        hovede.SetAppThemeColor(BackgroundColorProperty, Color.FromArgb("#FFFFFF"), Color.FromArgb("#0D1024"));
        hovede.Add(knap, 0, 0);
        hovede.Add(new VerticalStackLayout
        {
            Spacing = 1,
            VerticalOptions = LayoutOptions.Center,
            Children = { navn, Tekst(undertekst, 12, false, "#5A6880", "#8A9AB8") },
        }, 1, 0);
        return hovede;
    }

    // MARK: Hjælpere

    private static Border Kort(View indhold)
    {
        var kort = new Border
        {
            Padding = new Thickness(16, 14),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 14 },
            StrokeThickness = 1,
            Content = indhold,
        };
        kort.SetAppThemeColor(BackgroundColorProperty, Color.FromArgb("#FFFFFF"), Color.FromArgb("#0D1024"));
        kort.SetAppThemeColor(Border.StrokeProperty, Color.FromArgb("#D8DEE9"), Color.FromArgb("#1A2240"));
        return kort;
    }

    /// <summary>
    /// lys and moerk are hex colors for the light and dark themes. The defaults are the primary
    /// text colors used throughout, and every label word-wraps.
    /// </summary>
    private static Label Tekst(string tekst, double str, bool bold = false, string lys = "#0F1A2E", string moerk = "#E8EDF5")
    {
        var label = new Label { Text = tekst, FontSize = str, FontAttributes = bold ? FontAttributes.Bold : FontAttributes.None, LineBreakMode = LineBreakMode.WordWrap };
        label.SetAppThemeColor(Label.TextColorProperty, Color.FromArgb(lys), Color.FromArgb(moerk));
        return label;
    }

    private void Ring()
    {
        // Keeps only digits and '+'; for example, "+45 12 34-56" becomes "+45123456".
        string nummer = new string(_bro.Phone.Where(c => char.IsDigit(c) || c == '+').ToArray());
        // If nothing dialable remains, the tap does nothing.
        if (nummer.Length == 0)
        {
            return;
        }
        try
        {
            // The dialer opens only when the device reports support, and any exception from it is
            // swallowed.
            if (PhoneDialer.Default.IsSupported)
            {
                PhoneDialer.Default.Open(nummer);
            }
        }
        catch
        {
            // ingen telefonopkalds-app — stille
        }
    }

    /// <summary>
    /// The flag is set before the await, so a second call during the pop returns at once. The
    /// follow-up action runs only after PopModalAsync completes.
    /// </summary>
    private async Task LukAsync(Action? efter)
    {
        if (_lukker)
        {
            return;
        }
        _lukker = true;
        await Navigation.PopModalAsync(animated: false);
        efter?.Invoke();
    }

    /// <summary>
    /// Returning true marks the back press as handled, so the system does not pop as well; closing
    /// goes through LukAsync, whose task is discarded.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        _ = LukAsync(null);
        return true;
    }
}
