/*
 * Builds and manages the route-warning bar: VisAdvarsler turns route warnings, notes, bridge
 * passages and an optional automatic-route message into grid rows, each with a text label and
 * usually a button. It shows some rows at once and hides the rest behind a "more" row. On a phone
 * that row opens a full-screen modal page; otherwise it reveals the rows in place, or it calls
 * OnRouteActionMoreClicked for a shown plan that is not being edited. FitRouteWarningScroll caps
 * the scroll height once there are more than five rows, and a pan gesture or close tap slides the
 * bar away. StopRoutePlanEditingAsync clears the planning state and tells the web map, through
 * JavaScript, to stop or clear.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Seltabex.Display.Core;
using Seltabex.Display.Models;

namespace Seltabex.Display.Views
{
    public partial class MapPage : ContentView
    {
        public event EventHandler? ChartPacksRequested;

        /// <summary>
        /// Rebuilds the bar from scratch in a fixed order: the automatic-route message row, then
        /// real warnings, then notes, then bridges. For each bridge tuple, Stopindeks gives the leg
        /// numbers and Broindeks is passed to the map script.
        /// </summary>
        private void VisAdvarsler(List<RouteWarning> advarsler, double dybgang,
                                  List<(int Stopindeks, int Broindeks, string Navn, string Status)> broer)
        {
            RouteWarningList.Children.Clear();
            var raekker = new List<View>();

            // A warning counts as a note only when its Kind starts with "note_" (ordinal,
            // case-sensitive). Enumerable.Except yields distinct elements, so warnings that
            // compare equal appear only once among the real ones.
            var noter = advarsler.Where(a => a.Kind.StartsWith("note_", StringComparison.Ordinal)).ToList();
            var egentlige = advarsler.Except(noter).ToList();
            // Zero real warnings gives the notes title, one gives the singular title, and two or
            // more give the count title, for example "3".
            RouteWarningTitle.Text = egentlige.Count == 0
                ? Strings.Get("Map_RouteNotesTitle")
                : egentlige.Count == 1
                    ? Strings.Get("Map_RouteWarningsOne")
                    : Strings.Format("Map_RouteWarningsCount", egentlige.Count);
            // Auto-opslag der fejlede får sin egen fejl-række øverst (med et "Se"-knap til fejlpunktet),
            // og titlen bliver til den neutrale "Aktuelle advarsler" så startsiden bag ikke læses som
            // en fejl.
            if (_autoRuteBesked is { } ab)
            {
                var beskedLabel = new Label
                {
                    Text = ab.Item1,
                    FontSize = 12,
                    FontAttributes = FontAttributes.Bold,
                    VerticalOptions = LayoutOptions.Center,
                    LineBreakMode = LineBreakMode.WordWrap,
                };
                beskedLabel.SetAppThemeColor(Label.TextColorProperty, Color.FromArgb("#5A3A10"), Color.FromArgb("#F0E2D0"));
                var beskedRaekke = new Grid
                {
                    ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
                    ColumnSpacing = 8,
                };
                beskedRaekke.Add(beskedLabel, 0, 0);
                var seKnap = new Button
                {
                    Text = Strings.Get("Map_RouteWarnShow"), FontSize = 12, Padding = new Thickness(12, 0),
                    HeightRequest = 34, BackgroundColor = Color.FromArgb("#E59A3A"), TextColor = Colors.White,
                    VerticalOptions = LayoutOptions.Center,
                };
                string endeNavn = Strings.Get("Map_RouteEndsHere");
                // Captures the tuple and the label text now, so a later change to _autoRuteBesked
                // does not alter where this button points.
                seKnap.Clicked += (_, _) => FocusMapOnPlaceAsync(ab.Item2, ab.Item3, 14, endeNavn);
                beskedRaekke.Add(seKnap, 1, 0);
                raekker.Add(beskedRaekke);
                // Uses the neutral title only when the message row would otherwise stand alone.
                // With any warning or note, the title set above stays.
                if (egentlige.Count == 0 && noter.Count == 0)
                    RouteWarningTitle.Text = Strings.Get("Map_RouteAboutTitle");
            }
            foreach (var a in egentlige.Concat(noter))
            {
                // Membership is tested against the notes list. This matches the prefix test
                // because the same objects were split into the two lists.
                var erNote = noter.Contains(a);
                string depth = a.Depth?.ToString("0.0", System.Globalization.CultureInfo.CurrentCulture) ?? "?";
                var prefix = erNote ? "Map_RouteNote_" : "Map_RouteWarn_";
                // The resource key is the prefix plus Kind. The arguments are the one-based leg,
                // the end stop (ToLeg, or Leg when null, plus 2), the depth and the draught, each
                // with one decimal in the current culture. For example, Leg 0 with no ToLeg gives
                // 1 and 2, and Leg 2 with ToLeg 4 gives 3 and 6. A missing depth prints "?".
                string tekst = Strings.Format(prefix + a.Kind, a.Leg + 1, (a.ToLeg ?? a.Leg) + 2, depth,
                    dybgang.ToString("0.0", System.Globalization.CultureInfo.CurrentCulture));
                var label = new Label { Text = tekst, FontSize = 12, VerticalOptions = LayoutOptions.Center, LineBreakMode = LineBreakMode.WordWrap };
                if (erNote) label.SetAppThemeColor(Label.TextColorProperty, Color.FromArgb("#1E3A6E"), Color.FromArgb("#D6E4FF"));
                else label.SetAppThemeColor(Label.TextColorProperty, Color.FromArgb("#5A3A10"), Color.FromArgb("#F0E2D0"));
                var raeke = new Grid
                {
                    ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
                    ColumnSpacing = 8,
                };
                raeke.Add(label, 0, 0);
                // A "show" button is added only when both coordinates are present, so a warning
                // without a position has text only.
                if (a.Latitude is { } lat && a.Longitude is { } lon)
                {
                    var knap = new Button
                    {
                        Text = Strings.Get("Map_RouteWarnShow"), FontSize = 12, Padding = new Thickness(12, 0),
                        HeightRequest = 34, BackgroundColor = Color.FromArgb(erNote ? "#1E6FD9" : "#E59A3A"),
                        TextColor = Colors.White, VerticalOptions = LayoutOptions.Center,
                    };
                    string navn = Strings.Format("Map_RouteWarnPin", a.Leg + 1, (a.ToLeg ?? a.Leg) + 2);
                    // lat, lon and navn are locals of this iteration, so each button focuses its
                    // own warning.
                    knap.Clicked += (_, _) => FocusMapOnPlaceAsync(lat, lon, 15, navn);
                    raeke.Add(knap, 1, 0);
                }
                raekker.Add(raeke);
            }
            // Bridge rows use the note colours and the same stop-number scheme: stop 0 is shown as
            // 1 and 2.
            foreach (var (stop, broNr, broNavn, broStatus) in broer)
            {
                var label = new Label
                {
                    Text = Strings.Format("Map_RouteBridge", stop + 1, stop + 2, broNavn, broStatus),
                    FontSize = 12, VerticalOptions = LayoutOptions.Center, LineBreakMode = LineBreakMode.WordWrap,
                };
                label.SetAppThemeColor(Label.TextColorProperty, Color.FromArgb("#1E3A6E"), Color.FromArgb("#D6E4FF"));
                var kn = new Button
                {
                    Text = Strings.Get("Map_RouteBridgeShow"), FontSize = 12, Padding = new Thickness(12, 0),
                    HeightRequest = 34, BackgroundColor = Color.FromArgb("#1E6FD9"), TextColor = Colors.White,
                    VerticalOptions = LayoutOptions.Center,
                };
                kn.Clicked += async (_, _) =>
                {
                    // The script checks that the map object and its function exist before calling,
                    // and any exception from evaluation is swallowed, so a tap before the map has
                    // loaded does nothing.
                    try { await Browser.EvaluateJavaScriptAsync($"window.SeltabexMap && window.SeltabexMap.showRouteBridge && window.SeltabexMap.showRouteBridge({broNr});"); }
                    catch { }
                };
                var broRaekke = new Grid
                {
                    ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
                    ColumnSpacing = 8,
                };
                broRaekke.Add(label, 0, 0);
                broRaekke.Add(kn, 1, 0);
                raekker.Add(broRaekke);
            }

            // On a phone, toppen is 0, so every row goes behind the "more" row. On other devices
            // the first three show. For example, with five rows on a tablet, three show and the
            // label reports 2 more.
            bool telefon = DeviceInfo.Idiom == DeviceIdiom.Phone;
            int toppen = telefon ? 0 : 3;
            foreach (var raekk in raekker.Take(toppen))
                RouteWarningList.Children.Add(raekk);

            var skjulte = raekker.Skip(toppen).ToList();
            if (skjulte.Count > 0)
            {
                // On a phone the count label is hidden and the row shows only its button.
                var moreLabel = new Label
                {
                    Text = Strings.Format("Map_RouteWarnMore", skjulte.Count),
                    IsVisible = !telefon,
                    FontSize = 12, FontAttributes = FontAttributes.Italic, VerticalOptions = LayoutOptions.Center,
                };
                moreLabel.SetAppThemeColor(Label.TextColorProperty, Color.FromArgb("#5A3A10"), Color.FromArgb("#F0E2D0"));
                // gemt is fixed when the rows are built, so a later change to the editing state
                // does not change what this button does.
                bool gemt = _shownRoutePlanId != null && !_routePlanEditing;
                var showAllBtn = new Button
                {
                    Text = Strings.Get(gemt ? "Map_RouteWarnDetails" : "Map_RouteWarnShowAll"), FontSize = 12, Padding = new Thickness(12, 0),
                    HeightRequest = 34, BackgroundColor = Colors.Transparent,
                    BorderColor = Color.FromArgb("#E59A3A"), BorderWidth = 1, VerticalOptions = LayoutOptions.Center,
                };
                showAllBtn.SetAppThemeColor(Button.TextColorProperty, Color.FromArgb("#9A4B00"), Color.FromArgb("#F2B36B"));
                var raekke = new Grid
                {
                    ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
                    ColumnSpacing = 8,
                };
                raekke.Add(moreLabel, 0, 0);
                raekke.Add(showAllBtn, 1, 0);
                // The branches are tried in order: a shown, non-editing plan opens the route
                // actions; a phone moves the hidden rows to a modal page; otherwise the rows are
                // appended inline and the "more" row removed.
                showAllBtn.Clicked += (_, _) =>
                {
                    if (gemt) { OnRouteActionMoreClicked(null, EventArgs.Empty); return; }
                    if (telefon) { _ = VisAdvarselsSideAsync(skjulte, RouteWarningTitle.Text); return; }
                    RouteWarningList.Children.Remove(raekke);
                    foreach (var hw in skjulte) RouteWarningList.Children.Add(hw);
                    // Refits after the appended rows, because the count may now exceed five.
                    FitRouteWarningScroll();
                };
                RouteWarningList.Children.Add(raekke);
            }

            // Resets any offset or fade left by an earlier pan, so the bar reappears fully in
            // place.
            RouteWarningBar.TranslationY = 0;
            RouteWarningBar.Opacity = 1;
            BegraensBundstakken();
            RouteWarningBar.IsVisible = true;
            // Called last, after the bar is visible. Rows that are not yet measured are refit
            // later through SizeChanged.
            FitRouteWarningScroll();
        }

        private void OnRouteWarningCloseTapped(object sender, TappedEventArgs e) => _ = LukRuteAdvarslerAsync();

        private void OnRouteWarningPanUpdated(object sender, PanUpdatedEventArgs e)
        {
            switch (e.StatusType)
            {
                case GestureStatus.Running:
                    // Follows only downward drags: an upward TotalY is clamped to 0. Opacity falls
                    // with distance, so y = 100 gives 0.5, and from y = 140 onward it stays at the
                    // 0.3 floor.
                    var y = Math.Max(0, e.TotalY);
                    RouteWarningBar.TranslationY = y;
                    RouteWarningBar.Opacity = Math.Max(0.3, 1 - y / 200);
                    break;
                case GestureStatus.Canceled:
                case GestureStatus.Completed:
                    // Only a completed pan at or beyond RouteWarningSwipeDistance closes the bar.
                    // A cancelled pan always snaps back over 150 ms.
                    if (e.StatusType == GestureStatus.Completed && RouteWarningBar.TranslationY >= RouteWarningSwipeDistance)
                        _ = LukRuteAdvarslerAsync();
                    else
                    {
                        _ = RouteWarningBar.TranslateToAsync(0, 0, 150, Easing.CubicOut);
                        _ = RouteWarningBar.FadeToAsync(1, 150);
                    }
                    break;
            }
        }

        /// <summary>Glider den smalle bjælke ned ad skærmen og væk, helt ud over den nedre skærmkant.</summary>
        private async Task LukRuteAdvarslerAsync()
        {
            // Moves the bar down by its own height plus PilotKnapHoejde while fading it, and waits
            // for both animations.
            await Task.WhenAll(RouteWarningBar.TranslateToAsync(0, RouteWarningBar.Height + PilotKnapHoejde, 180, Easing.CubicIn),
                               RouteWarningBar.FadeToAsync(0, 180));
            // Hides the bar first, then restores translation and opacity, so the next VisAdvarsler
            // starts from rest without a visible jump.
            RouteWarningBar.IsVisible = false;
            RouteWarningBar.TranslationY = 0;
            RouteWarningBar.Opacity = 1;
        }

        /// <summary>Telefon: vis advarslerne (rækkerne flyttes, ingen nye — de samme knapper) på en helskærmsside med et kryds og en titel i toppen.</summary>
        private async Task VisAdvarselsSideAsync(List<View> raekker, string titel)
        {
            // The rows are moved, not copied. Each one is detached from its current layout first,
            // because a view can belong to only one parent.
            var advarselsListe = new VerticalStackLayout { Spacing = 12, Padding = new Thickness(16, 8, 16, 24) };
            foreach (var raekk in raekker)
            {
                if (raekk.Parent is Layout gl) gl.Children.Remove(raekk);
                advarselsListe.Children.Add(raekk);
            }
            var side = new ContentPage();
            side.SetAppThemeColor(VisualElement.BackgroundColorProperty, Color.FromArgb("#FFF4E5"), Color.FromArgb("#0D1024"));
            bool lukket = false;
            // Marks the page closed when it disappears by any route, so LukSide does not pop a
            // second modal afterwards.
            side.Disappearing += (_, _) => lukket = true;
            // Adds LukSide to every button in the moved rows, so a tap both runs the row's own
            // action, such as focusing the map, and closes this page.
            foreach (var knap in raekker.OfType<Grid>().SelectMany(g => g.Children.OfType<Button>()))
                knap.Clicked += LukSide;

            var titelLabel = new Label
            {
                Text = titel, FontSize = 16, FontAttributes = FontAttributes.Bold, VerticalOptions = LayoutOptions.Center,
            };
            titelLabel.SetAppThemeColor(Label.TextColorProperty, Color.FromArgb("#9A4B00"), Color.FromArgb("#F2B36B"));
            var lukKnap = new Button
            {
                Text = Strings.Get("Common_Close"), FontSize = 13, Padding = new Thickness(14, 0), HeightRequest = 38,
                BackgroundColor = Color.FromArgb("#E59A3A"), TextColor = Colors.White,
            };
            lukKnap.Clicked += LukSide;
            var top = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
                Padding = new Thickness(16, 16, 16, 8),
            };
            top.Add(titelLabel, 0, 0);
            top.Add(lukKnap, 1, 0);
            var indhold = new Grid
            {
                RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) },
            };
            indhold.Add(top, 0, 0);
            indhold.Add(new ScrollView { Content = advarselsListe }, 0, 1);
            side.Content = indhold;

            // Wraps the page in a NavigationPage with its bar hidden; the custom top grid serves
            // as the header.
            var navigationSide = new NavigationPage(side);
            NavigationPage.SetHasNavigationBar(side, false);
            await Navigation.PushModalAsync(navigationSide, animated: false);

            void LukSide(object? sender, EventArgs e)
            {
                // The lukket flag makes closing happen at most once, even if several buttons fire
                // or the page has already disappeared.
                if (lukket)
                    return;
                lukket = true;
                _ = Navigation.PopModalAsync(animated: false);
            }
        }

        /// <summary>
        /// Sizes the scroll view so that at most five and a half rows are visible.
        /// </summary>
        private void FitRouteWarningScroll()
        {
            // Subscribes to SizeChanged only once, so repeated calls do not stack handlers. Each
            // later size change re-runs this fit.
            if (!_routeWarningScrollHooked)
            {
                _routeWarningScrollHooked = true;
                RouteWarningList.SizeChanged += (_, _) => FitRouteWarningScroll();
            }
            var raekker = RouteWarningList.Children.OfType<View>().ToList();
            if (raekker.Count <= 5)
            {
                // With five or fewer rows, -1 removes the height request and lets the scroll view
                // size to its content.
                if (RouteWarningScroll.HeightRequest != -1)
                    RouteWarningScroll.HeightRequest = -1;
                return;
            }
            // Fem rækker plus en halv sjette, så det ses at listen kan rulles.
            var synlige = raekker.Take(5).ToList();
            // Leaves the height unchanged while any of the first five rows is unmeasured; the
            // SizeChanged handler retries once heights exist.
            if (synlige.Any(r => r.Height <= 0))
                return;
            // For example, with rows 40 high and a spacing of 12: 5 × 40 + 4 × 12 = 248, plus 12 +
            // 20 for half a sixth row = 280.
            double hoejde = synlige.Sum(r => r.Height) + RouteWarningList.Spacing * 4;
            hoejde += RouteWarningList.Spacing + raekker[5].Height / 2;
            // The 0.5 tolerance avoids re-setting a nearly equal height, which would trigger
            // another layout pass and another SizeChanged.
            if (Math.Abs(RouteWarningScroll.HeightRequest - hoejde) > 0.5)
                RouteWarningScroll.HeightRequest = hoejde;
        }

        /// <summary>
        /// Leaves route-plan editing: resets the editing fields, hides both bars and cancels any
        /// pending route check through _ruteTjekCts.
        /// </summary>
        private async Task StopRoutePlanEditingAsync(bool clearFromMap)
        {
            _routePlanEditing = false;
            _editingRoutePlan = null;
            _autoRuteBesked = null;
            _autoRuteMaal = null;
            RoutePlanPhoneBar.IsVisible = false;
            RouteWarningBar.IsVisible = false;
            _ruteTjekCts?.Cancel();
            _sidstTjekketRute = "";
            _autoGemRute = false;
            // Only clearFromMap forgets the shown plan. Otherwise it stays set, which keeps the
            // "details" branch in VisAdvarsler available.
            if (clearFromMap)
                _shownRoutePlanId = null;
            // Clearing sends an empty plan to the map; otherwise the map is only told to stop
            // planning.
            string js = clearFromMap
                ? "window.SeltabexMap && window.SeltabexMap.showRoutePlan([]);"
                : "window.SeltabexMap && window.SeltabexMap.stopRoutePlanning();";
            // JavaScript errors are ignored, so UpdateNavigationUi still runs after a failed call.
            try { await Browser.EvaluateJavaScriptAsync(js); }
            catch { }
            UpdateNavigationUi();
        }
    }
}
