/*
 * Builds the marina list row in code and handles its two interactions. Tapping the star toggles a
 * favorite, and tapping the row opens the marina's details. Each row binds to a MarinaRowItem, and
 * a DataTrigger on IsFavorite switches the star glyph. A favorite toggle changes local state first
 * through ApplyFavoriteState and then calls the API, reverting and alerting if the call fails. The
 * current state is read from _favoriteIds, not from the row item.
 */
using Seltabex.Display.Controls;
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Platform;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Seltabex.Display.Views;

/// <summary>
/// Marinas-oversigten som et native sideindhold (ContentView), der kan vises
/// side om side med andre visninger.
/// </summary>
public partial class MarinasPage : ContentView
{
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(5);
    /// <summary>
    /// CamelCase naming makes serialized MapMarina properties come out as id, name, lat, lon and so
    /// on in the map JSON.
    /// </summary>
    private static readonly JsonSerializerOptions MapJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Raekkehoejde i skriftskalerede enheder (96 gange skalafaktoren) -
    /// linjen vokser med den valgte skriftgrad.
    /// </summary>
    public static double RaekkeHoejde { get; } = 96d * Skriftskala();

    /// <summary>De faste landefiltre i den raekkefoelge de vises i.</summary>
    private static readonly string[] Lande = new[] { "DK", "SE", "NO", "DE" };

    /// <summary>
    /// Oversaetter en sprogkode til den landekode, der bruges som filter.
    /// </summary>
    private static readonly Dictionary<string, string> LandEfterSprog = new(StringComparer.OrdinalIgnoreCase)
    {
        ["da"] = "DK",
        ["sv"] = "SE",
        ["no"] = "NO",
        ["nb"] = "NO",
        ["nn"] = "NO",
        ["de"] = "DE"
    };

    /// <summary>
    /// En marina til kortet: id, navn, by, position samt favorit-,
    /// webcam- og berigelsesmarkering.
    /// </summary>
    private sealed record MapMarina(string Id, string Name, string City,
        double Lat, double Lon, bool Favorite, bool Webcam, bool Enriched);

    /// <summary>
    /// The star sits inside the row grid and inherits the row's BindingContext, so the
    /// MarinaRowItem is reached through the sender.
    /// </summary>
    private async void OnFavoriteClicked(object? sender, EventArgs e)
    {
        if (sender is not VisualElement { BindingContext: MarinaRowItem item })
        {
            return;
        }
        // The new state comes from _favoriteIds, not item.IsFavorite, which is init-only. For
        // example, if the id is already in the set, nyFavorit is false and the marina is
        // unfavorited.
        var nyFavorit = !_favoriteIds.Contains(item.Marina.Id);
        // Optimistisk: vend straks (hurtig UI), og vend tilbage hvis serveren
        // afviser.
        ApplyFavoriteState(item.Marina, nyFavorit);
        var ok = await _api.SetMarinaFavoriteAsync(item.Marina.Id, nyFavorit);
        if (!ok)
        {
            // Applying the negated value restores the state from before the click.
            ApplyFavoriteState(item.Marina, !nyFavorit);
            // The alert goes to the first window's page; with no page, the revert happens
            // silently. A null LastError shows an empty message.
            if (Application.Current?.Windows.FirstOrDefault()?.Page is { } page)
            {
                await page.DisplayAlert(Strings.Get("Marinas_FavoriteFailedTitle"),
                    _api.LastError ?? "", "OK");
            }
        }
    }

    /// <summary>Raekken i havnelisterne: navn, undertitel, infolinje, afstand/land og favoritstjerne.</summary>
    private object LoadMarinaRowTemplate()
    {
        // A single truncated line helps the text fit within the fixed row height.
        var navn = new Label { FontSize = 18, LineBreakMode = LineBreakMode.TailTruncation, MaxLines = 1 };
        navn.SetBinding(Label.TextProperty, nameof(MarinaRowItem.Name));
        var undertitel = new Label { Style = FindStyle("CaptionLabel"), FontSize = 14 };
        undertitel.SetBinding(Label.TextProperty, nameof(MarinaRowItem.Subtitle));
        var info = new Label { Style = FindStyle("CaptionLabel"), FontSize = 12, LineBreakMode = LineBreakMode.TailTruncation, MaxLines = 1 };
        info.SetBinding(Label.TextProperty, nameof(MarinaRowItem.InfoLine));
        var bagerst = new Label { Style = FindStyle("CaptionLabel"), FontSize = 14, VerticalOptions = LayoutOptions.Center };
        bagerst.SetBinding(Label.TextProperty, nameof(MarinaRowItem.TrailingText));

        // The outline star is the default. The trigger below swaps in the filled star while
        // IsFavorite is true.
        var stjerne = new Button { Text = "☆", FontSize = 22, BackgroundColor = Colors.Transparent, VerticalOptions = LayoutOptions.Center };
        var erFavorit = new DataTrigger(typeof(Button)) { Binding = new Binding(nameof(MarinaRowItem.IsFavorite)), Value = true };
        erFavorit.Setters.Add(new Setter { Property = Button.TextProperty, Value = "★" });
        stjerne.Triggers.Add(erFavorit);
        // The handler is attached to each row instance created from this template.
        stjerne.Clicked += OnFavoriteClicked;

        // The height is fixed at RaekkeHoejde. The text column takes the remaining width, and the
        // trailing text and star columns size to their content.
        var raekke = new Grid
        {
            HeightRequest = RaekkeHoejde,
            Padding = new Thickness(12, 8),
            ColumnSpacing = 12,
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto) },
        };
        raekke.Add(new VerticalStackLayout { Spacing = 2, VerticalOptions = LayoutOptions.Center, Children = { navn, undertitel, info } }, 0, 0);
        raekke.Add(bagerst, 1, 0);
        raekke.Add(stjerne, 2, 0);
        // The recognizer sits on the whole grid, so the sender in OnMarinaRowTapped is the grid
        // itself.
        var tryk = new TapGestureRecognizer();
        tryk.Tapped += OnMarinaRowTapped;
        raekke.GestureRecognizers.Add(tryk);
        return raekke;
    }

    private async void OnMarinaRowTapped(object? sender, EventArgs e)
    {
        if (sender is not VisualElement { BindingContext: MarinaRowItem item } raekke)
        {
            return;
        }
        // The color is saved so the temporary highlight can be undone afterwards.
        var oprindeligFarve = raekke.BackgroundColor;
        // Kort markering af den valgte raekke, foer detaljerne aabnes.
        raekke.BackgroundColor = Application.Current?.RequestedTheme == AppTheme.Light
            ? Color.FromArgb("#DCE3EE")
            : Color.FromArgb("#1F2A4A");
        // The short pause gives the highlight a chance to render before the detail view opens.
        await Task.Delay(50);
        try
        {
            await ShowMarinaDetailAsync(item.Marina);
        }
        finally
        {
            // Runs in finally so the row color is restored even if ShowMarinaDetailAsync throws.
            raekke.BackgroundColor = oprindeligFarve;
        }
    }

}

/// <summary>En raekke i havnelisterne (favoritter, i naerheden, alle).</summary>
public sealed class MarinaRowItem
{
    /// <summary>
    /// Holds the full marina; its Id drives favorite toggling and the whole object is passed to the
    /// detail view.
    /// </summary>
    public required Marina Marina { get; init; }
    public string Name { get; init; } = "";
    public string Subtitle { get; init; } = "";
    public string TrailingText { get; init; } = "";
    public string InfoLine { get; init; } = "";
    /// <summary>
    /// This is init-only, so it is fixed once the item is built.
    /// </summary>
    public bool IsFavorite { get; init; }
}
