using System;
using System.Collections.Generic;
using System.Linq;

using Seltabex.Display.Models;

namespace Seltabex.Display.Services;

/// <summary>
/// A representative sample of what a live system reports, shown on the customiser cards so every card can be
/// arranged, scaled, coloured and switched off without live data.
/// Built as a <see cref="LiveDataStore"/> of its own: the board's configured tank capacities, alarm settings and
/// boat settings still apply, so the tiles read as the chosen system would rather than as a generic sample.
/// </summary>
public static class CardPreviewData
{
    // Used when the real store has no position yet.
    private const double FallbackLatitude = 55.7712;
    private const double FallbackLongitude = 12.6386;

    /// <summary>
    /// Builds a store holding a sample of every instrument. <paramref name="real"/> supplies which engine and
    /// battery instances to sample, what capacity each tank is configured at, the alarm settings, the position
    /// and the boat's own settings.
    /// </summary>
    public static LiveDataStore Build(LiveDataStore real)
    {
        // One timestamp for every sample, so all preview tiles read as equally fresh.
        DateTime now = DateTime.UtcNow;
        // A separate store, so the preview never writes into the live one.
        LiveDataStore store = new();
        // Applied first, so the samples are measured against the boat's own alarm settings.
        if (real.AlarmSettings is { } localAlarms)
            store.ApplyLocalAlarmSettings(localAlarms);

        // A descending swell so the depth profile card has an actual shape rather than one point.
        for (int i = 30; i > 0; i--)
            store.Apply(null, null, null, null, null, depth: new DepthInfo { DepthMeters = 8.6 + (i * 0.35) + (Math.Sin(i / 3.0) * 1.2), Timestamp = now.AddMinutes(-i) }, null, null, null, null, null, null, null, null, null, true);

        // Only the position is taken from the real store; every other value is a fixed sample.
        double latitude = real.Position?.LatitudeDegrees ?? FallbackLatitude;
        double longitude = real.Position?.LongitudeDegrees ?? FallbackLongitude;

        // The current depth of 8.6 m continues the swell's descent. Its oldest point, 30 minutes
        // back, is about 18.4 m (8.6 + 10.5 − 0.65), and the newest, one minute back, is about 9.3
        // m. The unnamed true sits in the position DataPollingService passes as reachable.
        store.Apply(
            engines: Engines(real, now),
            batteries: Batteries(real, now),
            tanks: Tanks(real, now),
            speed: new SpeedInfo { SpeedOverGroundKnots = 6.4, SpeedThroughWaterKnots = 6.1, Timestamp = now },
            course: new CourseInfo { CourseOverGroundDegrees = 214.0, HeadingDegrees = 211.0, Timestamp = now },
            depth: new DepthInfo { DepthMeters = 8.6, Timestamp = now },
            autopilot: new AutopilotStatus { Engaged = true, Mode = "auto", LockedHeadingDegrees = 212.0, Timestamp = now },
            wind: new WindStatus { SpeedKnots = 14.2, AngleDegrees = 38.0, Timestamp = now, TrueDirectionDegrees = 250.0, TrueSpeedKnots = 11.5 },
            shellyDevices: real.ShellyDevices,
            status: null,
            boatSettings: real.BoatSettings,
            position: new PositionInfo { LatitudeDegrees = latitude, LongitudeDegrees = longitude, Timestamp = now, SatelliteCount = 11, IsFromOnboardGnss = true },
            license: real.License,
            weatherSettings: real.WeatherSettings,
            sensorNames: real.SensorNames,
            true,
            rudder: new RudderInfo { AngleDegrees = -4.0, OrderedAngleDegrees = -5.0, Timestamp = now },
            shorePower: new ShorePowerInfo
            {
                Available = true, CurrentA = 6.2, VoltageV = 231, PowerW = 1430, FrequencyHz = 50,
                EnergyKWh = 3.4, LimitA = 16, MeterKnown = true, LastSeenUtc = now,
                Settings = real.ShorePower?.Settings
            });

        // The inputs that don't go through Apply: the GNSS receiver state, the current route leg and the bus data.
        store.ApplyGnss(new GnssInfo { Receiving = true, HasFix = true, Satellites = 11, InUse = true });
        // The ETAs follow from the sample speed: 12.4 nm at 6.4 kn is about 116 minutes, and 3.1
        // nm is about 29 minutes. Likewise, 8.2 nm in 80 minutes is roughly 6.2 kn.
        store.ApplyNavigation(Navigation(now));
        // Must run after Apply, because it reads the engines just applied. That way the
        // transmission and trip-fuel entries get the same instance numbers.
        store.ApplyBusData(Bus(store.Engines, now));

        return store;
    }

    /// <summary>
    /// One engine per instance the boat is known to have, or just instance 0 when none are known.
    /// </summary>
    private static List<EngineSummary> Engines(LiveDataStore real, DateTime now)
    {
        // Instances keep the real store's order, and a repeated instance is sampled twice.
        List<int> instances = real.Engines.Count > 0
            ? real.Engines.Select(e => e.Instance).ToList()
            : [0];

        // Each later engine is offset by its index. The second engine reads 1890 rpm, 370 kPa oil
        // pressure, 8.1 L/h and 1247 hours (4,474,800 s). Temperatures are in kelvin: 365.15 K is
        // 92 °C.
        return instances.Select((instance, i) => new EngineSummary
        {
            Instance = instance,
            Rapid = new EngineRapid { Rpm = 1850 + (i * 40), Timestamp = now },
            Dynamic = new EngineDynamic
            {
                OilPressureKpa = 380 - (i * 10),
                OilTempK = 365.15,
                CoolantTempK = 355.15 + i,
                AlternatorVoltage = 14.1,
                FuelRateLh = 7.8 + (i * 0.3),
                EngineHoursSeconds = (1243 + (i * 4)) * 3600.0,
                EngineLoadPercent = 52,
                Timestamp = now
            }
        }).ToList();
    }

    /// <summary>
    /// The configured battery instances, or house + starter when none are configured yet. The first reads as
    /// a bank under load, the rest as nearly full.
    /// </summary>
    private static List<BatteryValue> Batteries(LiveDataStore real, DateTime now)
    {
        // With no configured batteries, two fixed samples are used. The first one carries the load
        // values.
        if (real.Batteries.Count == 0)
        {
            return
            [
                new BatteryValue
                {
                    Instance = 0, Key = "0:0",
                    VoltageV = 12.9, CurrentA = -8.4, SocPercent = 84,
                    TemperatureK = 295.15, TimeRemainingMinutes = 960,
                    Timestamp = now
                },
                new BatteryValue
                {
                    Instance = 1, Key = "0:1",
                    VoltageV = 12.7, CurrentA = 0.2, SocPercent = 98,
                    Timestamp = now
                }
            ];
        }

        // Sorting by Source, then Instance, makes the choice of the loaded first bank stable from
        // poll to poll. It reads −8.4 A at 22 °C (295.15 K) with 960 minutes (16 h) left.
        return real.Batteries
            .OrderBy(b => b.Source).ThenBy(b => b.Instance)
            .Select((b, i) => new BatteryValue
            {
                Instance = b.Instance,
                Key = b.Key,
                Source = b.Source,
                VoltageV = i == 0 ? 12.9 : 12.7,
                CurrentA = i == 0 ? -8.4 : 0.2,
                SocPercent = i == 0 ? 84 : 98,
                TemperatureK = i == 0 ? 295.15 : null,
                TimeRemainingMinutes = i == 0 ? 960 : null,
                Timestamp = now
            })
            .ToList();
    }

    /// <summary>
    /// Two tanks at 72% and 45%, each at the capacity configured on the Tanks card so the preview agrees with
    /// the real tiles.
    /// </summary>
    private static List<FluidLevelValue> Tanks(LiveDataStore real, DateTime now) =>
    [
        new FluidLevelValue { Instance = 0, FluidType = NmeaFluidType.Fuel, LevelPercent = 72, CapacityLitres = real.FindTank(0)?.CapacityLitres ?? 200, Timestamp = now },
        new FluidLevelValue { Instance = 1, FluidType = NmeaFluidType.Fuel, LevelPercent = 45, CapacityLitres = real.FindTank(1)?.CapacityLitres ?? 200, Timestamp = now }
    ];

    /// <summary>A mid-passage NAV card: 3.1 nm to the next mark, ETA two hours out, 12.4 nm left after 8.2 nm travelled.</summary>
    private static RouteNavigationStatus Navigation(DateTime now) =>
        new()
        {
            RouteId = "preview",
            RouteName = "Rungsted – Helsingør",
            StartedUtc = now.AddMinutes(-80),
            NextWaypointIndex = 2,
            WaypointCount = 5,
            NextWaypointName = "Kronborg",
            DistanceToNextNm = 3.1,
            BearingToNextDegrees = 335,
            RemainingNm = 12.4,
            CrossTrackNm = 0.02,
            SpeedKnots = 6.4,
            EtaUtc = now.AddMinutes(116),
            NextWaypointEtaUtc = now.AddMinutes(29),
            DestinationName = "Helsingør",
            TravelledNm = 8.2
        };

    /// <summary>
    /// NMEA 2000 bus readings for every dedicated card. The transmission and trip-fuel entries use the same
    /// engine instance numbers the board's engines card uses, so a multi-engine boat previews each one rather
    /// than just the first.
    /// </summary>
    private static BusDataSnapshot Bus(List<EngineSummary> engines, DateTime now)
    {
        // Bus temperatures are in Celsius, unlike the engine values, which are in kelvin.
        BusDataSnapshot bus = new()
        {
            Temperatures =
            [
                new BusTemperature { Key = "1:0", TemperatureSource = TemperatureSource.Outside, Instance = 0, Celsius = 17.5, ReceivedUtc = now },
                new BusTemperature { Key = "0:0", TemperatureSource = TemperatureSource.Sea, Instance = 0, Celsius = 14.2, ReceivedUtc = now },
                new BusTemperature { Key = "4:0", TemperatureSource = TemperatureSource.Cabin, Instance = 0, Celsius = 20.3, ReceivedUtc = now },
                new BusTemperature { Key = "7:0", TemperatureSource = TemperatureSource.FreezerOperating, Instance = 0, Celsius = 4.1, SetCelsius = 4, ReceivedUtc = now }
            ],
            Humidities = [new BusHumidity { Instance = 0, HumiditySource = HumiditySource.Inside, Percent = 72, ReceivedUtc = now }],
            Pressures = [new BusPressure { Instance = 0, PressureSource = 0, Hpa = 1013.2, ReceivedUtc = now }],
            PressureTrend = new BusPressureTrend { ChangeHpa = -1.2, Hours = 3 },
            Motion = new BusMotion
            {
                RollDegrees = 6, PitchDegrees = 1.2, RateOfTurnDegreesPerMinute = 12,
                HeaveMetres = 0.3, LeewayDegrees = 2.1, CurrentSetDegrees = 80,
                CurrentDriftKnots = 0.6, VariationDegrees = 4.5, ReceivedUtc = now
            },
            DistanceLog = new BusDistanceLog { TotalNm = 12840, TripNm = 8.2, ReceivedUtc = now },
            Chargers = [new BusCharger { Instance = 0, BatteryInstance = 0, OperatingState = 1, Enabled = true, ReceivedUtc = now }],
            BatteryConfigs =
            [
                new BusBatteryConfig
                {
                    // A 400 Ah bank on instance 0, the same instance as the charger's
                    // BatteryInstance above.
                    Instance = 0, BatteryType = 2, Chemistry = 0,
                    NominalVoltage = 12, CapacityAh = 400, PeukertExponent = 1.05,
                    ChargeEfficiencyPercent = 98, ReceivedUtc = now
                }
            ],
            // One transmission per engine the boat is known to have, on that engine's instance number, so a
            // twin-engine boat shows two gear tiles rather than one shared between both props.
            Transmissions = engines.Select(e => new BusTransmission { Instance = e.Instance, Gear = 0, OilPressureKpa = 1650, OilTemperatureC = 62, ReceivedUtc = now }).ToList(),
            TripFuel = engines.Select(e => new BusTripFuel { Instance = e.Instance, FuelUsedLitres = 18, AverageRateLh = 6.9, InstantaneousRateLh = 7.8, ReceivedUtc = now }).ToList(),
            TrimTabs = new BusTrimTabs { PortPercent = 20, StarboardPercent = 25, ReceivedUtc = now },
            Windlasses =
            [
                new BusWindlass
                {
                    Id = 0, Motion = 0, RodeType = 0,
                    RodeOutMetres = 24.5, Docked = false, ControllerVoltage = 12.6,
                    TotalMotorMinutes = 342, ReceivedUtc = now
                }
            ],
            SwitchBanks =
            [
                new BusSwitchBank
                {
                    // State 1 is on and 0 is off.
                    Instance = 0, ReceivedUtc = now,
                    // Two on and two off, so the card shows a real mix of on and off glyphs.
                    Channels =
                    [
                        new BusSwitchChannel { Channel = 1, State = 1 },
                        new BusSwitchChannel { Channel = 2, State = 0 },
                        new BusSwitchChannel { Channel = 3, State = 1 },
                        new BusSwitchChannel { Channel = 4, State = 0 }
                    ]
                }
            ]
        };
        return bus;
    }
}
