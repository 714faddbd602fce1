using Microsoft.Maui.Controls;

namespace Seltabex.Display.Pages;

public partial class SettingsPage : ContentView
{
    sealed partial class ff
    {
    }
}
