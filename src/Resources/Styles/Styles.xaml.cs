/*
 * Backs a XAML resource dictionary whose markup is compiled at build time.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;

namespace SeltabexDisplay.Resources.Styles;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class Styles : ResourceDictionary
{
    public Styles()
    {
        // Loads the XAML-defined resources into this dictionary.
        this.InitializeComponent();
    }
}
