/*
 * Rebuilds the weather and sailing-plan part of the route info page from the shared forecast
 * state. BuildWeather clears WeatherContent and then adds, in order, a verdict card, lines for
 * darkness, current and sail plan, hourly chips, better departure times and footnotes. It reads
 * page fields such as _forecast, _forecastLoading, _selectedHourUtc and the _pinned values.
 * Tapping a chip changes _selectedHourUtc and calls BuildWeather again. HookWeatherWidth
 * subscribes once to size changes and queues a rebuild when the hourly row should switch between a
 * filling grid and a horizontal scroll.
 */
using System.Globalization;
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Seltabex.Display.Views;

public partial class RouteInfoPage
{
    #region Vejr + sejlplan

    /// <summary>
    /// Can be called any number of times, because every call starts from an empty container and
    /// reads only the current field values.
    /// </summary>
    private void BuildWeather()
    {
        // Clearing is required because chip taps and width switches re-enter this method; without
        // it, each rebuild would add a second copy of every section.
        WeatherContent.Children.Clear();
        // The loading text appears only when there is no earlier forecast, so a forecast that is
        // being refreshed stays visible.
        if (_forecastLoading && _forecast is null)
        {
            WeatherContent.Add(Muted(Strings.Get("RouteInfo_VejrHenter"), new Thickness(0)));
            return;
        }
        var f = _forecast;
        if (f is null)
        {
            // With no forecast, the error text is shown when one exists; otherwise the no-package
            // message is shown.
            var fejl = _forecastError;
            WeatherContent.Add(Muted(!string.IsNullOrEmpty(fejl)
                ? Strings.Format("RouteInfo_VejrFejl", fejl)
                : Strings.Get("RouteInfo_VejrIngenPakke"), new Thickness(0)));
            return;
        }
        var c = CultureInfo.CurrentCulture;

        // Dommen: overskrift + vind/bølger/regn/modvind.
        var kort = new VerticalStackLayout { Spacing = 6 };
        kort.Add(new Label
        {
            Text = Strings.Get(f.Level switch
            {
                0 => "RouteInfo_VejrGroen",
                1 => "RouteInfo_VejrGul",
                _ => "RouteInfo_VejrRoed",
            }),
            FontSize = 18,
            FontAttributes = FontAttributes.Bold,
            TextColor = LevelColour(f.Level)
        });
        // Facts are joined with " · ". The gust is added only when it is at least 2 m/s above the
        // maximum wind, so wind 8 with gust 10 shows the gust, but gust 9 does not.
        var fakta = new List<string>();
        if (f.MaxWindMs is { } vind)
            fakta.Add(Strings.Format("RouteInfo_VejrVind", Kap(vind))
                + (f.MaxGustMs is { } stød && stød >= vind + 2
                    ? " (" + Strings.Format("RouteInfo_VejrStoed", Kap(stød)) + ")"
                    : ""));
        if (f.MaxWaveM is { } bølge)
            fakta.Add(Strings.Format("RouteInfo_VejrBoelger", Kap(bølge)));
        // Rain hours are rounded to the nearest half hour, with a floor of 0.5. For example, 1.2
        // becomes Math.Round(2.4)/2 = 1.0, and 0.3 becomes Math.Round(0.6)/2 = 0.5. Values below
        // 0.25 show the dry text instead.
        fakta.Add(f.RainHours >= 0.25
            ? Strings.Format("RouteInfo_VejrRegn", Kap(Math.Max(0.5, Math.Round(f.RainHours * 2) / 2)))
            : Strings.Get("RouteInfo_VejrToert"));
        // Headwind is listed only from a 30 % share upward, as a whole percentage; a share of
        // 0.347 shows as 35.
        if (f.HeadwindShare >= 0.3)
            fakta.Add(Strings.Format("RouteInfo_VejrModvind", Math.Round(f.HeadwindShare * 100).ToString("0", c)));
        kort.Add(Line(string.Join(" · ", fakta), null));
        // The hardest point is shown only for the yellow and red levels.
        if (f.Level >= 1 && f.Worst is { } værst)
            kort.Add(Muted(Strings.Format("RouteInfo_VejrHaardestEfter",
                WhenText(værst.Utc.ToLocalTime()), værst.DistanceNm.ToString("0.#", c)), new Thickness(0)));
        WeatherContent.Add(new Border
        {
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 12 },
            StrokeThickness = 0,
            BackgroundColor = LevelFill(f.Level),
            Padding = new Thickness(16, 14),
            Content = kort
        });

        // Mørke, strøm og sejlplan.
        var gul = LevelColour(1);
        var plan = new VerticalStackLayout { Spacing = 6 };
        if (f.ArrivesInDark)
        {
            // When the arrival comes before sunrise, the sunrise time is shown. The null-forgiving
            // access below is sound because førLys can only be true when SunriseUtc has a value.
            // Otherwise the sunset time is shown, or the all-dark text when there is no sunset.
            bool førLys = f.SunriseUtc is { } solOp && f.ArrivalUtc < solOp;
            plan.Add(Line("🌙  " + (førLys
                ? Strings.Format("RouteInfo_VejrFoerLys", f.SunriseUtc!.Value.ToLocalTime().ToString("HH\\:mm", c))
                : f.SunsetUtc is { } solNed
                    ? Strings.Format("RouteInfo_VejrMoerke", solNed.ToLocalTime().ToString("HH\\:mm", c))
                    : Strings.Get("RouteInfo_AltMoerke")), gul));
        }
        // A negative value means current against and is drawn in the yellow colour; a positive
        // value means current with and uses the level 0 colour. Values strictly between -10 and 10
        // add no line. For example, -12.4 shows as "12".
        if (f.CurrentMinutes <= -10)
            plan.Add(Line("⇄  " + Strings.Format("RouteInfo_VejrModstroem",
                Math.Round(-f.CurrentMinutes).ToString("0", c)), gul));
        else if (f.CurrentMinutes >= 10)
            plan.Add(Line("⇄  " + Strings.Format("RouteInfo_VejrMedstroem",
                Math.Round(f.CurrentMinutes).ToString("0", c)), LevelColour(0)));
        if (f.Sail is { } sejl)
        {
            // The sail duration comes first, then the indented beat and motor leg lists, all in
            // one label.
            var linjer = new List<string>
            {
                "⛵  " + Strings.Format("RouteInfo_Sejlplan", MapPage.FormatDuration(TimeSpan.FromHours(sejl.Hours)))
            };
            if (sejl.BeatLegs.Count > 0)
                linjer.Add("     " + Strings.Format("RouteInfo_SejlplanKryds", Legs(sejl.BeatLegs)));
            if (sejl.MotorLegs.Count > 0)
                linjer.Add("     " + Strings.Format("RouteInfo_SejlplanMotor", Legs(sejl.MotorLegs)));
            plan.Add(Line(string.Join("\n", linjer), null));
        }
        if (plan.Children.Count > 0) WeatherContent.Add(plan);

        // Time for time.
        if (f.Hours.Count > 0)
        {
            var timer = new VerticalStackLayout { Spacing = 8 };
            timer.Add(SubHead(Strings.Get("RouteInfo_TimeForTime")));
            // The hook is attached before the width is read, so a later width change can correct
            // the choice made here.
            HookWeatherWidth();
            var bredde = WeatherContent.Width - WeatherContent.Padding.HorizontalThickness;
            // The grid fills only when every chip fits at 64 units, minus the last 6 units of
            // spacing. For example, 5 hours need 314 units. A width of zero or less, before layout
            // has run, always chooses the scroll row.
            _hoursFill = bredde > 0 && f.Hours.Count * 64d - 6 <= bredde;
            if (_hoursFill == true)
            {
                var gitter = new Grid { ColumnSpacing = 6 };
                for (var i = 0; i < f.Hours.Count; i++)
                {
                    // Star columns split the width equally, so the chips stretch across the whole
                    // row.
                    gitter.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
                    gitter.Add(HourChip(f.Hours[i]), i, 0);
                }
                timer.Add(gitter);
            }
            else
            {
                var række = new HorizontalStackLayout { Spacing = 6 };
                foreach (var time in f.Hours) række.Add(HourChip(time));
                timer.Add(new ScrollView
                {
                    Orientation = ScrollOrientation.Horizontal,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Never,
                    Content = række
                });
            }
            // Details appear only when the selected time matches one of the current hours; a
            // selection left over from an older forecast shows nothing.
            if (f.Hours.FirstOrDefault(t => t.Utc == _selectedHourUtc) is { } valgtTime)
                timer.Add(HourDetail(valgtTime));
            WeatherContent.Add(timer);
        }

        // Bedre afgangstider.
        var alts = _pinnedAlts ?? f.Alternatives;
        var fra = _pinnedFrom ?? f;
        if (alts.Count > 0)
        {
            var bedre = new VerticalStackLayout { Spacing = 8 };
            bedre.Add(SubHead(Strings.Get("RouteInfo_VejrBedreTider")));
            foreach (var alt in alts) bedre.Add(AlternativeRow(alt, fra, f));
            // The row that returns to the original departure exists only while alternatives are
            // pinned.
            if (_pinnedAlts is not null) bedre.Add(OriginalDepartureRow());
            WeatherContent.Add(bedre);
        }
        else if (f.Level >= 1)
        {
            WeatherContent.Add(Muted(Strings.Get("RouteInfo_VejrIngenBedre"), new Thickness(0)));
        }

        // Fodnoter.
        var noter = new List<string>();
        if (f.SpeedAssumed)
            noter.Add(Strings.Format("RouteInfo_VejrFartAntaget", Kap(f.SpeedKnots)));
        if (!f.Covered)
            noter.Add(Strings.Get("RouteInfo_VejrIkkeDaekket"));
        if (_route?.QueuedUtc is not null)
            noter.Add(Strings.Get("RouteInfo_VejrVagtFoerAfgang"));
        // The sunset note is left out when the arrival is in the dark, because the darkness line
        // above already gives that time.
        if (!f.ArrivesInDark && f.SunsetUtc is { } solnedgang)
            noter.Add(Strings.Format("RouteInfo_VejrSolnedgang", solnedgang.ToLocalTime().ToString("HH\\:mm", c)));
        noter.Add(Strings.Format("RouteInfo_VejrUdsigtFra", DayAndTime(f.IssuedUtc.ToLocalTime())));
        var fod = Muted(string.Join("\n", noter), new Thickness(0, 4, 0, 0));
        fod.FontSize = 12.5;
        WeatherContent.Add(fod);
    }

    /// <summary>Bygger vejret om, når bredden skifter mellem fyldt gitter og rulleliste.</summary>
    private void HookWeatherWidth()
    {
        // The flag keeps the subscription to one. The handler is an anonymous lambda, so it cannot
        // be removed later.
        if (_weatherWidthHooked) return;
        _weatherWidthHooked = true;
        WeatherContent.SizeChanged += (_, _) =>
        {
            var f = _forecast;
            if (f?.Hours is not { Count: > 0 }) return;
            var bredde = WeatherContent.Width - WeatherContent.Padding.HorizontalThickness;
            // Uses the same fit test as BuildWeather, so the two agree on the threshold.
            var fyld = bredde > 0 && f.Hours.Count * 64d - 6 <= bredde;
            // A rebuild happens only when the fill decision flips, so ordinary resizes do not
            // recreate the section. The rebuild is queued on the dispatcher instead of running
            // inside the SizeChanged handler.
            if (fyld != _hoursFill)
            {
                _hoursFill = fyld;
                Dispatcher.Dispatch(BuildWeather);
            }
        };
    }

    private static Microsoft.Maui.Controls.Label SubHead(string text)
    {
        var label = new Microsoft.Maui.Controls.Label
        {
            Text = text, FontSize = 14, FontAttributes = FontAttributes.Bold
        };
        label.SetAppThemeColor(Microsoft.Maui.Controls.Label.TextColorProperty,
            Color.FromArgb("#3A4560"), Color.FromArgb("#AEB8CC"));
        return label;
    }

    /// <summary>'kl. 18:20', 'I morgen kl. …' eller dag + tid til række-underteksten.</summary>
    private static string WhenText(DateTime local)
    {
        var c = CultureInfo.CurrentCulture;
        var time = local.ToString("HH\\:mm", c);
        // The whole-day difference from today picks the wording: 0 gives the time only, 1 gives
        // tomorrow, and anything else, past days included, gives a short weekday and date.
        return (local.Date - DateTime.Today).Days switch
        {
            0 => Strings.Format("RouteInfo_KlTid", time),
            1 => Strings.Format("RouteInfo_IMorgenKl", time),
            _ => Strings.Format("RouteInfo_DagKl", local.ToString("ddd d. MMM", c), time),
        };
    }

    private View OriginalDepartureRow()
    {
        // The word "now" is lowercased to fit into the sentence. When the original was neither
        // "now" nor a stored local time, the text is empty.
        var når = _pinnedOriginalWasNow
            ? Strings.Get("RouteInfo_Nu").ToLowerInvariant()
            : _pinnedOriginalLocal is { } lokal ? WhenText(lokal) : "";
        var række = new Microsoft.Maui.Controls.Label
        {
            Text = "↩  " + Strings.Format("RouteInfo_OprindeligAfgang", når),
            FontSize = 14,
            Padding = new Thickness(4, 6)
        };
        række.SetAppThemeColor(Microsoft.Maui.Controls.Label.TextColorProperty,
            Color.FromArgb("#D97706"), Color.FromArgb("#C8A96E"));
        række.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new Command(() => DepartureChanged(_pinnedOriginalWasNow ? null : _pinnedOriginalLocal, true))
        });
        return række;
    }

    /// <summary>
    /// Turns zero-based leg indices into one-based point pairs, so [0, 3] becomes "1–2, 4–5".
    /// </summary>
    private static string Legs(List<int> ben) =>
        string.Join(", ", ben.Select(b => $"{b + 1}–{b + 2}"));

    /// <summary>
    /// Coloured lines are also bold. Uncoloured lines use the light and dark theme colours instead.
    /// </summary>
    private static Microsoft.Maui.Controls.Label Line(string text, Color? farve = null)
    {
        var label = new Microsoft.Maui.Controls.Label
        {
            Text = text,
            FontSize = 14,
            FontAttributes = farve is null ? FontAttributes.None : FontAttributes.Bold
        };
        if (farve is not null)
            label.TextColor = farve;
        else
            label.SetAppThemeColor(Microsoft.Maui.Controls.Label.TextColorProperty,
                Color.FromArgb("#0F1A2E"), Color.FromArgb("#E8EDF5"));
        return label;
    }

    private View HourChip(RouteForecastHour h)
    {
        var c = CultureInfo.CurrentCulture;
        var farve = LevelColour(h.Level);
        var stak = new VerticalStackLayout { Spacing = 3, HorizontalOptions = LayoutOptions.Center };

        var tid = new Microsoft.Maui.Controls.Label
        {
            Text = h.Utc.ToLocalTime().ToString("HH\\:mm", c),
            FontSize = 12,
            HorizontalTextAlignment = TextAlignment.Center
        };
        tid.SetAppThemeColor(Microsoft.Maui.Controls.Label.TextColorProperty,
            Color.FromArgb("#5A6880"), Color.FromArgb("#8A9AB8"));
        stak.Add(tid);

        if (h.WindFromDegrees is { } fraGrader)
        {
            var pil = Icon(WindArrow, farve, 18);
            // The rotation is the from-direction turned 180° and wrapped to 0–359, so wind from
            // 270° rotates the icon by 90°.
            pil.Rotation = (fraGrader + 180) % 360;
            stak.Add(pil);
        }

        stak.Add(new Microsoft.Maui.Controls.Label
        {
            Text = h.WindMs is { } vind
                ? vind.ToString("0", c) + (h.GustMs is { } stød && stød >= vind + 2 ? "–" + stød.ToString("0", c) : "")
                : "–",
            FontSize = 15,
            FontAttributes = FontAttributes.Bold,
            TextColor = farve,
            HorizontalTextAlignment = TextAlignment.Center
        });

        var enhed = new Microsoft.Maui.Controls.Label { Text = "m/s", FontSize = 10, HorizontalTextAlignment = TextAlignment.Center };
        enhed.SetAppThemeColor(Microsoft.Maui.Controls.Label.TextColorProperty,
            Color.FromArgb("#5A6880"), Color.FromArgb("#8A9AB8"));
        stak.Add(enhed);

        if (h.WaveM is { } bølge)
        {
            var bølgeLabel = new Microsoft.Maui.Controls.Label
            {
                Text = bølge.ToString("0.0", c) + " m",
                FontSize = 12,
                HorizontalTextAlignment = TextAlignment.Center
            };
            bølgeLabel.SetAppThemeColor(Microsoft.Maui.Controls.Label.TextColorProperty,
                Color.FromArgb("#0F1A2E"), Color.FromArgb("#E8EDF5"));
            stak.Add(bølgeLabel);
        }

        // The umbrella appears only from 0.3 mm/h upward.
        if (h.RainMmH is { } regn && regn >= 0.3)
            stak.Add(new Microsoft.Maui.Controls.Label
            {
                Text = "☂",
                FontSize = 13,
                TextColor = Color.FromArgb("#1E6FD9"),
                HorizontalTextAlignment = TextAlignment.Center
            });

        if (h.CurrentAlongKn is { } strøm)
        {
            // Current below 0.1 knots either way counts as none and is drawn in the muted colours.
            // Positive current is with, in the level 0 colour; negative is against, in the level 1
            // colour. The magnitude is always shown unsigned.
            var nøgle = Math.Abs(strøm) < 0.1 ? "RouteInfo_ChipStroemNul"
                : strøm > 0 ? "RouteInfo_ChipStroemMed" : "RouteInfo_ChipStroemImod";
            var strømLabel = new Microsoft.Maui.Controls.Label
            {
                Text = "⇄ " + Strings.Format(nøgle, Math.Abs(strøm).ToString("0.0", c)),
                FontSize = 11,
                HorizontalTextAlignment = TextAlignment.Center
            };
            if (Math.Abs(strøm) < 0.1)
                strømLabel.SetAppThemeColor(Microsoft.Maui.Controls.Label.TextColorProperty,
                    Color.FromArgb("#5A6880"), Color.FromArgb("#8A9AB8"));
            else
                strømLabel.TextColor = strøm < 0 ? LevelColour(1) : LevelColour(0);
            stak.Add(strømLabel);
        }

        // valgt is captured when the chip is built. That stays correct because every tap rebuilds
        // all chips.
        var valgt = h.Utc == _selectedHourUtc;
        return new Border
        {
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 10 },
            StrokeThickness = valgt ? 2 : 0,
            Stroke = Color.FromArgb(Dark ? "#C8A96E" : "#D97706"),
            BackgroundColor = LevelFill(h.Level),
            Padding = new Thickness(8, 8),
            MinimumWidthRequest = HourChipMin,
            Content = stak,
            GestureRecognizers =
            {
                new TapGestureRecognizer
                {
                    Command = new Command(() =>
                    {
                        // Tapping the selected chip clears the selection; tapping any other chip
                        // selects it. The rebuild then redraws the border and the detail block.
                        _selectedHourUtc = valgt ? null : h.Utc;
                        BuildWeather();
                    })
                }
            }
        };
    }

    #endregion
}
