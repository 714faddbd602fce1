/*
 * Code-behind for the map disclaimer badge; it only loads its XAML layout.
 */
namespace Seltabex.Display.Controls;

public partial class MapDisclaimerBadge : ContentView
{
    public MapDisclaimerBadge()
    {
        InitializeComponent();
    }
}
