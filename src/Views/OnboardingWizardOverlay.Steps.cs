/*
 * Handles the onboarding wizard's steps, moving the user from boat details through size, alarm
 * contacts, equipment naming and keypad access to either connectivity setup or the final step.
 * Each Next handler validates its inputs, shows the first failing message in that step's error
 * label, and otherwise sets _step and calls ApplyStep. Hand-offs to the hosting page go out as
 * events such as BoatInfoSubmitted, EquipmentRequested and AccessSubmitted, and the page answers
 * through ShowEquipment, AccessDone or ShowAccessError, which ignore late replies once _step has
 * moved on. The same partial class also switches the layout between one column and wide
 * multi-column grids when the overlay's size changes, and toggles the setup music.
 */
using System.Globalization;
using Plugin.Maui.Audio;
using Seltabex.Display.Services;
using Seltabex.Display.Models;
using Seltabex.Display.Core;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Layouts;

namespace Seltabex.Display.Views;

public partial class OnboardingWizardOverlay
{
    // ---------------------------------------------------------------- Musik

    private void StartMusic()
    {
        // Samme musik som installationen.
        MusicIcon.Text = SeltabexBleSetupPage.MusicOff ? "🔇" : "🔊";
        // The mute choice lives in a static flag on SeltabexBleSetupPage, so it carries over
        // between the installation page and this overlay; with no sound service (_sound null) only
        // the icon changes.
        if (!SeltabexBleSetupPage.MusicOff)
            _sound?.StartSetupMusicAsync();
    }

    /// <summary>
    /// Toggles the shared flag first, then updates the icon and starts or stops the music to match
    /// the new value.
    /// </summary>
    private void OnMusicTapped(object? sender, TappedEventArgs e)
    {
        SeltabexBleSetupPage.MusicOff = !SeltabexBleSetupPage.MusicOff;
        MusicIcon.Text = SeltabexBleSetupPage.MusicOff ? "🔇" : "🔊";
        if (SeltabexBleSetupPage.MusicOff)
            _sound?.StopSetupMusic();
        else
            _sound?.StartSetupMusicAsync();
    }

    // ------------------------------------------------------- Bådlængde ("Båd")

    private void OnLengthMinusTapped(object? sender, TappedEventArgs e)
        => SetLength(_lengthFeet - 1 ?? 30);

    /// <summary>
    /// When no length has been chosen yet, _lengthFeet is null, so null + 1 stays null and the ??
    /// falls back to 30; otherwise it steps by one foot, e.g. 32 becomes 33.
    /// </summary>
    private void OnLengthPlusTapped(object? sender, TappedEventArgs e)
        => SetLength(_lengthFeet + 1 ?? 30);

    private void OnLengthSliderChanged(object? sender, ValueChangedEventArgs e)
    {
        // Slider changes that arrive while _settingLength is set are ignored, so updates raised
        // while the length is being set do not feed back into SetLength.
        if (_settingLength)
            return;
        // Math.Round uses banker's rounding by default, so 31.6 gives 32 while 30.5 gives 30;
        // SetLength is only called when the rounded value differs from the current length.
        var feet = (int)Math.Round(e.NewValue);
        if (feet != _lengthFeet)
            SetLength(feet);
    }

    // ---------------------------------------------------------- Orientering

    /// <summary>Layoutet vendes når overlayet drejer (telefon/tablet).</summary>
    private void ApplyOrientation()
    {
        // Before the first layout pass Width and Height are not yet positive, so there is nothing
        // to measure.
        if (Width <= 0 || Height <= 0)
            return;
        // Bredere end høj og mindst 800 pt = vandret.
        var wide = Width > Height && Width >= 800;
        // The layout is rebuilt only when the wide/narrow decision flips, e.g. 1024×768 is wide,
        // 700×500 is narrow because it is below 800, and a later resize to 720×1024 switches back.
        if (wide == _wide)
            return;
        _wide = wide;
        // Grid layout, spacing, logo sizes and title and button sizes are all recalculated
        // together for the new orientation.
        ApplyLayout(wide);
    }

    /// <summary>Vandret: tre/to kolonner og kompakt top. Lodret: én kolonne.</summary>
    private void ApplyLayout(bool wide)
    {
        // Wide mode lets the step content grow to 1040 so the multi-column grids have room; narrow
        // mode caps it at 560.
        StepHost.MaximumWidthRequest = wide ? 1040 : 560;
        RootGrid.Padding = wide
            ? new Thickness(24, 12)
            : DeviceInfo.Idiom == DeviceIdiom.Phone
                ? new Thickness(16, 20)
                : new Thickness(24, 32);
        // Each grid gets its column count only in wide mode; Lay always gives one column when
        // narrow.
        Lay(BoatInfoGrid, wide, 2);
        Lay(SizeGrid, wide, 3);
        Lay(AlarmGrid, wide, 2);
        Lay(AccessGrid, wide, 2);
        Lay(AccessCodeGrid, wide, 2);
        Lay(ConnGrid, wide, 2);
        Lay(DoneGrid, wide, 2);
        // The boat info logo is hidden in wide mode.
        BoatInfoLogo.IsVisible = !wide;
        DoneCheck.WidthRequest = DoneCheck.HeightRequest = wide ? 64 : 88;
        DoneCheck.StrokeShape = new RoundRectangle { CornerRadius = wide ? 32 : 44 };
        HelloLogo.HeightRequest = wide ? 160 : 220;
        HelloLabel.FontSize = wide ? 52 : 60;
        StepHello.Margin = new Thickness(0, wide ? 10 : 40, 0, 0);
        foreach (var host in new[] { StepBoatInfo, StepBoatSize, StepAlarm, StepEquipment, StepAccess, StepConnectivity, StepWifiPicker, StepDone })
        {
            host.Spacing = wide ? 14 : MinFeet;
            // Overskrifterne og knapperne følger med.
            foreach (var descendant in host.GetVisualTreeDescendants())
            {
                // Titles are found by the GTitel style and a size of at least 26, and since both
                // new sizes (26 and 30) still meet that bound, the same labels are found again on
                // every later orientation change.
                if (descendant is Label label && label.FontSize >= 26 && label.Style == Resources["GTitel"])
                    label.FontSize = wide ? 26 : 30;
                else if (descendant is Button button && button.CornerRadius == 28)
                {
                    // Primary buttons are recognised by corner radius 28; in narrow mode -1 clears
                    // the width request so Fill can stretch the button to the column.
                    button.WidthRequest = wide ? 420 : -1;
                    button.HorizontalOptions = wide ? LayoutOptions.Center : LayoutOptions.Fill;
                }
            }
        }
    }

    private static void Lay(Grid grid, bool wide, int columns)
    {
        // Rebuilds columns and rows from scratch on every call, so calling it repeatedly with
        // different modes never accumulates definitions.
        var cols = wide ? columns : 1;
        grid.ColumnDefinitions.Clear();
        for (var i = 0; i < cols; i++)
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        grid.RowDefinitions.Clear();
        // Row count is the ceiling of children divided by columns, e.g. 5 children in 2 columns
        // gives (5 + 1) / 2 = 3 rows; with no children no rows are added.
        var rows = (grid.Children.Count + cols - 1) / cols;
        for (var i = 0; i < rows; i++)
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        for (var i = 0; i < grid.Children.Count; i++)
            if (grid.Children[i] is BindableObject bo)
            {
                // Children are placed row by row in their existing order, so with 2 columns child
                // 4 lands in column 0, row 2.
                Grid.SetColumn(bo, i % cols);
                Grid.SetRow(bo, i / cols);
            }
    }

    // ------------------------------------------------------- Båd (navn·type·længde·brændstof)

    private void OnBoatInfoNextTapped(object? sender, EventArgs e)
    {
        // The checks run in a fixed order and stop at the first missing value, so only one message
        // is shown at a time.
        if (string.IsNullOrWhiteSpace(BoatNameEntry.Text?.Trim()))
        {
            Fejl(BoatInfoErrorLabel, "Onboarding_BoatNameRequired");
            return;
        }
        if (_boatType is null)
        {
            Fejl(BoatInfoErrorLabel, "Onboarding_BoatTypeRequired");
            return;
        }
        if (_lengthFeet is null)
        {
            Fejl(BoatInfoErrorLabel, "Onboarding_LengthChooseRequired");
            return;
        }
        if (_fuelType is null)
        {
            Fejl(BoatInfoErrorLabel, "Onboarding_FuelRequired");
            return;
        }
        // The error label is hidden only once every field has passed.
        BoatInfoErrorLabel.IsVisible = false;
        HideKeyboard();
        _step = Step.BoatSize;
        ApplyStep();
    }

    /// <summary>
    /// Looks up the localised text for the key and makes the label visible; hiding it again is left
    /// to the caller.
    /// </summary>
    private static void Fejl(Label label, string key)
    {
        label.Text = Strings.Get(key);
        label.IsVisible = true;
    }

    // --------------------------------------------------------- Båd·størrelse

    private void OnBoatSizeNextTapped(object? sender, EventArgs e)
    {
        // Højde, bredde og dybgang er alle obligatoriske.
        var height = ParseMetres(HeightEntry.Text, 60);
        // Height is limited to at most 60 and beam to at most 15; blank, unparsable, zero,
        // negative or too large values all come back null and show the required message.
        if (height is null) { Fejl(SizeErrorLabel, "Onboarding2_HeightRequired"); return; }
        var beam = ParseMetres(BeamEntry.Text, 15);
        if (beam is null) { Fejl(SizeErrorLabel, "Onboarding2_BeamRequired"); return; }
        var draft = ParseDraft(DraftEntry.Text);
        // ParseDraft already returns null outside the range 0 to 30, so any null here means the
        // draft was missing or out of range.
        if (draft is null or <= 0 or > 30) { Fejl(SizeErrorLabel, "Onboarding_DraftRequired"); return; }
        SizeErrorLabel.IsVisible = false;
        HideKeyboard();
        _step = Step.Alarm;
        ApplyStep();
    }

    private void OnBoatSizeBackTapped(object? sender, TappedEventArgs e)
    {
        _step = Step.BoatInfo;
        ApplyStep();
    }

    /// <summary>
    /// Accepts either a comma or a point as decimal separator by normalising to a point and parsing
    /// with the invariant culture, e.g. "2,456" becomes 2.456 and is rounded to 2.46; a value like
    /// "1,234.5" turns into "1.234.5" and fails to parse.
    /// </summary>
    private static double? ParseMetres(string? text, double max)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;
        return double.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Float,
                   CultureInfo.InvariantCulture, out var m)
               && m > 0 && m <= max
            ? Math.Round(m, 2)
            : null;
    }

    // ----------------------------- Sikkerhed ("Alarm": e-mail + SMS)

    private void OnAlarmBackTapped(object? sender, TappedEventArgs e)
    {
        // Clears the busy state in case the user leaves while the equipment request is still
        // pending.
        SetAlarmNextBusy(false);
        _step = Step.BoatSize;
        ApplyStep();
    }

    private void OnAlarmNextTapped(object? sender, EventArgs e)
    {
        // Only the first '@' is examined: it must not be the first or last character and the text
        // may contain no spaces, so "a@b" passes while "@b" and "a b@c" do not.
        var email = EmailEntry.Text?.Trim() ?? "";
        var at = email.IndexOf('@');
        if (at <= 0 || at == email.Length - 1 || email.Contains(' '))
        {
            Fejl(AlarmErrorLabel, "Onboarding_EmailRequired");
            return;
        }
        var phone = SmsEntry.Text?.Trim() ?? "";
        // Only digits are counted, so formatting is ignored, e.g. "+45 12 34 56 78" has 10 digits
        // and passes while "1234-567" has 7 and fails.
        if (phone.Count(char.IsDigit) < 8)
        {
            Fejl(AlarmErrorLabel, "Onboarding_PhoneRequired");
            return;
        }
        AlarmErrorLabel.IsVisible = false;
        HideKeyboard();
        // The submitted values are re-read from the entries and selections at this moment, and the
        // non-null assertions depend on the earlier steps' checks having passed before Alarm was
        // reached.
        BoatInfoSubmitted?.Invoke(this, (BoatNameEntry.Text.Trim(),
            email,
            phone,
            ParseDraft(DraftEntry.Text),
            _boatType,
            _lengthFeet!.Value,
            _fuelType!,
            ParseMetres(HeightEntry.Text, 60)!.Value, ParseMetres(BeamEntry.Text, 15)!.Value));
        // _step is set before the request goes out so ShowEquipment accepts the reply; ApplyStep
        // is not called here, so the alarm step stays on screen with its spinner until
        // ShowEquipment or EnterAccess switches the view.
        _step = Step.Equipment;
        // Leftovers from an earlier visit are removed so stale rows cannot be submitted with the
        // new equipment.
        MmsiCard.IsVisible = false;
        EquipmentContainer.Children.Clear();
        _equipmentRows.Clear();
        SetAlarmNextBusy(true);
        EquipmentRequested?.Invoke(this, EventArgs.Empty); // page'n henter og viser via ShowEquipment
    }

    private void SetAlarmNextBusy(bool busy)
    {
        // Ingen dobbeltklik mens der ventes.
        if (busy)
        {
            // The button's caption is stored only the first time, so a second busy call cannot
            // overwrite it with the empty text set just below.
            _alarmNextText ??= AlarmNextButton.Text;
            AlarmNextButton.Text = "";
        }
        else if (_alarmNextText is { } text)
            AlarmNextButton.Text = text;
        AlarmNextButton.IsEnabled = !busy;
        // The spinner replaces the caption, and the disabled button blocks a second submit while
        // the page is fetching.
        AlarmNextBusy.IsVisible = AlarmNextBusy.IsRunning = busy;
    }

    private void OnSailTapped(object? sender, TappedEventArgs e)
    {
        _boatType = "sail";
        ApplyBoatType();
    }

    private void OnMotorTapped(object? sender, TappedEventArgs e)
    {
        _boatType = "motor";
        ApplyBoatType();
    }

    /// <summary>
    /// Both tiles are restyled on every selection so exactly the chosen type appears selected.
    /// </summary>
    private void ApplyBoatType()
    {
        StyleIconTile(SailTile, SailIcon, SailLabel, _boatType == "sail");
        StyleIconTile(MotorTile, MotorIcon, MotorLabel, _boatType == "motor");
    }

    private void OnDieselTapped(object? sender, TappedEventArgs e)
    {
        _fuelType = "Diesel";
        ApplyFuelType();
    }

    private void OnPetrolTapped(object? sender, TappedEventArgs e)
    {
        _fuelType = "Petrol";
        ApplyFuelType();
    }

    /// <summary>
    /// Like ApplyBoatType, both fuel chips are restyled so only the chosen one looks selected.
    /// </summary>
    private void ApplyFuelType()
    {
        StyleChip(DieselTile, DieselLabel, _fuelType == "Diesel");
        StyleChip(PetrolTile, PetrolLabel, _fuelType == "Petrol");
    }

    // -------------------------- Udstyr ("Sensorer")

    /// <summary>Udstyret ønskes hentet; page'n svarer via ShowEquipment.</summary>
    public event EventHandler? EquipmentRequested;

    /// <summary>"Næste" med de redigerede navne.</summary>
    public event EventHandler<List<(string SensorType, string InstanceKey, string? Name)>>? EquipmentNamed;

    /// <summary>
    /// Called by the hosting page with the vessel's MMSI (if any) and the discovered equipment
    /// items.
    /// </summary>
    public void ShowEquipment(uint? mmsi, List<EquipmentItem> items)
    {
        // Sent svar når man er rejst videre – vises ikke over det aktuelle trin.
        if (_step != Step.Equipment)
            return;
        // Any reply, including an empty one, ends the busy state started in OnAlarmNextTapped.
        SetAlarmNextBusy(false);

        EquipmentLoading.IsVisible = EquipmentLoading.IsRunning = false;

        // With neither an MMSI nor any items there is nothing to show, so the step is skipped;
        // _equipmentShown stays false so Back from the access step returns to Alarm instead.
        if (mmsi is null && items.Count == 0)
        {
            _equipmentShown = false;
            EnterAccess();
            return;
        }
        _equipmentShown = true;

        ApplyStep();
        MmsiCard.IsVisible = mmsi is not null;
        if (mmsi is { } nr)
        {
            // A 9-digit MMSI is shown in groups of three, e.g. 219012345 becomes "219 012 345";
            // any other length is shown unchanged.
            var digits = nr.ToString(CultureInfo.InvariantCulture);
            MmsiLabel.Text = digits.Length == 9
                ? $"{digits[..3]} {digits[3..6]} {digits[6..]}"
                : digits;
        }

        EquipmentContainer.Children.Clear();
        _equipmentRows.Clear();
        // Groups come out in the order each group first appears in items, and any group other than
        // engine or tank is shown with the battery icon and title.
        foreach (var gruppe in items.GroupBy(i => i.Group))
        {
            var (icon, titel) = gruppe.Key switch
            {
                "engine" => (OnboardingIcons.Engine, "Onboarding_GroupEngines"),
                "tank" => (OnboardingIcons.Tank, "Onboarding_GroupTanks"),
                _ => (OnboardingIcons.Battery, "Onboarding_GroupBatteries"),
            };
            var task = new VerticalStackLayout { Spacing = 10 };
            task.Children.Add(new HorizontalStackLayout
            {
                Spacing = 10,
                Children =
                {
                    new Microsoft.Maui.Controls.Shapes.Path
                    {
                        Data = icon,
                        Fill = new SolidColorBrush(Color.FromArgb("#C8A96E")),
                        Aspect = Stretch.Uniform,
                        WidthRequest = 22,
                        HeightRequest = 22,
                        VerticalOptions = LayoutOptions.Center,
                    },
                    new Label
                    {
                        Text = $"{Strings.Get(titel)} · {gruppe.Count()}",
                        FontFamily = Thin,
                        FontSize = 18,
                        TextColor = Color.FromArgb("#E8EDF5"),
                        VerticalOptions = LayoutOptions.Center,
                    },
                },
            });
            foreach (var item in gruppe)
            {
                var entry = new Entry
                {
                    Text = item.Name ?? "",
                    Placeholder = Strings.Get("SensorName_Placeholder"),
                    TextColor = Color.FromArgb("#E8EDF5"),
                    PlaceholderColor = Color.FromArgb("#6E7A96"),
                    FontSize = 17,
                    FontFamily = Thin,
                    BackgroundColor = Colors.Transparent,
                };
                // The underline can only be removed once the entry has a platform handler, so it
                // is done when the handler changes.
                entry.HandlerChanged += (_, _) => LicenseGateOverlay.RemoveUnderline(entry);
                // Each row splits 42/58 between the item's label and its editable name.
                var row = new Grid
                {
                    ColumnDefinitions =
                    {
                        new(new GridLength(0.42, GridUnitType.Star)),
                        new(new GridLength(0.58, GridUnitType.Star)),
                    },
                    ColumnSpacing = 12,
                };
                var names = new VerticalStackLayout
                {
                    Spacing = 0,
                    VerticalOptions = LayoutOptions.Center,
                    Children =
                    {
                        new Label { Text = item.Label, FontFamily = Thin, FontSize = 15, TextColor = Color.FromArgb("#AEB4C4") },
                    },
                };
                // The smaller detail line is added only when the item has one.
                if (!string.IsNullOrWhiteSpace(item.Detail))
                    names.Children.Add(new Label
                    {
                        Text = item.Detail,
                        FontFamily = Thin,
                        FontSize = 12,
                        TextColor = Color.FromArgb("#7E8AA6"),
                    });
                row.Add(names, 0, 0);
                row.Add(new Border
                {
                    BackgroundColor = Color.FromArgb("#0B1020"),
                    Stroke = Color.FromArgb("#34406A"),
                    StrokeThickness = 1,
                    StrokeShape = new RoundRectangle { CornerRadius = 10 },
                    Padding = new Thickness(12, 2),
                    Content = entry,
                }, 1, 0);
                task.Children.Add(row);
                // Each item is kept paired with its entry so OnEquipmentNextTapped can read the
                // edited names back in the same order.
                _equipmentRows.Add((item, entry));
            }
            EquipmentContainer.Children.Add(new Border
            {
                BackgroundColor = Color.FromArgb("#16203D"),
                Stroke = Color.FromArgb("#2A3558"),
                StrokeThickness = 1,
                StrokeShape = new RoundRectangle { CornerRadius = 14 },
                Padding = new Thickness(16, 14),
                Content = task,
            });
        }
    }

    private void OnEquipmentNextTapped(object? sender, EventArgs e)
    {
        // Blank names become null and others are trimmed, so clearing a name sends null instead of
        // an empty string.
        var named = _equipmentRows
            .Select(r => (r.Item.SensorType, r.Item.InstanceKey,
                Name: string.IsNullOrWhiteSpace(r.Entry.Text) ? null : r.Entry.Text.Trim()))
            .ToList();
        // The event is raised only when there were rows, but the wizard moves on to access either
        // way.
        if (named.Count > 0)
            EquipmentNamed?.Invoke(this, named);
        EnterAccess();
    }

    private void OnEquipmentBackTapped(object? sender, TappedEventArgs e)
    {
        _step = Step.Alarm;
        ApplyStep();
    }

    /// <summary>
    /// Same parsing as ParseMetres with a fixed limit of 30, e.g. "1,8" gives 1.8 and "0" or "31"
    /// give null.
    /// </summary>
    private static double? ParseDraft(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;
        return double.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Float,
                   CultureInfo.InvariantCulture, out var m)
               && m > 0 && m <= 30
            ? Math.Round(m, 2)
            : null;
    }

    // ----------- Adgang (lokale taster lukket/åben + adgangskode)

    /// <summary>Taster lukket/åben og koden (kun når lukket).</summary>
    public event EventHandler<(bool Closed, string? Code)>? AccessSubmitted;

    /// <summary>
    /// Every entry into the step clears both code fields and any error or busy state, so codes
    /// typed on an earlier visit are not kept.
    /// </summary>
    private void EnterAccess()
    {
        _step = Step.Access;
        AccessErrorLabel.IsVisible = false;
        AccessCodeEntry.Text = AccessCodeRepeatEntry.Text = "";
        SetAccessBusy(false);
        ApplyAccess();
        ApplyStep();
    }

    private void OnAccessClosedTapped(object? sender, TappedEventArgs e)
    {
        _accessClosed = true;
        ApplyAccess();
    }

    private void OnAccessOpenTapped(object? sender, TappedEventArgs e)
    {
        _accessClosed = false;
        ApplyAccess();
    }

    private void ApplyAccess()
    {
        StyleTile(AccessClosedTile, AccessClosedLabel, _accessClosed);
        StyleTile(AccessOpenTile, AccessOpenLabel, !_accessClosed);
        // The code fields apply only to closed keys; open keys need no code.
        AccessCodeSection.IsVisible = _accessClosed; // åbne taster: ingen kode
        AccessErrorLabel.IsVisible = false;
    }

    private void OnAccessNextTapped(object? sender, EventArgs e)
    {
        // While a submitted code awaits the page's answer, repeated taps are ignored.
        if (_accessBusy)
            return;
        // Open keys need no code, so the step completes at once without waiting for the page.
        if (!_accessClosed)
        {
            AccessSubmitted?.Invoke(this, (false, null));
            AccessDone();
            return;
        }
        var accessCode = AccessCodeEntry.Text?.Trim() ?? "";
        // The code is trimmed before checking, so "  123 " has only 3 characters and is rejected.
        if (accessCode.Length < 4)
        {
            ShowAccessError(Strings.Get("Access_TooShort"));
            return;
        }
        if (accessCode != (AccessCodeRepeatEntry.Text?.Trim() ?? ""))
        {
            ShowAccessError(Strings.Get("Onboarding_AccessMismatch"));
            return;
        }
        // The step stays busy until the page calls AccessDone or ShowAccessError; when IsPreview
        // is set nothing answers, so the overlay completes the step itself.
        SetAccessBusy(true);
        AccessSubmitted?.Invoke(this, (true, accessCode));
        if (IsPreview)
            AccessDone();
    }

    private void SetAccessBusy(bool busy)
    {
        _accessBusy = busy;
        AccessBusy.IsVisible = AccessBusy.IsRunning = busy;
    }

    /// <summary>
    /// Called by the page once the access setting is stored; with InternetReady it goes straight to
    /// Done, otherwise to the connectivity choice.
    /// </summary>
    public void AccessDone()
    {
        if (_step != Step.Access)
            return; // sent svar når brugeren er rejst videre – ikke over andre trin
        SetAccessBusy(false);
        if (InternetReady)
        {
            EnterDone();
            return;
        }
        _step = Step.Connectivity;
        ApplyStep();
    }

    /// <summary>
    /// Clears the busy state so the user can correct the code and submit again.
    /// </summary>
    public void ShowAccessError(string message)
    {
        SetAccessBusy(false);
        AccessErrorLabel.Text = message;
        AccessErrorLabel.IsVisible = true;
    }

    private void OnAccessBackTapped(object? sender, TappedEventArgs e)
    {
        if (_accessBusy)
            return;
        // Goes back to the equipment step only if it was actually shown; otherwise it returns to
        // Alarm.
        _step = _equipmentShown ? Step.Equipment : Step.Alarm;
        ApplyStep();
    }

    private void OnChooseWifiTapped(object? sender, TappedEventArgs e)
    {
        _step = Step.WifiPicker;
        ApplyStep();
        // The loading indicator is started before WifiScanRequested is raised for the hosting
        // page.
        NetworksLoadingIndicator.IsRunning = true;
        WifiScanRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Choosing 4G swaps in its own done message before entering the final step.
    /// </summary>
    private void OnChoose4GTapped(object? sender, TappedEventArgs e)
    {
        DoneMessageLabel.Text = Strings.Get("Onboarding_Done4G");
        EnterDone();
    }
}
