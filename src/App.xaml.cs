namespace Seltabex.Display;

/// <summary>
/// MAUI-appen: fælles farver og stilarter (App.xaml) og ét vindue med
/// <see cref="AppShell"/>, der viser MainPage.
/// </summary>
public partial class App : Application
{
    public App()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Every window gets its own new AppShell; no shell instance is shared between windows.
    /// </summary>
    protected override Window CreateWindow(IActivationState? activationState) => new(new AppShell());
}
