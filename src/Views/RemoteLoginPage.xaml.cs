/*
 * Shows a login form and hands its outcome to whoever awaits Svar, which yields null on cancel or
 * back. Every exit path goes through LukAsync, which completes the task and then closes the modal
 * page.
 */
using System.Threading.Tasks;
using Seltabex.Display.Controls;
using Seltabex.Display.Core;
using Strings = Seltabex.Display.Core.Strings;

namespace Seltabex.Display.Views;

public partial class RemoteLoginPage : ContentPage
{
    /// <summary>
    /// TrySetResult keeps only the first outcome, so repeated taps after closing change nothing.
    /// </summary>
    private readonly TaskCompletionSource<RemoteLoginSvar?> _svar = new();

    public RemoteLoginPage()
    {
        InitializeComponent();

        EmailEntry.HandlerChanged += (_, _) => LicenseGateOverlay.RemoveUnderline(EmailEntry);
        PasswordEntry.HandlerChanged += (_, _) => LicenseGateOverlay.RemoveUnderline(PasswordEntry);

        Loaded += (_, _) => EmailEntry.Focus();
    }

    public Task<RemoteLoginSvar?> Svar => _svar.Task;

    protected override bool OnBackButtonPressed()
    {
        // Returning true suppresses default back handling, since LukAsync pops the page itself.
        LukAsync(null);
        return true;
    }

    private void OnEmailCompleted(object? sender, EventArgs e) => PasswordEntry.Focus();

    private async void OnLoginTapped(object? sender, EventArgs e)
    {
        string email = EmailEntry.Text?.Trim() ?? "";
        string password = PasswordEntry.Text ?? "";
        // Email is trimmed before this check, so whitespace-only input counts as missing.
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(password))
        {
            StatusLabel.Text = Strings.Get("Main_RemoteLoginMangler");
            StatusLabel.IsVisible = true;
            (string.IsNullOrWhiteSpace(email) ? EmailEntry : PasswordEntry).Focus();
            return;
        }
        await LukAsync(new RemoteLoginSvar(email, password, false));
    }

    private async void OnCancelTapped(object? sender, EventArgs e) => await LukAsync(null);

    private async void OnCodeLoginTapped(object? sender, TappedEventArgs e) =>
        await LukAsync(new RemoteLoginSvar(EmailEntry.Text?.Trim() ?? "", "", true));

    private async Task LukAsync(RemoteLoginSvar? svar)
    {
        _svar.TrySetResult(svar);
        // The count guard lets completion still happen when no modal page is on the stack.
        if (Navigation.ModalStack.Count > 0)
            await Navigation.PopModalAsync(false);
    }
}
