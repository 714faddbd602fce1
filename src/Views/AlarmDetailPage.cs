/*
 * Builds a detail page for one alarm history entry: a card with type, message and status, plus
 * either a hint or a close action, followed by a list of timestamps, a source label and a
 * duration. The page is opened either as its own modal wrapped in a NavigationPage or pushed onto
 * an existing stack, and the stored _ownModal flag tells CloseAsync which way to pop. Closing an
 * active alarm asks for confirmation, calls the API and reports success or failure before the page
 * leaves.
 */
using Seltabex.Display.Controls;
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;

namespace Seltabex.Display.Views;

public sealed class AlarmDetailPage : ContentPage
{
    private readonly IApiClient _api;
    private readonly bool _remote;
    private readonly AlarmHistoryItem _alarm;
    /// <summary>
    /// True when the page was opened through ShowAsync as its own modal, so closing pops the modal
    /// stack instead of the navigation stack.
    /// </summary>
    private readonly bool _ownModal;

    public static Task ShowAsync(INavigation nav, IApiClient api, bool remote, AlarmHistoryItem alarm)
    {
        var p = new AlarmDetailPage(api, remote, alarm, true);
        NavigationPage.SetHasNavigationBar(p, false);
        return nav.PushModalAsync(new NavigationPage(p), false);
    }

    public static Task PushAsync(INavigation nav, IApiClient api, bool remote, AlarmHistoryItem alarm)
    {
        var p = new AlarmDetailPage(api, remote, alarm, false);
        NavigationPage.SetHasNavigationBar(p, false);
        return nav.PushAsync(p, false);
    }

    private AlarmDetailPage(IApiClient api, bool remote, AlarmHistoryItem alarm, bool ownModal)
    {
        _api = api;
        _remote = remote;
        _alarm = alarm;
        _ownModal = ownModal;
        this.SetAppThemeColor(BackgroundColorProperty,
            Color.FromArgb("#F2F3F7"), Color.FromArgb("#07091A"));

        // The status checks run in order: an active alarm wins over a user close, and a user close
        // wins over a clear.
        var status = alarm is null ? Strings.Get("Alarms_StatusNoEnd")
                   : alarm.IsActive ? Strings.Get("AlarmDetail_StatusActive")
                   : alarm.ClosedByUserUtc is not null ? Strings.Get("AlarmDetail_ClosedByUser")
                   : alarm.ClearedUtc is not null ? Strings.Get("AlarmDetail_Cleared")
                   : Strings.Get("Alarms_StatusNoEnd");

        var column = new VerticalStackLayout { Padding = new Thickness(16, 8, 16, 32) };

        var card = new SettingsGroup();
        card.Rows.Add(new SettingsRow
        {
            Title = alarm.Type,
            Subtitle = alarm.Message,
            Value = status,
            IsDestructive = alarm.IsActive,
            IsValueWarning = alarm.IsActive,
        });

        // An active alarm whose key is exactly "mob" gets a hint row instead of a close action, so
        // it cannot be dismissed from this page.
        if (alarm.IsActive && alarm.Key == "mob")
        {
            card.Rows.Add(new SettingsRow { Title = Strings.Get("Alarms_MobHint") });
        }
        else if (alarm.IsActive)
        {
            var close = new SettingsRow { Title = Strings.Get("Alarms_Close"), IsAction = true };
            close.Tapped += async (_, _) => await DismissAsync(close);
            card.Rows.Add(close);
        }

        column.Add(card);

        var facts = new SettingsGroup();

        void AddFact(string labelKey, string value) =>
            facts.Rows.Add(new SettingsRow { Title = Strings.Get(labelKey), Value = value });

        AddFact("AlarmDetail_Source", SourceText(alarm.Key));
        AddFact("AlarmDetail_Raised", Full(alarm.RaisedUtc));
        if (alarm.ClearedUtc is { } cleared) AddFact("AlarmDetail_Cleared", Full(cleared));
        if (alarm.ClosedByUserUtc is { } closed) AddFact("AlarmDetail_ClosedByUser", Full(closed));
        AddFact("AlarmDetail_Notified", alarm.NotifiedUtc is { } n ? Full(n) : "—");

        // Duration is measured to the user close first, then to the clear, and for a still-active
        // alarm to now. An inactive alarm with neither time gets no duration row.
        if (alarm.ClosedByUserUtc is { } cb) AddFact("AlarmDetail_Duration", Duration(AsUtc(cb) - AsUtc(alarm.RaisedUtc)));
        else if (alarm.ClearedUtc is { } cl) AddFact("AlarmDetail_Duration", Duration(AsUtc(cl) - AsUtc(alarm.RaisedUtc)));
        else if (alarm.IsActive) AddFact("AlarmDetail_Duration", Duration(DateTime.UtcNow - AsUtc(alarm.RaisedUtc)));

        column.Add(facts);

        var root = new Grid
        {
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) }
        };
        root.Add(PageHeader.Build(Strings.Get("AlarmDetail_Title"), null,
            async () => await CloseAsync()), 0, 0);
        root.Add(new ScrollView { Content = column }, 0, 1);
        Content = root;
    }

    /// <summary>
    /// Returning true consumes the back button so the page's own pop logic runs instead of the
    /// default. The close task is started without being awaited.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        _ = CloseAsync();
        return true;
    }

    /// <summary>
    /// Both branches check the stack before popping, so a second close request or an empty stack
    /// does nothing.
    /// </summary>
    private async Task CloseAsync()
    {
        if (_ownModal)
        {
            if (Navigation.ModalStack.Count > 0) await Navigation.PopModalAsync(false);
        }
        else if (Navigation.NavigationStack.Count > 1)
        {
            await Navigation.PopAsync(false);
        }
    }

    /// <summary>
    /// The button is disabled while the request runs so it cannot be sent twice, and it is enabled
    /// again only if the dismissal fails. On success the page closes itself after the message.
    /// </summary>
    private async Task DismissAsync(View button)
    {
        if (!await DisplayAlertAsync(Strings.Get("Alarms_CloseConfirmTitle"),
                Strings.Format("Alarms_CloseConfirm", _alarm.Type),
                Strings.Get("Alarms_Close"), Strings.Get("Common_Cancel")))
        {
            return;
        }

        button.IsEnabled = false;
        if (await _api.DismissAlarmAsync(_alarm.Key))
        {
            await DisplayAlertAsync(Strings.Get("AlarmDetail_Title"),
                Strings.Get(_remote ? "Alarms_ClosedRemote" : "Alarms_ClosedLocal"), Strings.Get("Common_Ok"));
            await CloseAsync();
        }
        else
        {
            button.IsEnabled = true;
            // The API's last error is added on a new line in parentheses only when it is
            // non-empty.
            await DisplayAlertAsync(Strings.Get("AlarmDetail_Title"),
                Strings.Get("Alarms_CloseFailed") + (_api.LastError?.Length > 0 ? "\n(" + _api.LastError + ")" : ""),
                Strings.Get("Common_Ok"));
        }
    }

    /// <summary>
    /// Only the part before the first colon chooses the label, so "geofence:abc" maps like
    /// "geofence". A key with no colon is used whole, and an unknown or empty head falls back to
    /// the "other" label.
    /// </summary>
    private static string SourceText(string key)
    {
        var head = key.Split(':')[0];
        var tag = head switch
        {
            "lowbatt" => "AlarmSource_Battery",
            "geofence" => "AlarmSource_Anchor",
            "shorepower" or "shorepower-overload" => "AlarmSource_ShorePower",
            "undervoltage" => "AlarmSource_Supply",
            "engine" => "AlarmSource_Engine",
            "n2kalert" => "AlarmSource_Bus",
            "mob" => "AlarmSource_Mob",
            "dsccall" or "dsc" => "AlarmSource_Dsc",
            "aiscollision" => "AlarmSource_AisEncounter",
            "routeweather" or "plannedweather" => "AlarmSource_RouteWeather",
            _ => "AlarmSource_Other",
        };
        return Strings.Get(tag);
    }

    /// <summary>
    /// Unspecified times are taken to already be UTC and only get relabelled, while Local and Utc
    /// times are converted.
    /// </summary>
    private static DateTime AsUtc(DateTime t) => t.Kind != DateTimeKind.Unspecified ? t.ToUniversalTime() : DateTime.SpecifyKind(t, DateTimeKind.Utc);

    private static string Full(DateTime utc) => AsUtc(utc).ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss");

    /// <summary>
    /// The largest unit that is still under one of the next unit decides the format. For example,
    /// 45 s gives "45 s", 90 minutes gives "1 t 30 min", and 26 hours gives "1 d 2 t". A negative
    /// span is shown as "0 s".
    /// </summary>
    private static string Duration(TimeSpan span) =>
        span.TotalMinutes < 1 ? $"{Math.Max(0, (int)span.TotalSeconds)} s"
      : span.TotalHours < 1 ? $"{(int)span.TotalMinutes} min"
      : span.TotalDays < 1 ? $"{(int)span.TotalHours} t {span.Minutes} min"
      : $"{(int)span.TotalDays} d {span.Hours} t";
}
