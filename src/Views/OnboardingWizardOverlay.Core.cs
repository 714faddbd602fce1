using Seltabex.Display.Services;

namespace Seltabex.Display.Views;

/// <summary>
/// Guidens kerne: felterne, begivenhederne til MainPage og at vise og skjule guiden.
/// Trinene selv ligger i de andre dele.
/// </summary>
public partial class OnboardingWizardOverlay
{
    /// <summary>Korteste bådlængde på skyderen, i fod.</summary>
    private const int MinFeet = 20;

    private Step _step;
    private View? _shownStep;
    private int _stepVersion;
    private readonly Dictionary<string, Border> _networkRows = new();
    private string? _selectedSsid;
    private bool _waitingForReconnect;
    private bool _downloadFinished;
    private bool _busyElsewhere;
    private readonly AlarmSoundService? _sound;
    private bool _wide;
    private int? _lengthFeet;
    private bool _settingLength;
    private string? _boatType;
    private string? _fuelType;
    private readonly List<(EquipmentItem Item, Entry Entry)> _equipmentRows = new();
    private bool _equipmentShown;
    private string? _alarmNextText;
    private bool _accessClosed;
    private bool _accessBusy;

    /// <summary>Kunden har valgt et net: navn, kode og et engangs-token til at følge skiftet.</summary>
    public event EventHandler<(string Ssid, string Password, string SwitchToken)>? ConnectRequested;
    public event EventHandler? WifiScanRequested;
    public event EventHandler? DownloadRequested;
    public event EventHandler<(string BoatName, string AlarmEmail, string AlarmPhone, double? Draft,
        string? BoatType, double LengthFeet, string? FuelType, double Height, double Beam)>? BoatInfoSubmitted;
    /// <summary>Forhåndsvisningen er lukket.</summary>
    public event EventHandler? Closed;
    /// <summary>Opsætningen er gennemført.</summary>
    public event EventHandler? Completed;

    /// <summary>Vist fra indstillingerne: intet sendes til boksen.</summary>
    public bool IsPreview { get; private set; }

    public OnboardingWizardOverlay()
    {
        InitializeComponent();
        // The service may be absent, so every use of _sound goes through ?. and the wizard then
        // simply runs without music.
        _sound = IPlatformApplication.Current?.Services.GetService<AlarmSoundService>();
        ApplyLayout(_wide);
    }

    /// <summary>Starter guiden forfra med hilsenen; efter lidt går den selv videre til båden.</summary>
    public void Show()
    {
        IsPreview = false;
        PreviewBar.IsVisible = false;
        Begin();
    }

    /// <summary>Hele guiden som gennemgang, uden at noget gemmes.</summary>
    public void ShowPreview()
    {
        IsPreview = true;
        PreviewBar.IsVisible = true;
        Begin();
    }

    private void Begin()
    {
        _busyElsewhere = false;
        _step = Step.Hello;
        ApplyStep();
        IsVisible = true;
        Opacity = 1;
        StartMusic();
        // After three seconds the greeting moves on by itself, but only if the wizard is still
        // visible, nothing else has taken over, and the user is still on the Hello step.
        Dispatcher.DispatchDelayed(TimeSpan.FromSeconds(3), () =>
        {
            if (!IsVisible || _busyElsewhere || _step != Step.Hello) return;
            _step = Step.BoatInfo;
            ApplyStep();
        });
    }

    /// <summary>
    /// Clears the waiting flags and stops the music, so the next Show or ShowPreview starts from a
    /// clean state.
    /// </summary>
    public void Hide()
    {
        HideKeyboard();
        IsVisible = false;
        _busyElsewhere = false;
        _waitingForReconnect = false;
        _sound?.StopSetupMusic();
    }

    /// <summary>Ejerens kontakt fra SELTABEX: udfylder alarmfelterne, hvis de er tomme, og hilser med fornavnet.</summary>
    public void PrefillAlarmContact(string? email, string? phone, string? firstName)
    {
        // Only empty fields are filled, so anything the customer has already typed is kept.
        if (string.IsNullOrWhiteSpace(EmailEntry.Text) && !string.IsNullOrWhiteSpace(email)) EmailEntry.Text = email.Trim();
        if (string.IsNullOrWhiteSpace(SmsEntry.Text) && !string.IsNullOrWhiteSpace(phone)) SmsEntry.Text = phone.Trim();
        if (!string.IsNullOrWhiteSpace(firstName)) HelloLabel.Text = $"Hej {firstName.Trim()}.";
    }

    /// <summary>Sætter bådens længde i fod og viser den i fod og meter.</summary>
    private void SetLength(int feet)
    {
        // Clamped to the range from MinFeet up to the slider maximum. One foot is 0.3048 m, so 30
        // feet shows as 30 fod · 9.1 m.
        feet = Math.Clamp(feet, MinFeet, (int)LengthSlider.Maximum);
        _lengthFeet = feet;
        // The flag stops OnLengthSliderChanged from calling back into SetLength while the slider
        // is moved from here. The finally block clears the flag even if setting the value throws.
        _settingLength = true;
        try { LengthSlider.Value = feet; }
        finally { _settingLength = false; }
        LengthLabel.Text = $"{feet} fod · {feet * 0.3048:0.0} m";
    }
}
