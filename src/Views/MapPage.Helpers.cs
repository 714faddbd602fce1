/*
 * Helper members for the map page. The static colours, margins and timings near the top are read
 * by the formatting and layout code. The formatters turn nullable navigation, weather and route
 * values into display text and return "--" (or null, for weather) when there is no value. The
 * route-recalculation grid is built one row at a time through a shared row counter. A timer eases
 * the compass tape toward its target heading. Marinas are thinned by score and distance.
 * PhoneToggleShortcuts runs a per-button phase machine that moves toggle buttons between a column
 * and a drawer, with a delayed fade in between.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using Seltabex.Display.Models;
using Seltabex.Display.Core;
using Seltabex.Display.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Media;
using Plugin.Maui.Audio;
using ZXing.Net.Maui;

namespace Seltabex.Display.Views;

public partial class MapPage
{
  private static readonly Color BarTekstLys = Color.FromArgb("#0F1A2E");
  private static readonly Color BarTekstMoerk = Color.FromArgb("#F0F2F7");
  private static readonly Color BarDaempetLys = Color.FromArgb("#5A6373");
  private static readonly Color BarDaempetMoerk = Color.FromArgb("#8A94A6");
  private static readonly Color BarStregLys = Color.FromArgb("#D0D8E8");
  private static readonly Color BarStregMoerk = Color.FromArgb("#1A2240");
  private static readonly Color BarFliseLys = Color.FromArgb("#EEF1F6");
  private static readonly Color BarFliseMoerk = Color.FromArgb("#151826");
  private static readonly Color BarAccentLys = Color.FromArgb("#D97706");
  private static readonly Color BarAccentMoerk = Color.FromArgb("#C8A96E");
  private static readonly Color BarGroen = Color.FromArgb("#3FA45B");
  private static readonly Color PilotBagbord = Color.FromArgb("#E06B6B");

  private static readonly Thickness NavPanelLandscapeDefaultMargin = new(16, 0, 0, 0);
  private static readonly Thickness NavPanelPortraitDefaultMargin = new(0, 0, 0, 0);
  private static readonly Thickness MarinaSearchDefaultMargin = new(0, 12, 16, 0);

  /// <summary>
  /// Serializer options for AIS JSON, mapping .NET property names to camelCase keys.
  /// </summary>
  private static readonly JsonSerializerOptions AisJsonOptions = new()
  {
    PropertyNamingPolicy = JsonNamingPolicy.CamelCase
  };

  private static readonly TimeSpan SoundingChoiceHold = TimeSpan.FromSeconds(5);

  /// <summary>
  /// Sixteen compass points, each covering 22.5°, starting at north and running clockwise.
  /// </summary>
  private static readonly string[] CompassPoints =
  [
    "N", "NNØ", "NØ", "ØNØ", "Ø", "ØSØ", "SØ", "SSØ",
    "S", "SSV", "SV", "VSV", "V", "VNV", "NV", "NNV"
  ];

  private static readonly TimeSpan RouteRowHold = TimeSpan.FromMilliseconds(700);
  private static readonly TimeSpan ManOverboardHold = TimeSpan.FromSeconds(2);
  private static readonly TimeSpan ManOverboardTick = TimeSpan.FromMilliseconds(50);
  private static readonly TimeSpan VindTaalmodighed = TimeSpan.FromSeconds(60);
  private static readonly Color AktivRing = Color.FromArgb("#4CB37A");
  private static readonly TimeSpan WeatherDropGrace = TimeSpan.FromSeconds(20);
  private static readonly TimeSpan FocusRetryDelay = TimeSpan.FromMilliseconds(250);

  internal static string FormatRelativeBearing(double grader)
  {
    // Normalises the angle to -180..180. For 350: (890 % 360) - 180 = -10, giving "10°" with the
    // port label. For 10: 550 % 360 - 180 = 10, giving the starboard label.
    var d = (grader + 540) % 360 - 180;
    var side = d < 0 ? Strings.Get("DataBar_port") : Strings.Get("DataBar_stb");
    return $"{Math.Abs(d):0}° {side}";
  }

  internal static int KeySuffix(string k)
  {
    // Only the segment after the last colon is parsed, so "a:b:7" gives 7. A key without a colon
    // is parsed whole.
    var dele = k.Split(':');
    // Keys with no numeric suffix get int.MinValue, so they sort before every numbered key in an
    // ascending sort.
    return int.TryParse(dele[^1], out var tal) ? tal : int.MinValue;
  }

  private Button CreatePilotButton(
    string tekst,
    Func<Task<bool>> kommando)
  {
    var knap = new Button
    {
      Text = tekst,
      FontFamily = "Outfit",
      FontAttributes = FontAttributes.Bold,
      FontSize = 13,
      HeightRequest = PilotKnapHoejde,
      CornerRadius = 6,
      Padding = new Thickness(0),
      BorderWidth = 1
    };
    // Each click passes the command to PilotAsync rather than running it directly.
    knap.Clicked += async (_, _) => await PilotAsync(kommando);
    // The value returned by FullscreenTapGuard.Guard is what the caller receives.
    return FullscreenTapGuard.Guard(knap);
  }

  internal static string FormatDuration(double? timer)
  {
    if (timer is not { } t)
    {
      return "--";
    }
    // The nullable value is in hours and is turned into a TimeSpan before formatting.
    return NavigationText.Duration(TimeSpan.FromHours(t));
  }

  private string FormatEta(double? timer, DateTime nu)
  {
    if (timer is not { } t)
    {
      return "--";
    }
    // The ETA is the given current time plus the remaining hours, so the caller decides which
    // clock is used.
    return NavigationText.Eta(nu.AddHours(t));
  }

  internal static string FormatLegCount(int? n)
  {
    if (n is not { } antal)
    {
      return "--";
    }
    return Strings.Format("Map_RecalcLegs", antal);
  }

  /// <summary>"0.0 NM", eller "--" når der ikke er en værdi.</summary>
  internal static string FormatNauticalMiles(double? nm)
  {
    if (nm is not { } v)
    {
      return "--";
    }
    // "0.0" uses the current culture, so the decimal separator follows the device locale.
    return Strings.Format("Nav_NmValue", v.ToString("0.0"));
  }

  /// <summary>
  /// Adds one row to RouteRecalcTable. Because raekke is passed by reference and incremented at the
  /// end, the caller threads a single counter through successive calls and each row lands below the
  /// previous one.
  /// </summary>
  private void AddRecalcRow(
    string titel,
    string gammel,
    string ny,
    ref int raekke,
    bool nyBedre = false,
    bool overskrift = false)
  {
    RouteRecalcTable.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
    RouteRecalcTable.Children.Add(CreateRecalcCell(titel, 0, false, overskrift, raekke));
    RouteRecalcTable.Children.Add(CreateRecalcCell(gammel, 1, false, overskrift, raekke));
    RouteRecalcTable.Children.Add(CreateRecalcCell(ny, 2, nyBedre, overskrift, raekke));
    // Header rows get no divider. Other rows get a one-pixel line spanning all three columns,
    // pinned to the bottom of the same row.
    if (!overskrift)
    {
      var skillelinje = new BoxView { HeightRequest = 1, VerticalOptions = LayoutOptions.End };
      skillelinje.SetAppThemeColor(BoxView.ColorProperty, Color.FromArgb("#E3E8F0"), Color.FromArgb("#1A2240"));
      Grid.SetRow(skillelinje, raekke);
      Grid.SetColumnSpan(skillelinje, 3);
      RouteRecalcTable.Children.Add(skillelinje);
    }
    raekke++;
  }

  /// <summary>
  /// Header cells are small, bold and spaced. Column 2 is always bold, and column 0 is
  /// start-aligned while the others are end-aligned.
  /// </summary>
  private Label CreateRecalcCell(string tekst, int kolonne, bool fremhaev, bool overskrift, int raekke)
  {
    var celle = new Label
    {
      Text = tekst,
      FontSize = overskrift ? 11 : 14,
      FontAttributes = overskrift || kolonne == 2 ? FontAttributes.Bold : FontAttributes.None,
      HorizontalTextAlignment = kolonne == 0 ? TextAlignment.Start : TextAlignment.End,
      Padding = new Thickness(0, overskrift ? 0 : 7, 0, overskrift ? 4 : 7),
      CharacterSpacing = overskrift ? 1 : 0
    };
    // Colour precedence: highlight first, then the muted colour for headers and the title column,
    // otherwise the normal value colour.
    if (fremhaev)
    {
      celle.TextColor = AktivRing;
    }
    else if (overskrift || kolonne == 0)
    {
      celle.SetAppThemeColor(Label.TextColorProperty, Color.FromArgb("#5A6880"), Color.FromArgb("#8A9AB8"));
    }
    else
    {
      celle.SetAppThemeColor(Label.TextColorProperty, BarTekstLys, Color.FromArgb("#E8EDF5"));
    }
    Grid.SetRow(celle, raekke);
    Grid.SetColumn(celle, kolonne);
    return celle;
  }

  private void ClampWeatherPanel()
  {
    // Both translations are replaced from one clamped result, so X and Y stay consistent.
    var (x, y) = KlemVejrPanel(WeatherPanel.TranslationX, WeatherPanel.TranslationY);
    WeatherPanel.TranslationX = x;
    WeatherPanel.TranslationY = y;
  }

  private void OnAppThemeChanged(object? sender, AppThemeChangedEventArgs e)
  {
    // ApplyTapeTheme touches a view, so the update is queued on the main thread.
    MainThread.BeginInvokeOnMainThread(ApplyTapeTheme);
  }

  private void ApplyTapeTheme()
  {
    // Any theme other than Dark, including a missing Application.Current, selects the light tape.
    _tape.Light = Application.Current?.RequestedTheme != AppTheme.Dark;
    CompassTape.Invalidate();
  }

  private void OnTapeTimerTick(object? sender, EventArgs e)
  {
    // Stops the timer once either heading is unset, so a cleared target ends the animation.
    if (_tape.Shown is not { } visning || _tape.Target is not { } mål)
    {
      _tapeTimer?.Stop();
      return;
    }

    // Uses the shortest signed difference. Shown 350, target 10: (10 - 350 + 540) % 360 - 180 =
    // 20, so the tape turns through north instead of going back 340°.
    var d = (mål - visning + 540) % 360 - 180;

    if (Math.Abs(d) < 0.05)
    {
      _tape.Shown = mål;
      _tapeTimer?.Stop();
    }
    else
    {
      // Each tick covers 15% of the remaining gap: 350 becomes 353. Shown may drift past 360,
      // which works because d is taken modulo 360 and the final step snaps to the target.
      _tape.Shown = visning + d * 0.15;
    }

    CompassTape.Invalidate();
  }

  internal static string FormatWeatherValue(string vaerdi, string retning, string enhed, bool mod = false)
  {
    if (string.IsNullOrWhiteSpace(vaerdi))
    {
      // A blank value yields null, not "--", so callers must handle a null string.
      return null;
    }
    var tekst = $"{vaerdi} {enhed}";
    if (string.IsNullOrWhiteSpace(retning))
    {
      return tekst;
    }
    if (!mod)
    {
      // Example: "5", "270", "kn" gives "5 kn 270°". With mod set, the localised word is placed
      // before the direction.
      return $"{tekst} {retning}°";
    }
    return $"{tekst} {Strings.Get("MapPage_VejrStroemMod")} {retning}°";
  }

  internal static string FlipDirection(string retning, bool vend)
  {
    if (string.IsNullOrWhiteSpace(retning))
    {
      return null;
    }
    if (!vend)
    {
      return retning;
    }
    if (!double.TryParse(retning, NumberStyles.Float, CultureInfo.InvariantCulture, out var grader))
    {
      return retning;
    }
    // Adds 180° and normalises to 0..359. "270" gives 450 % 360 = 90. "-90" gives 90. The extra
    // +360 keeps negative inputs positive.
    return (((grader + 180) % 360 + 360) % 360).ToString("0");
  }

  private static double ParseField(int i, string[] felter)
  {
    // Unparseable fields become NaN, so callers can test with double.IsNaN instead of catching
    // exceptions.
    return double.TryParse(felter[i], NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : double.NaN;
  }

  internal static List<Marina> ThinOutMarinas(IEnumerable<Marina> marinaer)
  {
    var valgte = new List<Marina>();
    // Greedy selection: the highest score comes first, with the number of services as a tiebreak,
    // so each candidate is checked only against marinas that rank at least as high.
    foreach (var marina in marinaer.OrderByDescending(MarinaScore).ThenByDescending(m => m.Services?.Length ?? 0))
    {
      if (valgte.Any(v =>
        {
          var d = DistanceKm(v.Latitude, v.Longitude, marina.Latitude, marina.Longitude);
          // A candidate is dropped if it is within RutenavnHavnKm of a kept marina, or within 4 km
          // of one with a strictly higher score. Two equal-score marinas 3 km apart are therefore
          // both kept when that 3 km exceeds RutenavnHavnKm.
          return d <= RutenavnHavnKm || (d <= 4 && MarinaScore(v) > MarinaScore(marina));
        }))
      {
        continue;
      }
      valgte.Add(marina);
    }
    return valgte;
  }

  internal static int MarinaScore(Marina m) => HavnePoint(m);

  internal static double DistanceKm(double aLat, double aLon, double bLat, double bLon)
  {
    // Flat-earth approximation at 111.32 km per degree. Longitude is scaled by the cosine of the
    // first point's latitude, so 0.01° of latitude is about 1.11 km.
    var cosa = Math.Cos(aLat * Math.PI / 180);
    var d = (bLat - aLat) * 111.32;
    var o = (bLon - aLon) * 111.32 * cosa;
    return Math.Sqrt(d * d + o * o);
  }

  private Task ShowLaylinesAsync() => SetLaylinesAsync(true);

  private Task HideLaylinesAsync() => SetLaylinesAsync(false);

  private Task SetTackAngle40Async() => SetTackAngleAsync(40);

  private Task SetTackAngle45Async() => SetTackAngleAsync(45);

  private Task SetTackAngle50Async() => SetTackAngleAsync(50);

  /// <summary>
  /// Value and Color are delegates, so the shown text and colour are recomputed each time they are
  /// invoked.
  /// </summary>
  private sealed record DataItem(string Key, string Name, Func<string> Value, Func<Color>? Color = null, string? Caption = null);

  /// <summary>
  /// Flytter afbryderknapper mellem søjlen og skuffen: en tændt knap står i søjlen, en slukket
  /// knap venter, tones ud og flyttes derefter til skuffen.
  /// </summary>
  private sealed class PhoneToggleShortcuts
  {
    private enum Fase
    {
      /// <summary>
      /// The first member is also the default, so new button state starts as ISkuffen.
      /// </summary>
      ISkuffen,
      Tændt,
      Venter,
      Toner
    }

    /// <summary>
    /// A button is first kept for 10 s after switching off, then faded over another 10 s before it
    /// moves.
    /// </summary>
    private const uint VentMs = 10_000;
    private const uint UdtoningMs = 10_000;

    private const string AnimationNavn = "SeltabexPhoneToggleFade";

    private readonly Layout _soejle;
    private readonly Layout _skuffe;
    private readonly View _mereKnap;
    private readonly IReadOnlyList<View> _orden;
    /// <summary>
    /// Per-button state. Buttons never passed to Add are ignored by every public method.
    /// </summary>
    private readonly Dictionary<Border, Knap> _knapper = [];

    public PhoneToggleShortcuts(Layout soejle, Layout skuffe, View mereKnap, IReadOnlyList<View> orden)
    {
      _soejle = soejle;
      _skuffe = skuffe;
      _mereKnap = mereKnap;
      _orden = orden;
    }

    public void Add(Border knap)
    {
      // Re-adding a button replaces its state with a fresh ISkuffen entry. Any pending wait is not
      // cancelled, but the old continuation holds the old state object, so it cannot alter the new
      // entry.
      _knapper[knap] = new Knap();
    }

    public void SetActive(Border knap, bool aktiv)
    {
      if (!_knapper.TryGetValue(knap, out var k))
      {
        return;
      }
      if (aktiv)
      {
        Stop(knap, k);
        k.Fase = Fase.Tændt;
        TilSoejlen(knap);
      }
      else if (k.Fase != Fase.ISkuffen && k.Fase is not (Fase.Venter or Fase.Toner))
      {
        Stop(knap, k);
        // Not awaited. Its outcome is tracked through k.Fase and k.Runde.
        VentOgTonAsync(knap, k);
      }
    }

    public bool TryReactivate(Border knap)
    {
      if (!_knapper.TryGetValue(knap, out var k) || k.Fase is not (Fase.Venter or Fase.Toner))
      {
        return false;
      }

      // The button is still in the column while waiting or fading, so restoring Tændt is enough
      // and nothing is moved.
      Stop(knap, k);
      k.Fase = Fase.Tændt;
      return true;
    }

    /// <summary>
    /// Sends every waiting or fading button to the drawer immediately, without the remaining delay.
    /// </summary>
    public void FinishPending()
    {
      foreach (var (knap, k) in _knapper)
      {
        if (k.Fase is Fase.Venter or Fase.Toner)
        {
          Stop(knap, k);
          k.Fase = Fase.ISkuffen;
          TilSkuffen(knap);
        }
      }
    }

    private async Task VentOgTonAsync(Border knap, Knap k)
    {
      // The round captured here lets a later Stop, which increments Runde, invalidate this run
      // even after the delay has finished.
      var runde = k.Runde;
      k.Fase = Fase.Venter;
      k.Vent = new CancellationTokenSource();
      try
      {
        await Task.Delay((int)VentMs, k.Vent.Token);
      }
      catch (OperationCanceledException)
      {
        return;
      }
      if (runde != k.Runde)
      {
        return;
      }
      k.Fase = Fase.Toner;
      // Fades opacity from 1 to 0 linearly in 16 ms frames. The callback moves the button only
      // when the fade was not aborted and the round is unchanged.
      new Animation(v => knap.Opacity = v, 1, 0).Commit(knap, AnimationNavn, 16, UdtoningMs, Easing.Linear, (_, afbrudt) =>
      {
        if (afbrudt || runde != k.Runde)
        {
          return;
        }
        k.Fase = Fase.ISkuffen;
        TilSkuffen(knap);
      });
    }

    private static void Stop(Border knap, Knap k)
    {
      // Incrementing Runde before cancelling makes every in-flight continuation for this button
      // give up. Opacity is reset so a half-faded button becomes fully visible.
      k.Runde++;
      k.Vent?.Cancel();
      k.Vent?.Dispose();
      k.Vent = null;
      knap.AbortAnimation(AnimationNavn);
      knap.Opacity = 1;
    }

    private void TilSoejlen(Border knap)
    {
      if (knap.Parent == _soejle)
      {
        return;
      }
      _skuffe.Children.Remove(knap);
      // Inserts before the first later-ordered button already in the column, or else at the
      // position of the more button.
      _soejle.Children.Insert(Plads(knap, _soejle, _soejle.Children.IndexOf(_mereKnap)), knap);
    }

    private void TilSkuffen(Border knap)
    {
      knap.Opacity = 1;
      if (knap.Parent == _skuffe)
      {
        return;
      }
      _soejle.Children.Remove(knap);
      // In the drawer the fallback position is the end.
      _skuffe.Children.Insert(Plads(knap, _skuffe, _skuffe.Children.Count), knap);
    }

    /// <summary>
    /// Walks _orden. After reaching knap, the first later view already inside beholder supplies the
    /// index. With order [A, B, C] and C in the column, B goes at C's index. If knap is not in
    /// _orden, standard is returned.
    /// </summary>
    private int Plads(View knap, Layout beholder, int standard)
    {
      var faldt = false;
      foreach (var andre in _orden)
      {
        if (andre == knap)
        {
          faldt = true;
        }
        else if (faldt && andre.Parent == beholder)
        {
          return beholder.Children.IndexOf(andre);
        }
      }
      return standard;
    }

    private sealed class Knap
    {
      public Fase Fase;
      public CancellationTokenSource Vent;
      public int Runde;
    }
  }

  private sealed partial class WeatherScaleDrawable : IDrawable
  {
    /// <summary>
    /// Colour stops for the weather scale, each a position paired with a colour.
    /// </summary>
    private readonly List<(float Position, Color Farve)> _stops;

    public WeatherScaleDrawable(List<(float Position, Color Farve)> stops)
    {
      _stops = stops;
    }
  }
}
