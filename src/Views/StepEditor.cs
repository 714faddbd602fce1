/*
 * Builds and keeps in step one card of controls that edits a single automation step in place. The
 * constructor puts a type picker above a container that BuildFields fills for the step's current
 * type. Each control's change handler writes the new value straight back into the shared FlowStep,
 * and several builders also write a default, such as the first listed option, as soon as they run.
 * Picking another type resets the step through StepText and then rebuilds the container from
 * scratch. The static helpers at the end build the labelled entries, pickers and switches that all
 * the builders share.
 */
using System.Globalization;
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Seltabex.Display.Views;

/// <summary>
/// The editor for a single automation step or condition: a type picker plus that
/// type's options. Strings and field rules for the types live in <see cref="StepText"/>.
/// </summary>
sealed class StepEditor
{
    /// <summary>
    /// The step being edited; every change handler below assigns to it directly, so nothing is held
    /// back until a save.
    /// </summary>
    readonly FlowStep _step;
    readonly StepRole _role;
    readonly StepOptions _opts;
    /// <summary>
    /// The part of the card below the type picker; BuildFields empties and refills it while the
    /// head row stays in place.
    /// </summary>
    readonly VerticalStackLayout _fields;

    public View View { get; }

    /// <summary>
    /// onDelete and onMoveUp are optional; the up arrow or cross only appears when its callback is
    /// given.
    /// </summary>
    public StepEditor(FlowStep step, StepRole role, StepOptions opts, Action? onDelete = null, Action? onMoveUp = null)
    {
        _step = step;
        _role = role;
        _opts = opts;
        _fields = new VerticalStackLayout { Spacing = 10 };

        // The step's kind first; choosing another kind starts its fields over.
        var types = StepText.TypesFor(role, opts, step.Type);
        // If the step's type is not among the offered types, IndexOf gives -1 and MakePicker
        // leaves the picker with no selection.
        var type = MakePicker(types.Select(StepText.TypeLabel).ToList(), types.ToList().IndexOf(step.Type), i =>
        {
            // Reset has to run before BuildFields, because the builders read the step's fields to
            // pick their initial selections and defaults.
            StepText.Reset(_step, types[i], _role, _opts);
            BuildFields();
        });
        var head = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 8,
        };
        head.Add(FlowUi.Box(type), 0, 0);
        if (onMoveUp != null) head.Add(AutomationsPage.Link("↑", onMoveUp), 1, 0);
        if (onDelete != null) head.Add(AutomationsPage.Link("✕", onDelete), 2, 0);
        // _fields is already inside the card here, so whatever BuildFields adds afterwards appears
        // without rebuilding View.
        View = AutomationsPage.Card(new VerticalStackLayout { Spacing = 10, Children = { head, _fields } });
        BuildFields();
    }

    void BuildFields()
    {
        // The old type's controls and their handlers are dropped first; otherwise fields for two
        // types would stack up.
        _fields.Children.Clear();
        switch (_step.Type)
        {
            case "switch": SwitchFields(); break;
            case "shelly": ShellyFields(); break;
            case "engine": EngineFields(); break;
            case "sun":
                StateField();
                if (_role == StepRole.Trigger)
                    IntField("Flows_Offset", _step.OffsetMinutes, v => _step.OffsetMinutes = v, allowNegative: true);
                break;
            case "time": TimeFields(); break;
            case "scene": SceneField(); break;
            case "notify": NotifyFields(); break;
            case "delay": IntField("Flows_Seconds", _step.Seconds, v => _step.Seconds = v); break;
            case "recheck":
                _fields.Add(AutomationsPage.Small(Strings.Get("Flows_RecheckHelp")));
                break;
            case "manual":
                _fields.Add(AutomationsPage.Small(Strings.Get("Flows_ManualHelp")));
                break;
            case "battery" or "temperature" or "depth" or "shore_power" or "shore_energy" or "tank" or "humidity" or "engine_value" or
                 "engine_hours" or "ais_near" or "ais_departs" or "switch_count" or "wind" or "idle" or "speed"
                 or "gps_jump" or "gps_lost" or "waypoint" or "forecast" or "pressure_drop":
                // Measurement conditions: a device, engine or vessel picker (where they name one), a
                // comparison state, and a numeric limit with the unit beside it.
                switch (_step.Type)
                {
                    case "battery": SensorPicker(_opts.BatteryOptions(), "Flows_T_battery", "Flows_NoBatteries"); break;
                    case "temperature": SensorPicker(_opts.TemperatureOptions(), "Flows_Sensor", "Flows_NoTemperatures"); break;
                    case "tank": SensorPicker(_opts.TankOptions(), "Flows_T_tank", "Flows_NoTanks"); break;
                    case "humidity": SensorPicker(_opts.HumidityOptions(), "Flows_Sensor", "Flows_NoHumidity"); break;
                    case "engine_value" or "engine_hours": EnginePicker(); break;
                    case "switch_count": SwitchPickerOnly(); break;
                    case "ais_near": MmsiField(); break;
                    case "ais_departs": VesselPicker(); break;
                }
                // "engine_hours" has a limit row of its own and no comparison.
                if (_step.Type == "engine_hours")
                {
                    MeasurementValueRow("Flows_EveryLabel");
                    _fields.Add(AutomationsPage.Small(Strings.Get("Flows_EngineHoursHelp")));
                    break;
                }
                // This runs after the picker above, so the comparison and limit appear below the
                // device or engine choice.
                MeasurementFields();
                if (_step.Type == "ais_departs") _fields.Add(AutomationsPage.Small(Strings.Get("Flows_AisDepartsHelp")));
                if (_step.Type == "gps_jump") _fields.Add(AutomationsPage.Small(Strings.Get("Flows_GpsJumpHelp")));
                break;
            case "gps_mode":
                StateField();
                _fields.Add(AutomationsPage.Small(Strings.Get("Flows_GpsModeHelp")));
                break;
            case "alert": AlertFields(); break;
            // Any type not named above gets just a state picker, or nothing if StepText offers no
            // states for it.
            default: StateField(); break;
        }
    }

    /// <summary>A measurement source chosen from a list of what the boat reports.</summary>
    void SensorPicker(List<(string Id, string Label)> options, string labelKey, string emptyKey)
    {
        var current = _step.Device;
        // A saved device that the boat no longer reports is put first with a "missing" label, so
        // it stays selected and is not silently swapped for another.
        if (current != null && options.All(o => o.Id != current))
            options.Insert(0, (current, Strings.Format("Flows_OutputMissing", current)));
        if (options.Count == 0) { _fields.Add(AutomationsPage.Small(Strings.Get(emptyKey))); return; }
        // With no match the first option is chosen, and the next line writes it into the step at
        // once, so a step with no device gets the first sensor when the editor opens.
        var selected = Math.Max(0, options.FindIndex(o => o.Id == _step.Device));
        _step.Device = options[selected].Id;
        _fields.Add(Field(labelKey, MakePicker(options.Select(o => o.Label).ToList(), selected, i => _step.Device = options[i].Id)));
    }

    /// <summary>
    /// A comparison <see cref="StepText.StatesFor"/> offers (a single one is implied rather than
    /// offered), a numeric limit with its unit, and the extra fields and helps a few conditions need.
    /// Several condition types share one shape, so it lives here once.
    /// </summary>
    void MeasurementFields()
    {
        // One label is shared between the picker handler and the value row, so changing the
        // comparison can update the unit text in place.
        var unit = new Label { Text = StepText.Unit(_step), FontFamily = "Outfit", FontSize = 15, TextColor = AutomationsPage.Muted, VerticalOptions = LayoutOptions.Center };

        var states = StepText.StatesFor(_step.Type, _role);
        if (states.Count > 1)
        {
            // An unknown or unset state falls back to the first offered state, which is then
            // written to the step.
            var selected = Math.Max(0, states.ToList().FindIndex(s => s.State == _step.State));
            _step.State = states[selected].State;
            _fields.Add(Field("Flows_State", MakePicker(states.Select(s => s.Label).ToList(), selected, i =>
            {
                _step.State = states[i].State;
                unit.Text = StepText.Unit(_step); // the unit can depend on the comparison
            })));
        }
        else if (states.Count == 1)
            _step.State = states[0].State;

        MeasurementValueRow(_step.Type == "switch_count" ? "Flows_MoreThanTimes" : "Flows_Limit", unit);
        if (_step.Type == "shore_energy")
            IntField("Flows_PeriodHours", _step.Hours ?? 24, v => _step.Hours = v.HasValue ? Math.Clamp(v.Value, 1, 168) : null);
        if (_step.Type == "forecast")
            IntField("Flows_ForecastHours", _step.Hours ?? 12, v => _step.Hours = v.HasValue ? Math.Clamp(v.Value, 1, 72) : null);
        if (_step.Type == "switch_count")
            IntField("Flows_WindowMinutes", _step.Minutes ?? 60, v => _step.Minutes = v.HasValue ? Math.Clamp(v.Value, 1, 1440) : null);
        // A hold of zero minutes or less means no hold.
        if (StepText.CanHold(_step.Type))
        {
            // Values are capped at a day: 0 or -5 store null, meaning no hold, 30 stays 30, and
            // 2000 becomes 1440.
            IntField("Flows_HoldMinutes", _step.Minutes, v => _step.Minutes = v is > 0 ? Math.Min(v.Value, 1440) : null);
            if (_role == StepRole.Trigger)
                _fields.Add(AutomationsPage.Small(Strings.Get("Flows_MeasurementHelp2")));
        }
        // Only the oil comparison of engine_value gets extra help; the key is chosen once, when
        // the fields are built.
        var key = _step.Type switch
        {
            "pressure_drop" => "Flows_PressureHelp",
            "switch_count" => "Flows_SwitchCountHelp",
            "idle" => "Flows_IdleHelp",
            "waypoint" => "Flows_WaypointHelp",
            "forecast" => "Flows_ForecastHelp",
            "engine_value" when _step.State == "below_oil" => "Flows_OilHelp",
            _ => null,
        };
        if (key != null) _fields.Add(AutomationsPage.Small(Strings.Get(key)));
    }

    /// <summary>
    /// The limit a measurement step compares against, with the unit spelled out beside it.
    /// </summary>
    void MeasurementValueRow(string labelKey, Label? unit = null)
    {
        // engine_hours calls without a unit label, so a new one is made from the step's current
        // unit.
        unit ??= new Label { Text = StepText.Unit(_step), FontFamily = "Outfit", FontSize = 15, TextColor = AutomationsPage.Muted, VerticalOptions = LayoutOptions.Center };
        var row = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }, ColumnSpacing = 8 };
        // The limit is parsed as the user types, and text that does not parse stores null.
        row.Add(DecimalInput(_step.Value, v => _step.Value = v), 0);
        row.Add(unit, 1);
        _fields.Add(Field(labelKey, row));
    }

    /// <summary>
    /// An engine among those the boat has reported, or any engine.
    /// </summary>
    void EnginePicker()
    {
        // Distinct engine instances the store reports, in ascending order.
        var instances = _opts.Store.Engines.Select(e => e.Instance).Distinct().OrderBy(i => i).ToList();
        // A saved instance the store has not reported is appended at the end, after the sorted
        // ones, so it can still be shown as selected.
        if (_step.Instance is int lagret && !instances.Contains(lagret)) instances.Add(lagret);
        var items = new List<string> { Strings.Get("Flows_AnyEngine") };
        items.AddRange(instances.Select(i => Strings.Format("Flows_EngineN", i + 1)));
        // Index 0 is "any engine" (Instance null), so each engine sits one place higher than in
        // instances; instance 0 is labelled as engine 1.
        var selected = _step.Instance is int i2 ? instances.IndexOf(i2) + 1 : 0;
        _fields.Add(Field("Flows_T_engine", MakePicker(items, selected, i =>
            _step.Instance = i == 0 ? null : instances[i - 1])));
    }

    /// <summary>
    /// A vessel found by searching, as letters come in, the known vessels and the server's AIS
    /// history. A nine-digit number can be taken as an MMSI even when no name is known for it.
    /// </summary>
    void VesselPicker()
    {
        // Shows the chosen vessel by its known label, or by the raw id when VesselLabel has none.
        var valgt = new Label { FontFamily = "Outfit", FontSize = 15, TextColor = AutomationsPage.Text };
        void Vis() => valgt.Text = string.IsNullOrWhiteSpace(_step.Device)
            ? Strings.Get("Flows_VesselNoneChosen")
            : Strings.Format("Flows_VesselSelected", _opts.VesselLabel(_step.Device) ?? _step.Device);

        var resultater = new VerticalStackLayout { Spacing = 4 };
        var soeg = new Entry
        {
            Placeholder = Strings.Get("Flows_VesselSearch"),
            FontFamily = "Outfit", FontSize = 15, TextColor = AutomationsPage.Text, PlaceholderColor = AutomationsPage.Muted,
        };
        // Fyld, Soeg and the text handler share this state: the pending search's cancellation
        // source, the last query shown, and the server results for that query.
        CancellationTokenSource? soegning = null;
        string sidsteQ = "";
        var online = new List<(string Id, string Label)>();

        void Fyld(string? tekst)
        {
            resultater.Children.Clear();
            var q = (tekst ?? "").Trim();
            // Server results belong to one query only; once the text changes they are dropped
            // until a new search returns.
            if (q != sidsteQ) online = [];
            sidsteQ = q;
            // An empty query shows no list at all, not even the "no vessel" line.
            if (q.Length == 0) return;
            // Ids match as typed and labels match regardless of case; at most eight local vessels
            // are kept.
            var liste = _opts.Vessels()
                .Where(v => v.Id.Contains(q, StringComparison.Ordinal) ||
                            v.Label.Contains(q, StringComparison.OrdinalIgnoreCase))
                .Take(8).ToList();
            // Server hits that are not already listed fill up to twelve rows; for example, eight
            // local matches leave room for four.
            foreach (var o in online) if (liste.Count < 12 && liste.All(v => v.Id != o.Id)) liste.Add(o);
            // A number that looks like an MMSI can be taken even when no name is known for it.
            if (q.Length == 9 && q.All(char.IsDigit) && liste.All(v => v.Id != q)) liste.Insert(0, (q, $"MMSI {q}"));
            // The "none found" line is only shown for a query of at least one character that
            // matched nothing.
            if (liste.Count == 0) { resultater.Add(AutomationsPage.Small(Strings.Get("Flows_VesselNone"))); return; }
            foreach (var (mmsi, label) in liste)
            {
                var rad = new Border
                {
                    StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 },
                    StrokeThickness = 1, Stroke = AutomationsPage.CardStroke, Padding = new Thickness(12, 8),
                    Content = new Label { Text = label, FontFamily = "Outfit", FontSize = 15, TextColor = AutomationsPage.Text },
                };
                rad.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() =>
                {
                    // Clearing the search text fires TextChanged again, which empties the list and
                    // cancels any search still pending.
                    _step.Device = mmsi; Vis(); soeg.Text = ""; resultater.Children.Clear();
                }) });
                resultater.Add(rad);
            }
        }

        // Soeg runs once per keystroke; every earlier run has had its token cancelled by then, so
        // only the latest one can reach the screen.
        async Task Soeg(string q, CancellationToken ct)
        {
            try
            {
                // A 400 ms pause before asking the server; a keystroke in the meantime cancels it,
                // and the resulting exception is swallowed by the catch below.
                await Task.Delay(400, ct);
                var api = _opts.Api;
                // Without an API, or for fewer than two characters, only the local matches shown
                // by Fyld remain.
                if (api == null || q.Length < 2) return;
                var data = await api.SearchAisVesselsAsync(q, 15, ct);
                if (data == null || ct.IsCancellationRequested) return;
                var osv = new List<(string Id, string Label)>();
                // LocalItems are added before Items, so where both hold the same MMSI the label
                // from LocalItems is kept.
                foreach (var v in data.LocalItems) Tilfoej(v.Mmsi, v.Name, v.CallSign);
                foreach (var v in data.Items) Tilfoej(v.Mmsi, v.Name, v.CallSign);
                void Tilfoej(long m, string? navn, string? kald)
                {
                    // Only numbers from 1 up to nine digits are accepted as MMSIs.
                    if (m <= 0 || m >= 1_000_000_000) return;
                    // For example, name "Aurora", MMSI 257000001 and call sign "LA1" give "Aurora
                    // · 257000001 · LA1"; with no name it reads "MMSI 257000001".
                    var etiket = string.IsNullOrWhiteSpace(navn) ? $"MMSI {m}" : $"{navn.Trim()} · {m}";
                    if (!string.IsNullOrWhiteSpace(kald)) etiket += $" · {kald!.Trim()}";
                    if (osv.All(x => x.Id != m.ToString())) osv.Add((m.ToString(), etiket));
                }
                // The list must be changed on the UI thread, and results are thrown away if the
                // box's text has moved on since this query started.
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    if (ct.IsCancellationRequested || q != (soeg.Text ?? "").Trim()) return;
                    online = osv;
                    // Setting sidsteQ to q before calling Fyld keeps Fyld from discarding the
                    // results that were just stored.
                    sidsteQ = q;
                    Fyld(q);
                });
            }
            catch { /* keep the local result on screen */ }
        }

        // The local list is redrawn at once, and the server search is started again for every
        // change.
        soeg.TextChanged += (_, e) =>
        {
            Fyld(e.NewTextValue);
            soegning?.Cancel();
            soegning = new CancellationTokenSource();
            _ = Soeg((e.NewTextValue ?? "").Trim(), soegning.Token);
        };
        Vis();
        _fields.Add(Field("Flows_Vessel", valgt));
        _fields.Add(soeg);
        _fields.Add(resultater);
    }

    /// <summary>
    /// A vessel by MMSI, typed in; left empty it stands for any vessel.
    /// </summary>
    void MmsiField()
    {
        var entry = new Entry
        {
            Text = _step.Device,
            Placeholder = Strings.Get("Flows_AnyVessel"),
            Keyboard = Keyboard.Numeric,
            FontFamily = "Outfit", FontSize = 15, TextColor = AutomationsPage.Text,
            PlaceholderColor = AutomationsPage.Muted,
        };
        // Whitespace-only text stores null, meaning any vessel; other text is stored trimmed,
        // without any check that it holds digits.
        entry.TextChanged += (_, e) => _step.Device = string.IsNullOrWhiteSpace(e.NewTextValue) ? null : e.NewTextValue.Trim();
        _fields.Add(Field("Flows_Mmsi", entry));
    }

    void SwitchPickerOnly()
    {
        // A switch-count condition is limited to the listed channels, with no free entry.
        var options = _opts.SwitchChannels();
        if (options.Count == 0) { _fields.Add(AutomationsPage.Small(Strings.Get("Flows_NoSwitchBanks"))); return; }
        // With no match the first channel is chosen, and its bank, channel and source are written
        // together.
        var selected = Math.Max(0, options.FindIndex(o => o.Bank == _step.Bank && o.Channel == _step.Channel));
        _step.Bank = options[selected].Bank;
        _step.Channel = options[selected].Channel;
        _step.Source = options[selected].Source;
        _fields.Add(Field("Flows_Channel", MakePicker(options.Select(o => o.Label).ToList(), selected, i =>
        {
            _step.Bank = options[i].Bank;
            _step.Channel = options[i].Channel;
            _step.Source = options[i].Source;
        })));
    }

    /// <summary>A decimal entry for a measurement limit; a comma is read as a decimal point.</summary>
    static Entry DecimalInput(double? value, Action<double?> changed)
    {
        // The saved limit is shown through StepText.Number; an unset limit shows an empty box.
        var e = new Entry
        {
            Text = value is double number ? StepText.Number(number) : null,
            Keyboard = Keyboard.Numeric,
            FontFamily = "Outfit", FontSize = 15, TextColor = AutomationsPage.Text,
        };
        e.TextChanged += (_, a) =>
        {
            // Typed commas and the Unicode minus sign are normalised before an invariant-culture
            // parse, so "-2,5" and "−2.5" both store -2.5; a string such as "1,000.5" becomes
            // "1.000.5", does not parse and stores null.
            var s = (a.NewTextValue ?? "").Trim().Replace(',', '.').Replace('−', '-');
            changed(double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null);
        };
        return e;
    }

    void AlertFields()
    {
        var message = new Entry
        {
            Text = _step.Message, Placeholder = Strings.Get("Flows_AlertPlaceholder"),
            FontFamily = "Outfit", FontSize = 15, TextColor = AutomationsPage.Text, PlaceholderColor = AutomationsPage.Muted,
        };
        message.TextChanged += (_, e) => _step.Message = e.NewTextValue;
        _fields.Add(Field("Flows_Message", message));

        // The alert's severity.
        var levels = StepText.AlertLevels();
        // An unknown severity falls back to the first level, which is stored at once.
        var level = Math.Max(0, levels.ToList().FindIndex(l => l.Level == _step.Kind));
        _step.Kind = levels[level].Level;
        _fields.Add(Field("Flows_Level", MakePicker(levels.Select(l => l.Label).ToList(), level, i => _step.Kind = levels[i].Level)));

        // Which tone rings when the alert fires. "No sound" is offered first and leaves the sound unset.
        var sounds = AlarmSounds.All;
        var items = new List<string> { Strings.Get("Flows_NoSound") };
        items.AddRange(sounds.Select(s => Strings.Get(s.NameKey)));
        var current = _step.Sound;
        // A saved sound not in AlarmSounds gives -1 + 1 = 0, so the picker shows "No sound" while
        // the stored id stays until another choice is made.
        var selected = current == null ? 0 : sounds.ToList().FindIndex(s => s.Id == current) + 1;
        _fields.Add(Field("Flows_Sound", MakePicker(items, Math.Max(0, selected), i => _step.Sound = i == 0 ? null : sounds[i - 1].Id)));
        _fields.Add(AutomationsPage.Small(Strings.Get("Flows_AlertHelp")));
    }

    void StateField()
    {
        // Types with no states get no state row at all.
        var states = StepText.StatesFor(_step.Type, _role);
        if (states.Count == 0) return;
        var selected = Math.Max(0, states.ToList().FindIndex(s => s.State == _step.State));
        // The shown state is always stored, so an unset or unknown state becomes the first one
        // offered.
        _step.State = states[selected].State;
        _fields.Add(Field("Flows_State", MakePicker(
            states.Select(s => s.Label).ToList(), selected, i => _step.State = states[i].State)));
    }

    void SwitchFields()
    {
        var options = _opts.SwitchChannels();
        var labels = options.Select(o => o.Label).ToList();
        labels.Add(Strings.Get("Flows_OtherChannel"));
        // A saved source must also match; a step with no source matches on bank and channel alone.
        var selected = options.FindIndex(o => o.Bank == _step.Bank && o.Channel == _step.Channel &&
                           (_step.Source == null || o.Source == _step.Source));

        // "Other channel" reveals free entry of the bank instance and channel number.
        var manual = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) }, ColumnSpacing = 12 };
        manual.Add(NumberEntry("Flows_Bank", _step.Bank, v => _step.Bank = v), 0, 0);
        manual.Add(NumberEntry("Flows_ChannelNo", _step.Channel, v => _step.Channel = v), 1, 0);

        // With no listed match, or no channels at all, the picker sits on "Other channel" and the
        // bank and channel boxes are visible. For example, with no channels labels holds only
        // "Other channel" and selected becomes 0.
        var manualPick = selected < 0;
        manual.IsVisible = manualPick;
        if (selected < 0) selected = labels.Count - 1;

        _fields.Add(Field("Flows_Channel", MakePicker(labels, selected, i =>
        {
            var other = i == labels.Count - 1;
            manual.IsVisible = other;
            // Choosing "Other channel" keeps the stored bank and channel and clears the source, so
            // the step is no longer tied to one reported device.
            if (other) { _step.Source = null; return; }
            _step.Bank = options[i].Bank;
            _step.Channel = options[i].Channel;
            _step.Source = options[i].Source;
        })));
        _fields.Add(manual);
        // The "no switch banks" note sits below the picker, which still offers "Other channel".
        if (options.Count == 0) _fields.Add(AutomationsPage.Small(Strings.Get("Flows_NoSwitchBanks")));

        StateField();
        if (_role is StepRole.Action or StepRole.InverseAction)
            _fields.Add(AutomationsPage.Small(Strings.Get("Flows_SwitchActionNote")));
    }

    void ShellyFields()
    {
        var options = _opts.Outputs();
        // A null Component counts as 0, both here and when the step is written back.
        var selected = options.FindIndex(o => o.Device == _step.Device && o.Component == (_step.Component ?? 0));
        if (selected < 0 && _step.Device != null)
        {
            // A step that points at a Shelly that is no longer configured must keep showing it,
            // and saving must still write the same device back.
            options.Insert(0, new StepOptions.OutputOption(
                _step.Device, _step.Component ?? 0, _step.Kind ?? "switch", Strings.Format("Flows_OutputMissing", _step.Device)));
            selected = 0;
        }
        // This is only reached when nothing is configured and the step names no device.
        if (options.Count == 0) { _fields.Add(AutomationsPage.Small(Strings.Get("Flows_NoShelly"))); return; }

        void Apply(StepOptions.OutputOption o)
        {
            _step.Device = o.Device;
            _step.Component = o.Component;
            _step.Kind = o.Kind;
        }
        // With no saved device the first output is chosen and its device, component and kind are
        // all written to the step.
        if (selected < 0) { selected = 0; Apply(options[0]); }

        // Brightness only means something for a light turned on.
        var brightness = new VerticalStackLayout();
        // Changing the output can change Kind, so the brightness row is rebuilt right after Apply.
        _fields.Add(Field("Flows_Output", MakePicker(
            options.Select(o => o.Label).ToList(), selected, i => { Apply(options[i]); ApplyBrightness(); })));
        StateField();

        // The brightness container is added after the state picker, so brightness shows below the
        // on/off choice.
        _fields.Add(brightness);
        void ApplyBrightness()
        {
            brightness.Children.Clear();
            // Only actions and inverse actions on a light output get a brightness box; the stored
            // value is rounded for display, and new input is clamped to 1–100, so 0 stores 1 and
            // 250 stores 100.
            if (_role is StepRole.Action or StepRole.InverseAction && _step.Kind == "light")
                brightness.Add(NumberField("Flows_Brightness", _step.Brightness is double d ? (int)Math.Round(d) : null,
                    v => _step.Brightness = v is int b ? Math.Clamp(b, 1, 100) : null));
        }
        ApplyBrightness();
    }

    void EngineFields()
    {
        // Instances the boat has actually reported, or the one already saved.
        var instances = _opts.Store.Engines.Select(e => e.Instance).Distinct().OrderBy(i => i).ToList();
        // As in EnginePicker, a saved instance that has not been reported is appended after the
        // sorted list.
        if (_step.Instance is int saved && !instances.Contains(saved)) instances.Add(saved);
        var items = new List<string> { Strings.Get("Flows_AnyEngine") };
        items.AddRange(instances.Select(i => Strings.Format("Flows_EngineN", i + 1)));
        // Offset by one for the "any engine" entry at index 0, which stores a null Instance.
        var selected = _step.Instance is int i2 ? instances.IndexOf(i2) + 1 : 0;
        _fields.Add(Field("Flows_T_engine", MakePicker(items, selected, i =>
            _step.Instance = i == 0 ? null : instances[i - 1])));
        StateField();
    }

    void TimeFields()
    {
        // A trigger fires at one time on chosen days; in other roles the time is a window from one
        // time until another.
        _fields.Add(Field(_role == StepRole.Trigger ? "Flows_At" : "Flows_From", TimeField(_step.Time, v => _step.Time = v)));
        if (_role == StepRole.Trigger)
            _fields.Add(Field("Flows_Days", DaysField()));
        else
            _fields.Add(Field("Flows_Until", TimeField(_step.Until ?? "23:00", v => _step.Until = v)));
    }

    /// <summary>
    /// Seven day chips, Monday first. A tap adds or removes that day; with no day chosen the list
    /// is left unset.
    /// </summary>
    View DaysField()
    {
        // DateTimeOffset.DayOfWeek numbering, in the order they are shown.
        int[] order = [1, 2, 3, 4, 5, 6, 0];
        // Day names come as one comma-separated string, in the order shown on screen, Monday
        // first.
        var names = Strings.Get("Flows_DayNames").Split(',');

        var row = new HorizontalStackLayout { Spacing = 6 };
        var chips = new List<(int day, Border box, Label label)>();

        void Paint()
        {
            foreach (var (day, box, label) in chips)
            {
                var on = _step.Days?.Contains(day) ?? false;
                box.BackgroundColor = on ? AutomationsPage.Gold : Colors.Transparent;
                label.TextColor = on ? (AutomationsPage.Dark ? Color.FromArgb("#12161F") : Colors.White) : AutomationsPage.Text;
            }
        }

        for (var position = 0; position < order.Length; position++)
        {
            // The chip's position gives its label, while the stored number is the DayOfWeek value,
            // for example position 6 stores 0 for Sunday.
            var day = order[position];
            var label = new Label
            {
                Text = position < names.Length ? names[position].Trim() : day.ToString(),
                FontFamily = "Outfit", FontSize = 13,
                HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center,
            };
            var chip = new Border
            {
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 15 },
                StrokeThickness = 1, Stroke = AutomationsPage.CardStroke,
                WidthRequest = 30, HeightRequest = 30, Padding = new Thickness(0),
                Content = label,
            };
            chip.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() =>
            {
                _step.Days ??= [];
                // List.Remove returning false means the day was not chosen, so it is added;
                // tapping the only chosen day leaves the list empty, and the next line stores
                // null.
                if (!_step.Days.Remove(day)) _step.Days.Add(day);
                if (_step.Days.Count == 0) _step.Days = null;
                Paint();
            }) });
            chips.Add((day, chip, label));
            row.Add(chip);
        }
        Paint();
        return row;
    }

    void SceneField()
    {
        var scenes = _opts.Scenes;
        if (scenes.Count == 0) { _fields.Add(AutomationsPage.Small(Strings.Get("Flows_NoScenes"))); return; }
        // The first scene is chosen and written to the step when the saved one is unset or gone.
        var selected = Math.Max(0, scenes.FindIndex(s => s.Id == _step.SceneId));
        _step.SceneId = scenes[selected].Id;
        _fields.Add(Field("Flows_T_scene", MakePicker(
            scenes.Select(s => string.IsNullOrWhiteSpace(s.Name) ? Strings.Get("Flows_Unnamed") : s.Name).ToList(),
            selected, i => _step.SceneId = scenes[i].Id)));
    }

    void NotifyFields()
    {
        var message = new Entry
        {
            Text = _step.Message, Placeholder = Strings.Get("Flows_MessagePlaceholder"),
            FontFamily = "Outfit", FontSize = 15, TextColor = AutomationsPage.Text, PlaceholderColor = AutomationsPage.Muted,
        };
        message.TextChanged += (_, e) => _step.Message = e.NewTextValue;
        _fields.Add(Field("Flows_Message", message));

        // An unset Sms or Email flag shows as off, and the step is only written when the switch is
        // toggled.
        _fields.Add(SwitchRow("Flows_Sms", _step.Sms ?? false, v => _step.Sms = v));
        _fields.Add(SwitchRow("Flows_Email", _step.Email ?? false, v => _step.Email = v));
        _fields.Add(AutomationsPage.Small(Strings.Get("Flows_NotifyHelp")));
    }

    void IntField(string key, int? value, Action<int?> changed, bool allowNegative = false) =>
        _fields.Add(NumberField(key, value, changed, allowNegative));

    static View NumberField(string key, int? value, Action<int?> changed, bool allowNegative = false) =>
        Field(key, NumberInput(value, changed, allowNegative));

    static View NumberEntry(string key, int? value, Action<int?> changed) => Field(key, NumberInput(value, changed));

    static Entry NumberInput(int? value, Action<int?> changed, bool allowNegative = false)
    {
        // A sun offset can be negative, so that keyboard allows a minus sign.
        var e = new Entry
        {
            Text = value?.ToString(), Keyboard = allowNegative ? Keyboard.Text : Keyboard.Numeric,
            FontFamily = "Outfit", FontSize = 15, TextColor = AutomationsPage.Text,
        };
        // Parses with int.TryParse under the current culture after trimming and replacing the
        // Unicode minus; empty or unparsable text stores null.
        e.TextChanged += (_, a) => changed(int.TryParse(a.NewTextValue?.Trim().Replace('−', '-'), out var v) ? v : null);
        return e;
    }

    /// <summary>
    /// A clock time rather than a typed string, so it is always valid; it is stored as HH:mm.
    /// </summary>
    static View TimeField(string value, Action<string> changed)
    {
        // If the stored text does not parse, the picker starts at 00:00, and nothing is stored
        // until the time is changed.
        TimeSpan.TryParse(value, out var time);
        var picker = new TimePicker
        {
            Time = time, Format = "HH:mm", FontFamily = "Outfit",
            FontSize = 15, TextColor = AutomationsPage.Text,
            HorizontalOptions = LayoutOptions.Start,
        };
        picker.PropertyChanged += (_, e) =>
        {
            // Only changes to Time are written, as two-digit hours and minutes, so 7:05 is stored
            // as "07:05".
            if (e.PropertyName == nameof(TimePicker.Time) && picker.Time is { } t)
                changed($"{t.Hours:00}:{t.Minutes:00}");
        };
        return picker;
    }

    static View SwitchRow(string key, bool value, Action<bool> changed)
    {
        var row = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) } };
        row.Add(new Label { Text = Strings.Get(key), FontFamily = "Outfit", FontSize = 15, TextColor = AutomationsPage.Text, VerticalOptions = LayoutOptions.Center }, 0, 0);
        // The switch starts at the given value, and changed is only called when the user toggles
        // it.
        var toggle = new Switch { IsToggled = value, OnColor = AutomationsPage.Gold };
        toggle.Toggled += (_, e) => changed(e.Value);
        row.Add(toggle, 1, 0);
        return row;
    }

    internal static View Field(string key, View input)
    {
        var box = new VerticalStackLayout { Spacing = 4 };
        box.Children.Add(new Label { Text = Strings.Get(key), FontFamily = "Outfit", FontSize = 12, TextColor = AutomationsPage.Muted });
        // Layouts such as rows and grids are added as they are; single controls are wrapped in
        // FlowUi.Box.
        box.Children.Add(input is Layout ? input : FlowUi.Box(input));
        return box;
    }

    internal static Picker MakePicker(IList<string> items, int selected, Action<int> changed)
    {
        var picker = new Picker
        {
            ItemsSource = items.ToList(), FontFamily = "Outfit", FontSize = 15,
            TextColor = AutomationsPage.Text, TitleColor = AutomationsPage.Muted,
            BackgroundColor = Colors.Transparent,
        };
        // An index out of range, such as -1 for "not found", leaves the picker with nothing
        // selected.
        if (selected >= 0 && selected < items.Count) picker.SelectedIndex = selected;
        // The handler is attached after the initial selection, so building the picker never calls
        // changed; a selection index of -1 is ignored.
        picker.SelectedIndexChanged += (_, _) => { if (picker.SelectedIndex >= 0) changed(picker.SelectedIndex); };
        return picker;
    }
}
