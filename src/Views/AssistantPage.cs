/*
 * Runs a chat with a remote assistant. Every question is sent with the boat's position, settings,
 * live instrument readings and a cached trip summary. The shared AssistantConversation holds all
 * entries, and Byg redraws the whole message list from it after every change, so anything added to
 * Entries appears only once Byg runs. Answers can carry place, marina and route cards that open
 * the chart, a marina page, an in-app browser or the phone dialer. When the quota runs out, credit
 * packs are offered, and a purchase polls the server until payment is confirmed. _optaget guards
 * against overlapping questions, and _tale holds the speech cancellation so that any new reading,
 * leaving the page or muting stops the old one.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Seltabex.Display.Controls;
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using Seltabex.Display.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Graphics;

namespace Seltabex.Display.Views;

/// <summary>Spørg assistenten og få svar med steder, havne og ruter.</summary>
public partial class AssistantPage : ContentPage
{
    /// <summary>
    /// Preference key for the read-aloud switch; it is read and written only through LaesOp and is
    /// off by default.
    /// </summary>
    private const string SpeakPref = "Assistant.ReadAloud";

    private readonly IApiClient _api;
    private readonly LiveDataStore _store;
    /// <summary>
    /// Source of every bubble drawn by Byg; SendAsync, KoebAsync and Besked append entries here and
    /// then call Byg.
    /// </summary>
    private readonly AssistantConversation _samtale;
    private readonly ChartFocusService _chartFocus;
    private readonly IServiceProvider _services;

    /// <summary>
    /// True from the moment a question is accepted until its reply or error entry is added; it
    /// blocks SendAsync and OnNewChatClicked, and the thinking animation keeps repeating only while
    /// it is true.
    /// </summary>
    private bool _optaget;
    /// <summary>
    /// Cancellation for the reading in progress; SigAsync replaces it on each call, and leaving the
    /// page, a new chat, a new question or muting cancels it.
    /// </summary>
    private CancellationTokenSource? _tale;

    public AssistantPage(IApiClient api, LiveDataStore store, AssistantConversation samtale, ChartFocusService chartFocus, IServiceProvider services)
    {
        InitializeComponent();
        _api = api;
        _store = store;
        _samtale = samtale;
        _chartFocus = chartFocus;
        _services = services;
        // Sets the speaker icon from the stored preference before the first draw.
        VisTale();
        Byg();

        // Tapping empty space in the scroll area hides the keyboard; the returned task is
        // discarded.
        Scroller.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => SkjulTastaturAsync()) });
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Without this cancel, the current answer would go on being read after the page closes.
        _tale?.Cancel();
    }

    private async void OnCloseClicked(object sender, TappedEventArgs e)
        => await Navigation.PopModalAsync();

    /// <summary>Ny samtale</summary>
    private void OnNewChatClicked(object sender, TappedEventArgs e)
    {
        // Clearing while a request is in flight would leave its reply appended to an emptied
        // conversation with no question before it.
        if (_optaget) return;
        _tale?.Cancel();
        _samtale.Clear();
        Byg();
    }

    // ---------------------------------------------------------------- Instrumenter og logbog

    internal static int Kanalnr(string k)
    {
        // Parses the part after the last colon, so "engine:1" gives 1 and a key without a colon is
        // parsed whole; a non-numeric tail gives int.MinValue, which matches no real instance.
        string[] d = k.Split(':');
        return int.TryParse(d[d.Length - 1], out int n) ? n : int.MinValue;
    }

    /// <summary>De instrumenter båden har.</summary>
    private Dictionary<string, string> Instrumenter()
    {
        // Values use the invariant culture, so decimals always use a point whatever the device
        // language; the result maps a Danish label to a value with its unit.
        var kl = System.Globalization.CultureInfo.InvariantCulture;
        var d = new Dictionary<string, string>();

        // Null or NaN readings add no key at all, so the assistant only sees instruments that
        // currently report something.
        void Put(string navn, double? ch, string format, string enhed)
        {
            if (ch is double v && !double.IsNaN(v))
                d[navn] = v.ToString(format, kl) + enhed;
        }

        // Uses the name the user gave the sensor of this type and instance number, falling back to
        // the suggested name when there is none or it is empty.
        string Navn(string type, int instans, string forslag)
        {
            string? ch = _store.SensorNames.FirstOrDefault(s => s.SensorType == type && Kanalnr(s.InstanceKey) == instans)?.Name;
            return string.IsNullOrEmpty(ch) ? forslag : ch;
        }

        Put("Fart over grund", _store.Speed?.SpeedOverGroundKnots, "0.0", " kn");
        Put("Fart gennem vandet", _store.Speed?.SpeedThroughWaterKnots, "0.0", " kn");
        Put("Kurs over grund", _store.Course?.CourseOverGroundDegrees, "000", "°");
        Put("Styrekurs", _store.Course?.HeadingDegrees, "000", "°");
        Put("Dybde", _store.Depth?.DepthMeters, "0.0", " m");
        Put("Tilsyneladende vind", _store.Wind?.SpeedKnots, "0.0", " kn");
        Put("Tilsyneladende vindvinkel", _store.Wind?.AngleDegrees, "0", "°");
        Put("Sand vind", _store.Wind?.TrueSpeedKnots, "0.0", " kn");
        Put("Sand vindretning", _store.Wind?.TrueDirectionDegrees, "000", "°");
        Put("Rorvinkel", _store.Rudder?.AngleDegrees, "0", "°");

        var ap = _store.Autopilot;
        // The autopilot line is added only when its engaged state is known.
        if (ap != null && ap.Engaged != null)
            d["Autopilot"] = AutopilotInstrumentCard.StatusText(ap);

        RouteNavigationStatus? nav = _store.Navigation;
        // Route progress is sent only while a route is active and not yet arrived at.
        if (nav != null && !nav.Arrived)
        {
            d["Navigerer efter rute"] = nav.RouteName;
            Put("Afstand til næste rutepunkt", nav.DistanceToNextNm, "0.0", " sm");
            Put("Tilbage af ruten", nav.RemainingNm, "0.0", " sm");
        }

        foreach (EngineSummary m in _store.Engines.OrderBy(e => e.Instance))
        {
            // Default names are one-based, so engine instance 0 becomes "motor 1".
            string mn = Navn("engine", m.Instance, $"motor {m.Instance + 1}");
            Put("Omdrejninger, " + mn, m.Rapid?.Rpm, "0", " rpm");
            // Kelvin to Celsius, e.g. 353.15 K gives 80 °C; the lifted nullable arithmetic keeps
            // null when Dynamic or the value is missing, so Put skips it.
            Put("Kølevand, " + mn, m.Dynamic?.CoolantTempK - 273.15, "0", " °C");
            Put("Olietemperatur, " + mn, m.Dynamic?.OilTempK - 273.15, "0", " °C");
            // kPa divided by 100 gives bar, e.g. 350 kPa gives 3.5 bar.
            Put("Olietryk, " + mn, m.Dynamic?.OilPressureKpa / 100, "0.0", " bar");
            Put("Brændstofforbrug, " + mn, m.Dynamic?.FuelRateLh, "0.0", " l/t");
            Put("Motorbelastning, " + mn, m.Dynamic?.EngineLoadPercent, "0", " %");
            Put("Generatorspænding, " + mn, m.Dynamic?.AlternatorVoltage, "0.0", " V");
            // Seconds to hours, e.g. 36000 s gives 10 t.
            Put("Motortimer, " + mn, m.Dynamic?.EngineHoursSeconds / 3600.0, "0", " t");
        }

        // bn numbers batteries in sorted order so unnamed ones become "batteri 1", "batteri 2" and
        // so on; battery names are matched on the full InstanceKey, whereas engines and tanks
        // match on the number from Kanalnr.
        int bn = 0;
        foreach (BatteryValue b in _store.Batteries.OrderBy(b => b.Instance).ThenBy(b => b.Key))
        {
            bn++;
            string? ch = _store.SensorNames.FirstOrDefault(s => s.SensorType == "battery" && s.InstanceKey == b.Key)?.Name;
            string navn = string.IsNullOrEmpty(ch) ? "batteri " + bn : ch;
            Put("Spænding, " + navn, b.VoltageV, "0.0", " V");
            Put("Ladning, " + navn, b.SocPercent, "0", " %");
            Put("Strøm, " + navn, b.CurrentA, "0.0", " A");
        }

        foreach (FluidLevelValue t in _store.Tanks.OrderBy(t => t.Instance))
        {
            // Fluid type codes are mapped to Danish words, with any other code giving "tank"; the
            // word plus the one-based instance is the fallback name.
            string art = t.FluidType switch { 0 => "brændstof", 1 => "ferskvand", 2 => "spildevand", 5 => "toilettank", _ => "tank" };
            string navn = Navn("tank", t.Instance, $"{art} {t.Instance + 1}");
            // Adds an estimate in litres when the capacity is known, e.g. 200 l at 40 % gives "
            // (ca. 80 af 200 l)".
            string ca = t.CapacityLitres is double ml ? $" (ca. {ml * t.LevelPercent / 100:0} af {ml:0} l)" : "";
            // The level is written directly rather than through Put, so every tank gets a line.
            d["Tank, " + navn] = t.LevelPercent.ToString("0", kl) + " %" + ca;
        }

        ShorePowerInfo? land = _store.ShorePower;
        if (land != null)
        {
            // Shore power is reported whenever a status exists, connected or not, with the power
            // added only when reported.
            d["Landstrøm"] = land.Available ? "tilsluttet" : "ikke tilsluttet";
            Put("Landstrøm, effekt", land.PowerW, "0", " W");
        }

        return d;
    }

    /// <summary>Logbogen fra turene, gemt i fem minutter.</summary>
    private static (DateTime Udregnet, Dictionary<string, string> Forhold)? _logbogCache;

    private async Task<Dictionary<string, string>?> LogbogAsync()
    {
        // Within five minutes of the last build, the trips endpoint is not called again.
        if (_logbogCache is { } gl && DateTime.UtcNow - gl.Udregnet < TimeSpan.FromMinutes(5))
            return gl.Forhold;
        List<TripSummary>? ture;
        // On failure, the last cached dictionary is returned even if stale, or null when none
        // exists; its timestamp is not renewed, so the next question tries again.
        try { ture = await _api.GetTripsAsync(); }
        catch { return _logbogCache?.Forhold; }
        if (ture == null) return _logbogCache?.Forhold;

        var kl = System.Globalization.CultureInfo.InvariantCulture;
        var d = new Dictionary<string, string>();
        if (ture.Count == 0)
        {
            d["Ture"] = "ingen registreret endnu";
        }
        else
        {
            // The totals line covers all trips plus the local date of the earliest start.
            d["I alt"] = Sammendrag(ture) + $", første tur {ture.Min(x => x.StartUtc).ToLocalTime():yyyy-MM-dd}";

            // At most the four most recent calendar years by local start time, newest first, each
            // with its longest trip.
            foreach (var gr in ture.GroupBy(t => t.StartUtc.ToLocalTime().Year).OrderByDescending(g => g.Key).Take(4))
                d[$"År {gr.Key}"] = Sammendrag(gr) + $", længste tur {gr.Max(x => x.DistanceNm).ToString("0.0", kl)} sm";
            int year = DateTime.Now.Year;
            // Per-month totals for the current local year only, keyed by the year and the
            // two-digit month.
            foreach (var gr in ture.Where(t => t.StartUtc.ToLocalTime().Year == year).GroupBy(t => t.StartUtc.ToLocalTime().Month).OrderBy(g => g.Key))
                d[$"{year}-{gr.Key:00}"] = Sammendrag(gr);
            // The eight most recent trips, keyed by local start time to the minute, with name,
            // voyage, fuel use and an open-trip marker added when present.
            foreach (TripSummary t in ture.OrderByDescending(x => x.StartUtc).Take(8))
            {
                string fork = t.DistanceNm.ToString("0.0", kl) + " sm, " + Varighed(t.DurationSeconds);
                if (!string.IsNullOrWhiteSpace(t.Name)) fork = t.Name + ", " + fork;
                if (!string.IsNullOrWhiteSpace(t.VoyageName)) fork += ", del af '" + t.VoyageName + "'";
                if (t.FuelUsedPercent is double br) fork += ", brugte " + br.ToString("0", kl) + " % af tanken";
                if (t.IsOpen) fork += " (i gang nu)";
                d[$"Tur {t.StartUtc.ToLocalTime():yyyy-MM-dd HH:mm}"] = fork;
            }
        }

        // The cache is refreshed only after a successful fetch.
        _logbogCache = (DateTime.UtcNow, d);
        return d;
    }

    /// <summary>
    /// Formats using the current culture, so 5400 s reads "1.5 t" or "1,5 t" depending on the
    /// device.
    /// </summary>
    internal static string Varighed(double sek) => $"{sek / 3600.0:0.0} t";

    /// <summary>
    /// Count, summed distance (invariant) and summed duration, e.g. two trips of 10 and 5 nm give
    /// "2 ture, 15.0 sm, …".
    /// </summary>
    private static string Sammendrag(IEnumerable<TripSummary> t)
        => $"{t.Count()} ture, {t.Sum(x => x.DistanceNm).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)} sm, {Varighed(t.Sum(x => x.DurationSeconds))}";

    private async Task SkjulTastaturAsync()
    {
        // Failures from hiding the soft keyboard are ignored, and the editor is unfocused in any
        // case.
        try { await QuestionEditor.HideSoftInputAsync(CancellationToken.None); }
        catch { }
        QuestionEditor.Unfocus();
    }

    // ------------------------------------------------ Oplæsning

    private static bool LaesOp
    {
        // The setting is persisted, so it survives restarts of the app.
        get => Preferences.Default.Get(SpeakPref, false);
        set => Preferences.Default.Set(SpeakPref, value);
    }

    private void VisTale()
    {
        bool t = LaesOp;
        SpeakIcon.Text = t ? "🔊" : "🔇";
    }

    private void OnSpeakToggled(object sender, TappedEventArgs e)
    {
        LaesOp = !LaesOp;
        VisTale();
        // Muting stops the reading at once, and a toast confirms the new state.
        if (!LaesOp) _tale?.Cancel();
        ShowToast(Strings.Get(LaesOp ? "Assistant_ReadAloudOn" : "Assistant_ReadAloudOff"));
    }

    /// <summary>
    /// Each colour or brush comes as a pair: the first for the light theme and the second for the
    /// dark, used through SetAppThemeColor and SetAppTheme.
    /// </summary>
    private readonly static Color TekstLys = Color.FromArgb("#0F1A2E");
    private readonly static Color TekstMoerk = Color.FromArgb("#E8EDF5");
    private readonly static Color DaempetLys = Color.FromArgb("#5A6373");
    private readonly static Color DaempetMoerk = Color.FromArgb("#8A94A6");
    private readonly static Color AccentLys = Color.FromArgb("#D97706");
    private readonly static Color AccentMoerk = Color.FromArgb("#C8A96E");
    private readonly static Color FladeLys = Colors.White;
    private readonly static Color FladeMoerk = Color.FromArgb("#141C30");
    private readonly static Color BrugerLys = Color.FromArgb("#F5EDD8");
    private readonly static Color BrugerMoerk = Color.FromArgb("#2A2010");
    private readonly static Brush KantLys = new SolidColorBrush(Color.FromArgb("#D0D8E8"));
    private readonly static Brush KantMoerk = new SolidColorBrush(Color.FromArgb("#1A2240"));
    private readonly static Color OrangeLys = Color.FromArgb("#D9620B");
    private readonly static Color OrangeMoerk = Color.FromArgb("#F28C28");

    private async Task SigAsync(string tekst)
    {
        // Cancels the previous reading so that two answers are never spoken together; each call
        // gets its own token.
        _tale?.Cancel();
        _tale = new CancellationTokenSource();
        try
        {
            string c = Strings.Language;
            // Norwegian "no" or "no-NO" becomes "nb"; any other language takes its first two
            // characters, e.g. "de" stays "de".
            string sprog = c is "no" or "no-NO" ? "nb" : c[..Math.Min(2, c.Length)];
            IEnumerable<Locale> steder = await TextToSpeech.Default.GetLocalesAsync();
            // Picks the first voice whose language starts with that code, trying "no" as a second
            // choice for "nb"; a null locale leaves the platform's default voice.
            Locale? valgt = steder.FirstOrDefault(l => l.Language.StartsWith(sprog, StringComparison.OrdinalIgnoreCase))
                            ?? (sprog == "nb" ? steder.FirstOrDefault(l => l.Language.StartsWith("no", StringComparison.OrdinalIgnoreCase)) : null);
            // Cancellation throws OperationCanceledException, which is swallowed; any other error
            // is only logged, and the user sees nothing.
            await TextToSpeech.Default.SpeakAsync(TilOplaesning(tekst), new SpeechOptions { Locale = valgt }, _tale.Token);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { DebugLog.Write("Assistent", "Oplæsning fejlede: " + ex.Message); }
    }

    /// <summary>Skriver enheder og tal så en stemme siger dem som tal og enheder, ikke tegn</summary>
    private static string TilOplaesning(string tekst)
    {
        // "10-15 kn" er et interval, ikke minustegn, og enheden skal folge efter begge tal
        string R(string s, string moenster, string med)
            => Regex.Replace(s, moenster, med);

        // Spoken unit words per language, with Danish for any language not listed; every
        // replacement below inserts these words.
        var (knob, sm, mps, liter, til, kr, meter, grader, timer, cirka, per) = Strings.Language switch
        {
            "en" => ("knots", "nautical miles", "metres per second", "litres per hour", "to", "kroner", "metres", "degrees", "hours", "about", "per"),
            "sv" => ("knop", "sjömil", "meter per sekund", "liter i timmen", "till", "kronor", "meter", "grader", "timmar", "cirka", "per"),
            "no" or "no-NO" => ("knop", "nautiske mil", "meter i sekundet", "liter i timen", "til", "kroner", "meter", "grader", "timer", "cirka", "per"),
            "de" => ("Knoten", "Seemeilen", "Meter pro Sekunde", "Liter pro Stunde", "bis", "Kronen", "Meter", "Grad", "Stunden", "etwa", "pro"),
            _ => ("knob", "sømil", "meter i sekundet", "liter i timen", "til", "kroner", "meter", "grader", "timer", "cirka", "per")
        };

        // Turns ranges of one to three digit numbers into words, e.g. "10-15 kn" becomes "10 til
        // 15 kn"; the lookarounds stop it matching inside longer numbers or chains of hyphenated
        // numbers.
        tekst = R(tekst, @"(?<![\d.,-])(\d{1,3}(?:[.,]\d+)?)\s*[-–]\s*(\d{1,3}(?:[.,]\d+)?)(?![\d-])", "$1 " + til + " $2");
        // The digit lookbehind leaves these letters alone in ordinary words; "6 kn" becomes "6
        // knob" in Danish.
        tekst = R(tekst, @"(?<=\d)\s*(kn|kt|knob)\b", " " + knob);
        // "NM" and "M" after a number are also read as nautical miles, so "5 M" becomes "5 sømil".
        tekst = R(tekst, @"(?<=\d)\s*(sm|nm|NM|M)\b", " " + sm);
        // Must run before the bare metre rule below, which also refuses an "m" followed by a
        // slash, or "5 m/s" would become "5 meter/s".
        tekst = R(tekst, @"(?<=\d)\s*m/s\b", " " + mps);
        // Runs before the general slash rule, so "l/t" after a number becomes the full phrase
        // rather than "l per t".
        tekst = R(tekst, @"(?<=\d)\s*l/t\b", " " + liter);
        // "20 °C" becomes "20 grader"; a bare degree sign without C is not touched.
        tekst = R(tekst, @"(?<=\d)\s*°C\b?", " " + grader);
        tekst = R(tekst, @"(?<=\d)\s*m\b(?!/)", " " + meter);
        // A lone "t" after a number means hours, e.g. "3 t" becomes "3 timer".
        tekst = R(tekst, @"(?<=\d)\s*t\b", " " + timer);
        // en pris skrevet "100,-" læses som "100"
        tekst = R(tekst, @"(\d),-", "$1");
        // Moves the currency after the amount, e.g. "kr. 250" becomes "250 kr.", which the next
        // line turns into the spoken word.
        tekst = R(tekst, @"\b(kr\.?|DKK|SEK|NOK)\s*(\d[\d.,]*)", "$2 $1");
        tekst = R(tekst, @"\b(kr|DKK|SEK|NOK)\b\.?", kr);
        // "€ 30" becomes "30 €", and the following line turns that into "30 euro".
        tekst = R(tekst, @"(€|\bEUR\b)\s*(\d[\d.,]*)", "$2 €");
        tekst = R(tekst, @"(€|\bEUR\b)", "euro");
        tekst = R(tekst, @"\bpr\.\s*", per + " ");
        // A slash between a word and a letter is read as "per", e.g. "kroner/døgn" becomes "kroner
        // per døgn" after the currency rule has run.
        tekst = R(tekst, @"(?<=\w)\s*/\s*(?=\p{L})", " " + per + " ");
        tekst = R(tekst, @"\bca\.\s*", cirka + " ");
        string tlf = Strings.Language == "en" ? "phone" : Strings.Language == "de" ? "Telefon" : "telefon";
        tekst = R(tekst, @"\b([Tt]lf|[Tt]el)\b\.?", tlf);

        // Bullet characters are dropped so the voice does not name them.
        return tekst.Replace("•", "");
    }

    // ----------------------------------------------------------------- Sendning

    private void OnSendClicked(object sender, TappedEventArgs e)
        => SendAsync(QuestionEditor.Text);

    /// <summary>Sender spørgsmålet til assistenten og tegner svaret.</summary>
    private async Task SendAsync(string? tekst)
    {
        tekst = tekst?.Trim();
        // Whitespace-only input and any question sent while another is in flight are dropped
        // silently.
        if (_optaget || string.IsNullOrEmpty(tekst)) return;

        _optaget = true;
        SendBtn.Opacity = 0.4;
        QuestionEditor.Text = "";
        // The keyboard task is not awaited, so the request does not wait for it.
        SkjulTastaturAsync();

        _tale?.Cancel();   // to opleste svar paa en gang vil vaere til at overhore
        // The question is added before the request so ForRequest already includes it.
        _samtale.Entries.Add(new AssistantEntry { Role = "user", Text = tekst });
        Byg();
        // The thinking bubble is added after Byg so it is not cleared at once; the Byg after the
        // reply removes it.
        var taenker = TaenkerBoble();
        MessagesHost.Children.Add(taenker);
        await RulNedAsync();

        AssistantAskResponse svar;
        try
        {
            PositionInfo? pos = _store.Position;
            // The logbook is fetched before the request and may be null when no trips could be
            // loaded.
            Dictionary<string, string>? logbog = await LogbogAsync();
            svar = await _api.AskAssistantAsync(new
            {
                Messages = _samtale.ForRequest(),
                Language = Strings.Language,
                Latitude = pos?.LatitudeDegrees,
                Longitude = pos?.LongitudeDegrees,
                Draft = _store.BoatSettings?.DraftMetres,
                LengthFeet = _store.BoatSettings?.LengthFeet,
                Beam = _store.BoatSettings?.BeamMetres,
                BoatType = _store.BoatSettings?.BoatType,
                BoatName = _store.BoatSettings?.BoatName,
                LocalTime = DateTimeOffset.Now,
                TimeZone = TimeZoneInfo.Local.Id,
                Instruments = Instrumenter(),
                Logbook = logbog
            });
        }
        catch (Exception ex)
        {
            // Any thrown error becomes an error response with code "unreachable", so the user gets
            // the offline message plus the exception text.
            svar = new AssistantAskResponse { Status = "error", Code = "unreachable", Detail = ex.GetType().Name + ": " + ex.Message };
        }
        // A "limit" response is an expected outcome and is not logged.
        if (svar.Status != "done" && svar.Status != "limit")
            DebugLog.Write("Assistent", $"Spørgsmålet fejlede: {svar.Status}/{svar.Code} {svar.Detail}");

        // Only "done" with a non-blank answer counts as success; everything else becomes an error
        // or notice entry.
        if (svar.Status == "done" && !string.IsNullOrWhiteSpace(svar.Answer))
            _samtale.Entries.Add(new AssistantEntry { Role = "assistant", Text = svar.Answer, Cards = svar.Cards, Usage = svar.Usage, Quota = svar.Quota });
        else
            _samtale.Entries.Add(new AssistantEntry
            {
                Role = "assistant",
                IsError = true,
                IsNotice = svar.Status == "limit",
                Usage = svar.Usage,
                Quota = svar.Status == "limit" ? svar.Quota : null,
                Packs = svar.Status == "limit" && svar.Packs is { Count: > 0 } ? svar.Packs : null,
                Text = (svar.Status == "limit" ? Strings.Get("Assistant_Credits_Exhausted")
                    : Strings.Get(svar.Code switch
                    {
                        "unreachable" or "offline" or "cloud" => "Assistant_Error_Offline",
                        "nolicense" => "Assistant_Error_NoLicense",
                        "disabled" => "Assistant_Error_Disabled",
                        _ => "Assistant_Error_Failed"
                    })) + (svar.Status != "limit" && !string.IsNullOrWhiteSpace(svar.Detail) ? "\n(" + svar.Detail + ")" : "")
            });

        // Cleared only after the reply entry exists, so a new question cannot start before this
        // one is recorded.
        _optaget = false;
        SendBtn.Opacity = 1;

        Byg();
        await RulNedAsync();

        // Only a successful last answer is read aloud; notices also carry IsError, so they are
        // never spoken.
        if (LaesOp && _samtale.Entries[^1] is { IsError: false } sidste) _ = SigAsync(sidste.Text);
    }

    private async Task RulNedAsync()
    {
        await Task.Delay(60);   // lad UI'et faa tegnet boblen foerst, ellers er rullningen forbi den nye boble
        // The scroll is given at most one second, so a scroll that never finishes does not hold up
        // the caller; its errors are ignored.
        try { await Task.WhenAny(Scroller.ScrollToAsync(0, MessagesHost.Height, animated: true), Task.Delay(1000)); }
        catch { }
    }

    // ----------------------------------------------------------------- Sammentegning

    private void Byg()
    {
        // A full rebuild removes the thinking bubble and any toast still on screen.
        MessagesHost.Children.Clear();
        ClearBtn.IsVisible = _samtale.Entries.Count > 0;

        if (_samtale.Entries.Count == 0)
        {
            ByggStart();
            return;
        }

        foreach (AssistantEntry e in _samtale.Entries)
        {
            if (e.Role == "user")
            {
                MessagesHost.Children.Add(Boble(e.Text, bruger: true));
                continue;
            }

            // Notices set IsError so they are kept out of speech and quota lines, but fejl
            // excludes them so they draw in normal colours.
            MessagesHost.Children.Add(Boble(e.Text, bruger: false, fejl: e.IsError && !e.IsNotice));
            // Cards of unknown type give null from Kort and are skipped.
            foreach (AssistantCard k in e.Cards)
            {
                View? kort = Kort(k);
                if (kort != null) MessagesHost.Children.Add(kort);
            }
            // Shows cost only when a model name is present, with three decimals below 0.1, e.g.
            // 0.042 shows as "0.042", otherwise two.
            if (e.Usage is { Model.Length: > 0 } u)
            {
                var forbrug = Lbl(Strings.Format("Assistant_Usage", u.Model,
                    u.EstimatedDkk.ToString(u.EstimatedDkk < 0.1 ? "0.000" : "0.00", System.Globalization.CultureInfo.CurrentCulture)), 11, daempet: true);
                forbrug.Margin = new Thickness(6, -6, 0, 0);
                MessagesHost.Children.Add(forbrug);
            }
            // The quota line appears only under successful answers; a limit entry shows packs
            // instead.
            if (e.Quota is { } q && !e.IsError)
                MessagesHost.Children.Add(KvoteLinje(q));
            if (e.Packs is { Count: > 0 } pakker)
                MessagesHost.Children.Add(Pakker(e, pakker));
        }
    }

    /// <summary>Hvor meget der er tilbage af dagens kvote eller af de købte spørgsmål.</summary>
    private static Label KvoteLinje(AssistantQuota q)
    {
        // Credit-based quota is drawn in orange, and the daily quota in the muted colour.
        bool paaPakke = q.Source == "credits";
        var l = Lbl(Strings.Format(paaPakke ? "Assistant_Quota_Credits" : "Assistant_Quota_Daily", q.Percent), 11, daempet: !paaPakke);
        if (paaPakke) l.SetAppThemeColor(Label.TextColorProperty, OrangeLys, OrangeMoerk);
        l.Margin = new Thickness(6, -6, 0, 0);
        return l;
    }

    /// <summary>Pakker med flere spørgsmål der kan købes; et tryk sender brugeren til betalingen.</summary>
    private View Pakker(AssistantEntry e, List<AssistantCreditPack> pakker)
    {
        // The buttons wrap onto new lines and are right-aligned.
        var rad = new FlexLayout { Wrap = Microsoft.Maui.Layouts.FlexWrap.Wrap, JustifyContent = Microsoft.Maui.Layouts.FlexJustify.End };
        foreach (AssistantCreditPack pak in pakker)
        {
            var knap = new Button
            {
                Text = ChartPacksViewModel.FormatMoney(pak.PriceMinor, pak.Currency),
                CornerRadius = 18,
                Padding = new Thickness(16, 8),
                Margin = new Thickness(0, 0, 8, 8)
            };
            knap.SetAppThemeColor(VisualElement.BackgroundColorProperty, OrangeLys, OrangeMoerk);
            knap.SetAppThemeColor(Button.TextColorProperty, Colors.White, Color.FromArgb("#07091A"));
            // Each button captures its own entry and pack; a tap while a purchase is running is
            // ignored by KoebAsync.
            knap.Clicked += async (_, _) => await KoebAsync(e, pak);
            rad.Children.Add(knap);
        }

        return new VerticalStackLayout
        {
            Spacing = 8,
            Margin = new Thickness(4, 0, 4, 4),
            Children =
            {
                Lbl(Strings.Get("Assistant_Credits_Consent"), 11, daempet: true),
                rad
            }
        };
    }

    /// <summary>
    /// Keeps a second purchase from starting while one is in progress.
    /// </summary>
    private bool _koeber;

    private async Task KoebAsync(AssistantEntry e, AssistantCreditPack pak)
    {
        if (_koeber) return;
        _koeber = true;
        try
        {
            // Starts the checkout on the server for the chosen pack.
            AssistantCheckoutResult kurv = await _api.StartAssistantCreditCheckoutAsync(pak.Sku);
            // Anything other than "payment" with a usable URL ends with an error bubble,
            // preferring Detail over Message.
            if (kurv.Status != "payment" || string.IsNullOrWhiteSpace(kurv.PaymentUrl))
            {
                string? det = kurv.Detail ?? kurv.Message;
                Besked(Strings.Get("Assistant_Credits_BuyFailed") + (string.IsNullOrWhiteSpace(det) ? "" : "\n(" + det + ")"), true);
                return;
            }

            // The payment page opens modally in the in-app browser, and the task completion source
            // records its close.
            var browser = _services.GetRequiredService<InAppBrowserPage>();
            browser.Open(kurv.PaymentUrl, Strings.Get("Assistant_Credits_Title"), "seltabex-charts");
            var lukket = new TaskCompletionSource<bool>();
            // Detaches itself and completes the task once, carrying whether the browser reported
            // the payment as completed.
            void OnClosed(object? s, bool completed)
            {
                browser.Closed -= OnClosed;
                lukket.TrySetResult(completed);
            }
            browser.Closed += OnClosed;
            var nav = new NavigationPage(browser);
            NavigationPage.SetHasNavigationBar(browser, false);
            await Navigation.PushModalAsync(nav);

            /* Mens betalingssiden er åben, spørges serveren hvert fjerde sekund; så snart ordren er
             * betalt, lukkes siden, og brugeren behøver ikke selv at lukke den for at få pakken. */
            AssistantCreditStatus? status = null;
            // Wakes on close or every four seconds, then checks the order; a paid order closes the
            // browser as completed, which ends the loop through the close handler.
            while (!lukket.Task.IsCompleted)
            {
                await Task.WhenAny(lukket.Task, Task.Delay(TimeSpan.FromSeconds(4)));
                if (lukket.Task.IsCompleted) break;
                status = await _api.GetAssistantCreditsAsync(kurv.OrderNumber);
                if (status?.OrderPaid == true)
                {
                    browser.CloseAsCompleted();
                    break;
                }
            }

            // True when the browser closed as completed, either by itself or through
            // CloseAsCompleted above.
            bool rapporteret = await lukket.Task;
            /* Betalingen kan nå frem til serveren lidt efter at siden er lukket. Meldte siden succes,
             * spørges der 15 gange over 30 sekunder, ellers 4 gange; ved afbrudt køb spørges der ikke. */
            int forsoeg = rapporteret ? 15 : 4;
            // If the order was already confirmed as paid in the loop, the follow-up polling does
            // no work; 15 tries at 2 s give the 30 s.
            if (!browser.Cancelled)
            {
                for (int i = 0; i < forsoeg && status?.OrderPaid != true; i++)
                {
                    await Task.Delay(TimeSpan.FromSeconds(2));
                    status = await _api.GetAssistantCreditsAsync(kurv.OrderNumber);
                }
            }

            // On payment, the pack buttons are removed from the limit entry, and a notice with the
            // price is added before redrawing.
            if (status?.OrderPaid == true)
            {
                e.Packs = null;
                _samtale.Entries.Add(new AssistantEntry
                {
                    Role = "assistant",
                    IsError = true,
                    IsNotice = true,
                    Text = Strings.Format("Assistant_Credits_Added", ChartPacksViewModel.FormatMoney(pak.PriceMinor, pak.Currency))
                });
                Byg();
                await RulNedAsync();
            }
            else
                Besked(Strings.Get(browser.Cancelled ? "Assistant_Credits_Cancelled" : "Assistant_Credits_NotConfirmed"), false);
        }
        finally
        {
            // Runs even when an API call throws, so a failed purchase does not block later ones.
            _koeber = false;
        }
    }

    /// <summary>
    /// fejl true draws a red error bubble, and false draws a notice in normal colours; neither is
    /// ever read aloud.
    /// </summary>
    private void Besked(string tekst, bool fejl)
    {
        _samtale.Entries.Add(new AssistantEntry { Role = "assistant", IsError = true, IsNotice = !fejl, Text = tekst });
        Byg();
        _ = RulNedAsync();
    }

    /// <summary>Intro og forslag.</summary>
    private void ByggStart()
    {
        // Shown only while the conversation is empty: greeting, intro, four suggestion chips and a
        // disclaimer.
        MessagesHost.Children.Add(Boble(Strings.Get("Assistant_Hello"), bruger: false));
        var intro = Lbl(Strings.Get("Assistant_Intro"), 14, daempet: true);
        intro.Margin = new Thickness(4, 4, 4, 8);
        MessagesHost.Children.Add(intro);
        foreach (string nogle in new[] { "Assistant_Suggest1", "Assistant_Suggest2", "Assistant_Suggest3", "Assistant_Suggest4" })
        {
            string spoergsmaal = Strings.Get(nogle);
            var chip = new Border
            {
                Padding = new Thickness(14, 10),
                StrokeThickness = 1,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 18 },
                HorizontalOptions = LayoutOptions.Start,
                Content = Lbl(spoergsmaal, 15, accent: true)
            };
            chip.SetAppThemeColor(VisualElement.BackgroundColorProperty, FladeLys, FladeMoerk);
            chip.SetAppTheme(Border.StrokeProperty, KantLys, KantMoerk);
            // A tap sends the suggestion as a question; SendAsync ignores it while another is in
            // flight.
            chip.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => SendAsync(spoergsmaal)) });
            MessagesHost.Children.Add(chip);
        }

        var ansvar = Lbl(Strings.Get("Assistant_Disclaimer"), 12, daempet: true);
        ansvar.Margin = new Thickness(4, 12, 4, 0);
        MessagesHost.Children.Add(ansvar);
    }

    /// <summary>En samtalebubbel.</summary>
    private View Boble(string tekst, bool bruger, bool fejl = false)
    {
        var etiket = Lbl(tekst, 16);
        // Error text uses its own red pair for light and dark themes instead of the normal text
        // colour.
        if (fejl) etiket.SetAppThemeColor(Label.TextColorProperty, Color.FromArgb("#B42318"), Color.FromArgb("#F97066"));

        // User bubbles sit on the right with no border, assistant bubbles on the left with a
        // border; the small corner marks the speaker's side.
        var boble = new Border
        {
            Padding = new Thickness(14, 10),
            StrokeThickness = bruger ? 0 : 1,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle
            {
                CornerRadius = bruger ? new CornerRadius(16, 16, 4, 16) : new CornerRadius(16, 16, 16, 4)
            },
            HorizontalOptions = bruger ? LayoutOptions.End : LayoutOptions.Start,
            Margin = bruger ? new Thickness(48, 0, 0, 0) : new Thickness(0, 0, 48, 0),
            Content = etiket
        };
        if (bruger)
            boble.SetAppThemeColor(VisualElement.BackgroundColorProperty, BrugerLys, BrugerMoerk);
        else
        {
            boble.SetAppThemeColor(VisualElement.BackgroundColorProperty, FladeLys, FladeMoerk);
            boble.SetAppTheme(Border.StrokeProperty, KantLys, KantMoerk);
        }

        // dobbelttryk kopierer teksten til klippebordet
        boble.GestureRecognizers.Add(new TapGestureRecognizer
        {
            NumberOfTapsRequired = 2,
            Command = new Command(async () => await Clipboard.Default.SetTextAsync(tekst))
        });
        return boble;
    }

    /// <summary>Viser at der arbejdes pa svaret.</summary>
    private View TaenkerBoble()
    {
        var tekst = Lbl(Strings.Get("Assistant_Thinking"), 15, daempet: true);
        var boble = new Border
        {
            Padding = new Thickness(14, 10),
            StrokeThickness = 1,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new CornerRadius(16, 16, 16, 4) },
            HorizontalOptions = LayoutOptions.Start,
            Content = tekst
        };
        boble.SetAppThemeColor(VisualElement.BackgroundColorProperty, FladeLys, FladeMoerk);
        boble.SetAppTheme(Border.StrokeProperty, KantLys, KantMoerk);

        // The opacity pulses between 1 and 0.35 over 900 ms at a 16 ms rate.
        var blink = new Microsoft.Maui.Controls.Animation(v => tekst.Opacity = v, 1, 0.35);
        // The animation starts only once the bubble is loaded and repeats while _optaget is true,
        // so it stops when the reply arrives.
        boble.Loaded += (_, _) => blink.Commit(boble, "taenker", 16, 900, Easing.SinInOut, null, () => _optaget);
        return boble;
    }

    // ----------------------------------------------------------------- Kort

    /// <summary>Et kort til svaret, tegnet efter dets type.</summary>
    private View? Kort(AssistantCard k) => k.Type switch
    {
        "place" => StedKort(k),
        "marina" => HavneKort(k),
        "route" => RuteKort(k),
        _ => null
    };

    /// <summary>Et sted det anbefaler -- en butik eller et ankerplads.</summary>
    private View StedKort(AssistantCard k)
    {
        // The icon is chosen by the kind of place, with a pin for any other kind.
        string ikon = k.Kind switch
        {
            "shop" => "🛒",
            "chandlery" => "🧰",
            "boat_repair" => "🔧",
            "anchorage" => "⚓",
            _ => "📍"
        };
        var indhold = KortIndhold(ikon, k.Name, k.Subtitle, k.DistanceNm);
        Tider(indhold, k);
        var links = Links();
        if (!string.IsNullOrWhiteSpace(k.Phone)) links.Children.Add(Link("☎ " + k.Phone, () => Ring(k.Phone!)));
        if (!string.IsNullOrWhiteSpace(k.Website)) links.Children.Add(Link(Strings.Get("Assistant_Website"), () => AabnSideAsync(k.Website!, k.Name ?? "")));
        // The map link appears only when both coordinates are present.
        if (k.Latitude is double bred && k.Longitude is double laeng)
            links.Children.Add(Link(Strings.Get("Assistant_ShowOnMap"), () => { _chartFocus.ShowLocation(bred, laeng); return Task.CompletedTask; }));
        if (links.Children.Count > 0) indhold.Children.Add(links);
        return Ramme(indhold);
    }

    /// <summary>En havn med faciliteter, telefon og hjemmeside.</summary>
    private View HavneKort(AssistantCard k)
    {
        var indhold = KortIndhold("⛵", k.Name, k.Subtitle, k.DistanceNm);
        Tider(indhold, k);
        // Only the number of facilities is shown, not the list itself.
        if (k.Facilities is { Length: > 0 } f)
            indhold.Children.Add(Lbl(Strings.Format("Assistant_Facilities", f.Length), 13, daempet: true));

        var links = Links();
        // The marina link appears only when the card carries a marina id.
        if (k.MarinaId is string iid) links.Children.Add(Link(Strings.Get("Assistant_OpenMarina"), () => AabnHavnAsync(iid)));
        if (!string.IsNullOrWhiteSpace(k.Phone)) links.Children.Add(Link("☎ " + k.Phone, () => Ring(k.Phone!)));
        if (!string.IsNullOrWhiteSpace(k.Website)) links.Children.Add(Link(Strings.Get("Assistant_Website"), () => AabnSideAsync(k.Website!, k.Name ?? "")));
        if (links.Children.Count > 0) indhold.Children.Add(links);

        var ramme = Ramme(indhold);
        // The whole frame opens the marina too, not only the link.
        if (k.MarinaId is string hid)
        {
            // hele kortet kan trykkes, ikke kun linket
            ramme.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => { _ = AabnHavnAsync(hid); }) });
        }
        return ramme;
    }

    /// <summary>En rute til et sted -- sejlafstand eller lige linje, og en knap der viser ruten på kortet.</summary>
    private View RuteKort(AssistantCard k)
    {
        string titel = Strings.Format("Assistant_RouteTo", k.Name ?? "");
        string? forfra = k.FromName is { Length: > 0 } ch ? Strings.Format("Assistant_RouteFrom", ch) : null;
        var indhold = KortIndhold("🧭", titel, forfra, null);
        // Prefers the sailing distance over the straight-line distance, and adds no line when
        // neither is known; the header gets no distance, so it is not shown twice.
        string? afstand = k.RouteNm is double s ? Strings.Format("Assistant_RouteNm", s.ToString("0.0", System.Globalization.CultureInfo.CurrentCulture))
            : k.DistanceNm is double n ? Strings.Format("Assistant_RouteStraight", n.ToString("0.0", System.Globalization.CultureInfo.CurrentCulture))
            : null;
        if (afstand != null) indhold.Children.Add(Lbl(afstand, 15));

        if (k.Latitude is double bred && k.Longitude is double laeng)
        {
            var knap = new Button
            {
                Text = Strings.Get("Assistant_ShowRoute"),
                CornerRadius = 18,
                Padding = new Thickness(16, 8),
                Margin = new Thickness(0, 8, 0, 0),
                HorizontalOptions = LayoutOptions.Start
            };
            knap.SetAppThemeColor(VisualElement.BackgroundColorProperty, AccentLys, AccentMoerk);
            knap.SetAppThemeColor(Button.TextColorProperty, Colors.White, Color.FromArgb("#07091A"));
            // The start coordinates may be null and are passed on unchanged to RouteBetween.
            knap.Clicked += (_, _) => _chartFocus.RouteBetween(new RouteBetweenRequest(k.FromLatitude, k.FromLongitude, bred, laeng, k.Name ?? ""));
            indhold.Children.Add(knap);
        }
        return Ramme(indhold);
    }

    /// <summary>Ikon, navn, afstand til højre og evt. en linje under.</summary>
    private VerticalStackLayout KortIndhold(string ikon, string? navn, string? under, double? nm)
    {
        // Three columns: icon, a name that takes the remaining width and is cut to one line, and
        // an optional distance on the right.
        var hoved = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 10
        };
        hoved.Add(new Label { Text = ikon, FontSize = 20, VerticalOptions = LayoutOptions.Center }, 0, 0);
        var navnLbl = Lbl(navn ?? "", 17);
        navnLbl.FontAttributes = Microsoft.Maui.Controls.FontAttributes.Bold;
        navnLbl.LineBreakMode = LineBreakMode.TailTruncation;
        navnLbl.MaxLines = 1;
        navnLbl.VerticalOptions = LayoutOptions.Center;
        hoved.Add(navnLbl, 1, 0);
        if (nm is double n)
        {
            var nmLbl = Lbl(Afstand(n), 15, accent: true);
            nmLbl.VerticalOptions = LayoutOptions.Center;
            hoved.Add(nmLbl, 2, 0);
        }

        var indhold = new VerticalStackLayout { Spacing = 3, Children = { hoved } };
        // The subtitle is indented 30 so it lines up under the name rather than the icon.
        if (!string.IsNullOrWhiteSpace(under))
        {
            var underLbl = Lbl(under, 13, true);
            underLbl.Margin = new Thickness(30, 0, 0, 0);
            indhold.Children.Add(underLbl);
        }
        return indhold;
    }

    /// <summary>Åbningstiderne, med datoen for hvornår de sidst blev tjekket.</summary>
    private void Tider(VerticalStackLayout indhold, AssistantCard k)
    {
        if (k.OpeningHours is { Length: > 0 } tider)
        {
            // At most six lines of opening hours are shown.
            string tekst = string.Join("\n", tider.Take(6));
            // The check date is parsed with the invariant culture, shown in the current culture,
            // and left out when it does not parse.
            if (k.OpeningHoursChecked is string tjekket
                && DateTime.TryParse(tjekket, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime dt))
                tekst += "\n" + Strings.Format("Assistant_HoursChecked", dt.ToString("d. MMM yyyy", System.Globalization.CultureInfo.CurrentCulture));
            var tidLbl = Lbl("🕒 " + tekst, 13, true);
            tidLbl.Margin = new Thickness(0, 4, 0, 0);
            indhold.Children.Add(tidLbl);
        }
    }

    /// <summary>Rammen om et kort, i samme farver som boblerne i samtalen.</summary>
    private Border Ramme(View indhold)
    {
        // The right margin of 24 keeps cards a little narrower than the message column.
        var ramme = new Border
        {
            Padding = new Thickness(14, 12),
            StrokeThickness = 1,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 12 },
            Margin = new Thickness(0, 0, 24, 0),
            Content = indhold
        };
        ramme.SetAppThemeColor(VisualElement.BackgroundColorProperty, FladeLys, FladeMoerk);
        ramme.SetAppTheme(Border.StrokeProperty, KantLys, KantMoerk);
        return ramme;
    }

    private static FlexLayout Links() => new()
    {
        Wrap = Microsoft.Maui.Layouts.FlexWrap.Wrap,
        Margin = new Thickness(0, 4, 0, 0)
    };

    /// <summary>Tekst der ser ud som et link man kan trykke på.</summary>
    private static Label Link(string tekst, Func<Task> handling)
    {
        var l = new Label
        {
            Text = tekst,
            FontSize = 14,
            Padding = new Thickness(0, 6),
            Margin = new Thickness(0, 0, 18, 0),
            TextDecorations = Microsoft.Maui.TextDecorations.Underline
        };
        l.SetAppThemeColor(Label.TextColorProperty, AccentLys, AccentMoerk);
        var tap = new TapGestureRecognizer();
        // The handler is awaited inside the tap event, so a slow action does not block drawing.
        tap.Tapped += async (_, _) => await handling();
        l.GestureRecognizers.Add(tap);
        return l;
    }

    private static Label Lbl(string tekst, double str, bool daempet = false, bool accent = false)
    {
        var l = new Label { Text = tekst, FontSize = str, LineBreakMode = LineBreakMode.WordWrap };
        // Accent wins over muted, and muted over the normal text colour.
        if (accent) l.SetAppThemeColor(Label.TextColorProperty, AccentLys, AccentMoerk);
        else if (daempet) l.SetAppThemeColor(Label.TextColorProperty, DaempetLys, DaempetMoerk);
        else l.SetAppThemeColor(Label.TextColorProperty, TekstLys, TekstMoerk);
        return l;
    }

    /// <summary>En afstand i sømil, eller i meter under en halv sømil.</summary>
    private static string Afstand(double nm)
    {
        // Below half a nautical mile the distance is shown in metres rounded to 10, e.g. 0.3 nm
        // gives 555.6 m, which becomes 560 m.
        if (nm < 0.5) return $"{Math.Round(nm * 1852 / 10) * 10:0} m";
        // The unit abbreviation follows the language, with "sm" for any language not listed.
        string enhed = Strings.Language switch { "en" => "nm", "sv" => "M", _ => "sm" };
        return nm.ToString("0.0", System.Globalization.CultureInfo.CurrentCulture) + " " + enhed;
    }

    private static async Task Ring(string nummer)
    {
        // Spaces are stripped so the tel: URI holds only the number; when no app can dial, nothing
        // happens.
        try { await Launcher.OpenAsync(new Uri("tel:" + nummer.Replace(" ", ""))); }
        catch { /* ingen ringeapp; der er intet at gore */ }
    }

    /// <summary>En webside i app'ens egen browser.</summary>
    private async Task AabnSideAsync(string url, string titel)
    {
        var browser = _services.GetRequiredService<InAppBrowserPage>();
        // No third argument here, unlike the checkout page.
        browser.Open(url, titel, null);
        var nav = new NavigationPage(browser);
        NavigationPage.SetHasNavigationBar(browser, false);
        await Navigation.PushModalAsync(nav);
    }

    /// <summary>En havn på samme havneside som kortets egne.</summary>
    private async Task AabnHavnAsync(string id)
    {
        // The marina is loaded by id; when none is returned, a toast is shown instead of a page.
        Marina? m = await _api.GetMarinaAsync(id);
        if (m == null)
        {
            ShowToast(Strings.Get("Assistant_MarinaNotFound"));
            return;
        }
        var side = _services.GetRequiredService<MarinaDetailPage>();
        side.SetMarina(m);
        var nav = new NavigationPage(side);
        NavigationPage.SetHasNavigationBar(side, false);
        await Navigation.PushModalAsync(nav);
    }

    /// <summary>En meddelelse der forsvinder igen -- fx at en havn ikke blev fundet.</summary>
    private void ShowToast(string tekst)
    {
        var l = Lbl(tekst, 13, daempet: true);
        l.HorizontalOptions = LayoutOptions.Center;
        // The toast is added at the end of the list and scrolled into view without waiting.
        MessagesHost.Children.Add(l);
        _ = RulNedAsync();
        // Removed after three seconds; if a rebuild has already cleared it, the removal finds
        // nothing and does nothing.
        Dispatcher.DispatchDelayed(TimeSpan.FromSeconds(3), () => MessagesHost.Children.Remove(l));
    }
}
