/*
 * Shows a modal two-step sign-in. The user enters a phone number or e-mail, the sendCode callback
 * sends a code, and the typed code is checked by the signIn callback. ShowAsync pushes the page,
 * then waits on a TaskCompletionSource that only CloseAsync completes: from a successful sign-in,
 * the cancel button or the back button. Each step rebuilds the one content stack, so only the
 * current step's controls exist.
 */
using Seltabex.Display.Core;

namespace Seltabex.Display.Views;

/// <summary>
/// Log ind med en engangskode: telefonnummer eller e-mail, en kode sendes, og koden indtastes.
/// Giver <see langword="true"/> når den der kaldte har godkendt koden, <see langword="false"/> ved annullering.
/// </summary>
public sealed class CodeLoginPage : ContentPage
{
    private readonly TaskCompletionSource<bool> _done = new();
    private readonly VerticalStackLayout _body = new() { Spacing = 14, Padding = new Thickness(24, 20), MaximumWidthRequest = 460 };
    private readonly Func<string, Task<bool>> _sendCode;
    private readonly Func<string, string, Task<string?>> _signIn;

    /// <summary>
    /// <paramref name="sendCode"/> sender koden til kontakten; <paramref name="signIn"/> prøver kontakt og kode
    /// og svarer med fejlen at vise, eller <see langword="null"/> når det lykkedes.
    /// </summary>
    public static async Task<bool> ShowAsync(INavigation nav, Func<string, Task<bool>> sendCode,
        Func<string, string, Task<string?>> signIn, string? contact = null)
    {
        var page = new CodeLoginPage(sendCode, signIn);
        NavigationPage.SetHasNavigationBar(page, false);
        await nav.PushModalAsync(new NavigationPage(page) { BarBackgroundColor = Color.FromArgb("#0B1020") }, false);
        // The first step is built after the push, and the returned task stays pending until the
        // page closes itself.
        page.ShowContact(contact, null);
        return await page._done.Task;
    }

    private CodeLoginPage(Func<string, Task<bool>> sendCode, Func<string, string, Task<string?>> signIn)
    {
        _sendCode = sendCode;
        _signIn = signIn;
        BackgroundColor = Color.FromArgb("#0B1020");
        Content = new ScrollView { Content = new Grid { Children = { _body }, HorizontalOptions = LayoutOptions.Center } };
    }

    protected override bool OnBackButtonPressed()
    {
        // Returning true stops the platform's own back navigation, so the page closes through
        // CloseAsync and the waiting caller gets false.
        _ = CloseAsync(false);
        return true;
    }

    private async Task CloseAsync(bool ok)
    {
        // TrySetResult instead of SetResult means a result that is already set is kept and no
        // exception is thrown.
        if (Navigation.ModalStack.Count > 0)
            await Navigation.PopModalAsync(false);
        _done.TrySetResult(ok);
    }

    /// <summary>Første trin: hvor koden skal sendes hen.</summary>
    private void ShowContact(string? contact, string? error)
    {
        var entry = new Entry { Text = contact ?? "", Placeholder = "Telefonnummer eller e-mail", Keyboard = Keyboard.Email };
        var status = Status(error);
        var send = Knap(Strings.Get("CodeLogin_Button"), true);
        send.Clicked += async (_, _) =>
        {
            var kontakt = entry.Text?.Trim() ?? "";
            // An empty entry shows a prompt without calling sendCode.
            if (kontakt.Length == 0) { Vis(status, "Skriv dit telefonnummer eller din e-mail."); return; }
            // The button is disabled while the code is being sent, so repeated taps don't start
            // several sends at once.
            send.IsEnabled = false;
            var sendt = await _sendCode(kontakt);
            send.IsEnabled = true;
            // On success the page moves to the code step for the same trimmed contact. On failure
            // it stays here and shows a message.
            if (sendt) ShowCode(kontakt, null);
            else Vis(status, Strings.Get("BleSetup_SignupCodeFailed"));
        };
        Show(Title(Strings.Get("CodeLogin_Button")), entry, status, send, Cancel());
    }

    /// <summary>Andet trin: koden der er sendt.</summary>
    private void ShowCode(string contact, string? error)
    {
        var entry = new Entry { Placeholder = Strings.Get("BleSetup_CodePlaceholder"), Keyboard = Keyboard.Numeric };
        var status = Status(error);
        var login = Knap(Strings.Get("Common_LogIn"), true);
        login.Clicked += async (_, _) =>
        {
            var kode = entry.Text?.Trim() ?? "";
            if (kode.Length == 0) { Vis(status, Strings.Get("BleSetup_WrongCode")); return; }
            login.IsEnabled = false;
            // signIn returns null on success and otherwise the error text to show. That text stays
            // on this step so the user can try again.
            var fejl = await _signIn(contact, kode);
            login.IsEnabled = true;
            if (fejl is null) await CloseAsync(true);
            else Vis(status, fejl);
        };
        var igen = Knap(Strings.Get("BleSetup_SignupResend"), false);
        // Resending keeps the user on the code step and only updates the status line to say sent
        // or failed.
        igen.Clicked += async (_, _) =>
            Vis(status, Strings.Get(await _sendCode(contact) ? "BleSetup_SignupCodeSent" : "BleSetup_SignupCodeFailed"));
        Show(Title(Strings.Format("BleSetup_SignupCodeSentTo", contact)), entry, status, login, igen, Cancel());
    }

    private void Show(params View[] views)
    {
        // Clearing first is what swaps one step for the next inside the same scroll view.
        _body.Clear();
        foreach (var v in views) _body.Add(v);
    }

    private static void Vis(Label status, string text)
    {
        status.Text = text;
        status.IsVisible = true;
    }

    private static Label Title(string text) => new() { Text = text, FontSize = 22, TextColor = Color.FromArgb("#E8EDF5"), LineBreakMode = LineBreakMode.WordWrap };

    /// <summary>
    /// The label is hidden when there is no error, so a step opened with null shows no empty red
    /// line.
    /// </summary>
    private static Label Status(string? error) => new()
    {
        Text = error ?? "", IsVisible = error != null, FontSize = 14, TextColor = Color.FromArgb("#E08A8A"), LineBreakMode = LineBreakMode.WordWrap
    };

    private static Button Knap(string text, bool primary) => new()
    {
        Text = text, HeightRequest = 48, CornerRadius = 24,
        BackgroundColor = primary ? Color.FromArgb("#E8EDF5") : Colors.Transparent,
        TextColor = Color.FromArgb(primary ? "#0B1020" : "#E8EDF5"),
    };

    private Button Cancel()
    {
        var b = Knap(Strings.Get("Common_Cancel"), false);
        b.Clicked += async (_, _) => await CloseAsync(false);
        return b;
    }
}
