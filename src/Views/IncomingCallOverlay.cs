/*
 * Builds a modal card that presents one incoming DSC call and lets the user acknowledge it. The
 * owner calls Update with the full call list. Update picks the newest call that is not dismissed
 * upstream, not dismissed here and younger than two minutes, then fills the labels and shows the
 * card, or hides the card when nothing qualifies. Showing the card starts a timer that pulses the
 * ring, and hiding it stops the timer. Pressing OK records the call id locally, hides the card and
 * raises DismissRequested so the owner can mark the call dismissed in its own data.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;

namespace Seltabex.Display.Views;

/// <summary>
/// "Incoming DSC call" overlay for the radiotelephone view — caller, MMSI and the VHF channel
/// to reply on. Shows for a limited time after the call arrives; OK dismisses it.
/// </summary>
public sealed class IncomingCallOverlay : ContentView
{
    /// <summary>
    /// Raised with the id of the acknowledged call, after the overlay has already hidden itself.
    /// </summary>
    public event EventHandler<string>? DismissRequested;

    /// <summary>
    /// Age limit for a call to qualify, checked only when Update runs, so an expired call stays on
    /// screen until the next Update.
    /// </summary>
    static readonly TimeSpan ShowFor = TimeSpan.FromMinutes(2);
    static readonly Color Gold = Color.FromArgb("#C8A96E");

    readonly Label _caller, _mmsi, _channel, _kind;
    readonly Border _ring;
    /// <summary>
    /// Ids acknowledged here, so a call stays hidden even while the list passed to Update still
    /// reports it as not dismissed.
    /// </summary>
    readonly HashSet<string> _dismissedLocally = new();
    /// <summary>
    /// Id of the call on screen; it is null until the first call is shown, and while it is null OK
    /// does nothing.
    /// </summary>
    string? _currentId;
    IDispatcherTimer? _pulse;
    /// <summary>
    /// Flips on each tick to choose the next ring scale, alternating between enlarged and normal.
    /// </summary>
    bool _pulseOut;

    public IncomingCallOverlay()
    {
        IsVisible = false;
        BackgroundColor = Color.FromArgb("#D9070B18");

        _ring = new Border
        {
            WidthRequest = 120, HeightRequest = 120,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.Ellipse(),
            Stroke = Gold, StrokeThickness = 3,
            BackgroundColor = Color.FromArgb("#331F1810"),
            HorizontalOptions = LayoutOptions.Center,
            Content = new Label
            {
                Text = "VHF", FontFamily = "Outfit", FontAttributes = FontAttributes.Bold,
                FontSize = 30, TextColor = Gold,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            }
        };

        _caller = new Label
        {
            FontFamily = "Outfit", FontAttributes = FontAttributes.Bold, FontSize = 30,
            TextColor = Colors.White, HorizontalTextAlignment = TextAlignment.Center
        };
        _mmsi = new Label
        {
            FontFamily = "DMMonoLight", FontSize = 16,
            TextColor = Color.FromArgb("#AEB4C4"), HorizontalTextAlignment = TextAlignment.Center
        };
        _channel = new Label
        {
            FontFamily = "DMMonoLight", FontSize = 96,
            TextColor = Gold, HorizontalTextAlignment = TextAlignment.Center,
            LineHeight = 0.9
        };
        _kind = new Label
        {
            FontFamily = "Outfit", FontSize = 15,
            TextColor = Color.FromArgb("#AEB4C4"), HorizontalTextAlignment = TextAlignment.Center
        };

        var ok = new Button
        {
            Text = Strings.Get("Common_Ok"), FontFamily = "Outfit", FontAttributes = FontAttributes.Bold,
            FontSize = 20, HeightRequest = 64, WidthRequest = 240, CornerRadius = 32,
            BackgroundColor = Gold, TextColor = Color.FromArgb("#07091A"),
            HorizontalOptions = LayoutOptions.Center, Margin = new Thickness(0, 24, 0, 0)
        };
        // Reads _currentId at click time, so OK dismisses whichever call Update last showed.
        ok.Clicked += (_, _) => Dismiss(_currentId);

        Content = new VerticalStackLayout
        {
            Spacing = 10, VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Center, Padding = new Thickness(24),
            Children =
            {
                new Label
                {
                    Text = Strings.Get("DscCall_Title"), FontFamily = "Outfit", FontSize = 15,
                    CharacterSpacing = 4, TextColor = Gold,
                    HorizontalTextAlignment = TextAlignment.Center
                },
                _ring,
                _caller,
                _mmsi,
                new Label
                {
                    Text = Strings.Get("DscCall_ReplyOn"), FontFamily = "Outfit", FontSize = 16,
                    TextColor = Colors.White,
                    HorizontalTextAlignment = TextAlignment.Center,
                    Margin = new Thickness(0, 18, 0, 0)
                },
                _channel,
                _kind,
                ok
            }
        };

        // Swallow taps behind the card — the overlay is modal
        GestureRecognizers.Add(new TapGestureRecognizer());
    }

    /// <summary>Shows the newest call that is neither dismissed nor expired; hides the overlay when there is none.</summary>
    public void Update(IReadOnlyList<DscIncomingCall> calls)
    {
        // Example: calls received 30 s and 90 s ago both pass the filter and the 30 s one wins; a
        // call received exactly 2 minutes ago fails the strict comparison.
        var call = calls
            .Where(c => !c.Dismissed && !_dismissedLocally.Contains(c.Id)
                        && DateTime.UtcNow - c.ReceivedUtc < ShowFor)
            .OrderByDescending(c => c.ReceivedUtc)
            .FirstOrDefault();

        if (call == null)
        {
            Hide();
            return;
        }

        _currentId = call.Id;
        // The top line falls back from the caller name to the formatted MMSI, then to the unknown
        // text.
        _caller.Text = !string.IsNullOrWhiteSpace(call.CallerName)
            ? call.CallerName
            : (call.CallerMmsi is { } m
                ? Strings.Format("Dsc_Mmsi", m)
                : Strings.Get("DscCall_Unknown"));
        // The MMSI line appears only when a name took the top line, so the MMSI is never shown
        // twice.
        _mmsi.Text = !string.IsNullOrWhiteSpace(call.CallerName) && call.CallerMmsi is { } mm
            ? Strings.Format("Dsc_Mmsi", mm)
            : "";
        _mmsi.IsVisible = _mmsi.Text.Length > 0;
        _channel.Text = call.Channel is { } ch
            ? Strings.Format("DscCall_Channel", ch)
            : Strings.Get("DscCall_NoChannel");
        // The large size suits a channel number; the no-channel text uses a smaller size.
        _channel.FontSize = call.Channel is not null ? 96 : 28;
        // Unknown codes map to null and are dropped, so this line holds zero, one or two parts;
        // with both codes known it reads category · telecommand.
        _kind.Text = string.Join(" · ", new[]
        {
            CategoryText(call.Category), TelecommandText(call.Telecommand)
        }.Where(s => s is not null));

        // Only the change from hidden to visible starts the pulse, so repeated Update calls while
        // shown leave the running timer alone.
        if (!IsVisible)
        {
            IsVisible = true;
            // Created on first show and reused for every later show.
            _pulse ??= CreatePulse();
            _pulse.Start();
        }
    }

    void Hide()
    {
        // Returns early when already hidden, so repeated Hide calls do not stop the timer again.
        if (!IsVisible) return;
        IsVisible = false;
        _pulse?.Stop();
    }

    IDispatcherTimer CreatePulse()
    {
        var timer = Dispatcher.CreateTimer();
        timer.Interval = TimeSpan.FromMilliseconds(700);
        // The 600 ms animation fits inside the 700 ms interval, so each scale change normally
        // finishes before the next tick flips direction.
        timer.Tick += async (_, _) =>
        {
            _pulseOut = !_pulseOut;
            await _ring.ScaleToAsync(_pulseOut ? 1.12 : 1.0, 600, Easing.SinInOut);
        };
        return timer;
    }

    /// <summary>
    /// Only the listed codes get text; null or any other value yields null and is left out of the
    /// kind line.
    /// </summary>
    static string? CategoryText(int? category) => category switch
        {
            108 => Strings.Get("DscCall_Safety"),
            110 => Strings.Get("DscCall_Urgency"),
            _ => null
        };

    static string? TelecommandText(int? telecommand) => telecommand switch
        {
            118 => Strings.Get("DscCall_Test"),
            121 => Strings.Get("DscCall_PositionRequest"),
            _ => null
        };

    void Dismiss(string? id)
    {
        if (id == null) return;
        // Recorded before the event is raised, so a following Update skips this call even if the
        // owner has not yet marked it dismissed.
        _dismissedLocally.Add(id);
        Hide();
        DismissRequested?.Invoke(this, id);
    }
}
