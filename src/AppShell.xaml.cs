using Seltabex.Display.Views;

namespace Seltabex.Display;

/// <summary>
/// Root shell. Kept minimal on purpose — the app's real UI lives inside
/// <see cref="Views.MainPage"/>. The shell hides its nav and tab bars and
/// hosts a single MainPage route.
/// </summary>
public partial class AppShell : Shell
{
    public AppShell()
    {
        // Loads the shell's XAML markup, which defines its route and bars.
        InitializeComponent();
    }
}
