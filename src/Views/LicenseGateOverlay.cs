using Seltabex.Display.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Seltabex.Display.Core;
#if WINDOWS
using WinMicrosoft = Microsoft.UI;
using WinElementTheme = Microsoft.UI.Xaml.ElementTheme;
using WinHorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment;
using WinColor = Windows.UI.Color;
#endif

namespace Seltabex.Display.Views;

public partial class LicenseGateOverlay : ContentView
{
    private bool _expired;
    private string? _deviceText;

    public event EventHandler<(string Email, string Password)>? ActivateRequested;
    public event EventHandler? RenewRequested;
    public event EventHandler? TermsRequested;
    public LicenseGateOverlay()
    {
        InitializeComponent();
        // Indtastningsfelternes egen WinUI-baggrund og -ramme fjernes, så snart de
        // har fået en platform-handler; den omgivende Border tegner rammen.
        EmailEntry.HandlerChanged    += (_, _) => RemoveUnderline(EmailEntry);
        PasswordEntry.HandlerChanged += (_, _) => RemoveUnderline(PasswordEntry);
        UpdateCodeLogin();
        Connectivity.Current.ConnectivityChanged += (_, _) => MainThread.BeginInvokeOnMainThread(UpdateCodeLogin);
    }

    // Kode-login kræver internet: linket vises kun når der er forbindelse.
    private void UpdateCodeLogin()
    {
        try { CodeLoginLink.IsVisible = Connectivity.Current.NetworkAccess == NetworkAccess.Internet; }
        catch { CodeLoginLink.IsVisible = true; }  // hvis den ikke kan spørges, vises den hellere
    }

    // Fjerner WinUI-tekstfeltets egen baggrund, ramme og underlinje i alle
    // tilstande (normal, hover og fokus), så kun den omgivende Border ses.
    internal static void RemoveUnderline(Entry entry)
    {
#if WINDOWS
        if (entry.Handler?.PlatformView is not Microsoft.UI.Xaml.Controls.TextBox box) return;

        // Baggrunds- og rammefarverne overskrives med transparent.
        WinColor transparent = WinMicrosoft.Colors.Transparent;
        foreach (string noegle in new[] {
            "TextControlBackground", "TextControlBackgroundPointerOver", "TextControlBackgroundFocused",
            "TextControlBorderBrush", "TextControlBorderBrushPointerOver", "TextControlBorderBrushFocused" })
            SetBrush(box, noegle, transparent);

        // Tekstfarven ved fokus og hover følger feltets egen tekstfarve.
        if (entry.TextColor is { } t8)
        {
            WinColor aktuel = WinColor.FromArgb((byte)(t8.Alpha * 255), (byte)(t8.Red * 255), (byte)(t8.Green * 255), (byte)(t8.Blue * 255));
            SetBrush(box, "TextControlForegroundFocused", aktuel);
            SetBrush(box, "TextControlForegroundPointerOver", aktuel);
        }
#endif
    }

    // Samme behandling for en Picker: ComboBox'ens baggrund og ramme gøres
    // gennemsigtige i alle tilstande, den får mørkt tema og strækkes i bredden.
    internal static void RemoveUnderline(Picker picker)
    {
#if WINDOWS
        if (picker.Handler?.PlatformView is not Microsoft.UI.Xaml.Controls.ComboBox box) return;
        var gennemsigtig = new Microsoft.UI.Xaml.Media.SolidColorBrush(WinMicrosoft.Colors.Transparent);
        foreach (string noegle in new[] {
            "ComboBoxBackground", "ComboBoxBackgroundPointerOver", "ComboBoxBackgroundPressed", "ComboBoxBackgroundFocused",
            "ComboBoxBorderBrush", "ComboBoxBorderBrushPointerOver", "ComboBoxBorderBrushPressed", "ComboBoxBorderBrushFocused" })
            box.Resources[noegle] = gennemsigtig;
        box.RequestedTheme = WinElementTheme.Dark;
        box.HorizontalAlignment = WinHorizontalAlignment.Stretch;
#endif
    }

#if WINDOWS
    internal static void SetBrush(Microsoft.UI.Xaml.Controls.TextBox box, string noegle, WinColor farve)
    {
        try
        {
            box.Resources[noegle] = new Microsoft.UI.Xaml.Media.SolidColorBrush(farve);
        }
        catch (Exception ex)
        {
            DebugLog.Write("Felt", noegle + " kunne ikke sættes: " + ex.Message);
        }
    }
#endif

    public void SetExpired(bool expired)
    {
        RenewPanel.IsVisible = expired;
        _expired             = expired;
        if (expired) ShowActivation();
    }

    // ─── Velkomstflade: vælg hvad brugeren vil ────────────────────────────────
    public void ShowGate()
    {
        if (IsVisible) return;
        if (_expired) ShowActivation();
        else ShowChoice();
        IsVisible = true;
        this.FadeTo(1, 300);
    }

    // Setup-musikken genoptages når skærmen vender tilbage fra en anden side —
    // kun når overlayet vises, licensen ikke er udløbet og musikken ikke er slået fra.
    public void ResumeMusic()
    {
        if (IsVisible && !_expired && !SeltabexBleSetupPage.MusicOff)
            Sound?.StartSetupMusicAsync();
    }

    private static Seltabex.Display.Services.AlarmSoundService? Sound =>
        IPlatformApplication.Current?.Services
            .GetService<Seltabex.Display.Services.AlarmSoundService>();

    // Navnet på den fundne enhed vises i velkomstlinjen.
    public void SetDeviceName(string? name)
    {
        DeviceName = string.IsNullOrWhiteSpace(name)
            ? null
            : name.Trim();
        NewFoundLabel.Text = DeviceName is null
            ? Strings.Get("LicenseGate_NewFoundDeviceNoName")
            : Strings.Format("LicenseGate_NewFoundDevice", DeviceName);
    }

    // Valgfladen viser "ny enhed fundet"-linjen, aktiveringsfladen "tilsluttet til".
    private void ShowHeaderLine()
    {
        bool valg = ChoicePanel.IsVisible;
        NewFoundLabel.IsVisible = valg;
        DeviceLabel.IsVisible   = !valg && _deviceText is not null;
    }

    public event EventHandler? OtherSeltabexRequested;
    public void ShowChoice()
    {
        ChoicePanel.IsVisible    = true;
        ActivatePanel.IsVisible  = false;
        ShowHeaderLine();
        SetMessage(null, false);
        if (!SeltabexBleSetupPage.MusicOff) Sound?.StartSetupMusicAsync();
    }

    private void ShowActivation()
    {
        ChoicePanel.IsVisible      = false;
        ActivatePanel.IsVisible    = true;
        ShowHeaderLine();
        BackToChoiceLink.IsVisible = !_expired;
    }

    // Navnet på den fundne enhed (null hvis ukendt).
    public string? DeviceName { get; private set; }

    // "Sæt op" er valgt; enhedens navn følger med.
    public event EventHandler<string?>? SetupRequested;

    private void OnChooseSetupTapped(object? sender, TappedEventArgs e)
    {
        if (SetupRequested is not null) SetupRequested(this, DeviceName);
        else ShowActivation();   // (bagud-kompatibelt: ældre vært uden SetupRequested)
    }
    private void OnChooseOtherTapped(object? sender, TappedEventArgs e) =>
        OtherSeltabexRequested?.Invoke(this, EventArgs.Empty);

    // "–" i aktiveringsbilledet: tilbage til valget.
    private void OnBackToChoiceTapped(object? sender, TappedEventArgs e) => ShowChoice();

    public void HideGate()
    {
        if (!IsVisible) return;
        Sound?.StopSetupMusic();

        this.FadeTo(0, 200).ContinueWith(_ =>
            MainThread.BeginInvokeOnMainThread(() => IsVisible = false));
    }

    // ─── Activation flow ──────────────────────────────────────────────────────

    public void SetBusy(bool busy)
    {
        BusyIndicator.IsRunning   = busy;
        BusyIndicator.IsVisible   = busy;
        ActivateButton.IsEnabled  = !busy;
        RenewButton.IsEnabled     = !busy;
        EmailEntry.IsEnabled      = !busy;
        PasswordEntry.IsEnabled   = !busy;
        TermsCheckBox.IsEnabled       = !busy;
        OrientationCheckBox.IsEnabled = !busy;
    }

    private void OnRenewTapped(object? sender, EventArgs e)
        => RenewRequested?.Invoke(this, EventArgs.Empty);

    // Linket i betingelsesteksten åbner betingelserne; resten af teksten
    // skifter afkrydsningen.
    private void OnTermsLinkTapped(object? sender, TappedEventArgs e)
        => TermsRequested?.Invoke(this, EventArgs.Empty);

    private void OnTermsTextTapped(object? sender, TappedEventArgs e)
    {
        if (TermsCheckBox.IsEnabled) TermsCheckBox.IsChecked = !TermsCheckBox.IsChecked;
    }

    // Tryk på orienteringsteksten skifter dens afkrydsning.
    private void OnOrientationTextTapped(object? sender, TappedEventArgs e)
    {
        if (OrientationCheckBox.IsEnabled) OrientationCheckBox.IsChecked = !OrientationCheckBox.IsChecked;
    }

    public void SetDevice(string? description)
    {
        _deviceText      = description;
        DeviceLabel.Text = description is null ? "" : Strings.Format("LicenseGate_ConnectedTo", description);
        ShowHeaderLine();
    }

    public void SetMessage(string? message, bool isError = false)
    {
        StatusLabel.Text      = message ?? "";
        StatusLabel.IsVisible = !string.IsNullOrWhiteSpace(message);
        StatusLabel.TextColor = isError
            ? Color.FromArgb("#D4374A")
            : Color.FromArgb("#4CAF7D");
    }

    private void OnActivateTapped(object? sender, EventArgs e)
    {
        string email    = EmailEntry.Text?.Trim() ?? "";
        string password = PasswordEntry.Text ?? "";

        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
        {
            SetMessage(Strings.Get("LicenseGate_MissingCredentials"), true);
            return;
        }

        if (!BetingelserAccepteret()) return;

        ActivateRequested?.Invoke(this, (email, password));
    }

    public event EventHandler? CodeLoginRequested;

    /// <summary>Den indtastede e-mail — bruges når man skifter til kode-login.</summary>
    public string TypedEmail => EmailEntry.Text?.Trim() ?? "";
    private void OnCodeLoginTapped(object? sender, TappedEventArgs e)
    {
        if (!BetingelserAccepteret()) return;
        SetMessage(null, false);
        CodeLoginRequested?.Invoke(this, EventArgs.Empty);
    }

    // Login med adgangskode og med kode kræver begge tjekbokse.
    private bool BetingelserAccepteret()
    {
        if (!TermsCheckBox.IsChecked)
        {
            SetMessage(Strings.Get("LicenseGate_MustAcceptTerms"), true);
            return false;
        }
        if (!OrientationCheckBox.IsChecked)
        {
            SetMessage(Strings.Get("LicenseGate_MustAcceptOrientation"), true);
            return false;
        }
        return true;
    }

    public event EventHandler? SignupRequested;

    private void OnPurchaseLinkTapped(object? sender, TappedEventArgs e)
    {
        SetMessage(null, false);
        SignupRequested?.Invoke(this, EventArgs.Empty);
    }
}
