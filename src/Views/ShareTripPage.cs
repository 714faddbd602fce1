/*
 * Lets the user start, resend and stop live position sharing through IApiClient, inside a modal
 * page. ShowAsync builds the page and pushes it inside a NavigationPage. The constructor builds
 * five panels in the same grid cell: a spinner, a duration choice, a just-started screen, an SMS
 * form and an active screen. VisKun shows exactly one of them. OnAppearing loads the current share
 * state into _state, which Aktiv reads to choose a panel, while a 30-second timer refreshes the
 * elapsed-time label. The _optaget flag keeps start, stop and SMS requests from overlapping, and
 * error codes are turned into localized text shown in a status label.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using Microsoft.Maui.Graphics;

namespace Seltabex.Display.Views;

/// <summary>
/// "Share my trip" — live tracking of the boat. The page only manages the
/// share: how long, sending the link (SMS or the phone's share sheet), and
/// stop.
/// </summary>
public sealed class ShareTripPage : ContentPage
{
    /// <summary>
    /// Hides the wrapper's navigation bar because the page draws its own header row with a ✕ close
    /// button; the wrapper's bar colour matches the page background.
    /// </summary>
    public static async Task ShowAsync(INavigation nav, IApiClient api,
        string? boatName, string language, Models.TripPlanInfo? plan = null)
    {
        var page = new ShareTripPage(api, boatName, language, plan);
        NavigationPage.SetHasNavigationBar(page, false);
        await nav.PushModalAsync(new NavigationPage(page)
        {
            BarBackgroundColor = Color.FromArgb("#0B1020")
        });
    }

    private static readonly Color Guld = Color.FromArgb("#C8A96E");
    private static readonly Color Tekst = Color.FromArgb("#E8EDF5");
    private static readonly Color Daempet = Color.FromArgb("#AEB4C4");
    private static readonly Color Fejl = Color.FromArgb("#E08A8A");
    private static readonly Color Ok = Color.FromArgb("#7FD1A1");
    private static readonly Color Roed = Color.FromArgb("#D93A3A");
    private static readonly Color FeltFarve = Color.FromArgb("#1C2440");

    private readonly IApiClient _api;
    private readonly string _language;
    private readonly string? _boatName;
    /// <summary>
    /// Filled in later by HentEjerAsync and may stay null, in which case Invitation falls back to
    /// the boat-only or generic text.
    /// </summary>
    private string? _ownerName;
    private readonly ActivityIndicator _henter = new()
        { Color = Guld, IsRunning = true, HeightRequest = 30 };
    private readonly Label _status;

    // Faser: vaelg timer → delt/stop → SMS-send. Kun én synlighed ad gangen.
    private readonly View _startTrin, _startetTrin, _smsTrin, _aktivTrin;
    private readonly Label _startetOverskrift;
    private readonly Label _aktivVarighed, _aktivUdloeb;
    private readonly Editor _besked;
    private readonly Label _beskedTaeller;
    private readonly Entry _nummer;
    private readonly Button _sendSms;
    private readonly Label _smsStatus;
    private readonly View _smsEfter;

    /// <summary>
    /// MaxDays is the longest picker option, which becomes 30 × 24 = 720 hours in StartAsync.
    /// MaxMessage caps the editor length and decides which invitation text Invitation picks.
    /// </summary>
    private const int MaxDays = 30, MaxMessage = 100;

    /// <summary>
    /// Last share state returned by the server; it stays null until GetLiveShareAsync answers, and
    /// Aktiv is false while it is null.
    /// </summary>
    private LiveShareState? _state;
    /// <summary>
    /// Busy flag, set before the first await and cleared in finally, so a second tap during a
    /// pending start, stop or SMS request returns at once.
    /// </summary>
    private bool _optaget;
    /// <summary>
    /// Recreated on each OnAppearing and stopped in OnDisappearing, so the elapsed-time label only
    /// ticks while the page is shown.
    /// </summary>
    private IDispatcherTimer? _ur;
    private readonly TripPlanInfo? _plan;

    private ShareTripPage(IApiClient api, string? boatName, string language,
        TripPlanInfo? plan = null)
    {
        _api = api;
        _plan = plan;
        _language = language;
        // A blank or whitespace boat name becomes null, so Invitation skips the variants that need
        // a boat name.
        _boatName = string.IsNullOrWhiteSpace(boatName) ? null : boatName.Trim();
        BackgroundColor = Color.FromArgb("#0B1020");

        _status = new Label
        {
            FontFamily = "Outfit", FontSize = 14, TextColor = Fejl,
            LineBreakMode = LineBreakMode.WordWrap, IsVisible = false,
            HorizontalTextAlignment = TextAlignment.Center
        };

        // ── Start ──────────────────────────────────────────────
        var durationer = new VerticalStackLayout { Spacing = 10 };
        // Each button's lambda captures its own hour count (12, 24 or 48) and passes it to
        // StartAsync.
        foreach (var (timer, navn) in new[]
        {
            (12, Strings.Get("ShareTrip_Hours12")),
            (24, Strings.Get("ShareTrip_Hours24")),
            (48, Strings.Get("ShareTrip_Hours48"))
        })
        {
            var b = Kant(navn, Guld);
            b.Clicked += async (_, _) => await StartAsync(timer);
            durationer.Children.Add(b);
        }

        // Længere end 48 timer – rejse der varer flere dage (højst 30)
        var laengere = new[]
        {
            (Dage: 3, Navn: Strings.Get("ShareTrip_Days3")),
            (Dage: 7, Navn: Strings.Get("ShareTrip_Week1")),
            (Dage: 14, Navn: Strings.Get("ShareTrip_Days14")),
            (Dage: MaxDays, Navn: Strings.Get("ShareTrip_Days30"))
        };
        // The picker holds only the display names; SelectedIndex maps back into laengere to get
        // the day count.
        var vaelger = new Picker
        {
            Title = Strings.Get("ShareTrip_ChooseLength"), TextColor = Tekst,
            TitleColor = Daempet, BackgroundColor = FeltFarve,
            FontFamily = "Outfit", FontSize = 15,
            ItemsSource = laengere.Select(l => l.Navn).ToList()
        };
        var egenKnap = Fyldt(Strings.Get("ShareTrip_StartOwn"), Guld);
        egenKnap.IsEnabled = false;
        // The start button stays disabled until an option is chosen, and its text is rewritten to
        // include the chosen label.
        vaelger.SelectedIndexChanged += (_, _) =>
        {
            egenKnap.IsEnabled = vaelger.SelectedIndex >= 0;
            if (vaelger.SelectedIndex >= 0)
                egenKnap.Text = Strings.Format("ShareTrip_StartDays",
                    vaelger.Items[vaelger.SelectedIndex]);
        };
        // Converts days to hours, for example the 7-day option starts a share of 7 × 24 = 168
        // hours.
        egenKnap.Clicked += async (_, _) =>
        {
            if (vaelger.SelectedIndex >= 0)
                await StartAsync(laengere[vaelger.SelectedIndex].Dage * 24);
        };

        // PlanLinje is called again for the SMS panel, because a MAUI view can have only one
        // parent and each panel needs its own instance.
        _startTrin = Trin(
            Ikon("🧭"), Titel(Strings.Get("ShareTrip_TitlePosition")),
            Midt(Strings.Get("ShareTrip_StartIntro"), Daempet, 15),
            PlanLinje(),
            Luft(6),
            Midt(Strings.Get("ShareTrip_HowLong"), Tekst, 15), durationer,
            Midt(Strings.Get("ShareTrip_OrLonger"), Daempet, 13),
            Felt(vaelger),
            egenKnap);

        // ── Efter start ────────────────────────────────────────
        _startetOverskrift = Titel(Strings.Get("ShareTrip_StartedTitle"));
        var deleSms = Fyldt(Strings.Get("ShareTrip_SendSmsChoice"), Guld);
        deleSms.Clicked += (_, _) => VisSms();

        var deleAndre = Kant(Strings.Get("ShareTrip_ShareOther"), Guld);
        // Goes to the active panel after the share sheet returns; DelViaTelefonAsync swallows
        // exceptions, so this step still runs if the sheet fails.
        deleAndre.Clicked += async (_, _) => { await DelViaTelefonAsync(); VisAktiv(); };

        var senere = Tekst_(Strings.Get("ShareTrip_NotNow"));
        senere.Clicked += (_, _) => VisAktiv();

        _startetTrin = Trin(
            Cirkel("✓", Ok),
            _startetOverskrift,
            Midt(Strings.Get("ShareTrip_StartedText"), Daempet, 15),
            Luft(8),
            deleSms, deleAndre, senere);

        // ── Send SMS ───────────────────────────────────────────
        _besked = new Editor
        {
            Text = Strings.Get("ShareTrip_SmsText"), MaxLength = MaxMessage,
            AutoSize = EditorAutoSizeOption.TextChanges,
            BackgroundColor = Colors.Transparent, TextColor = Tekst,
            PlaceholderColor = Daempet,
            Placeholder = Strings.Get("ShareTrip_MessagePlaceholder"),
            FontFamily = "Outfit", FontSize = 15
        };
        _beskedTaeller = new Label
        {
            FontFamily = "Outfit", FontSize = 12, TextColor = Daempet,
            HorizontalTextAlignment = TextAlignment.End
        };
        // Keeps the counter in sync on each edit, counting null text as 0 characters.
        _besked.TextChanged += (_, _) =>
            _beskedTaeller.Text = $"{(_besked.Text ?? "").Length}/{MaxMessage}";
        // Set once by hand because the initial text was assigned before the TextChanged handler
        // was attached.
        _beskedTaeller.Text = $"{_besked.Text.Length}/{MaxMessage}";

        _nummer = new Entry
        {
            Placeholder = Strings.Get("ShareTrip_PhonePlaceholder"),
            Keyboard = Microsoft.Maui.Keyboard.Telephone,
            BackgroundColor = Colors.Transparent, TextColor = Tekst,
            PlaceholderColor = Daempet, FontSize = 17
        };
        // Entry har sin egen understregning i Windows/Android – fjernes.
        _nummer.HandlerChanged += (_, _) => LicenseGateOverlay.RemoveUnderline(_nummer);
        // Pressing return in the number field sends, just like the button; SendSmsAsync ignores an
        // empty number or a busy page.
        _nummer.Completed += async (_, _) => await SendSmsAsync();

        _sendSms = Fyldt(Strings.Get("ShareTrip_SendSms"), Guld);
        _sendSms.Clicked += async (_, _) => await SendSmsAsync();

        _smsStatus = new Label
        {
            FontFamily = "Outfit", FontSize = 14,
            LineBreakMode = LineBreakMode.WordWrap, IsVisible = false,
            HorizontalTextAlignment = TextAlignment.Center
        };
        var tilbage = Tekst_(Strings.Get("ShareTrip_Back"));
        tilbage.Clicked += (_, _) => VisAktiv();

        var endnuEn = Kant(Strings.Get("ShareTrip_SendAnother"), Guld);
        endnuEn.Clicked += (_, _) => VisSms();
        var faerdig = Fyldt(Strings.Get("ShareTrip_Done"), Guld);
        faerdig.Clicked += (_, _) => VisAktiv();
        // Hidden until a send succeeds, when it takes the place of the send button and offers
        // another send or going back to the active panel.
        _smsEfter = new VerticalStackLayout
        {
            Spacing = 10, IsVisible = false, Children = { endnuEn, faerdig }
        };

        _smsTrin = Trin(
            Titel(Strings.Get("ShareTrip_SmsTitle")),
            Midt(Strings.Get("ShareTrip_SmsHint"), Daempet, 14),
            PlanLinje(),
            Luft(4),
            Felt(_besked), _beskedTaeller,
            Felt(_nummer),
            _sendSms, _smsStatus, _smsEfter,
            tilbage);

        // ── Er aktiv ───────────────────────────────────────────
        _aktivVarighed = new Label
        {
            FontFamily = "Outfit", FontSize = 15,
            TextColor = Color.FromArgb("#B9E4C9"), HorizontalTextAlignment = TextAlignment.Center
        };
        _aktivUdloeb = new Label
        {
            FontFamily = "Outfit", FontSize = 13, TextColor = Daempet,
            HorizontalTextAlignment = TextAlignment.Center, LineBreakMode = LineBreakMode.WordWrap
        };
        var aktivKort = new Border
        {
            BackgroundColor = Color.FromArgb("#10291E"),
            Stroke = Ok, StrokeThickness = 1,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 16 },
            Padding = new Thickness(18, 20),
            Content = new VerticalStackLayout
            {
                Spacing = 6,
                Children =
                {
                    new HorizontalStackLayout
                    {
                        Spacing = 10, HorizontalOptions = LayoutOptions.Center,
                        Children =
                        {
                            new Microsoft.Maui.Controls.Shapes.Ellipse { Fill = new SolidColorBrush(Ok), WidthRequest = 12, HeightRequest = 12, VerticalOptions = LayoutOptions.Center },
                            new Label { Text = Strings.Get("ShareTrip_LiveNow"), FontFamily = "Outfit", FontSize = 21, FontAttributes = FontAttributes.Bold, TextColor = Tekst, VerticalOptions = LayoutOptions.Center }
                        }
                    },
                    _aktivVarighed,
                    _aktivUdloeb
                }
            }
        };
        var sendLink = Fyldt(Strings.Get("ShareTrip_SendLink"), Guld);
        // Reuses the started panel with the "send link" heading instead of the "just started" one.
        sendLink.Clicked += (_, _) => VisStartet(false);
        var stop = Fyldt(Strings.Get("ShareTrip_Stop"), Roed);
        stop.Clicked += async (_, _) => await StopAsync();
        var luk = Kant(Strings.Get("Common_Close"), Daempet);
        luk.Margin = new Thickness(0, 18, 0, 0);
        // Closes the modal without calling StopAsync, so this page leaves the share state
        // unchanged.
        luk.Clicked += async (_, _) => await Navigation.PopModalAsync();
        _aktivTrin = Trin(
            aktivKort,
            Luft(6),
            sendLink,
            stop,
            luk);

        var luk2 = new Button
        {
            Text = "✕", FontSize = 22, BackgroundColor = Colors.Transparent,
            TextColor = Daempet, HorizontalOptions = LayoutOptions.Start,
            WidthRequest = 48, HeightRequest = 48, Padding = 0
        };
        SemanticProperties.SetDescription(luk2, Strings.Get("Common_Close"));
        luk2.Clicked += async (_, _) => await Navigation.PopModalAsync();
        var header = new Grid
        {
            Padding = new Thickness(8, 4),
            BackgroundColor = Color.FromArgb("#0D1024"),
            Children = { luk2 }
        };
        // All five panels share one grid cell, so visibility alone decides which one the user
        // sees.
        var indhold = new Grid
        {
            Padding = new Thickness(28, 24), MaximumWidthRequest = 460,
            HorizontalOptions = LayoutOptions.Fill, VerticalOptions = LayoutOptions.Center,
            Children = { _henter, _startTrin, _startetTrin, _smsTrin, _aktivTrin }
        };
        var bar = new VerticalStackLayout { VerticalOptions = LayoutOptions.Center, Children = { indhold, _status } };
        _status.Margin = new Thickness(28, 0, 28, 24);

        var ben = new Grid { RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) } };
        ben.Add(header, 0, 0);
        ben.Add(new ScrollView { Content = bar, VerticalOptions = LayoutOptions.Fill }, 0, 1);
        Content = ben;
        // The spinner stays visible until OnAppearing has loaded the share state.
        VisKun(_henter);
    }

    /// <summary>
    /// Starts the elapsed-time timer and fetches the owner name without waiting for it, then loads
    /// the share state. A null result hides every panel and shows the unreachable error. An active
    /// share goes to the active panel and re-sends the plan; otherwise the start panel is shown.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        _ur = Dispatcher.CreateTimer();
        _ur.Interval = TimeSpan.FromSeconds(30);
        _ur.Tick += (_, _) => OpdaterVarighed();
        _ur.Start();

        // Not awaited, so loading the state does not wait for the name; a name that arrives later
        // is used the next time Invitation runs.
        _ = HentEjerAsync();

        var hent = await _api.GetLiveShareAsync();
        if (hent is null)
        {
            VisKun(null);
            VisFejl("unreachable");
            return;
        }
        _state = hent;
        if (Aktiv)
        {
            VisAktiv();
            _ = SendPlanAsync();     // holder den delte rute opdateret
        }
        else VisKun(_startTrin);
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        _ur?.Stop();
    }

    /// <summary>
    /// Requires both Active and a non-null Url, because Link and the share sheet build on the URL.
    /// </summary>
    private bool Aktiv => _state is { Active: true, Url: not null };

    /// <summary>
    /// ReferenceEquals makes exactly one panel visible, and null hides them all. It also hides
    /// _status, so any error text has to be set after this call.
    /// </summary>
    private void VisKun(View? trin)
    {
        foreach (var t in new[] { _henter, _startTrin, _startetTrin, _smsTrin, _aktivTrin })
            t.IsVisible = ReferenceEquals(t, trin);
        _status.IsVisible = false;
    }

    /// <summary>Overskriften afhænger af, om delingen lige er startet,
    /// eller om linket sendes igen fra den løbende deling.</summary>
    private void VisStartet(bool nyStartet)
    {
        _startetOverskrift.Text = Strings.Get(nyStartet
            ? "ShareTrip_StartedTitle" : "ShareTrip_SendLinkTitle");
        VisKun(_startetTrin);
    }

    /// <summary>
    /// Resets the SMS form for a fresh send: the status and follow-up buttons are hidden, the
    /// number is cleared and the message is refilled with the current invitation.
    /// </summary>
    private void VisSms()
    {
        _smsStatus.IsVisible = false;
        _smsEfter.IsVisible = false;
        _sendSms.IsVisible = true;
        _nummer.Text = "";
        _besked.Text = Invitation();
        VisKun(_smsTrin);
    }

    /// <summary>Invitationsteksten: med ejerens navn og/eller bådens navn,
    /// når de kendes.</summary>
    private string Invitation()
    {
        // Candidates are added longest first: owner and boat, owner only, boat only, then the
        // generic text. The first one within MaxMessage is returned. For example, if the
        // owner-and-boat text is 112 characters and the owner-only text is 80, the owner-only text
        // is used.
        var muligheder = new List<string>();
        if (_ownerName is { } person && _boatName is { } baad)
            muligheder.Add(Strings.Format("ShareTrip_SmsInvite", person, baad));
        if (_ownerName is { } p)
            muligheder.Add(Strings.Format("ShareTrip_SmsInviteName", p));
        if (_boatName is { } b)
            muligheder.Add(Strings.Format("ShareTrip_SmsInviteBoat", b));
        muligheder.Add(Strings.Get("ShareTrip_SmsText"));
        // Længste først, kortere hvis grænsen på 100 tegn ville overskrides
        return muligheder.First(k => k.Length <= MaxMessage);
    }

    /// <summary>
    /// Prefers the full name, then the first name, trimmed. Any exception is swallowed, so
    /// _ownerName keeps its previous value.
    /// </summary>
    private async Task HentEjerAsync()
    {
        try
        {
            var kontakt = await _api.GetOwnerContactAsync();
            // kontakt! is only reached after the IsNullOrWhiteSpace check has confirmed that
            // kontakt and the name are non-null.
            _ownerName = !string.IsNullOrWhiteSpace(kontakt?.FullName) ? kontakt!.FullName!.Trim()
                      : !string.IsNullOrWhiteSpace(kontakt?.FirstName) ? kontakt!.FirstName!.Trim()
                      : null;
        }
        catch { }
    }

    private void VisAktiv()
    {
        // Falls back to the start panel when there is no active share with a URL, so the rest can
        // dereference _state.
        if (!Aktiv) { VisKun(_startTrin); return; }
        var udloeb = _state!.ExpiresUtc?.ToLocalTime();
        // Formats the expiry by distance: today shows just the time, a date before today + 6 days
        // shows the weekday and time, and later dates show day, month and time. The names come
        // from the current culture.
        _aktivUdloeb.Text = udloeb is { } u
            ? string.Format(Strings.Get("ShareTrip_Until"),
                u.Date == DateTime.Today ? u.ToString("HH:mm")
                : u.Date < DateTime.Today.AddDays(6) ? u.ToString("ddd HH:mm")
                : u.ToString("d. MMM HH:mm"))
            : "";
        OpdaterVarighed();
        VisKun(_aktivTrin);
    }

    /// <summary>
    /// Treats StartedUtc as UTC and clamps a negative difference to zero. Under 1 hour it shows
    /// minutes; under 1 day, hours and minutes; otherwise days and hours. For example, 26 h 15 m
    /// gives TotalDays ≈ 1.09, so it shows 1 day and Hours = 2.
    /// </summary>
    private void OpdaterVarighed()
    {
        if (_state?.StartedUtc is not { } startet){_aktivVarighed.IsVisible = false;return;}
        var d = DateTime.UtcNow - DateTime.SpecifyKind(startet, DateTimeKind.Utc);
        if (d < TimeSpan.Zero) d = TimeSpan.Zero;
        string tekst;
        if (d.TotalHours < 1) tekst = Strings.Format("ShareTrip_DurMinutes", (int)d.TotalMinutes);
        else if (d.TotalDays < 1) tekst = Strings.Format("ShareTrip_DurHours", (int)d.TotalHours, d.Minutes);
        else tekst = Strings.Format("ShareTrip_DurDays", (int)d.TotalDays, d.Hours);
        _aktivVarighed.Text = Strings.Format("ShareTrip_ActiveFor", tekst);
        _aktivVarighed.IsVisible = true;
    }

    /// <summary>
    /// Adds a language segment before "/f/" for da, en, sv and no, taking the part before '-', so
    /// "sv-SE" turns ".../f/..." into ".../sv/f/...". Other languages leave the URL as it is, and a
    /// missing URL gives "".
    /// </summary>
    private string Link()
    {
        var url = _state?.Url ?? "";
        var sprog = _language.Split('-')[0].ToLowerInvariant();
        if (sprog is "da" or "en" or "sv" or "no")
            url = url.Replace("/f/", "/" + sprog + "/f/");
        return url;
    }

    /// <summary>
    /// Shows the spinner while the request runs. On failure it restores the start panel before
    /// VisFejl, because VisKun would hide the error. On success it shows the started panel and
    /// sends the plan without waiting for it.
    /// </summary>
    private async Task StartAsync(int timer)
    {
        if (_optaget) return;
        _optaget = true;
        VisKun(_henter);
        try
        {
            var (start, chyk) = await _api.StartLiveShareAsync(timer);
            if (start is null) { VisKun(_startTrin); VisFejl(chyk); return; }
            _state = start;
            VisStartet(true);
            _ = SendPlanAsync();    // den planlagte rute deles med det samme
        }
        finally { _optaget = false; }
    }

    /// <summary>Viser den planlagte tur (destination og ankomsttid), hvis
    /// der er en.</summary>
    private View PlanLinje()
    {
        // Returns a hidden zero-height placeholder when there is no plan, so callers can always
        // put a view in that slot.
        if (_plan is null) return new BoxView { HeightRequest = 0, IsVisible = false };
        var ank = _plan.ArrivalUtc.ToLocalTime();
        // An arrival today shows only the time; any other day adds the weekday.
        var tid = ank.Date == DateTime.Today ? ank.ToString("HH:mm") : ank.ToString("ddd HH:mm");
        return new Border
        {
            BackgroundColor = Color.FromArgb("#1C2440"), Stroke = Guld, StrokeThickness = 1,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 12 },
            Padding = new Thickness(14, 10),
            Content = new Label
            {
                Text = Strings.Format("ShareTrip_PlanInfo", _plan.DestinationName, tid),
                FontFamily = "Outfit", FontSize = 14, TextColor = Tekst,
                LineBreakMode = LineBreakMode.WordWrap
            }
        };
    }

    /// <summary>
    /// Does nothing without a plan. Any non-null result shows the plan-failed text, with LastError
    /// appended in parentheses when it is non-empty. Callers discard the task, so the page does not
    /// wait on this.
    /// </summary>
    private async Task SendPlanAsync()
    {
        if (_plan is null) return;
        var fejl = await _api.SetLiveSharePlanAsync(_plan);
        if (fejl is not null)
        { _status.Text = Strings.Get("ShareTrip_PlanFailed")
            + ((_api.LastError is { Length: > 0 }) ? "\n(" + _api.LastError + ")" : ""); _status.IsVisible = true; }
    }

    private async Task StopAsync()
    {
        if (_optaget) return;
        // Asks for confirmation first; cancelling leaves the share and the panel untouched.
        if (!await DisplayAlertAsync(Strings.Get("Nav_StopShareTrip"),
                Strings.Get("ShareTrip_StopConfirm"),
                Strings.Get("ShareTrip_StopYes"), Strings.Get("Common_Cancel"))) return;
        _optaget = true;
        try
        {
            var ok = await _api.StopLiveShareAsync();
            // On failure the active panel stays visible, with the unreachable error shown below
            // it.
            if (ok is null) { VisFejl("unreachable"); return; }
            // Stores the server's returned state, so Aktiv reflects what the server reports after
            // stopping.
            _state = ok;
            VisKun(_startTrin);
        }
        finally { _optaget = false; }
    }

    /// <summary>
    /// Ignores an empty trimmed number. It disables the button and closes the keyboard before the
    /// request, and a blank message falls back to the default SMS text. On success it shows a green
    /// confirmation and swaps the send button for the follow-up buttons; on failure it shows the
    /// mapped error text.
    /// </summary>
    private async Task SendSmsAsync()
    {
        var nr = _nummer.Text?.Trim();
        if (string.IsNullOrEmpty(nr) || _optaget) return;
        _optaget = true;
        _sendSms.IsEnabled = false;
        await CloseKeyboardAsync();
        try
        {
            var besked = string.IsNullOrWhiteSpace(_besked.Text)
                ? Strings.Get("ShareTrip_SmsText") : _besked.Text.Trim();
            var fejl = await _api.SendLiveShareSmsAsync(nr, besked);
            _smsStatus.IsVisible = true;
            if (fejl is null)
            {
                _smsStatus.TextColor = Ok;
                _smsStatus.Text = "✓ " + string.Format(Strings.Get("ShareTrip_SmsSent"), nr);
                _sendSms.IsVisible = false;
                _smsEfter.IsVisible = true;
            }
            else
            {
                _smsStatus.TextColor = Fejl;
                _smsStatus.Text = FejlTekst(fejl) + ((_api.LastError is { Length: > 0 }) ? "\n(" + _api.LastError + ")" : "");
            }
        }
        finally { _optaget = false; _sendSms.IsEnabled = true; }
    }

    /// <summary>
    /// Opens the system share sheet with the invitation text and the language-specific link.
    /// Exceptions are swallowed, so the caller always goes on to the active panel.
    /// </summary>
    private async Task DelViaTelefonAsync()
    {
        try
        {
            await Microsoft.Maui.ApplicationModel.DataTransfer.Share.Default.RequestAsync(new Microsoft.Maui.ApplicationModel.DataTransfer.ShareTextRequest
            {
                Title = Strings.Get("ShareTrip_TitlePosition"),
                Text = Invitation(),
                Uri = Link()
            });
        }
        catch { }
    }

    private async Task CloseKeyboardAsync()
    {
        // Failures while hiding the soft keyboard are ignored, and Unfocus still runs afterwards.
        try { await SoftInputExtensions.HideSoftInputAsync(_nummer, CancellationToken.None); } catch { }
        _nummer.Unfocus();
    }

    /// <summary>
    /// Appends the API client's LastError in parentheses when it is non-empty; callers use it after
    /// VisKun, which would otherwise hide _status.
    /// </summary>
    private void VisFejl(string kode)
    {
        _status.Text = FejlTekst(kode) + ((_api.LastError is { Length: > 0 }) ? "\n(" + _api.LastError + ")" : "");
        _status.IsVisible = true;
    }

    /// <summary>
    /// Maps server error codes to localized keys; any code not listed falls back to the generic
    /// server error.
    /// </summary>
    private static string FejlTekst(string kode) => Strings.Get(kode switch
    {
        "notActivated" => "ShareTrip_ErrNotActivated",
        "noInternet" => "ShareTrip_ErrNoInternet",
        "unreachable" => "ShareTrip_ErrUnreachable",
        "phone" => "ShareTrip_ErrPhone",
        "limit" => "ShareTrip_ErrLimit",
        "hours" => "ShareTrip_ErrHours",
        "notActive" => "ShareTrip_ErrNotActive",
        _ => "ShareTrip_ErrServer"
    });

    /// <summary>
    /// Panels start hidden, and VisKun later makes exactly one visible.
    /// </summary>
    private static VerticalStackLayout Trin(params View[] indhold)
    {
        var stk = new VerticalStackLayout { Spacing = 14, IsVisible = false, VerticalOptions = LayoutOptions.Center };
        foreach (var v in indhold) stk.Children.Add(v);
        return stk;
    }
    private static Label Titel(string tekst) => new()
    {
        Text = tekst, FontFamily = "Outfit", FontSize = 24, FontAttributes = FontAttributes.Bold,
        TextColor = Tekst, HorizontalTextAlignment = TextAlignment.Center
    };
    private static Label Midt(string tekst, Color farve, double stoerrelse) => new()
    {
        Text = tekst, FontFamily = "Outfit", FontSize = stoerrelse, TextColor = farve,
        HorizontalTextAlignment = TextAlignment.Center, LineBreakMode = LineBreakMode.WordWrap
    };
    private static Label Ikon(string tegn) => new() { Text = tegn, FontSize = 40, HorizontalTextAlignment = TextAlignment.Center };
    /// <summary>Cirkel med et tegn i midten (Border med Ellipse-form).</summary>
    private static Border Cirkel(string tegn, Color farve) => new()
    {
        StrokeThickness = 0,
        StrokeShape = new Microsoft.Maui.Controls.Shapes.Ellipse(),
        BackgroundColor = farve, WidthRequest = 72, HeightRequest = 72,
        HorizontalOptions = LayoutOptions.Center,
        Content = new Label
        {
            Text = tegn, FontSize = 38, FontAttributes = FontAttributes.Bold,
            TextColor = Color.FromArgb("#0B1020"),
            HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center
        }
    };
    private static BoxView Luft(double hoejde) => new() { HeightRequest = hoejde, Color = Colors.Transparent };
    private static Button Fyldt(string tekst, Color farve) => new()
    {
        Text = tekst, BackgroundColor = farve, TextColor = Colors.White,
        HeightRequest = 52, CornerRadius = 12, FontAttributes = FontAttributes.Bold, FontSize = 16
    };
    private static Button Kant(string tekst, Color farve) => new()
    {
        Text = tekst, BackgroundColor = Colors.Transparent, BorderColor = farve, BorderWidth = 1,
        TextColor = farve, HeightRequest = 48, CornerRadius = 12
    };
    private static Button Tekst_(string tekst) => new()
    {
        Text = tekst, BackgroundColor = Colors.Transparent, TextColor = Daempet, HeightRequest = 44
    };
    /// <summary>
    /// Wraps an input control in a rounded bordered field; the Entry's own underline is removed
    /// separately in the constructor.
    /// </summary>
    private static Border Felt(View indhold) => new()
    {
        Stroke = new SolidColorBrush(Color.FromArgb("#3A4670")), StrokeThickness = 1,
        StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 10 },
        BackgroundColor = FeltFarve, Padding = new Thickness(12, 2),
        Content = indhold
    };
}
