/*
 * Shows one marina in the detail sheet. SetMarina stores the marina as `BindingContext` and builds
 * a full web address from the website field. It then builds each card and shows a card only when
 * it has content. The banner, gallery, pharmacy rows and full marina load start afterwards without
 * being awaited. The remaining handlers open the webcam wall, the in-app browser and close the
 * modal sheet.
 */
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Seltabex.Display.Views;

public partial class MarinaDetailPage : ContentPage
{
	/// <summary>Viser en havn: stamdata med det samme, billeder, apoteker og den fulde havn hentes bagefter.</summary>
	public void SetMarina(Marina marina)
	{
		Tidtagning.Mark("SetMarina");
		_marina = marina;
		BindingContext = marina;
		_websiteUrl = string.IsNullOrWhiteSpace(marina.Website) ? null
			: marina.Website.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? marina.Website : "https://" + marina.Website;
		_photoSourceUrl = string.IsNullOrWhiteSpace(marina.PhotoSourceUrl) ? null : marina.PhotoSourceUrl;
		NulstilTilNyHavn();
		ApplyMarinaTint(marina.Name);
		ShowChartExcerpt(marina);
		ContactCard.IsVisible = !string.IsNullOrWhiteSpace(marina.Phone) || !string.IsNullOrWhiteSpace(marina.Email) || _websiteUrl is not null;
		ServicesCard.IsVisible = marina.Services is { Length: > 0 };
		BuildServiceChips(marina.Services ?? []);
		OpeningHoursCard.IsVisible = marina.OpeningHours is { Length: > 0 };
		BuildOpeningHoursLines(marina.OpeningHours);
		PricingCard.IsVisible = marina.GuestBerthPricing is { Length: > 0 };
		BuildPricingRows(marina.GuestBerthPricing);
		ShowBooking(marina);
		BuildChandleryRows(marina.Nearby);
		// Visibility is read only after the rows are built, so a card with no rows stays hidden.
		// RepairHost has no build call of its own here.
		ChandleryCard.IsVisible = ChandleryHost.Children.Count > 0;
		RepairCard.IsVisible = RepairHost.Children.Count > 0;
		BuildGroceryRows(marina.Nearby);
		GroceryCard.IsVisible = GroceryHost.Children.Count > 0;
		BuildWebcamRows(marina.Webcams);
		WebcamCard.IsVisible = WebcamHost.Children.Count > 0;
		if (marina.HasPhoto)
			_ = VisBannerAsync(marina);
		else
		{
			_bannerRun++;
			PhotoBannerHost.IsVisible = false;
		}
		// These tasks are discarded, so SetMarina returns before they finish and their exceptions
		// are not observed here.
		_ = BuildGalleryAsync(marina.Gallery);
		_ = BuildPharmacyRowsAsync(marina);
		_ = HentHelHavnAsync(marina.Id);
	}

	void OnAddPhotoClicked(object? sender, EventArgs e) => AddPhotoAsync();

	async void OnWebcamWallTapped(object? sender, TappedEventArgs e)
	{
		// The local copy keeps the same marina after the await, even if `_marina` changes
		// meanwhile.
		var m = _marina;
		if (m == null) return;
		// On a metered connection no page opens and only the uplink state is applied.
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

	/// <summary>
	/// Unknown codes come back unchanged, e.g. "FI" stays "FI".
	/// </summary>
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
		// Always returning true means the system never handles Back itself.
		_ = Navigation.PopModalAsync(false);
		return true;
	}
}
