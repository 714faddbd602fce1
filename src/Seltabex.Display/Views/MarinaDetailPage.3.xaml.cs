using Seltabex.Display.Models;
using Seltabex.Display.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Seltabex.Display.Views;

public partial class MarinaDetailPage : ContentPage
{
	async void OnWebcamWallTapped(object? sender, TappedEventArgs e)
	{
		var m = _marina;
		if (m == null) return;
		if (!await Uplink.IsUnmeteredAsync())
		{
			await ApplyWebcamUplinkStateAsync();
			return;
		}

		var walls = _services.GetRequiredService<MarinaWebcamsPage>();
		walls.SetMarina(m);
		await Nav.PushModalAsync(walls, false);
	}

	async Task OpenInAppAsync(string url, string title)
	{
		var browser = _services.GetRequiredService<InAppBrowserPage>();
		browser.Open(url, title, null);
		var nav = new NavigationPage(browser);
		NavigationPage.SetHasNavigationBar(browser, false);
		await Nav.PushModalAsync(nav);
	}

	static string CountryName(string code) => code switch
	{
		"DK" => "Danmark",
		"SE" => "Sverige",
		"NO" => "Norge",
		"DE" => "Tyskland",
		_ => code,
	};

	async void OnCloseClicked(object? sender, TappedEventArgs e)
		=> await Navigation.PopModalAsync(false);

	protected override bool OnBackButtonPressed()
	{
		// Fuldskærm først — ellers lukkes hele sheetet.
		if (LukFuldskaermHvisAaben())
		{
			return true;
		}
		_ = Navigation.PopModalAsync(false);
		return true;
	}
}
