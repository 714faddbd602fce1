/*
 * Shows the server's route plans in a modal page, one card per plan, each with show-on-map, edit
 * and details buttons. Each appearance reloads the list through the API client. A failed fetch
 * shows an error and a retry button, and an empty result shows a notice. Every card action and the
 * new-route action first close the modal and then raise the matching event, so the page that
 * opened it handles the chosen route. Close taps are ignored until the first load has returned.
 */
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using Microsoft.Maui.Graphics;

namespace Seltabex.Display.Views;

/// <summary>
/// Ruteplaner hentet fra serveren — vist modalt, med "Se på kort", "Redigér" og "Detaljer"
/// pr. plan.
/// </summary>
public partial class RoutePlansPage : ContentPage
{
    private readonly IApiClient _api;
    /// <summary>
    /// Set only after the first LoadAsync from OnAppearing returns; until then OnCloseClicked does
    /// nothing.
    /// </summary>
    private bool _loaded;

    /// <summary>
    /// These events are raised only after the modal has been popped, and they carry the plan whose
    /// card was tapped.
    /// </summary>
    public event EventHandler<PlannedRoute>? ShowOnMapRequested;
    public event EventHandler<PlannedRoute>? EditRequested;
    public event EventHandler<PlannedRoute>? DetailsRequested;
    public event EventHandler? NewRouteRequested;

    public RoutePlansPage(IApiClient api)
    {
        InitializeComponent();
        _api = api;
    }

    /// <summary>
    /// Runs on every appearance, so the list is fetched and rebuilt each time the page is shown.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await LoadAsync();
        _loaded = true;
    }

    private async Task LoadAsync()
    {
        StatusLabel.Text = Strings.Get("RoutePlans_Henter");
        StatusLabel.IsVisible = true;
        RetryButton.IsVisible = false;
        // Clearing first stops a retry or a repeated appearance from stacking duplicate cards.
        RouteList.Children.Clear();

        var routes = await _api.GetRoutePlansAsync();
        // A null list means the fetch failed, which is kept apart from an empty list. The message
        // includes LastError when it has text and otherwise uses the no-connection text. Only this
        // case offers retry.
        if (routes is null)
        {
            var error = _api.LastError;
            StatusLabel.Text = !string.IsNullOrEmpty(error)
                ? Strings.Format("RoutePlans_KunneIkkeHentes", error)
                : Strings.Get("RoutePlans_IngenForbindelse");
            RetryButton.IsVisible = true;
            return;
        }
        // An empty list keeps the status label visible with the empty text and offers no retry.
        if (routes.Count == 0)
        {
            StatusLabel.Text = Strings.Get("RoutePlans_Tom");
            return;
        }
        StatusLabel.IsVisible = false;
        foreach (var route in routes)
            RouteList.Children.Add(BuildCard(route));
    }

    private View BuildCard(PlannedRoute route)
    {
        // The theme is read when the card is built, so existing cards keep their colours until the
        // next load.
        var isLight = Application.Current?.RequestedTheme == AppTheme.Light;

        var nameLabel = new Label
        {
            Text = route.Name,
            FontSize = 16,
            FontAttributes = FontAttributes.Bold,
            LineBreakMode = LineBreakMode.TailTruncation,
            TextColor = isLight ? Color.FromArgb("#0F1A2E") : Color.FromArgb("#E8EDF5"),
        };
        var detailLabel = new Label
        {
            Text = MapPage.DescribeRoutePlan(route),
            FontSize = 12,
            TextColor = Color.FromArgb("#8A9AB8"),
        };

        var showButton = new Button
        {
            Text = Strings.Get("RoutePlans_SePaaKort"),
            FontSize = 13,
            Padding = new Thickness(14, 6),
        };
        // Each lambda captures this card's route, so the tapped card decides which plan is passed
        // on.
        showButton.Clicked += (_, _) => Choose(ShowOnMapRequested, route);

        var editButton = new Button
        {
            Text = Strings.Get("RoutePlans_Redigér"),
            FontSize = 13,
            Padding = new Thickness(12, 6),
            BackgroundColor = Colors.Transparent,
            BorderWidth = 1,
            BorderColor = Color.FromArgb("#8A9AB8"),
            TextColor = isLight ? Color.FromArgb("#0F1A2E") : Color.FromArgb("#E8EDF5"),
        };
        editButton.Clicked += (_, _) => Choose(EditRequested, route);

        var detailsButton = new Button
        {
            Text = Strings.Get("RoutePlans_Detaljer"),
            FontSize = 13,
            Padding = new Thickness(12, 6),
            BackgroundColor = Colors.Transparent,
            BorderWidth = 1,
            BorderColor = Color.FromArgb("#8A9AB8"),
            TextColor = isLight ? Color.FromArgb("#0F1A2E") : Color.FromArgb("#E8EDF5"),
        };
        detailsButton.Clicked += (_, _) => Choose(DetailsRequested, route);

        var actionRow = new HorizontalStackLayout { Spacing = 8, Children = { showButton, editButton, detailsButton } };

        var cardContent = new VerticalStackLayout
        {
            Spacing = 8,
            Children = { nameLabel, detailLabel, actionRow },
        };

        return new Border
        {
            Padding = new Thickness(12, 10),
            StrokeThickness = 1,
            Stroke = isLight ? Color.FromArgb("#DCE0EA") : Color.FromArgb("#1A2138"),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 10 },
            BackgroundColor = isLight ? Colors.White : Color.FromArgb("#0D1024"),
            Content = cardContent,
        };
    }

    /// <summary>
    /// The modal is popped without animation before invoking, so the handler runs after this page
    /// has closed. If nothing is subscribed, the page just closes.
    /// </summary>
    private async void Choose(EventHandler<PlannedRoute>? what, PlannedRoute route)
    {
        await Navigation.PopModalAsync(false);
        what?.Invoke(this, route);
    }

    private async void OnNewRouteClicked(object sender, EventArgs e)
    {
        await Navigation.PopModalAsync(false);
        NewRouteRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Reloads the list without changing _loaded.
    /// </summary>
    private async void OnRetryClicked(object sender, EventArgs e) => await LoadAsync();

    private async void OnCloseClicked(object sender, TappedEventArgs e)
    {
        // Until the first load has returned, a tap on close leaves the page open.
        if (!_loaded) return;
        await Navigation.PopModalAsync(false);
    }
}
