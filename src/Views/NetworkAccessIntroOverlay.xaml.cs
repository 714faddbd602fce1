/*
 * Shows a local-network explanation overlay: ShowIntro fills the prompt with a device name and
 * fades the view in, and the Continue handler fades it out, hides it and raises Acknowledged.
 * ShouldShow is separate, and ShowIntro does not check the platform or settings itself.
 */
using Microsoft.Maui.Devices;
using Seltabex.Display.Core;
using Seltabex.Display.Services;
using System.CodeDom.Compiler;

namespace Seltabex.Display.Views;

public partial class NetworkAccessIntroOverlay : ContentView
{
    public event EventHandler? Acknowledged;

    public NetworkAccessIntroOverlay()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Vis kun på iOS/Mac, hvor vi skal forklare hvorfor local-network tilladelse dukker op.
    /// </summary>
    public static bool ShouldShow(ISettingsService settings)
    {
        // True only on iOS or Mac Catalyst while settings report the intro as not yet shown.
        return (DeviceInfo.Current.Platform == DevicePlatform.iOS
                || DeviceInfo.Current.Platform == DevicePlatform.MacCatalyst)
               && !settings.GetLocalNetworkIntroShown();
    }

    public void ShowIntro()
    {
        // A second call while visible returns early, so the text and fade are not restarted.
        if (IsVisible)
            return;

        PromptLabel.Text = Strings.Format("NetworkAccessIntroOverlay_OmLidtSpoergerDinEnhed", Apparatnavn());
        IsVisible = true;
        InputTransparent = false;
        _ = this.FadeTo(1, 300);
    }

    private static string Apparatnavn()
    {
        // Tablet gives "iPad", Desktop gives "Mac", and every other idiom, including Phone and
        // Unknown, gives "iPhone".
        return DeviceInfo.Current.Idiom switch
        {
            _ when DeviceInfo.Current.Idiom == DeviceIdiom.Tablet => "iPad",
            _ when DeviceInfo.Current.Idiom == DeviceIdiom.Desktop => "Mac",
            _ => "iPhone"
        };
    }

    private async void OnContinueTapped(object? sender, EventArgs e)
    {
        // Disabel knap + input-transparent under transition, så gentagen tap ikke udløser dobbelt-fade.
        ContinueButton.IsEnabled = false;
        InputTransparent = true;

        try
        {
            await this.FadeTo(0, 200);
        }
        finally
        {
            // Inside finally, so the overlay still hides and Acknowledged still fires if the fade
            // throws.
            IsVisible = false;
            Acknowledged?.Invoke(this, EventArgs.Empty);
        }
    }
}
