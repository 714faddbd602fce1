/*
 * Code-built pieces of the route info page. Helpers make theme-aware views: collapsible groups
 * with a tappable header, place rows with an optional phone link and tap action, vector icons and
 * muted labels. They also format distances, bearings and coordinates for display. The page
 * lifecycle is handled here too: appearing rebuilds the sections, and every close path goes
 * through one guarded routine that saves any pending speed, pops the modal and then runs a
 * callback. Export downloads the route as GPX, writes it to the cache folder and opens the share
 * sheet.
 */
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using Seltabex.Display.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel.DataTransfer;

namespace Seltabex.Display.Views;

public partial class RouteInfoPage : ContentPage
{
    /// <summary>
    /// Builds a header (arrow, icon, title, count) above an item stack whose visibility starts as
    /// `expanded`; tapping the header calls the group's own Toggle.
    /// </summary>
    private static DestinationGroup Group(string icon, Color farve, string titel, bool expanded)
    {
        // The arrow colour is picked once from the theme at build time, so unlike the
        // SetAppThemeColor calls it does not follow a later theme switch.
        var arrow = Icon("F1 M7.6 3.8 L9.8 1.6 L20.2 12 L9.8 22.4 L7.6 20.2 L15.8 12 Z",
            Application.Current?.RequestedTheme == AppTheme.Dark ? Color.FromArgb("#8A9AB8") : Color.FromArgb("#5A6880"), 22);
        // 90° points the arrow down for an open group, 0° right for a closed one.
        arrow.Rotation = expanded ? 90 : 0;
        var title = new Label { Text = titel, FontSize = 17, FontAttributes = FontAttributes.Bold, VerticalOptions = LayoutOptions.Center };
        title.SetAppThemeColor(Label.TextColorProperty, Color.FromArgb("#0F1A2E"), Color.FromArgb("#E8EDF5"));
        // Placeholder text until the count label is filled in.
        var count = new Label { Text = "…", FontSize = 17, FontAttributes = FontAttributes.Bold, VerticalOptions = LayoutOptions.Center };
        count.SetAppThemeColor(Label.TextColorProperty, Color.FromArgb("#5A6880"), Color.FromArgb("#8A9AB8"));
        var header = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 12,
            Padding = new Thickness(18, 14),
            MinimumHeightRequest = 56,
        };
        header.SetAppThemeColor(VisualElement.BackgroundColorProperty, Color.FromArgb("#E6ECF5"), Color.FromArgb("#1A2348"));
        header.Add(arrow, 0, 0);
        header.Add(Icon(icon, farve, 26), 1, 0);
        header.Add(title, 2, 0);
        header.Add(count, 3, 0);

        var items = new VerticalStackLayout { Spacing = 0, IsVisible = expanded };
        items.SetAppThemeColor(VisualElement.BackgroundColorProperty, Colors.White, Color.FromArgb("#0D1024"));

        var group = new DestinationGroup
        {
            View = new VerticalStackLayout { Spacing = 1, Children = { header, items } },
            Count = count,
            Items = items,
            Arrow = arrow,
            Expanded = expanded,
        };
        header.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(group.Toggle) });
        return group;
    }

    // Ikon, fed navnelinje over under- og telefonlinje, pil til højre.
    private static View PlaceItem(string icon, Color farve, string navn, string under, string telefon, Action tryk)
    {
        var row = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(new GridLength(30)), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 12,
            Padding = new Thickness(26, 10, 16, 10),
        };
        // The negative top and right margins cancel the row padding (10 and 16), so the line sits
        // on the row's top edge and runs to its right edge.
        var divider = new BoxView { HeightRequest = 1, VerticalOptions = LayoutOptions.Start, Margin = new Thickness(0, -10, -16, 0) };
        divider.SetAppThemeColor(BoxView.ColorProperty, Color.FromArgb("#EEF0F5"), Color.FromArgb("#1A2240"));
        row.Add(divider, 1, 0);
        // Spanning columns 1–2 but not column 0 indents the divider under the text, leaving the
        // icon column clear.
        Grid.SetColumnSpan(divider, 2);

        var vignet = Icon(icon, farve, 22);
        vignet.VerticalOptions = LayoutOptions.Start;
        vignet.Margin = new Thickness(0, 2, 0, 0);
        row.Add(vignet, 0, 0);

        var navnelinje = new Label { Text = navn, FontSize = 15, FontAttributes = FontAttributes.Bold, LineBreakMode = LineBreakMode.TailTruncation };
        navnelinje.SetAppThemeColor(Label.TextColorProperty, Color.FromArgb("#0F1A2E"), Color.FromArgb("#E8EDF5"));
        var stak = new VerticalStackLayout { Spacing = 2 };
        stak.Add(navnelinje);
        // A blank sub-line is left out instead of showing an empty label.
        if (!string.IsNullOrWhiteSpace(under))
        {
            var linje = new Label { Text = under, FontSize = 13 };
            linje.SetAppThemeColor(Label.TextColorProperty, Color.FromArgb("#5A6880"), Color.FromArgb("#8A9AB8"));
            stak.Add(linje);
        }

        if (!string.IsNullOrWhiteSpace(telefon))
        {
            // The trimmed number is both shown and passed to the dialer.
            var nummer = telefon.Trim();
            var telefonknap = new HorizontalStackLayout { Spacing = 6, Margin = new Thickness(0, 4, 0, 0) };
            telefonknap.Add(Icon("F1 M6.6 10.8 C8 13.6 10.4 16 13.2 17.4 L15.4 15.2 C15.7 14.9 16.1 14.8 16.4 14.9 C17.5 15.3 18.7 15.5 20 15.5 C20.6 15.5 21 15.9 21 16.5 V20 C21 20.6 20.6 21 20 21 C10.6 21 3 13.4 3 4 C3 3.4 3.4 3 4 3 H7.5 C8.1 3 8.5 3.4 8.5 4 C8.5 5.3 8.7 6.5 9.1 7.6 C9.2 7.9 9.1 8.3 8.8 8.6 Z",
                Color.FromArgb("#2F6FD6"), 16));
            telefonknap.Add(new Label { Text = nummer, FontSize = 15, FontAttributes = FontAttributes.Bold, TextColor = Color.FromArgb("#2F6FD6") });
            // Any dialer exception is swallowed, so a tap on a device that cannot dial does
            // nothing.
            telefonknap.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => { try { PhoneDialer.Default.Open(nummer); } catch { } }) });
            stak.Add(telefonknap);
        }
        row.Add(stak, 1, 0);

        // Without an action the row gets no chevron and no tap handler, but the phone link still
        // works.
        if (tryk is not null)
        {
            var pil = new Label { Text = "›", FontSize = 26, VerticalOptions = LayoutOptions.Center };
            pil.SetAppThemeColor(Label.TextColorProperty, Color.FromArgb("#9AA6BC"), Color.FromArgb("#5A6880"));
            row.Add(pil, 2, 0);
            row.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(tryk) });
        }
        return row;
    }

    /// <summary>
    /// The detail page comes from the service container and is wrapped in a NavigationPage with its
    /// bar hidden, which gives it its own navigation stack inside the modal.
    /// </summary>
    private async Task OpenMarinaAsync(Marina marina)
    {
        var page = _services.GetRequiredService<MarinaDetailPage>();
        page.SetMarina(marina);
        var nav = new NavigationPage(page);
        NavigationPage.SetHasNavigationBar(page, false);
        await Navigation.PushModalAsync(nav, animated: false);
    }

    private void BuildLegs()
    {
        // The open/closed state is kept across rebuilds; the first build starts closed.
        var wasExpanded = _legsGroup?.Expanded ?? false;
        LegsSection.Children.Clear();
        var legs = MapPage.RouteLegs(_route);
        var fart = Fart;
        _legsGroup = Gruppe("F1 M4.74 19.52 L11.74 9.52 L10.26 8.48 L3.26 18.48 Z M11.4 9.8 L20.4 5.3 L19.6 3.7 L10.6 8.2 Z M4 16.9 A2.4 2.4 0 1 1 3.99 16.9 Z M11 7 A2 2 0 1 1 10.99 7 Z M20 2.3 A2.2 2.2 0 1 1 19.99 2.3 Z",
            Color.FromArgb("#8A9AB8"), Strings.Get("RouteInfo_Straekninger"), wasExpanded);
        var rows = new List<View>();
        for (int i = 0; i < legs.Count; i++)
        {
            var (metres, bearing) = legs[i];
            // Metres → nautical miles → hours at Fart, e.g. 3704 m at 4 gives 2 / 4 = 0.5 h,
            // formatted from 30 minutes; no speed shows "-".
            var time = fart.HasValue ? MapPage.FormatDuration(TimeSpan.FromHours(metres / 1852.0 / fart.Value)) : "-";
            // Leg i joins points i+1 and i+2 (the first leg is 1→2); the bearing is zero-padded,
            // e.g. 7 → "007°".
            rows.Add(Muted(Strings.Format("MapPage_RuteBen", i + 1, i + 2, $"{metres / 1852.0:0.00} sm", $"{bearing:000}°", time), new Thickness(56, 8, 16, 8)));
        }
        _legsGroup.Fill(rows, "-");
        LegsSection.Children.Add(_legsGroup.View);
    }

    private async Task ExportAsync()
    {
        var result = await _api.DownloadRoutePlanGpxAsync(_route.Id);
        // A null result means the download failed, and the API's own error is preferred over the
        // generic text.
        if (result is not (var bytes, var fileName))
        {
            ShowError(_api.LastError ?? Strings.Get("MapPage_RutenKunneIkkeEksporteres"));
            return;
        }
        try
        {
            // Only the last path segment of the server's name is kept, and blank, "." or ".." are
            // rejected, so the file lands directly in the cache folder.
            var name = Path.GetFileName(fileName);
            if (string.IsNullOrWhiteSpace(name) || name == "." || name == "..")
            {
                ShowError(Strings.Get("MapPage_RutenKunneIkkeEksporteres"));
                return;
            }
            // A later export with the same name overwrites the earlier file.
            var path = Path.Combine(FileSystem.CacheDirectory, name);
            await File.WriteAllBytesAsync(path, bytes);
            await Share.Default.RequestAsync(new ShareFileRequest { Title = _route.Name, File = new ShareFile(path) });
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
        }
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Clears the close guard so a page shown again can be closed again.
        _closing = false;
        if (_route is not null)
        {
            BuildActions();
            SetDeparture(_departureLocal);
            BuildWeather();
        }
        RestoreScrollAsync();
    }

    /// <summary>
    /// The cast picks the event-handler overload, because a bare null would be ambiguous; a null
    /// handler runs nothing after closing.
    /// </summary>
    private void OnCloseClicked(object sender, TappedEventArgs e) => _ = CloseAndAsync((EventHandler<PlannedRoute>)null);

    protected override bool OnBackButtonPressed()
    {
        // Back while renaming only ends the rename.
        if (NameEditRow.IsVisible) { EndRename(); return true; }
        _ = CloseAndAsync((EventHandler<PlannedRoute>)null);
        return true; // tilbage føles som luk
    }

    /// <summary>
    /// Adapts the event handler to an action with this page as sender; `?.` makes a null handler a
    /// no-op.
    /// </summary>
    private Task CloseAndAsync(EventHandler<PlannedRoute> hvad)
        => CloseAndAsync(r => hvad?.Invoke(this, r));

    public Task CloseAsync() => CloseAndAsync(_ => { });

    /// <summary>
    /// Order matters: pending speed is saved before the page leaves, and the callback runs only
    /// after the pop has finished.
    /// </summary>
    private async Task CloseAndAsync(Action<PlannedRoute> efter)
    {
        if (_closing) return;
        _closing = true; // to hurtige tryk to gange ville ellers trække den siden der ligger bag ind
        if (_speedSaveTimer?.IsRunning ?? false) await SaveSpeedAsync();
        await Navigation.PopModalAsync(false);
        efter(_route);
    }

    private void ShowError(string text) { ErrorLabel.Text = text; ErrorLabel.IsVisible = true; }
    private void HideError() => ErrorLabel.IsVisible = false;

    /// <summary>
    /// e.g. 2500 m → 1.3499 → "1.3 sm"; the decimal separator follows the current culture.
    /// </summary>
    private static string Nm(double metres) => (metres / 1852.0).ToString("0.0") + " sm";

    /// <summary>Korte afstande vises i meter, ikke som en nul-kommatal i sømil.</summary>
    private static string Distance(double metres) => metres < 1000 ? $"{metres:0} m" : Nm(metres);

    /// <summary>
    /// Blank parts are dropped, e.g. ("a", "", "b") → "a · b".
    /// </summary>
    private static string Join(params string[] dele) => string.Join(" · ", dele.Where(d => !string.IsNullOrWhiteSpace(d)));

    /// <summary>
    /// Degrees and decimal minutes with a hemisphere letter, e.g. (55.5, -12.25) → "55°30.000'N ·
    /// 12°15.000'E"… with the longitude's negative sign giving "W": "12°15.000'W".
    /// </summary>
    private static string Coordinates(double lat, double lon)
    {
        string Del(double v, char pos, char neg)
        {
            var d = Math.Abs(v);
            var g = (int)d;
            var m = (d - g) * 60.0;
            return $"{g}°{m.ToString("00.000")}'{(v >= 0 ? pos : neg)}";
        }
        return Del(lat, 'N', 'S') + " · " + Del(lon, 'E', 'W');
    }

    private static Label Muted(string text, Thickness margin)
    {
        var label = new Label { Text = text, FontSize = 14, Margin = margin };
        label.SetAppThemeColor(Label.TextColorProperty, Color.FromArgb("#5A6880"), Color.FromArgb("#8A9AB8"));
        return label;
    }

    /// <summary>
    /// Parses SVG-style path data into a filled shape scaled uniformly into a size×size box.
    /// </summary>
    private static Microsoft.Maui.Controls.Shapes.Path Icon(string data, Color farve, double size)
    {
        var path = new Microsoft.Maui.Controls.Shapes.Path
        {
            Data = (Microsoft.Maui.Controls.Shapes.Geometry)GeometryConverter.ConvertFromInvariantString(data),
            Fill = new SolidColorBrush(farve),
            Aspect = Stretch.Uniform,
            WidthRequest = size,
            HeightRequest = size,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
        };
        return path;
    }
}
