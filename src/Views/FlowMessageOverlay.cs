/*
 * Shows one Flow message as a full-screen announcement, chosen from the alarm list passed to
 * Update. Only alarms whose key starts with KeyPrefix count as messages. Pressing OK marks that
 * key plus its trigger time as closed, raises DismissRequested with the bare key, and reruns
 * Update on the last list, so the next message appears or the overlay hides. Closed marks are
 * dropped once that exact key and trigger time leave the active list.
 */
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Storage;
using System.Collections.Generic;
using System.Linq;

namespace Seltabex.Display.Views;

/// <summary>Full-screen announcement for Flow messages: the level color floods the whole
/// screen with clean typography and a single OK-button. A message closes when it is OK-ed
/// locally or when it is no longer active. OK remembers the exact trigger, so the same
/// message announced again later still gets through.</summary>
public sealed class FlowMessageOverlay : ContentView
{
    public const string KeyPrefix = "flowmsg:";

    private readonly Label _level;
    private readonly Label _title;
    private readonly Label _message;
    private readonly Label _time;
    private readonly Button _ok;
    /// <summary>
    /// Entries are built by KeyWith, so a closed mark applies to one triggering only, not to the
    /// message key in general.
    /// </summary>
    private readonly HashSet<string> _closedLocally = new();

    public event EventHandler<string>? DismissRequested;

    public FlowMessageOverlay()
    {
        _level = new Label { FontFamily = "Outfit", FontSize = 15, CharacterSpacing = 2, HorizontalTextAlignment = TextAlignment.Center, TextColor = Microsoft.Maui.Graphics.Colors.White };
        _title = new Label { FontFamily = "Outfit", FontSize = 18, HorizontalTextAlignment = TextAlignment.Center, TextColor = Microsoft.Maui.Graphics.Colors.White, Opacity = 0.85 };
        // The announcement text IS the content: big, centered on ANY window size (desktop included).
        _message = new Label { FontFamily = "Outfit", FontSize = 40, HorizontalTextAlignment = TextAlignment.Center, TextColor = Microsoft.Maui.Graphics.Colors.White, LineBreakMode = LineBreakMode.WordWrap };
        if (DeviceInfo.Idiom == DeviceIdiom.Phone) _message.FontSize = 28;
        _time = new Label { FontFamily = "Outfit", FontSize = 15, HorizontalTextAlignment = TextAlignment.Center, TextColor = Microsoft.Maui.Graphics.Colors.White, Opacity = 0.75 };
        _ok = new Button
        {
            Text = Strings.Get("Common_Ok"),
            FontFamily = "Outfit",
            FontSize = 18,
            TextColor = Microsoft.Maui.Graphics.Colors.Black,
            BackgroundColor = Microsoft.Maui.Graphics.Colors.White,
            CornerRadius = 28,
            HeightRequest = 56,
            WidthRequest = 220,
            HorizontalOptions = LayoutOptions.Center
        };
        _ok.Clicked += (_, __) =>
        {
            // The handler reads the message from the latest Update, so a click with nothing shown
            // does nothing.
            var msg = _shown;
            if (msg is null) return;
            _closedLocally.Add(KeyWith(msg.Key, msg.TriggeredUtc));
            DismissRequested?.Invoke(this, msg.Key);
            // Replaying the stored list lets the overlay hide or move to the next message at once,
            // without waiting for a new Update call.
            Update(_last);
        };

        Content = new Grid
        {
            Padding = new Thickness(32),
            Children =
            {
                new VerticalStackLayout
                {
                    Spacing = 18,
                    VerticalOptions = LayoutOptions.Center,
                    MaximumWidthRequest = 900,
                    Children = { _level, _message, _title, _time, new BoxView { HeightRequest = 12, Color = Microsoft.Maui.Graphics.Colors.Transparent }, _ok }
                }
            }
        };
        IsVisible = false;
    }

    /// <summary>
    /// This holds the list from the latest Update so the OK handler can recompute what to show.
    /// </summary>
    private IReadOnlyList<ActiveAlarm> _last = System.Array.Empty<ActiveAlarm>();
    private ActiveAlarm? _shown;

    public void Update(System.Collections.Generic.IReadOnlyList<ActiveAlarm> active)
    {
        _last = active;
        var messages = active.Where(a => a.Key.StartsWith(KeyPrefix, System.StringComparison.Ordinal)).ToList();
        // A mark is removed when no current message has the same key and trigger ticks. If the
        // same message is triggered again with a new time, it shows again.
        _closedLocally.RemoveWhere(k => messages.All(a => KeyWith(a.Key, a.TriggeredUtc) != k));
        // Critical beats warning, and warning beats info or any other level. Within a level, the
        // newest trigger wins. For example, a warning from 10:05 shows before a warning from
        // 09:50.
        var shown = messages
            .Where(a => !_closedLocally.Contains(KeyWith(a.Key, a.TriggeredUtc)))
            .OrderByDescending(a => Rank(a.Level))
            .ThenByDescending(a => a.TriggeredUtc)
            .FirstOrDefault();
        _shown = shown;
        if (shown is null) { IsVisible = false; return; }

        // Any level other than critical or info, including an unknown one, gets the warning color
        // and name.
        var (color, name) = shown.Level switch
        {
            "critical" => (Microsoft.Maui.Graphics.Color.FromArgb("#B3140F"), "Flows_LevelCritical"),
            "info" => (Microsoft.Maui.Graphics.Color.FromArgb("#1F4E8C"), "Flows_LevelInfo"),
            _ => (Microsoft.Maui.Graphics.Color.FromArgb("#B86B00"), "Flows_LevelWarning"),
        };
        BackgroundColor = color;
        _level.Text = Strings.Get(name).ToUpperInvariant();
        _message.Text = shown.Message;
        _title.Text = shown.Type;
        // the title only says something else when it differs from the message text;
        // otherwise it would be the same text printed twice
        _title.IsVisible = !string.Equals(shown.Type, shown.Message, System.StringComparison.Ordinal);
        // The trigger time is converted from UTC to the device's local time and shows only hours
        // and minutes.
        _time.Text = shown.TriggeredUtc.ToLocalTime().ToString("HH:mm");
        IsVisible = true;
    }

    /// <summary>
    /// Info and any unknown level share the lowest rank, 0.
    /// </summary>
    private static int Rank(string level) => level switch { "critical" => 2, "warning" => 1, _ => 0 };

    /// <summary>
    /// For example, key "flowmsg:a" with 638000000000000000 ticks becomes
    /// "flowmsg:a|638000000000000000".
    /// </summary>
    private static string KeyWith(string key, System.DateTime triggered) => key + "|" + triggered.Ticks;
}
