using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using Seltabex.Display.Views;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Controls.Shapes;
using System.Windows.Input;
namespace Seltabex.Display.Controls;

/// <summary>System alarms as a quick-win instrument card: a count badge in the
/// header and each active alarm with an Acknowledge button, mirroring the
/// alarms page.</summary>
public sealed class AlarmInstrumentCard : ContentView, IInstrumentCard
{
    private static readonly Color Red = Color.FromArgb("#D4374A");
    private static readonly Color Green = Color.FromArgb("#5FB98A");

    private readonly IApiClient _api;
    private readonly RemoteConnectionState _remote;
    private readonly Label _countLabel;
    private readonly Border _countBadge;
    private readonly VerticalStackLayout _rows = new() { Spacing = 6 };
    private readonly Label _none;
    private readonly HashSet<string> _pending = new();
    private string? _signature;

    public AlarmInstrumentCard(IApiClient api, RemoteConnectionState remote)
    {
        _api = api;
        _remote = remote;

        var title = new Label { Style = Find("SectionLabel"), Text = Strings.Get("AlarmCard_Title"), VerticalOptions = LayoutOptions.Center };
        // Outfit bold white on a red pill.
        _countLabel = new Label { FontFamily = "Outfit", FontSize = 12, FontAttributes = FontAttributes.Bold, TextColor = Colors.White, VerticalOptions = LayoutOptions.Center };
        _countBadge = new Border { IsVisible = false, BackgroundColor = Red, StrokeThickness = 0, StrokeShape = new RoundRectangle { CornerRadius = 10 }, Padding = new Thickness(8, 1), VerticalOptions = LayoutOptions.Center, Content = _countLabel };
        var all = new Label { Text = Strings.Get("AlarmCard_All") + " ›", FontFamily = "Outfit", FontSize = 13, TextColor = Color.FromArgb("#C8A96E"), VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.End, Padding = new Thickness(8, 4) };
        all.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(async () => await OpenListAsync()) });

        var header = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 8
        };
        header.Add(title, 0, 0);
        header.Add(_countBadge, 1, 0);
        header.Add(all, 2, 0);

        _none = new Label { Text = "✓  " + Strings.Get("AlarmCard_None"), FontFamily = "Outfit", FontSize = 15, TextColor = Green, VerticalOptions = LayoutOptions.Center };

        var grid = new Grid
        {
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) },
            RowSpacing = 8
        };
        grid.Add(header, 0, 0);
        grid.Add(new ScrollView { Content = _rows, VerticalScrollBarVisibility = ScrollBarVisibility.Never }, 0, 1);
        // Shares row 1 with the scroll view; Refresh shows it only when the list is empty.
        grid.Add(_none, 0, 1);

        Content = new Border { Style = Find("InstrumentCardBorder"), Content = grid };
    }
    public CompactReading? Compact => null;

    public void Refresh(LiveDataStore store)
    {
        // An alarm being closed locally vanishes at once rather than lingering
        // until the device's next broadcast confirms it (see _pending).
        var alarms = store.ActiveAlarms.Where(a => !_pending.Contains(a.Key)).OrderByDescending(a => a.TriggeredUtc).ToList();
        _countLabel.Text = alarms.Count.ToString();
        _countBadge.IsVisible = alarms.Count > 0;
        _none.IsVisible = alarms.Count == 0;

        // Refreshes can repeat with unchanged data, and clearing + re-adding the rows
        // each time would make Acknowledge effectively unclickable (the tap had to land
        // between two rebuilds). Rebuild only when the set of alarms actually changed.
        var signature = string.Join("|", alarms.Select(a => a.Key + a.Message));
        if (signature == _signature)
            return;
        _signature = signature;

        _rows.Children.Clear();
        foreach (var alarm in alarms)
            _rows.Add(Row(alarm));
    }

    private View Row(ActiveAlarm alarm)
    {
        var text = new VerticalStackLayout
        {
            Spacing = 1,
            VerticalOptions = LayoutOptions.Center,
            Children =
            {
                new Label { Text = alarm.Type, FontFamily = "Outfit", FontAttributes = FontAttributes.Bold, FontSize = 14, TextColor = Colors.White, MaxLines = 1, LineBreakMode = LineBreakMode.TailTruncation },
                new Label { Text = alarm.Message, FontFamily = "Outfit", FontSize = 12, TextColor = Color.FromArgb("#E8EDF5"), MaxLines = 2, LineBreakMode = LineBreakMode.TailTruncation },
                // Same relative stamp the alarms page uses.
                new Label { Text = AlarmsPage.When(alarm.TriggeredUtc), FontFamily = "DMMonoLight", FontSize = 11, TextColor = Color.FromArgb("#B8C2D6") },
            }
        };
        // Tapping the text opens the event — the Acknowledge button keeps its own tap.
        text.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(async () => await OpenDetailAsync(alarm)) });

        var row = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 10
        };
        row.Add(text, 0, 0);

        // The "mob" alarm gets no Acknowledge button; its text can still be tapped to open the event.
        if (alarm.Key != "mob")
        {
            var ack = new Button
            {
                Text = Strings.Get("AlarmCard_Acknowledge"), FontFamily = "Outfit", FontAttributes = FontAttributes.Bold, FontSize = 13,
                BackgroundColor = Colors.White, TextColor = Red, Padding = new Thickness(12, 4), MinimumHeightRequest = 34,
                VerticalOptions = LayoutOptions.Center
            };
            // The handler captures this row's button so AcknowledgeAsync can disable it and find
            // its row.
            ack.Clicked += async (_, _) => await AcknowledgeAsync(alarm, ack);
            row.Add(ack, 1, 0);
        }

        return new Border
        {
            StrokeShape = new RoundRectangle { CornerRadius = 10 }, Stroke = Color.FromArgb("#8A1F2C"), StrokeThickness = 1,
            BackgroundColor = Color.FromArgb("#5A1A24"), Padding = new Thickness(12, 8), Content = row
        };
    }

    /// <summary>Drops the closed row right away and keeps it off for ten seconds. Once the request returns, success
    /// simply leaves the key in <see cref="_pending"/> until the window lapses, while a failure clears the key and
    /// resets the signature so the next refresh brings the still-active alarm back.</summary>
    private async Task AcknowledgeAsync(ActiveAlarm alarm, Button button)
    {
        // Blocks a second tap from sending another dismiss while the first is in flight.
        button.IsEnabled = false;
        _pending.Add(alarm.Key);
        // Cleared so the next refresh rebuilds instead of comparing against the list that still
        // held this alarm.
        _signature = null;
        // The button sits in the row grid, which is the content of the Border that Row returns, so
        // Parent.Parent is the entry in _rows. The cast depends on that nesting staying as built.
        _rows.Children.Remove((View)button.Parent.Parent);

        if (!await _api.DismissAlarmAsync(alarm.Key))
        {
            _pending.Remove(alarm.Key);
            // Cleared again so the next refresh rebuilds with the alarm restored, whatever
            // signature a refresh wrote during the await.
            _signature = null;
            // The alert is skipped when the card is not attached to a window.
            if (Window?.Page is Page page)
                await page.DisplayAlertAsync(Strings.Get("Alarms_Title"), Strings.Get("Alarms_CloseFailed"), Strings.Get("Common_Ok"));
            return;
        }

        // The delay continues off the UI thread, so the removal is posted back to the main thread
        // where Refresh also reads _pending. After ten seconds the alarm shows again if the device
        // still reports it.
        _ = Task.Delay(TimeSpan.FromSeconds(10)).ContinueWith(_ => MainThread.BeginInvokeOnMainThread(()
            => _pending.Remove(alarm.Key)));
    }

    private INavigation? Nav => Window?.Page?.Navigation;
    /// <summary>
    /// Without a window there is nothing to navigate with, and the tap does nothing.
    /// </summary>
    private Task OpenListAsync() => Nav is { } nav ? AlarmsPage.ShowAsync(nav, _api, _remote.IsRemote) : Task.CompletedTask;
    private Task OpenDetailAsync(ActiveAlarm alarm)
        => Nav is { } nav
            ? AlarmDetailPage.ShowAsync(nav, _api, _remote.IsRemote, new AlarmHistoryItem
            {
                Key = alarm.Key, Type = alarm.Type, Message = alarm.Message,
                RaisedUtc = alarm.TriggeredUtc, IsActive = true
            })
            : Task.CompletedTask;
    /// <summary>
    /// Returns null when there is no application, the key is missing or the resource is not a
    /// Style.
    /// </summary>
    private static Style? Find(string key) => Microsoft.Maui.Controls.Application.Current?.Resources.TryGetValue(key, out var r) == true ? r as Style : null;
}
