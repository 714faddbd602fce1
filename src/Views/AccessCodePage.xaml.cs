using System;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace Seltabex.Display.Views;

// The boat access-code dialog. It asks for the boat's access code, can show the boat's
// name above the form, and can offer a remote connection instead.
//
// Verification happens in the caller's `verify` delegate; a non-null result is the
// message to show and keeps the dialog open for another try. Returns a small outcome so
// the caller knows whether to go on, give up, or switch to its remote setup.
public partial class AccessCodePage : ContentPage
{
	private readonly Func<string, Task<string?>> _verify;
	private readonly bool _canCancel;
	private readonly TaskCompletionSource<AccessCodeOutcome> _outcome = new();
	private bool _closing;

	public AccessCodePage(string title, string message, string confirmText, string? boatName, bool remoteAction,
		Func<string, Task<string?>> tryAsync, bool canCancel = true)
	{
		InitializeComponent();
		_verify = tryAsync;
		_canCancel = canCancel;
		CloseButton.IsVisible = canCancel;

		TitleLabel.Text = title;
		MessageLabel.Text = message;
		ConfirmLabel.Text = confirmText;

		// The form host is kept at least as tall as the scroll viewport so the form
		// centres in it. The entry's underline is removed once its handler exists.
		FormScroll.SizeChanged += (_, _) => FormHost.MinimumHeightRequest = FormScroll.Height;
		BoatSection.IsVisible = !string.IsNullOrWhiteSpace(boatName);
		BoatNameLabel.Text = boatName;
		RemoteButton.IsVisible = remoteAction;

		CodeEntry.HandlerChanged += (_, _) => LicenseGateOverlay.RemoveUnderline(CodeEntry);
		Loaded += (_, _) => CodeEntry.Focus();
	}

	// Shows the dialog in its own NavigationPage modal, without a navigation bar,
	// and returns how it was answered.
	public static async Task<AccessCodeOutcome> ShowAsync(Page host, AccessCodePage page)
	{
		NavigationPage.SetHasNavigationBar(page, false);
		await host.Navigation.PushModalAsync(new NavigationPage(page), false);
		return await page._outcome.Task;
	}

	protected override bool OnBackButtonPressed()
	{
		if (_canCancel) _ = CloseAsync(AccessCodeOutcome.Cancelled);
		// Back is always consumed, so it does nothing when cancelling is not allowed.
		return true;
	}

	private async void OnConfirmTapped(object? sender, System.EventArgs e)
	{
		// Whitespace-only input counts as empty and never reaches the verify delegate.
		var code = CodeEntry.Text?.Trim() ?? "";
		if (code.Length == 0)
		{
			CodeEntry.Focus();
			return;
		}

		ErrorLabel.IsVisible = false;
		Busy.IsVisible = Busy.IsRunning = true;
		// Also stops OnEntryCompleted from submitting again while a check is running.
		ConfirmButton.IsEnabled = false;
		ConfirmButton.Opacity = 0.6;

		string? problem;
		try
		{
			problem = await _verify(code);
		}
		finally
		{
			// Runs even if the delegate throws, so the button is usable again; the exception still
			// escapes this async void handler.
			Busy.IsVisible = Busy.IsRunning = false;
			ConfirmButton.IsEnabled = true;
			ConfirmButton.Opacity = 1;
		}

		if (problem is null)
		{
			await CloseAsync(AccessCodeOutcome.Ok);
			return;
		}

		ErrorLabel.Text = problem;
		ErrorLabel.IsVisible = true;
		CodeEntry.Text = "";
		CodeEntry.Focus();
	}

	// The return key closes the soft keyboard first; a second press with the keyboard
	// already down submits.
	private void OnEntryCompleted(object? sender, System.EventArgs e)
	{
		if (CodeEntry.IsSoftInputShowing())
			CodeEntry.Unfocus();
		else if (ConfirmButton.IsEnabled)
			OnConfirmTapped(sender, e);
	}

	// Closes this dialog so the caller can open its own remote setup instead.
	private async void OnRemoteTapped(object? sender, TappedEventArgs e)
		=> await CloseAsync(AccessCodeOutcome.Remote);

	private async void OnCancelTapped(object? sender, System.EventArgs e)
		=> await CloseAsync(AccessCodeOutcome.Cancelled);

	// Pops this dialog when it is the top modal, then hands the outcome to the caller.
	private async Task CloseAsync(AccessCodeOutcome outcome)
	{
		// Double taps, or the back button during a pop, can call this twice; only the first call
		// pops and sets the outcome.
		if (_closing || _outcome.Task.IsCompleted) return;
		_closing = true;

		try
		{
			var stack = Navigation.ModalStack;
			// ShowAsync wraps the page in a NavigationPage, so the top modal may be that wrapper;
			// any other page on top is left in place.
			if (stack.Count > 0 && (ReferenceEquals(stack[stack.Count - 1], this)
				|| (stack[stack.Count - 1] as NavigationPage)?.RootPage == this))
			{
				await Navigation.PopModalAsync(false);
			}
		}
		finally
		{
			// In finally so ShowAsync's await still completes if the pop throws.
			_outcome.TrySetResult(outcome);
		}
	}
}
