using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Seltabex.Display.Core;
using Seltabex.Display.Models;

namespace Seltabex.Display.Views;

/// <summary>The words for the flow editor, kept apart so the rules can be tested without UI. A step is
/// offered only from what the consortium reports right now: a source the board doesn't name is left out
/// rather than shown as a live control that does nothing.</summary>
internal static partial class StepText
{
    /// <summary>The step kinds offered for a slot. Only a source the fleet reports shows as a trigger or
    /// condition: the question fields below carry one of these names, so whichever is listed is something
    /// the board will answer. A step already set keeps its kind in every list, so opening a draft never drops it.</summary>
    public static IReadOnlyList<string> TypesFor(StepRole role)
    {
        if (role == StepRole.Trigger)
        {
            return ["switch", "shelly", "engine", "sun", "time", "shore", "mode", "scene",
                    "battery", "shore_power", "shore_energy", "depth", "temperature", "tank",
                    "wind", "pressure_drop", "humidity", "engine_value", "engine_hours",
                    "speed", "ais_near", "ais_departs", "gps_lost", "gps_jump", "idle",
                    "waypoint", "forecast", "switch_count", "alarm", "on_board"];
        }

        if (role == StepRole.Condition)
        {
            return ["sun", "time", "mode", "engine", "switch", "shelly", "shore", "underway",
                    "battery", "shore_power", "shore_energy", "depth", "temperature", "tank",
                    "wind", "pressure_drop", "humidity", "engine_value", "speed",
                    "ais_near", "gps_lost", "gps_jump", "gps_mode", "idle",
                    "waypoint", "forecast", "switch_count", "alarm", "on_board"];
        }

        if (role == StepRole.Action)
        {
            return ["shelly", "switch", "scene", "notify", "alert", "delay", "recheck", "gps_mode"];
        }

        // SceneAction, InverseAction and Recheck all land here, with only outputs and a delay to
        // pick from.
        return ["shelly", "switch", "delay"];
    }

    public static IReadOnlyList<string> TypesFor(StepRole role, StepOptions opts, string? current) =>
        TypesFor(role).Where(t => t == current || HasSource(t, opts)).ToList();

    /// <summary>Whether the boat reports something a step of this kind can name right now.</summary>
    public static bool HasSource(string type, StepOptions opts) => type switch
    {
        "switch" or "switch_count" => opts.SwitchChannels().Count > 0,
        "shelly" => opts.Outputs().Count > 0,
        "scene" => opts.Scenes.Count > 0,
        "battery" => opts.BatteryOptions().Count > 0,
        "temperature" => opts.TemperatureOptions().Count > 0,
        "tank" => opts.TankOptions().Count > 0,
        "humidity" => opts.HumidityOptions().Count > 0,
        "engine" or "engine_value" or "engine_hours" => opts.Store.Engines.Any(),
        _ => true,
    };

    public static string TypeLabel(string type) => Strings.Get("Flows_T_" + type);

    /// <summary>What the step does, as the page reads it: "Sword light turns on". A trigger says "turns", a
    /// condition asks "is on", and the action slot is told what to make happen. The rule runs a switch toward
    /// the state the step holds, so "On · BANK 3 ch 6" comes out as the truth, not as a label that could
    /// disagree with it.</summary>
    public static IReadOnlyList<(string State, string Label)> StatesFor(string type, StepRole role)
    {
        // Only a trigger uses the "turns" wording. Every role that is neither a trigger nor an
        // action or recheck gets the "is" wording.
        bool future = role == StepRole.Trigger;
        bool happens = role is StepRole.Action or StepRole.Recheck;
        return type switch
        {
            "switch" or "shelly" => happens ? [("on", Strings.Get("Flows_SetOn")), ("off", Strings.Get("Flows_SetOff")), ("toggle", Strings.Get("Flows_Toggle"))] :
                future ? [("on", Strings.Get("Flows_TurnsOn2")), ("off", Strings.Get("Flows_TurnsOff2"))]
                       : [("on", Strings.Get("Flows_IsOn2")), ("off", Strings.Get("Flows_IsOff2"))],
            "engine" => future
                ? [("start", Strings.Get("Flows_EngineStarts")), ("stop", Strings.Get("Flows_EngineStops"))]
                : [("running", Strings.Get("Flows_EngineRunning")), ("stopped", Strings.Get("Flows_EngineStopped"))],
            "sun" => future
                ? [("sunset", Strings.Get("Flows_Sunset")), ("sunrise", Strings.Get("Flows_Sunrise"))]
                : [("dark", Strings.Get("Flows_Dark")), ("light", Strings.Get("Flows_Light"))],
            "shore" => future
                ? [("on", Strings.Get("Flows_TurnsOn2")), ("off", Strings.Get("Flows_TurnsOff2"))]
                : [("on", Strings.Get("Flows_IsOn2")), ("off", Strings.Get("Flows_IsOff2"))],
            "mode" => [("Home", Strings.Get("Settings2_ModeHome")), ("Away", Strings.Get("Settings2_ModeAway")),
                       ("Anchored", Strings.Get("Settings2_ModeAnchored")), ("Standby", Strings.Get("Settings2_ModeStandby"))],
            "underway" => [("yes", Strings.Get("Flows_UnderwayYes")), ("slow", Strings.Get("Flows_UnderwayOver05")), ("no", Strings.Get("Flows_UnderwayNo"))],
            "battery" => [("below_v", Strings.Get("Flows_BelowVolt")), ("above_v", Strings.Get("Flows_AboveVolt")),
                          ("below_soc", Strings.Get("Flows_BelowSoc")), ("above_soc", Strings.Get("Flows_AboveSoc")),
                          ("above_discharge", Strings.Get("Flows_AboveDischarge")), ("above_charge", Strings.Get("Flows_AboveCharge"))],
            "speed" or "tank" or "humidity" => [("below", Strings.Get("Flows_Below")), ("above", Strings.Get("Flows_Above"))],
            "wind" => [("above_avg", Strings.Get("Flows_WindAvgAbove")), ("above_gust", Strings.Get("Flows_GustAbove"))],
            "pressure_drop" => [("above", Strings.Get("Flows_DropAbove"))],
            "engine_value" => [("above_coolant", Strings.Get("Flows_CoolantAbove")), ("below_oil", Strings.Get("Flows_OilBelow")), ("above_rpm", Strings.Get("Flows_RpmAbove"))],
            "ais_near" => [("below", Strings.Get("Flows_WithinNm"))],
            "ais_departs" => [("above", Strings.Get("Flows_SpeedAbove"))],
            "gps_lost" => [("above", Strings.Get("Flows_GpsLostFor"))],
            "gps_jump" => [("above", Strings.Get("Flows_GpsJumpAbove"))],
            "gps_mode" => happens
                ? [("alt", Strings.Get("Flows_GpsModeSetAlt")), ("gps", Strings.Get("Flows_GpsModeSetGps"))]
                : [("alt", Strings.Get("Flows_GpsModeIsAlt")), ("gps", Strings.Get("Flows_GpsModeIsGps"))],
            "idle" => [("above", Strings.Get("Flows_IdleFor"))],
            "waypoint" => [("below_dest", Strings.Get("Flows_DestWithin")), ("below_next", Strings.Get("Flows_NextWithin"))],
            "forecast" => [("above_wind", Strings.Get("Flows_ForecastWind")), ("above_gust", Strings.Get("Flows_ForecastGust"))],
            "switch_count" => [("above", Strings.Get("Flows_MoreThanTimes"))],
            "alarm" => [("any", Strings.Get("Flows_AlarmAny")), ("geofence", Strings.Get("Flows_AlarmGeofence")),
                        ("aiscollision", Strings.Get("Flows_AlarmAis")), ("engine", Strings.Get("Flows_AlarmEngine")), ("battery", Strings.Get("Flows_AlarmBattery")),
                        ("shorepower", Strings.Get("Flows_AlarmShore")), ("switch", Strings.Get("Flows_AlarmSwitch"))],
            "on_board" => future
                ? [("yes", Strings.Get("Flows_OnBoardArrives")), ("no", Strings.Get("Flows_OnBoardLeaves"))]
                : [("yes", Strings.Get("Flows_OnBoardYes")), ("no", Strings.Get("Flows_OnBoardNo"))],
            "shore_power" => [("above_w", Strings.Get("Flows_AboveWatt")), ("above_a", Strings.Get("Flows_AboveAmp")), ("below_w", Strings.Get("Flows_BelowWatt"))],
            "shore_energy" => [("above_kwh", Strings.Get("Flows_AboveKwh"))],
            "depth" or "temperature" => [("below", Strings.Get("Flows_Below")), ("above", Strings.Get("Flows_Above"))],
            _ => []
        };
    }

    public static IReadOnlyList<(string Level, string Label)> AlertLevels() =>
        [("info", Strings.Get("Flows_LevelInfo")), ("warning", Strings.Get("Flows_LevelWarning")), ("critical", Strings.Get("Flows_LevelCritical"))];

    /// <summary>The unit the step's figure is given in.</summary>
    public static string Unit(FlowStep s) => s.Type switch
    {
        "battery" => s.State is "below_soc" or "above_soc" ? "%" : s.State is "above_discharge" or "above_charge" ? "A" : "V",
        "shore_power" => s.State == "above_a" ? "A" : "W",
        "shore_energy" => "kWh",
        "depth" => "m",
        "temperature" => "°C",
        "tank" or "humidity" => "%",
        "wind" or "forecast" => "m/s",
        "pressure_drop" => "hPa",
        "engine_value" => s.State == "below_oil" ? "bar" : s.State == "above_rpm" ? "rpm" : "°C",
        "ais_departs" or "speed" => Strings.Get("Flows_Knots"),
        "ais_near" or "waypoint" or "gps_jump" => Strings.Get("Flows_Nm"),
        "gps_lost" => "min",
        "idle" => Strings.Get("Flows_Days2"),
        "switch_count" => Strings.Get("Flows_Times"),
        "engine_hours" => Strings.Get("Flows_HoursUnit"),
        _ => ""
    };

    /// <summary>Whether the figure is a watched measurement, and so can hold for a time instead of acting the
    /// moment it is crossed.</summary>
    public static bool IsMeasurement(string type) => type is "battery" or "shore_power" or "temperature" or "depth"
        or "speed" or "tank" or "wind" or "humidity" or "ais_departs" or "ais_near" or "engine_value"
        or "shore_energy" or "gps_lost" or "waypoint" or "switch_count" or "idle" or "pressure_drop" or "forecast" or "gps_jump";

    /// <summary>The steps that can be asked a while a value stays past a line. A moving gust or a single
    /// reading dropping is not what a person means by something being wrong, so those stay immediate.</summary>
    public static bool CanHold(string type) => type is "battery" or "shore_power" or "temperature" or "depth"
        or "speed" or "tank" or "wind" or "humidity" or "engine_value";

    /// <summary>The number as the word holds it: no trailing noise, the way the scale reads it.</summary>
    public static string Number(double v) => v.ToString("0.##", CultureInfo.CurrentCulture);

    /// <summary>Start the fields of a new choice from the sources available, so the pickers carry
    /// concrete ids and the uploaded rule addresses the same things the boat does.</summary>
    public static void Reset(FlowStep s, string type, StepRole role, StepOptions opts)
    {
        s.Type = type;
        // Every field is cleared first so nothing from the previous kind is carried into the
        // uploaded rule.
        s.Bank = s.Channel = s.Source = s.Component = s.Instance = s.OffsetMinutes = s.Seconds = null;
        s.Time = s.Until = s.SceneId = s.Device = s.Kind = s.Message = null;
        s.Days = null;
        s.Brightness = null;
        s.Sms = s.Email = null;
        s.Value = null;
        s.Hours = null;
        s.Sound = null;
        s.Minutes = null;
        // A kind with no states (time, scene, notify, delay, alert, engine_hours) gets the default
        // tuple here, so State is null. Some cases below replace this first state with their own
        // default.
        s.State = StatesFor(type, role).FirstOrDefault().State;

        switch (type)
        {
            case "switch":
                var sw = opts.SwitchChannels().FirstOrDefault();
                // With no reported channel this falls back to bank 0, channel 1 and leaves Source
                // null.
                s.Bank = sw?.Bank ?? 0; s.Channel = sw?.Channel ?? 1; s.Source = sw?.Source;
                break;
            case "shelly":
                var o = opts.Outputs().FirstOrDefault();
                s.Device = o?.Device; s.Component = o?.Component ?? 0; s.Kind = o?.Kind ?? "switch";
                break;
            case "sun":
                s.OffsetMinutes = 0;
                break;
            case "time":
                s.Time = "18:00";
                // Only a condition gets an end time, so it reads as a window such as 18:00–23:00.
                // A trigger fires at Time alone.
                if (role == StepRole.Condition) s.Until = "23:00";
                break;
            case "mode":
                // Overrides the first state ("Home"), so a new trigger starts as "Away" and a new
                // condition as "Home".
                s.State = role == StepRole.Trigger ? "Away" : "Home";
                break;
            case "scene":
                s.SceneId = opts.Scenes.FirstOrDefault()?.Id;
                break;
            case "notify":
                // A new notify step starts with SMS on, email off and an empty message.
                s.Sms = true; s.Email = false; s.Message = "";
                break;
            case "delay":
                s.Seconds = 10;
                break;
            case "battery":
                s.Device = opts.Store.Batteries.FirstOrDefault()?.Key; s.Value = 12;
                break;
            case "shore_power":
                s.Value = 2000;
                break;
            case "shore_energy":
                s.Value = 3; s.Hours = 24;
                break;
            case "depth":
                s.Value = 2;
                break;
            case "temperature":
                s.Device = opts.Store.BusData?.Temperatures.FirstOrDefault()?.Key;
                // The first state is "below", so the starting direction is set to "above"
                // explicitly. Tank, humidity and speed do the same.
                s.State = "above"; s.Value = 60;
                break;
            case "alert":
                s.Kind = "warning"; s.Message = "";
                break;
            case "tank":
                // The tank is held by its instance number as text, which Describe matches against
                // TankOptions by Instance.
                s.Device = opts.Store.Tanks.FirstOrDefault()?.Instance.ToString();
                s.State = "above"; s.Value = 80;
                break;
            case "humidity":
                // With no humidity source the default entry is taken, so Device stays null.
                s.Device = opts.HumidityOptions().FirstOrDefault().Key;
                s.State = "above"; s.Value = 75;
                break;
            case "wind":
                // Starts on the gust figure rather than the first state, the average.
                s.State = "above_gust"; s.Value = 12;
                break;
            case "pressure_drop":
                s.Value = 4;
                break;
            case "engine_value":
                s.Value = 95;
                break;
            case "engine_hours":
                s.Value = 100;
                break;
            case "speed":
                s.State = "above"; s.Value = 5;
                break;
            case "ais_near":
                s.Value = 1;
                break;
            case "ais_departs":
                s.Value = 0.5; s.Device = null;
                break;
            case "gps_lost":
                s.Value = 2;
                break;
            case "gps_jump":
                s.State = "above"; s.Value = 1;
                break;
            case "gps_mode":
                s.State = "alt";
                break;
            case "idle":
                s.Value = 14;
                break;
            case "waypoint":
                s.Value = 1;
                break;
            case "forecast":
                s.Value = 14; s.Hours = 12;
                break;
            case "switch_count":
                var sc = opts.SwitchChannels().FirstOrDefault();
                s.Bank = sc?.Bank ?? 0; s.Channel = sc?.Channel ?? 1; s.Source = sc?.Source;
                s.Value = 3; s.Minutes = 60;
                break;
        }
    }

    /// <summary>What the step does, as the page words it: "Sword light · on", "Engine · running", "Notify
    /// persons". The picker supplies the condition word, since the same step reads differently (on / off) as
    /// a condition and as an action. The step's name leads, so a named switch reads as itself rather
    /// than "Switch".</summary>
    public static string Describe(FlowStep s, StepRole role, StepOptions opts)
    {
        // Label is null when the state isn't listed for this kind and role. The null passes
        // through the joins below and is dropped at the end.
        string condition = StatesFor(s.Type, role).FirstOrDefault(x => x.State == s.State).Label;

        string? label = s.Type switch
        {
            "switch" => opts.SwitchLabel(s.Bank, s.Channel),
            "shelly" => opts.OutputLabel(s.Device, s.Component) ?? s.Device,
            "engine" => s.Instance is { } i ? Strings.Format("Flows_EngineN", i + 1) : Strings.Get("Flows_AnyEngine"),
            "sun" when role == StepRole.Trigger && (s.OffsetMinutes ?? 0) != 0 =>
                (s.OffsetMinutes > 0 ? "+" : "") + s.OffsetMinutes + " min",
            "time" => s.Until is null ? s.Time : s.Time + "–" + s.Until,
            "scene" => opts.Scenes.FirstOrDefault(x => x.Id == s.SceneId)?.Name,
            "delay" => $"{s.Seconds ?? 0} s",
            "battery" => opts.BatteryLabel(s.Device),
            "temperature" => opts.TemperatureLabel(s.Device),
            "tank" => opts.TankOptions().FirstOrDefault(o => o.Instance == s.Device).Label ?? s.Device,
            "humidity" => opts.HumidityOptions().FirstOrDefault(o => o.Key == s.Device).Label ?? s.Device,
            "engine_value" or "engine_hours" => s.Instance is { } j ? Strings.Format("Flows_EngineN", j + 1) : Strings.Get("Flows_AnyEngine"),
            "switch_count" => opts.SwitchLabel(s.Bank, s.Channel),
            "ais_near" => string.IsNullOrWhiteSpace(s.Device) ? null : "MMSI " + s.Device,
            "ais_departs" => opts.VesselLabel(s.Device),
            "alert" => string.IsNullOrWhiteSpace(s.Message) ? null : "\"" + s.Message.Trim() + "\"",
            _ => null
        };

        // The unit follows the figure; the window and the hold-over come after it.
        if (s.Value is { } v)
        {
            if (IsMeasurement(s.Type))
            {
                // For example, battery "below_v" with 12.5 reads "<state label> 12.5 V". The unit
                // depends on the state, so "below_soc" with 20 gives "20 %".
                condition = condition + " " + Number(v) + " " + Unit(s);
                if (s.Type is "shore_energy" or "forecast")
                    condition += " · " + Strings.Format(s.Type == "forecast" ? "Flows_NextHours" : "Flows_LastHours", s.Hours ?? (s.Type == "forecast" ? 12 : 24));
                // A switch count always shows its window, 60 minutes by default. A hold time is
                // shown only for kinds that can hold, and only when it is above zero.
                if (s.Type == "switch_count")
                    condition += " · " + Strings.Format("Flows_WithinMinutes", s.Minutes ?? 60);
                else if (s.Minutes is { } m && m > 0 && CanHold(s.Type))
                    condition += " · " + Strings.Format("Flows_ForMinutes", m);
            }
        }

        // Engine hours isn't a measurement and has no states, so its interval replaces the state
        // word entirely: 100 reads as the "every hours" text with 100.
        if (s.Type == "engine_hours" && s.Value is { } interval)
            condition = Strings.Format("Flows_EveryHours", Number(interval));

        // An alert has no states either, so its level label stands in, taken from Kind.
        if (s.Type == "alert")
            condition = AlertLevels().FirstOrDefault(x => x.Level == s.Kind).Label;

        // Null or blank parts are left out. Only the state word is lower-cased, so the kind label
        // and the step's name keep their own case.
        return string.Join(" ", new[] { TypeLabel(s.Type), label, condition?.ToLowerInvariant() }.Where(x => !string.IsNullOrWhiteSpace(x)));
    }
}
