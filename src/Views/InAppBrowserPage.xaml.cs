/*
 * A modal page that shows a web view for a flow and closes itself when the page navigates to the
 * custom scheme given to Open, or when the user backs out past the first page. All three close
 * paths check and set the shared _closing flag, so the close sequence starts only once. Closing
 * hides the web view, waits briefly, then pops the modal. The Closed event then fires from
 * OnDisappearing, reporting whether the flow completed.
 */
namespace Seltabex.Display.Views;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class InAppBrowserPage : ContentPage
{
    public const string RenewalDoneScheme = "seltabex-renewed";
    public const string ChartsDoneScheme = "seltabex-charts";
    public const string SignupDoneScheme = "seltabex-signup";

    string? _closeScheme;
    public string? CompletedUrl { get; private set; }
    public event EventHandler<bool>? Closed; // bool = flow completed
    public bool Cancelled { get; private set; }
    /// <summary>
    /// _completed is the value Closed reports, and _closing blocks a second close.
    /// </summary>
    bool _completed, _closing;

    public void CloseAsCompleted()
    {
        if (_closing) return;
        _closing = true;
        _completed = true;
        MainThread.InvokeOnMainThreadAsync(LukAsync);
    }

    async Task LukAsync()
    {
        // Failures while hiding or waiting are swallowed so the pop still runs.
        try { Browser.IsVisible = false; await Task.Delay(400); } catch { }
        await Navigation.PopModalAsync(false);
        Nedlaeg();
    }

    static void Nedlaeg() { }

    public InAppBrowserPage()
    {
        InitializeComponent();
    }

    public void Open(string url, string title, string? closeScheme = null)
    {
        TitleLabel.Text = title.ToUpperInvariant();
        UrlLabel.Text = TryGetHost(url);
        _closeScheme = closeScheme;
        Browser.Source = new UrlWebViewSource { Url = url };
    }

    // Only the host — not the whole URL.
    static string TryGetHost(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.Host : url;

    void OnNavigating(object? sender, WebNavigatingEventArgs e)
    {
        if (_closeScheme is not null && e.Url.StartsWith(_closeScheme + ":", StringComparison.OrdinalIgnoreCase))
        {
            e.Cancel = true; // never actually navigate to the custom-scheme url
            CompletedUrl = e.Url;
            Cancelled = e.Url.StartsWith(_closeScheme + "://cancel", StringComparison.OrdinalIgnoreCase);
            _completed = !Cancelled;
            // The URL and flags are still updated even when a close is already under way.
            if (_closing) return;
            _closing = true;
            MainThread.InvokeOnMainThreadAsync(LukAsync);
            return;
        }
        LoadingIndicator.IsRunning = true;
        LoadingIndicator.IsVisible = true;
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        Closed?.Invoke(this, _completed);
    }

    void OnNavigated(object? sender, WebNavigatedEventArgs e)
    {
        LoadingIndicator.IsRunning = false;
        LoadingIndicator.IsVisible = false;
        UrlLabel.Text = TryGetHost(e.Url);
    }

    async void OnBackTapped(object? sender, TappedEventArgs e) => await CloseOrGoBackAsync();

    async Task CloseOrGoBackAsync()
    {
        // Back steps through web history first and closes only at the first page, with _completed
        // left unchanged.
        if (Browser.CanGoBack)
        {
            Browser.GoBack();
        }
        else if (!_closing)
        {
            _closing = true;
            await LukAsync();
        }
    }

    protected override bool OnBackButtonPressed()
    {
        _ = CloseOrGoBackAsync();
        // Returning true suppresses the platform's default back handling.
        return true;
    }
}
