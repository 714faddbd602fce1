using System.Globalization;
using Seltabex.Display.Models;

namespace Seltabex.Display.Views;

public partial class ScreensaverOverlay : ContentView
{
	private const double PhoneBreakpointDip = 600;
	private const double BoatNameMaxFontSize = 96;
	private const double BoatNameMinFontSize = 40;
	private const double BoatNameMaxFontSizePhone = 26;
	private const double BoatNameMinFontSizePhone = 16;
	private readonly System.Timers.Timer _clockTimer;
	private readonly System.Timers.Timer _waveTimer;
	private readonly VignetteDrawable _drawable = new();
	private readonly EqualizerDrawable _nowPlayingEq = new(bars: 5);
	private IDispatcherTimer? _eqTimer;
	private bool _eqLive;

	public event EventHandler? Dismissed;

	public ScreensaverOverlay()
	{
		InitializeComponent();

		VignetteCanvas.Drawable = _drawable;

		// Tighten spacing and shrink the clock and logo when the overlay is
		// phone-sized, so the layout doesn't clip on small portrait screens.
		SizeChanged += (_, _) =>
		{
			// Width is 0 before the first layout pass, so nothing is sized until then.
			if (Width <= 0)
				return;
			bool compact = Width < PhoneBreakpointDip;
			BoatNameLabel.CharacterSpacing = compact ? 6 : 14;
			ClockLabel.FontSize = compact ? 40 : 64;
			ClockLabel.CharacterSpacing = compact ? 2 : 4;
			bool landscape = Width > Height;
			Logo.HeightRequest = compact ? (landscape ? 110 : 160) : (landscape ? 190 : 280);
		};

		_clockTimer = new System.Timers.Timer(1000);
		// System.Timers fires on a pool thread, so UI updates are marshalled to the main thread.
		_clockTimer.Elapsed += (_, _) => MainThread.BeginInvokeOnMainThread(UpdateClock);
		_clockTimer.Start();
		UpdateClock();

		// Wave ticks every 80 ms, about 12.5 frames per second. It runs only between Show and Hide
		// or a swipe.
		_waveTimer = new System.Timers.Timer(80) { AutoReset = true };
		_waveTimer.Elapsed += (_, _) =>
		{
			MainThread.BeginInvokeOnMainThread(() =>
			{
				_drawable.AdvancePhase();
				VignetteCanvas.Invalidate();
			});
		};

		Microsoft.Maui.Controls.Application.Current!.RequestedThemeChanged += (_, _) =>
		{
			VignetteCanvas.Invalidate();
		};

		// React to the actual geometry instead of the platform capability.
		// Anyone holding a tablet with a tiny split view shouldn't see text
		// that overflows the frame.
		SizeChanged += (_, _) => FitBoatNameFontSize();
	}

	/// <summary>
	/// The boat's name as registered in the operator panel — shown center-stage
	/// while the screensaver is up. No-ops to hidden when null/blank, so an
	/// operator who never set a name isn't shown an empty display.
	/// </summary>
	public void SetBoatName(string? name)
	{
		BoatNameBlock.IsVisible = !string.IsNullOrWhiteSpace(name);
		BoatNameLabel.Text = name ?? "";
		if (BoatNameBlock.IsVisible)
			FitBoatNameFontSize();
	}

	/// <summary>
	/// The screensaver's "now playing" slot — song title + artist/genre.
	/// Hidden when there's no title, so the whole block only takes space
	/// while music's on. When a track is actually playing (animate=true) the
	/// equalizer beside the title animates; stopping playback lets it settle.
	/// </summary>
	public void SetNowPlaying(string? title, string? subtitle, bool animate)
	{
		bool show = !string.IsNullOrWhiteSpace(title);
		NowPlayingBlock.IsVisible = show;
		NowPlayingTitle.Text = title ?? "";
		NowPlayingArtist.Text = subtitle?.ToUpper(CultureInfo.CurrentCulture) ?? "";
		NowPlayingArtist.IsVisible = !string.IsNullOrWhiteSpace(subtitle);
		_eqLive = show && animate;
		UpdateEqTimer();
	}

	private void UpdateEqTimer()
	{
		// Drawable and timer are created lazily on the first call and reused afterwards.
		if (NowPlayingEq.Drawable == null)
		{
			NowPlayingEq.Drawable = _nowPlayingEq;
			// Dispatcher timer, not System.Timers — this must mutate a drawable
			// the GraphicsView is concurrently rendering, so the ticks run
			// directly on the UI thread.
			_eqTimer = Dispatcher.CreateTimer();
			_eqTimer.Interval = TimeSpan.FromMilliseconds(40);
			_eqTimer.Tick += (_, _) =>
			{
				_nowPlayingEq.BarColor = Microsoft.Maui.Controls.Application.Current?.RequestedTheme == AppTheme.Dark
					? Color.FromArgb("#C8A96E") : Color.FromArgb("#D97706");
				_nowPlayingEq.Live = _eqLive;
				// Step returning false means the bars have settled. The timer stops and is
				// restarted by the next UpdateEqTimer while visible.
				if (_nowPlayingEq.Step())
					NowPlayingEq.Invalidate();
				else
					_eqTimer?.Stop();
			};
		}

		// Animates only while both the overlay and the now-playing block are visible.
		bool visible = IsVisible && NowPlayingBlock.IsVisible;
		if (visible && _eqTimer is { IsRunning: false })
			_eqTimer.Start();
		if (!visible)
			_eqTimer?.Stop();
		// Redraws once even when stopped, so the static frame matches the current state.
		NowPlayingEq.Invalidate();
	}

	/// <summary>
	/// Update the mode line, e.g. "… · 412 M FRA ANKER" while anchored.
	/// The distance only applies in Anchored mode.
	/// </summary>
	public void SetMode(BoatMode mode, double? anchorDriftMeters = null)
	{
		ModeLabel.Text = mode == BoatMode.Anchored && anchorDriftMeters is { } d
			? $"{mode.ToDisplayName()}  ·  {d:0} M FRA ANKER"
			: mode.ToDisplayName();
	}

	/// <summary>
	/// Scale the boat-name label down until its measured width fits within
	/// ~85% of the overlay width. Idempotent — safe to call on every
	/// SetBoatName and on SizeChanged.
	/// </summary>
	private void FitBoatNameFontSize()
	{
		if (Width <= 0)
			return;
		// Steps down 2 at a time from the maximum until the unwrapped width fits 85% of the
		// overlay. For example, a 500-wide overlay uses phone sizes and targets 425.
		double target = Width * 0.85;
		bool compact = Width < PhoneBreakpointDip;
		double maxSize = compact ? BoatNameMaxFontSizePhone : BoatNameMaxFontSize;
		double minSize = compact ? BoatNameMinFontSizePhone : BoatNameMinFontSize;
		double size = maxSize;
		while (size > minSize)
		{
			BoatNameLabel.FontSize = size;
			// Infinite constraints measure the name on one line.
			var measured = BoatNameLabel.Measure(double.PositiveInfinity, double.PositiveInfinity);
			if (measured.Width <= target)
				return;
			size -= 2;
		}
		// Reaching the minimum applies it without a final check, so a very long name can still
		// exceed the target.
		BoatNameLabel.FontSize = size;
	}

	private void UpdateClock()
	{
		// The escaped colon keeps the separator fixed regardless of culture.
		ClockLabel.Text = DateTime.Now.ToString(@"HH\:mm");
		DateLabel.Text = DateTime.Now.ToString("dddd d. MMMM", CultureInfo.CurrentCulture);
		UpdateBattery();
	}

	/// <summary>
	/// Battery readout — tablets only, and only while running on battery.
	/// Some tablets run wired to mains permanently, which is why the pill
	/// only ever shows when PowerSource is Battery. PowerSource is polled on
	/// every clock tick because the power source can change at any time.
	/// </summary>
	private void UpdateBattery()
	{
		if (DeviceInfo.Current.Idiom != DeviceIdiom.Tablet)
			return;
		try
		{
			bool onBattery = Battery.Default.PowerSource == BatteryPowerSource.Battery;
			double level = Battery.Default.ChargeLevel;
			// A negative charge level is treated as unknown and hides the readout. For example,
			// 0.734 shows as 73.
			BatteryLabel.IsVisible = onBattery && level >= 0;
			if (BatteryLabel.IsVisible)
				BatteryLabel.Text = Core.Strings.Format("Screensaver_Battery", (int)Math.Round(level * 100));
		}
		catch
		{
			BatteryLabel.IsVisible = false;
		}
	}

	public void Show()
	{
		IsVisible = true;
		// Clears any offset left by a swipe dismissal.
		TranslationY = 0;
		_waveTimer.Start();
		UpdateEqTimer();
		this.FadeTo(1, 800, Easing.CubicIn);
	}

	public void Hide()
	{
		_waveTimer.Stop();
		_eqTimer?.Stop();
		// IsVisible flips only after the fade ends. The continuation is marshalled back because it
		// may run off the UI thread.
		this.FadeTo(0, 300, Easing.CubicOut)
			.ContinueWith(_ => MainThread.BeginInvokeOnMainThread(() => IsVisible = false));
	}

	private void OnTapped(object sender, TappedEventArgs e)
	{
		Hide();
		// Raised at once, while the fade-out is still running.
		Dismissed?.Invoke(this, EventArgs.Empty);
	}

	private async void OnSwipedUp(object sender, SwipedEventArgs e)
	{
		_waveTimer.Stop();
		_eqTimer?.Stop();
		// Slides up 40% of the height, or 300 when not yet laid out.
		double travel = Height > 0 ? Height * 0.4 : 300;
		await Task.WhenAll(
			this.TranslateTo(0, -travel, 220, Easing.CubicIn),
			this.FadeTo(0, 220, Easing.CubicIn)
		);
		// Hidden and reset only after both animations finish, so the next Show starts from the
		// origin.
		IsVisible = false;
		TranslationY = 0;
		Dismissed?.Invoke(this, EventArgs.Empty);
	}
}
