/*
 * Holds one observable piece of settings state per property: toggles and option choices for the
 * shore power, AIS collision and route weather alarms, alarm recipient and emergency contact text,
 * screen, language and weather location choices, and Wi-Fi status strings. Each partial property
 * is implemented by the CommunityToolkit.Mvvm generator, which raises change notifications when
 * the value changes. That lets bindings follow each property by name. The properties do not depend
 * on each other here, so setting one never notifies for another.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Seltabex.Display.ViewModels
{
    public partial class SettingsViewModel : ObservableObject
    {
        [ObservableProperty]
        public partial bool ShorePowerSmsEnabled { get; set; }

        [ObservableProperty]
        public partial bool AisCollisionEnabled { get; set; }

        /// <summary>
        /// Option-typed properties start as fresh default instances rather than null, so bindings
        /// that read their members see an object from the start.
        /// </summary>
        [ObservableProperty]
        public partial AisCollisionMinutesOption SelectedAisCollisionMinutes { get; set; } = new AisCollisionMinutesOption();

        [ObservableProperty]
        public partial bool AisCollisionSoundEnabled { get; set; }

        [ObservableProperty]
        public partial bool AisCollisionEmailEnabled { get; set; }

        [ObservableProperty]
        public partial bool AisCollisionSmsEnabled { get; set; }

        [ObservableProperty]
        public partial AisPassingDistanceOption SelectedAisPassingDistance { get; set; } = new AisPassingDistanceOption();

        /// <summary>
        /// This summary string is stored on its own, apart from the AIS toggles and selections
        /// above. Changing those toggles or selections raises no notification for it.
        /// </summary>
        [ObservableProperty]
        public partial string AisCollisionSummary { get; set; } = string.Empty;

        [ObservableProperty]
        public partial bool RouteWeatherEnabled { get; set; }

        [ObservableProperty]
        public partial bool RouteWeatherSoundEnabled { get; set; }

        [ObservableProperty]
        public partial bool RouteWeatherEmailEnabled { get; set; }

        [ObservableProperty]
        public partial bool RouteWeatherSmsEnabled { get; set; }

        [ObservableProperty]
        public partial string RouteWeatherTestStatus { get; set; } = string.Empty;

        /// <summary>
        /// These contact fields are declared nullable but start as empty strings, so readers must
        /// handle both null and empty.
        /// </summary>
        [ObservableProperty]
        public partial string? EmailAddress { get; set; } = string.Empty;

        [ObservableProperty]
        public partial string? SmsPhoneNumber { get; set; } = string.Empty;


        [ObservableProperty]
        public partial string? EmergencyName { get; set; } = string.Empty;

        [ObservableProperty]
        public partial string? EmergencyPhone { get; set; } = string.Empty;

        [ObservableProperty]
        public partial string? EmergencyEmail { get; set; } = string.Empty;

        [ObservableProperty]
        public partial string EmailPlaceholder { get; set; } = string.Empty;

        [ObservableProperty]
        public partial string SmsPlaceholder { get; set; } = string.Empty;


        [ObservableProperty]
        public partial string AlarmRecipientFallbackText { get; set; } = string.Empty;

        /// <summary>
        /// This flag and the fallback text are plain stored values. Assigning EmailAddress or
        /// SmsPhoneNumber does not change them or raise their notifications.
        /// </summary>
        [ObservableProperty]
        public partial bool NoAlarmRecipient { get; set; }


        [ObservableProperty]
        public partial string KnownBatteriesText { get; set; } = string.Empty;


        [ObservableProperty]
        public partial ScreensaverTimeoutOption SelectedScreensaverTimeoutOption { get; set; } = new ScreensaverTimeoutOption();

        [ObservableProperty]
        public partial bool KeepScreenOn { get; set; }

        [ObservableProperty]
        public partial bool NightMode { get; set; }

        [ObservableProperty]
        public partial LanguageOption SelectedLanguageOption { get; set; } = new LanguageOption();

        [ObservableProperty]
        public partial bool WeatherEnabled { get; set; }

        [ObservableProperty]
        public partial bool UseBoatPosition { get; set; }

        /// <summary>
        /// Unlike the other nullable text fields, this one has no initializer and starts as null.
        /// </summary>
        [ObservableProperty]
        public partial string? FixedLocationName { get; set; }

        [ObservableProperty]
        public partial string? WeatherSearchQuery { get; set; } = string.Empty;


        /// <summary>
        /// Both Wi-Fi strings start empty until something assigns them.
        /// </summary>
        [ObservableProperty]
        public partial string WifiStatusText { get; set; } = string.Empty;

        [ObservableProperty]
        public partial string WifiBandText { get; set; } = string.Empty;
    }
}
