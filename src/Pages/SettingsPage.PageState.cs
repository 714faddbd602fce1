namespace Seltabex.Display.Pages;

/// <summary>
/// The settings page.
/// </summary>
public partial class SettingsPage : ContentView
{
	private sealed partial class PageState
	{
		/// <summary>
		/// The body is empty, so construction runs only field initializers, if any.
		/// </summary>
		public PageState()
		{
		}
	}
}
