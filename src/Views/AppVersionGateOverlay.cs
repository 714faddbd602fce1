/*
 * Blocks the app with a full-screen overlay when the server reports the installed app version as
 * too old, and offers a download button. The overlay starts hidden. CheckAsync asks the API for
 * the latest build info, compares it with the installed version and, on the main thread, shows or
 * hides the overlay and fills in its text and download link, which the button then opens with the
 * system launcher.
 */
using System.Threading.Tasks;
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using Microsoft.Maui.Controls.Shapes;

namespace Seltabex.Display.Views
{
    public sealed class AppVersionGateOverlay : ContentView
    {
        private readonly Label _tekst;
        private readonly Button _hent;
        /// <summary>
        /// Set only by CheckAsync, and already resolved against the API base when the server sends
        /// a relative link.
        /// </summary>
        private string? _downloadUrl;

        public AppVersionGateOverlay()
        {
            IsVisible = false;
            BackgroundColor = Color.FromArgb("#F2070B18");

            var overskrift = new Label
            {
                Text = Strings.Get("VersionGate_Title"),
                FontFamily = "Outfit",
                FontAttributes = FontAttributes.Bold,
                FontSize = 24,
                TextColor = Colors.White,
                HorizontalTextAlignment = TextAlignment.Center
            };

            _tekst = new Label
            {
                FontSize = 15,
                TextColor = Color.FromArgb("#C8D0DE"),
                HorizontalTextAlignment = TextAlignment.Center,
                LineBreakMode = LineBreakMode.WordWrap
            };

            _hent = new Button
            {
                Text = Strings.Get("VersionGate_Download"),
                FontFamily = "Outfit",
                FontAttributes = FontAttributes.Bold,
                FontSize = 16,
                HeightRequest = 52,
                CornerRadius = 10,
                BackgroundColor = Color.FromArgb("#C8A96E"),
                TextColor = Color.FromArgb("#07091A"),
                Padding = new Thickness(28, 0),
                HorizontalOptions = LayoutOptions.Center
            };
            _hent.Clicked += async (_, _) =>
            {
                if (string.IsNullOrWhiteSpace(_downloadUrl)) return;
                // new Uri throws for a string that isn't an absolute URI; the catch logs that
                // instead of letting the click handler fail.
                try { await Launcher.Default.OpenAsync(new Uri(_downloadUrl)); }
                catch (Exception ex) { DebugLog.Write("Versionsspærre", $"Kunne ikke åbne {_downloadUrl}: {ex.Message}"); }
            };

            var kort = new Border
            {
                StrokeShape = new RoundRectangle { CornerRadius = 16 },
                Stroke = Color.FromArgb("#2A3558"),
                StrokeThickness = 1,
                BackgroundColor = Color.FromArgb("#0D1024"),
                Padding = new Thickness(32, 28),
                MaximumWidthRequest = 520,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                Margin = new Thickness(20),
                Content = new VerticalStackLayout
                {
                    Spacing = 18,
                    Children = { overskrift, _tekst, _hent }
                }
            };

            Content = kort;
            // The empty tap recognizer lets the overlay take taps itself, so they don't reach the
            // controls beneath it.
            GestureRecognizers.Add(new TapGestureRecognizer());
        }

        public async Task CheckAsync(IApiClient api)
        {
            // No check runs when the current platform has no value here.
            if (AppBuildInfo.CurrentPlatform == null) return;
            AppBuildInfo? info;
            // A failed call or missing info leaves the overlay in its current state.
            try { info = await api.GetLatestAppBuildAsync(); }
            catch { return; }
            if (info == null) return;

            var installeret = AppInfo.Current.VersionString;
            var forGammel = info.IsTooOld(installeret);
            MainThread.BeginInvokeOnMainThread(() =>
            {
                if (forGammel)
                {
                    // A relative DownloadUrl is joined to api.BaseUrl; if the base isn't absolute
                    // or the join fails, the raw value is kept.
                    _downloadUrl = !string.IsNullOrWhiteSpace(info.DownloadUrl) && Uri.TryCreate(api.BaseUrl, UriKind.Absolute, out var boks)
                        && Uri.TryCreate(boks, info.DownloadUrl, out var hent) ? hent.ToString() : info.DownloadUrl;
                    _tekst.Text = Strings.Format("VersionGate_Text", installeret, info.MinimumVersion ?? "");
                    _hent.IsVisible = !string.IsNullOrWhiteSpace(_downloadUrl);
                    // Logs only on the change from hidden to shown, because IsVisible is updated
                    // afterwards.
                    if (!IsVisible) DebugLog.Write("Versionsspærre", $"{installeret} < {info.MinimumVersion} - appen er spærret");
                }
                // A later check that finds the version acceptable hides the overlay again.
                IsVisible = forGammel;
            });
        }
    }
}
