/*
 * Shows the alarm list as a modal page: active alarms first, each with a close action when
 * allowed, then a paged history of ended alarms. Once the page has loaded, it fetches history from
 * the API and repeats every 10 seconds through a dispatcher timer that Unloaded stops, and a _busy
 * flag keeps fetches from overlapping. RefreshAsync hands the rows to Show, which compares a
 * signature string with the last one and calls Fill to rebuild the rows only when it has changed.
 * When history can't be fetched, it falls back to the active-alarm call and shows those alarms
 * without close actions. PageHeader builds the shared title bar with its round back button.
 */
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using Microsoft.Maui.Controls.Shapes;
using Seltabex.Display.Controls;

namespace Seltabex.Display.Views;

/// <summary>
/// Alarmer — Netflix-stil: aktive øverst, "Luk alarm" til ansvarshavende,
/// derunder historik. Gælder også når panelet står, så man kan lukke fra telefonen.
/// </summary>
public sealed class AlarmsPage : ContentPage
{
    /// <summary>
    /// Number of history rows shown at first, and the number added by each tap on the show-more
    /// row.
    /// </summary>
    private const int PageSize = 50;
    /// <summary>
    /// Wraps the page in a NavigationPage with its bar hidden, since PageHeader draws its own back
    /// button, and pushes it modally without animation; CloseAsync later pops it from the modal
    /// stack.
    /// </summary>
    public static Task ShowAsync(INavigation nav, IApiClient api, bool remote)
    {
        var page = new AlarmsPage(api, remote);
        NavigationPage.SetHasNavigationBar(page, false);
        return nav.PushModalAsync(new NavigationPage(page), animated: false);
    }

    private readonly IApiClient _api;
    private readonly bool _remote;
    private readonly SettingsGroup _active = new() { Title = Strings.Get("Alarms_ActiveHeading") };
    private readonly SettingsGroup _history = new() { Title = Strings.Get("Alarms_HistoryHeading") };
    private readonly Label _status;
    private readonly ActivityIndicator _loading = new() { IsRunning = true, Color = Color.FromArgb("#C8A96E"),
                                                        Margin = new Thickness(0, 24) };
    /// <summary>
    /// Created anew on each Loaded, and stopped on Unloaded and in CloseAsync.
    /// </summary>
    private IDispatcherTimer? _timer;
    private List<AlarmHistoryItem> _rows = new();
    /// <summary>
    /// Not reset by refreshes, so a history the user has expanded stays expanded while the timer
    /// redraws.
    /// </summary>
    private int _shown = PageSize;
    /// <summary>
    /// Set for the whole of RefreshAsync, so a timer tick or a dismiss that arrives during a fetch
    /// returns at once instead of fetching in parallel.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// False when only the fallback active-alarm list is shown, which leaves out the close rows.
    /// </summary>
    private bool _canClose;
    /// <summary>
    /// Last signature built by Show; null forces the next Show to redraw.
    /// </summary>
    private string? _signature;

    private AlarmsPage(IApiClient api, bool remote)
    {
        _api = api; _remote = remote;
        this.SetAppThemeColor(VisualElement.BackgroundColorProperty, Color.FromArgb("#F2F3F7"), Color.FromArgb("#07091A"));

        _status = new Label { FontSize = 13, IsVisible = false, Margin = new Thickness(16, 0, 16, 16),
                              LineBreakMode = LineBreakMode.WordWrap };
        _status.SetAppThemeColor(Label.TextColorProperty, Color.FromArgb("#6B7385"), Color.FromArgb("#8A93AB"));

        // Both groups stay hidden until Fill has rows for them, so at first only the loading
        // indicator shows.
        _active.IsVisible = false; _history.IsVisible = false;
        var grid = new Grid
        {
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) }
        };
        grid.Add(PageHeader.Build(Strings.Get("Alarms_Title"),
                    Strings.Get(remote ? "Alarms_SubtitleRemote" : "Alarms_SubtitleLocal"),
                    async () => await CloseAsync()), 0, 0);
        grid.Add(new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Padding = new Thickness(16, 8, 16, 32),
                Children = { _loading, _status, _active, _history }
            }
        }, 0, 1);
        Content = grid;

        // Loaded hver gang siden bliver vist — også når vi kommer tilbage. Uden det fryser
        // listen til den lukkes og åbnes igen, og en ny alarm vises først dér.
        Loaded += async (_, _) =>
        {
            // The first fetch runs before the timer is created, so the first tick comes 10 seconds
            // after the list is first filled.
            await RefreshAsync();
            _timer = Dispatcher.CreateTimer();
            _timer.Interval = TimeSpan.FromSeconds(10);
            _timer.Tick += async (_, _) => await RefreshAsync();
            _timer.Start();
        };
        // Stopping here keeps a page that is off screen from polling the API.
        Unloaded += (_, _) => _timer?.Stop();
    }

    /// <summary>
    /// Returning true consumes the hardware back press; the close runs without being awaited and
    /// does the same timer stop and modal pop as the header button.
    /// </summary>
    protected override bool OnBackButtonPressed() { _ = CloseAsync(); return true; }

    private async Task CloseAsync()
    {
        _timer?.Stop();
        // The check keeps PopModalAsync from being called when nothing is on the modal stack.
        if (Navigation.ModalStack.Count > 0) await Navigation.PopModalAsync(animated: false);
    }

    private async Task RefreshAsync()
    {
        if (_busy) return;
        _busy = true;
        try
        {
            // Null from the history call means it could not be used, and the fallback below takes
            // over.
            var rows = (await _api.GetAlarmHistoryAsync(30)) is { } hendelser ? hendelser : null;
            if (rows == null)
            {
                // Endpointet findes ikke på serveren endnu, eller den kunne ikke nås. Ældre
                // server: vis mindst de aktive alarmer, som også når i Status. Ellers vises
                // der en fortsat-prøv besked i stedet for en evigt snurrende cirkel.
                var aktive = await _api.GetActiveAlarmsAsync();
                // The text depends on the fallback: a list of active alarms, even an empty one,
                // gives the history-unavailable text, while null gives the load-failed text.
                _status.Text = Strings.Get(aktive != null ? "Alarms_HistoryUnavailable" : "Alarms_LoadFailed");
                _status.IsVisible = true;
                // Active alarms are mapped into history items marked active, with their trigger
                // time as the raise time, and passed with canClose false so Fill adds no close
                // rows; if both calls failed, an empty list is shown.
                Show((aktive?.Select(a => new AlarmHistoryItem
                    { Key = a.Key, Type = a.Type, Message = a.Message, RaisedUtc = a.TriggeredUtc, IsActive = true }).ToList())
                     ?? new List<AlarmHistoryItem>(), canClose: false);
                return;
            }
            // A successful fetch hides any earlier fallback, failure or closed message.
            _status.IsVisible = false;
            Show(rows, canClose: true);
        }
        finally { _busy = false; _loading.IsVisible = false; }
    }

    /// <summary>
    /// Called on every fetch; it stores the rows and the close permission for Fill only when they
    /// differ from the last call.
    /// </summary>
    private void Show(List<AlarmHistoryItem> rows, bool canClose)
    {
        // Der hentes igen hvert 10. sekund; rækkerne gentegnes kun når der er kommet noget nyt.
        string sig = canClose + "|" + string.Join(";", rows.Select(r => $"{r.Key}{r.RaisedUtc.Ticks}{r.ClearedUtc?.Ticks}{r.ClosedByUserUtc?.Ticks}{r.IsActive}"));
        // The signature is the canClose flag plus each row's key, raise, clear and user-close
        // ticks and active flag, in order; a change only in message or type leaves it equal.
        // Example: two refreshes that return the same three unchanged alarms give the same string,
        // so the second returns without touching the view.
        if (sig == _signature) return;
        _signature = sig;
        _rows = rows;
        _canClose = canClose;
        Fill();
    }

    /// <summary>
    /// Rebuilds both groups from _rows; Show calls it on new data and the show-more row calls it
    /// directly.
    /// </summary>
    private void Fill()
    {
        var aktive = _rows.Where(r => r.IsActive).OrderByDescending(r => r.RaisedUtc).ToList();
        var actions = new List<View>();
        // A placeholder row keeps the active group visible when nothing is active.
        if (aktive.Count == 0)
            actions.Add(new SettingsRow { Title = Strings.Get("Alarms_NoneActive") });
        foreach (var a in aktive)
        {
            var row = new SettingsRow
            {
                Title = a.Type,
                Subtitle = $"{a.Message}\n{Strings.Format("Alarms_Since", When(a.RaisedUtc))}",
                IsDestructive = true,
                ShowChevron = true
            };
            // Each lambda captures its own foreach variable, so a tap opens the detail page for
            // that alarm.
            row.Tapped += async (_, _) => await AlarmDetailPage.PushAsync(Navigation, _api, _remote, a);
            actions.Add(row);
            // Mobilalarmen er ikke noget man slukker på en knap, men på telefonen.
            if (a.Key == "mob")
                actions.Add(new SettingsRow { Title = Strings.Get("Alarms_MobHint") });
            else if (_canClose)
            {
                // Close rows appear only for alarms other than "mob" and only when the full
                // history loaded.
                var close = new SettingsRow { Title = Strings.Get("Alarms_Close"), IsAction = true };
                // The close row itself is passed so DismissAsync can disable it while the request
                // runs.
                close.Tapped += async (_, _) => await DismissAsync(a, close);
                actions.Add(close);
            }
        }
        _active.SetRows(actions);
        _active.IsVisible = true;

        // Ended alarms, newest first; only the first _shown of them are drawn.
        var old = _rows.Where(r => !r.IsActive).OrderByDescending(r => r.RaisedUtc).ToList();
        var items = new List<View>();
        if (old.Count == 0)
            items.Add(new SettingsRow { Title = Strings.Get("Alarms_NoHistory") });
        foreach (var item in old.Take(_shown))
            items.Add(HistoryRow(item));
        // Example: with 120 ended alarms and _shown at 50, 50 rows show plus a show-more row
        // valued 70; one tap makes _shown 100 and the value 20, the next makes it 150 and the row
        // disappears.
        if (old.Count > _shown)
        {
            var more = new SettingsRow { Title = Strings.Get("Alarms_ShowMore"), Value = $"{old.Count - _shown}", IsAction = true };
            // Refills straight from _rows, with no new fetch and no change to the signature.
            more.Tapped += (_, _) => { _shown += PageSize; Fill(); };
            items.Add(more);
        }
        _history.SetRows(items);
        _history.IsVisible = true;
    }

    /// <summary>
    /// Asks for confirmation first; cancelling returns without sending any request.
    /// </summary>
    private async Task DismissAsync(AlarmHistoryItem a, SettingsRow row)
    {
        if (!await DisplayAlertAsync(Strings.Get("Alarms_CloseConfirmTitle"),
                Strings.Format("Alarms_CloseConfirm", a.Type),
                Strings.Get("Alarms_Close"), Strings.Get("Common_Cancel")))
            return;
        // Disabled during the request so a second tap can't send another dismiss.
        row.IsEnabled = false;
        if (await _api.DismissAlarmAsync(a.Key))
        {
            // Tving gentegning, og vis derefter at serveren sagde ok.
            _signature = null;
            await RefreshAsync();
            // The status text is set after the refresh because a successful refresh hides the
            // status label.
            _status.Text = Strings.Get(_remote ? "Alarms_ClosedRemote" : "Alarms_ClosedLocal");
            _status.IsVisible = true;
        }
        else
        {
            // Re-enabled so the user can try again after the error dialog.
            row.IsEnabled = true;
            await DisplayAlertAsync(Strings.Get("Alarms_Title"),
                Strings.Get("Alarms_CloseFailed") + ApiFejl(), Strings.Get("Common_Ok"));
        }
    }

    // Hvad serveren siger når den afviser — uden det kan man som bruger ikke se forskel på
    // "admin kræves" og at alarmen faktisk blev lukket. Vises som den står.
    private string ApiFejl()
    {
        // Gives an empty string when no error text is known; otherwise gives the text on its own
        // line in parentheses, to be appended to the failure message.
        var s = _api.LastError;
        return string.IsNullOrEmpty(s) ? "" : "\n(" + s + ")";
    }

    /// <summary>
    /// The subtitle prefers the user-close time, then the clear time, then a no-end text; Value
    /// shows the raise time.
    /// </summary>
    private View HistoryRow(AlarmHistoryItem r)
    {
        var row = new SettingsRow
        {
            Title = r.Type,
            Subtitle = $"{r.Message}\n{(r.ClosedByUserUtc is { } user ? Strings.Format("Alarms_StatusClosedByUser", When(user))
                                       : r.ClearedUtc is { } e ? Strings.Format("Alarms_StatusCleared", When(e))
                                       : Strings.Get("Alarms_StatusNoEnd"))}",
            Value = When(r.RaisedUtc),
            ShowChevron = true
        };
        row.Tapped += async (_, _) => await AlarmDetailPage.PushAsync(Navigation, _api, _remote, r);
        return row;
    }

    /// <summary>
    /// An Unspecified kind is treated as UTC before conversion to local time. Times from today show
    /// only hour and minute, such as "14:05", and older ones add day and month.
    /// </summary>
    internal static string When(DateTime utc)
    {
        var lokal = (utc.Kind == DateTimeKind.Unspecified
            ? DateTime.SpecifyKind(utc, DateTimeKind.Utc) : utc).ToLocalTime();
        return lokal.Date == DateTime.Today ? lokal.ToString("HH:mm") : lokal.ToString("dd.MM HH:mm");
    }
}

/// <summary>Fælles sidehoved — også brugt af de indstillinger der sender til displayet.</summary>
internal static class PageHeader
{
    /// <summary>
    /// Builds a two-column grid with the round back button in an auto-width column and the title
    /// stack filling the rest.
    /// </summary>
    public static View Build(string title, string? subtitle, Func<Task> back)
    {
        var doer = new Border
        {
            WidthRequest = 36, HeightRequest = 36, Padding = 0, StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = 18 },
            VerticalOptions = LayoutOptions.Center
        };
        doer.SetAppThemeColor(VisualElement.BackgroundColorProperty, Color.FromArgb("#D97706"), Color.FromArgb("#E0A82E"));
        // The three points draw a left-pointing chevron in a 12 by 22 area, centred in the 36-unit
        // button.
        var chevron = new Polyline
        {
            Points = new PointCollection { new(9, 3), new(3, 11), new(9, 19) },
            StrokeThickness = 2.5,
            StrokeLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            WidthRequest = 12, HeightRequest = 22,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        };
        chevron.SetAppTheme<Brush>(Shape.StrokeProperty, new SolidColorBrush(Colors.White), new SolidColorBrush(Color.FromArgb("#12161F")));
        doer.Content = new Grid { Children = { chevron } };
        // Kun et tryk på selve knappen går tilbage; et tryk i rækken ved siden af titlen
        // skulle ellers lukke siden.
        doer.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(async () => await back()) });

        // Tail truncation keeps a long title on one line.
        var titel = new Label { Text = title, FontSize = 22, FontAttributes = FontAttributes.Bold,
                                LineBreakMode = LineBreakMode.TailTruncation };
        titel.SetAppThemeColor(Label.TextColorProperty, Color.FromArgb("#0F1A2E"), Color.FromArgb("#E8EDF5"));
        var titelStak = new VerticalStackLayout { Spacing = 0, VerticalOptions = LayoutOptions.Center,
                                                  Children = { titel } };
        // A null or blank subtitle adds no second label.
        if (!string.IsNullOrWhiteSpace(subtitle))
        {
            var undertitel = new Label { Text = subtitle, FontSize = 13 };
            undertitel.SetAppThemeColor(Label.TextColorProperty, Color.FromArgb("#6B7385"), Color.FromArgb("#8A93AB"));
            titelStak.Add(undertitel);
        }

        var header = new Grid
        {
            Padding = new Thickness(16, 12), ColumnSpacing = 12,
            ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) }
        };
        header.Add(doer, 0, 0);
        header.Add(titelStak, 1, 0);
        return header;
    }
}
