using Seltabex.Display.Services;
using Seltabex.Display.Pages;
using Seltabex.Display.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Hosting;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.LifecycleEvents;
using ZXing.Net.Maui.Controls;
using Mv = Seltabex.Display.ViewModels;

namespace Seltabex.Display;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .UseBarcodeReader()
            .ConfigureFonts(fonts =>
            {
            })
            .ConfigureLifecycleEvents(events =>
            {
#if WINDOWS
                // Start in full screen (true kiosk) on launch instead of
                // leaving the window in default windowed mode.
                events.AddWindows(windows => windows
                    .OnWindowCreated(window =>
                    {
                        window.AppWindow?.SetPresenter(
                            Microsoft.UI.Windowing.AppWindowPresenterKind.FullScreen);
                    }));
#endif
            });

#if WINDOWS
        // Keep the native input controls in step with the app theme,
        // appended after the default Background/TextColor mappings.
        foreach (var propName in new[] { "Background", "TextColor" })
        {
            Microsoft.Maui.Handlers.EntryHandler.Mapper.AppendToMapping(
                propName,
                (h, _) => ApplyNativeTheme(h.PlatformView));
            Microsoft.Maui.Handlers.EditorHandler.Mapper.AppendToMapping(
                propName,
                (h, _) => ApplyNativeTheme(h.PlatformView));
            Microsoft.Maui.Handlers.SearchBarHandler.Mapper.AppendToMapping(
                propName,
                (h, _) => ApplyNativeTheme(h.PlatformView));
            Microsoft.Maui.Handlers.PickerHandler.Mapper.AppendToMapping(
                propName,
                (h, _) => ApplyNativeTheme(h.PlatformView));
        }
#endif
        Microsoft.Maui.Handlers.EntryHandler.Mapper.AppendToMapping(
            "SeltabexBorderless", (h, v) => { });
        Microsoft.Maui.Handlers.PickerHandler.Mapper.AppendToMapping(
            "SeltabexBorderless", (h, v) => { });

        // Services
        builder.Services.AddSingleton<ISettingsService, SettingsService>();
        builder.Services.AddSingleton<IApiClient, ApiClient>();
        builder.Services.AddSingleton<IApiDiscoveryService, ApiDiscoveryService>();
        builder.Services.AddSingleton<LiveDataStore>();
        builder.Services.AddSingleton<DataPollingService>();
        builder.Services.AddSingleton<RemoteConnectionState>();
        builder.Services.AddSingleton<AccessCodeService>();
        builder.Services.AddSingleton<ChartFocusService>();
        builder.Services.AddSingleton<MarinaListCache>();
        builder.Services.AddSingleton<RemoteConnectionService>();
        builder.Services.AddSingleton<WeatherForecastCache>();
        builder.Services.AddSingleton<BoatActivityService>();
        builder.Services.AddSingleton<SailingHistory>();
        builder.Services.AddSingleton<UplinkStatus>();

        // Alarm sound — Plugin.Maui.Audio's shared AudioManager.
        builder.Services.AddSingleton<Plugin.Maui.Audio.IAudioManager>(
            Plugin.Maui.Audio.AudioManager.Current);
        builder.Services.AddSingleton<Services.AlarmSoundService>();

        // Pages.
        builder.Services.AddSingleton<MainPage>();

        // Singleton pages are built on first resolve and kept for the
        // app's lifetime; transient pages get a fresh instance per resolve.
        builder.Services.AddSingleton<InstrumentsPage>();
        builder.Services.AddSingleton<LightsPage>();
        builder.Services.AddSingleton<WeatherPage>();
        builder.Services.AddTransient<WeatherDayDetailPage>();
        builder.Services.AddTransient<WeatherMapPage>();
        builder.Services.AddTransient<AisVesselDetailPage>();
        builder.Services.AddTransient<AisPassageDetailPage>();
        builder.Services.AddTransient<AisVesselsPage>();
        builder.Services.AddTransient<RoutePlansPage>();
        builder.Services.AddTransient<RouteInfoPage>();
        builder.Services.AddSingleton<MarinasPage>();
        builder.Services.AddTransient<MarinaDetailPage>();
        builder.Services.AddTransient<MarinaWebcamsPage>();
        builder.Services.AddSingleton<MapPage>();
        builder.Services.AddTransient<InAppBrowserPage>();
        // The conversation is shared; the page is transient.
        builder.Services.AddSingleton<AssistantConversation>();
        builder.Services.AddTransient<AssistantPage>();
        builder.Services.AddTransient<RenewalFlow>();
        builder.Services.AddTransient<RoutesPage>();
        builder.Services.AddTransient<BatteryStatsPage>();
        builder.Services.AddTransient<ChartPacksPage>();
        builder.Services.AddTransient<Mv.ChartPacksViewModel>();
        builder.Services.AddTransient<RouteDetailPage>();
        builder.Services.AddTransient<SafetyPage>();
        builder.Services.AddSingleton<MediaView>();
        builder.Services.AddTransient<Mv.SettingsViewModel>();
        builder.Services.AddTransient<SettingsPage>();
        builder.Services.AddSingleton<TranslationService>();

        var app = builder.Build();

        // Hand the translation service to the markup extension and the
        // string lookup.
        var translations = app.Services.GetRequiredService<TranslationService>();
        Core.TranslateExtension.Use(translations);
        Core.Strings.Use(translations);

        // Load the saved language's catalog before returning; this blocks
        // until it is done.
        var settings = app.Services.GetRequiredService<ISettingsService>();
        var language = settings.GetLanguage();
        translations.InitializeAsync(language).GetAwaiter().GetResult();

        return app;
    }

#if WINDOWS
    internal static void ApplyNativeTheme(Microsoft.UI.Xaml.FrameworkElement felt)
    {
        var isDark = Application.Current?.RequestedTheme
            == Microsoft.Maui.ApplicationModel.AppTheme.Dark;
        felt.RequestedTheme = isDark
            ? Microsoft.UI.Xaml.ElementTheme.Dark
            : Microsoft.UI.Xaml.ElementTheme.Light;
    }
#endif
}
