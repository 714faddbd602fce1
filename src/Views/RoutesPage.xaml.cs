using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;

namespace Seltabex.Display.Views;

/// <summary>
/// View-model for one display row: the trip itself plus pre-formatted text.
/// </summary>
public class TripRowItem
{
    public TripSummary Trip { get; set; } = null!;
    public string Title { get; set; } = "";
    public string Subtitle { get; set; } = "";
    public bool IsOpen { get; set; }

    /// <summary>The note without its trailing "other remarks" text, for the list preview.</summary>
    public string NotePreview { get; set; } = "";
    public bool HasNote { get; set; }
}

/// <summary>A trip group: one voyage, with a header. Ungrouped rows have no header.</summary>
public class TripGroup : System.Collections.ObjectModel.ObservableCollection<TripRowItem>
{
    /// <summary>Voyage name (empty when <see cref="HasHeader"/> is false).</summary>
    public string Name { get; set; } = "";
    /// <summary>Number of legs and total distance of the voyage.</summary>
    public string Summary { get; set; } = "";
    public bool HasHeader { get; set; }
}

/// <summary>
/// The skipper's log, grouped by voyage when voyages exist. Trips that belong
/// to no voyage are listed individually at the top.
/// </summary>
public partial class RoutesPage : ContentPage
{
    private readonly IApiClient _api;
    private readonly IServiceProvider _services;
    private bool _loaded;
    private bool _needsRefresh;

    public RoutesPage(IApiClient api, IServiceProvider services)
    {
        InitializeComponent();
        _api = api;
        _services = services;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        // Show the cached list immediately, then reload only when new data is
        // pending — re-entering via close/back shouldn't wipe the list with
        // "loading" while the request is still in flight.
        if (_loaded && !_needsRefresh)
            return;

        // Both flags are set before the await, so an OnAppearing that arrives while the request is
        // still running returns early instead of starting a second load.
        _loaded = true;
        _needsRefresh = false;
        await RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        ShowStatus(Strings.Get("Routes_Loading"));

        var trips = await _api.GetTripsAsync();
        // A null result means the request failed. An empty list means there are no trips, and each
        // case gets its own message.
        if (trips is null)
        {
            ShowStatus(Strings.Get("Routes_LoadFailed"));
            return;
        }

        if (trips.Count == 0)
        {
            ShowStatus(Strings.Get("Routes_NoTrips"));
            return;
        }

        StatusLabel.IsVisible = false;
        TripsList.IsVisible = true;
        TripsList.ItemsSource = BuildGroups(trips);
    }

    /// <summary>
    /// Ungrouped trips first (their own unnamed group), then one group per
    /// voyage, newest activity on top.
    /// </summary>
    private static List<TripGroup> BuildGroups(List<TripSummary> trips)
    {
        var groups = new List<TripGroup>();

        var solo = trips.Where(t => t.VoyageId is null)
            .OrderByDescending(t => t.StartUtc).Select(BuildRow).ToList();
        if (solo.Count > 0)
        {
            var soloGroup = new TripGroup { Name = "", Summary = "", HasHeader = false };
            foreach (var row in solo)
                soloGroup.Add(row);
            groups.Add(soloGroup);
        }

        foreach (var g in trips.Where(t => t.VoyageId is not null)
            .GroupBy(t => t.VoyageId!.Value)
            .OrderByDescending(g => g.Max(t => t.StartUtc)))
        {
            // Legs are listed oldest first within a voyage, and the voyage name comes from the
            // earliest leg. Voyages themselves are ordered by their latest leg.
            var legs = g.OrderBy(t => t.StartUtc).ToList();
            var nm = legs.Sum(t => t.DistanceNm);
            var voyageGroup = new TripGroup
            {
                Name = legs[0].VoyageName ?? "Togt",
                Summary = $"{legs.Count} ture  ·  {nm:0.0} sm",
                HasHeader = true,
            };
            foreach (var row in legs.Select(BuildRow))
                voyageGroup.Add(row);
            groups.Add(voyageGroup);
        }

        return groups;
    }

    private static TripRowItem BuildRow(TripSummary trip)
    {
        var title = !string.IsNullOrWhiteSpace(trip.Name)
            ? trip.Name!
            : trip.StartUtc.ToLocalTime().ToString("d. MMM yyyy HH:mm");

        var lines = new List<string>
        {
            trip.StartUtc.ToLocalTime().ToString("d. MMM yyyy HH:mm"),
            FormatDuration(TimeSpan.FromSeconds(trip.DurationSeconds)),
            $"{trip.DistanceNm:0.0} sm",
        };
        if (trip.FuelUsedPercent is { } fuel)
            lines.Add($"⛽ {fuel:0}%");

        return new TripRowItem
        {
            Trip = trip,
            Title = title,
            Subtitle = string.Join("  ·  ", lines),
            IsOpen = trip.IsOpen,
            NotePreview = BuildNotePreview(trip.Notes),
            HasNote = !string.IsNullOrWhiteSpace(trip.Notes),
        };
    }

    /// Strips the trailing "other remarks" text so the list shows what was
    /// logged for this stretch rather than the same sentence every time.
    private static string BuildNotePreview(string? notes)
    {
        if (string.IsNullOrWhiteSpace(notes)) return "";
        // Multi-line notes become one line. TrimEntries also removes a '\r' left by CRLF line
        // endings, and blank lines are dropped.
        var flat = string.Join(" ", notes.Split('\n',
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        var tail = Strings.Get("Routes_OtherRemarks");
        var i = flat.IndexOf(tail, StringComparison.OrdinalIgnoreCase);
        // The tail is cut only when it ends the note, allowing at most two trailing characters
        // after it. With a 12-character tail in a 50-character note found at index 37, 13 ≤ 14, so
        // it is stripped; the same text mid-note is kept.
        if (i >= 0 && flat.Length - i <= tail.Length + 2)
            flat = flat[..i].TrimEnd();
        return flat;
    }

    private static string FormatDuration(TimeSpan span)
    {
        if (span.TotalHours >= 1.0)
            return $"{(int)span.TotalHours}t {span.Minutes:00}m";
        // A trip shorter than a minute shows "1m" rather than "0m".
        return $"{Math.Max(1, span.Minutes)}m";
    }

    private void ShowStatus(string text)
    {
        StatusLabel.Text = text;
        StatusLabel.IsVisible = true;
        TripsList.IsVisible = false;
    }

    private async void OnTripTapped(object? sender, TappedEventArgs e)
    {
        if (sender is not VisualElement { BindingContext: TripRowItem row })
            return;

        var detail = _services.GetRequiredService<RouteDetailPage>();
        detail.SetTrip(row.Trip);
        // This only marks the list as stale. The reload happens in OnAppearing once the modal is
        // closed.
        detail.TripChanged = () => _needsRefresh = true;

        var page = new NavigationPage(detail);
        NavigationPage.SetHasNavigationBar(detail, false);
        await Navigation.PushModalAsync(page);
    }

    private async void OnCloseClicked(object? sender, TappedEventArgs e) =>
        await Navigation.PopModalAsync(false);

    protected override bool OnBackButtonPressed()
    {
        // Hardware back acts like the close button
        Navigation.PopModalAsync(false);
        // Returning true suppresses the default back handling. The pop is not awaited.
        return true;
    }
}
