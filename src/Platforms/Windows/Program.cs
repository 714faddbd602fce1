// The start that WinUI's build generates for a WinUI app (DISABLE_XAML_GENERATED_MAIN not set).
namespace Seltabex.Display.WinUI;

public static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        Microsoft.UI.Xaml.Application.Start(_ => new App());
    }
}
