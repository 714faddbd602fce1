/*
 * Runs a two-step admin flow as a modal page: the admin signs in with email and password, then
 * picks a boat from a server-side search list, and the device connects to it through the shared
 * RemoteConnectionService. ShowAsync pushes the page and awaits a TaskCompletionSource that only
 * LukAsync completes, so the caller learns whether a connection was made. The busy flag set by
 * Travl stops a second login or boat choice while a request is running. The search box waits until
 * typing pauses and drops stale results by checking a cancellation token after each request
 * returns.
 */
using Seltabex.Display.Core;
using Seltabex.Display.Services;
using Microsoft.Maui.Controls;

namespace Seltabex.Display.Views;

/// <summary>
/// Admin-adgang: log ind med portal-mail + kode, find et medlems båd i en
/// søgbar liste og skift til den. Efter skiftet er enheden ligesom en monteret skærm for
/// den båd (RemoteConnectionService.AdminConnectAsync).
///
/// Modal; lukker selv, når forbindelsen er skiftet.
/// </summary>
public sealed class AdminRemotePage : ContentPage
{
    /// <summary>
    /// The shared connection service; it keeps the admin token between visits, so a later opening
    /// of the page can skip the login step.
    /// </summary>
    private readonly RemoteConnectionService _remote;
    private readonly string _onlineApiBaseUrl;
    /// <summary>
    /// Completed only in LukAsync; the awaiting ShowAsync returns its value, true after a
    /// connection and false after a cancel.
    /// </summary>
    private readonly TaskCompletionSource<bool> _faerdig = new();
    private readonly Entry _email;
    private readonly Entry _kode;
    private readonly Entry _soeg;
    private readonly Button _loginKnap;
    /// <summary>
    /// Only one of the two steps is visible at a time; VisBaadeAsync and an expired session in
    /// SoegAsync swap them.
    /// </summary>
    private readonly View _loginTrin;
    private readonly View _baadTrin;
    private readonly VerticalStackLayout _liste;
    private readonly Label _status;
    private readonly ActivityIndicator _travl;
    /// <summary>
    /// Set and cleared only by Travl; LoginAsync and VaelgAsync return at once while it is true.
    /// </summary>
    private bool _optaget;

    /// <summary>Viser siden modalt. Returnerer true, hvis der blev skiftet båd;
    /// false ved annullering.</summary>
    public static async Task<bool> ShowAsync(INavigation nav, RemoteConnectionService remote, string onlineApiBaseUrl)
    {
        var side = new AdminRemotePage(remote, onlineApiBaseUrl);
        // Den modale NavigationPage viser ingen navigationsbjælke over siden.
        NavigationPage.SetHasNavigationBar(side, false);
        // Animation is turned off here and in LukAsync's pop, so the modal appears and disappears
        // without a transition.
        await nav.PushModalAsync(
            new NavigationPage(side) { BarBackgroundColor = Color.FromArgb("#0B1020") },
            animated: false);
        // Stays pending until LukAsync sets a result, whether from a cancel, the back button or a
        // successful connection.
        return await side._faerdig.Task;
    }

    private AdminRemotePage(RemoteConnectionService remote, string onlineApiBaseUrl)
    {
        _remote = remote;
        _onlineApiBaseUrl = onlineApiBaseUrl;
        BackgroundColor = Color.FromArgb("#0B1020");

        _email = Felt(Strings.Get("Admin_Email"), Keyboard.Email);
        _kode = Felt(Strings.Get("Admin_Password"), Keyboard.Default);
        _kode.IsPassword = true;
        // Pressing Enter in the password field logs in, the same as tapping the button.
        _kode.Completed += async (_, _) => await LoginAsync();
        _loginKnap = new Button
        {
            Text = Strings.Get("Admin_LoginButton"),
            BackgroundColor = Color.FromArgb("#C8A96E"),
            TextColor = Colors.White,
            HeightRequest = 46,
        };
        _loginKnap.Clicked += async (_, _) => await LoginAsync();
        _loginTrin = new VerticalStackLayout
        {
            Spacing = 12,
            Children =
            {
                Tekst(Strings.Get("Admin_LoginText")),
                Ramme(_email),
                Ramme(_kode),
                _loginKnap,
            },
        };

        _soeg = Felt(Strings.Get("Admin_SearchPlaceholder"), Keyboard.Default);
        // Each keystroke restarts the debounce in SoegSnart instead of calling the server
        // directly.
        _soeg.TextChanged += (_, _) => SoegSnart();
        _liste = new VerticalStackLayout { Spacing = 8 };
        _baadTrin = new VerticalStackLayout
        {
            Spacing = 12,
            IsVisible = false,
            Children =
            {
                Tekst(Strings.Get("Admin_ChooseText")),
                Ramme(_soeg),
                _liste,
            },
        };

        _status = new Label
        {
            FontFamily = "Outfit",
            FontSize = 12,
            TextColor = Color.FromArgb("#E08A8A"),
            HorizontalTextAlignment = TextAlignment.Center,
            IsVisible = false,
        };
        _travl = new ActivityIndicator
        {
            Color = Color.FromArgb("#C8A96E"),
            IsVisible = false,
            HeightRequest = 26,
        };

        // The cancel button must stay the fifth child (index 4), because its Clicked handler is
        // attached by casting Children[4].
        var indhold = new VerticalStackLayout
        {
            Padding = new Thickness(28, 24),
            Spacing = 16,
            MaximumWidthRequest = 560,
            HorizontalOptions = LayoutOptions.Fill,
            Children =
            {
                _loginTrin,
                _baadTrin,
                _travl,
                _status,
                new Button
                {
                    Text = Strings.Get("Common_Cancel"),
                    BackgroundColor = Colors.Transparent,
                    TextColor = Color.FromArgb("#AEB4C4"),
                },
            },
        };
        ((Button)indhold.Children[4]).Clicked += async (_, _) => await LukAsync(forbundet: false);

        // Hovedtitlen i en mørk titelbjælke over det rulbare indhold.
        var titel = new Grid
        {
            Padding = new Thickness(24, 16),
            BackgroundColor = Color.FromArgb("#0D1024"),
            Children =
            {
                new Label
                {
                    Text = Strings.Get("Admin_Title"),
                    Style = (Style)Application.Current!.Resources["PageHeading"],
                    VerticalOptions = LayoutOptions.Center,
                },
            },
        };
        // The title row takes its natural height and the scrollable content fills the rest of the
        // page.
        var rod = new Grid { RowDefinitions = { new(GridLength.Auto), new(GridLength.Star) } };
        rod.Add(titel, 0, 0);
        rod.Add(new ScrollView { Content = indhold }, 0, 1);
        Content = rod;
        // If a token is still held from an earlier sign-in, the login step is skipped and the boat
        // list loads at once.
        Loaded += async (_, _) =>
        {
            if (_remote.HasAdminToken)
            {
                await VisBaadeAsync();
            }
            else { _email.Focus(); }
        };
    }

    private async Task LoginAsync()
    {
        if (_optaget)
        {
            return;
        }
        // Email must contain non-whitespace text, but any non-empty password is accepted,
        // including one made only of spaces.
        if (string.IsNullOrWhiteSpace(_email.Text) || string.IsNullOrEmpty(_kode.Text))
        {
            Fejl(Strings.Get("Remote_MissingCredentials"));
            return;
        }

        Travl(true);
        // A null result means success; otherwise the returned text is shown as the error message.
        var fejl = await _remote.AdminLoginAsync(_onlineApiBaseUrl, _email.Text, _kode.Text);
        Travl(false);

        if (fejl != null)
        {
            Fejl(fejl);
            return;
        }

        _kode.Text = "";  // adgangskoden må ikke blive liggende i feltet
        await VisBaadeAsync();
    }

    private async Task VisBaadeAsync()
    {
        // Clearing the status removes any earlier login error before the list loads.
        _loginTrin.IsVisible = false;
        _baadTrin.IsVisible = true;
        Fejl(null);
        // The first search runs with an empty or current search text and a token that is never
        // cancelled, so its result is always applied.
        await SoegAsync(CancellationToken.None);
        _soeg.Focus();
    }

    /// <summary>Søgningen venter 350 ms, så serveren først spørges, når skrivningen hører
    /// op — og søgningen køres på main-tråden.</summary>
    private CancellationTokenSource? _soegCts;

    private void SoegSnart()
    {
        // Cancelling the previous source aborts its pending delay. For example, typing "ab" and
        // then "abc" within 350 ms cancels the first wait, so only "abc" is searched.
        _soegCts?.Cancel();
        var cts = _soegCts = new CancellationTokenSource();
        // The continuation runs on the thread pool, so the search itself is moved back to the main
        // thread because it updates controls.
        Task.Delay(350, cts.Token).ContinueWith(
            async t =>
            {
                // A delay cancelled by a newer keystroke ends here without searching.
                if (t.IsCanceled)
                {
                    return;
                }
                // The same token is passed in so SoegAsync can discard its result if a newer
                // keystroke arrives while the request is running.
                await MainThread.InvokeOnMainThreadAsync(() => SoegAsync(cts.Token));
            },
            TaskScheduler.Default);
    }

    private async Task SoegAsync(CancellationToken ct)
    {
        Travl(true);
        // Null means the search failed; an empty list means nothing matched.
        var baade = await _remote.AdminSearchBoatsAsync(_onlineApiBaseUrl, _soeg.Text);
        Travl(false);
        // The busy state is cleared first, then a search that a newer keystroke has overtaken
        // leaves the list and status unchanged.
        if (ct.IsCancellationRequested)
        {
            return;
        }

        if (baade == null)
        {
            // When the service no longer holds a token after a failed search, the page returns to
            // the login step instead of reporting a network error.
            if (!_remote.HasAdminToken)  // token trukket tilbage (adgang slået fra i skyen)
            {
                _baadTrin.IsVisible = false;
                _loginTrin.IsVisible = true;
                Fejl(Strings.Get("Admin_SessionExpired"));
            }
            else { Fejl(Strings.Get("Remote_PortalUnreachable")); }
            return;
        }

        // An empty result shows the no-boats message while the list is still cleared below.
        Fejl(baade.Count == 0 ? Strings.Get("Admin_NoBoats") : null);
        _liste.Children.Clear();
        foreach (var boat in baade)
        {
            _liste.Children.Add(Raekke(boat));
        }
    }

    private View Raekke(AdminRemoteBoat boat)
    {
        // Empty parts are left out, so a boat with customer name "Kunde", no email, no last-seen
        // time and version "2.1" shows "Kunde · v2.1".
        var detaljer = string.Join(" · ", new[]
        {
            boat.CustomerName,
            boat.Email,
            boat.LastSeenUtc is { } seen
                ? Strings.Format("Admin_LastSeen", seen.ToLocalTime().ToString("d. MMM HH:mm"))
                : null,
            string.IsNullOrWhiteSpace(boat.InstalledVersion) ? null : "v" + boat.InstalledVersion,
        }.Where(s => !string.IsNullOrWhiteSpace(s)));

        var raekke = new Border
        {
            BackgroundColor = Color.FromArgb("#141B33"),
            Stroke = Color.FromArgb("#34406A"),
            StrokeThickness = 1,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 },
            Padding = new Thickness(14, 10),
            Content = new VerticalStackLayout
            {
                Spacing = 2,
                Children =
                {
                    new Label { Text = boat.Label, FontFamily = "Outfit", FontSize = 15,
                        TextColor = Color.FromArgb("#E8EDF5") },
                    new Label { Text = detaljer, FontFamily = "Outfit", FontSize = 12,
                        TextColor = Color.FromArgb("#AEB4C4"), LineBreakMode = LineBreakMode.WordWrap },
                },
            },
        };
        // Tapping anywhere on the row's border selects that boat.
        raekke.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new Command(async () => await VaelgAsync(boat)),
        });
        return raekke;
    }

    private async Task VaelgAsync(AdminRemoteBoat boat)
    {
        if (_optaget)
        {
            return;
        }
        Travl(true);
        // The boat is identified to the service by its license key; a non-null result is an error
        // text and keeps the page open.
        var fejl = await _remote.AdminConnectAsync(_onlineApiBaseUrl, boat.LicenseKey);
        Travl(false);
        if (fejl != null)
        {
            Fejl(fejl);
            return;
        }
        await LukAsync(forbundet: true);
    }

    /// <summary>
    /// Null or blank text hides the status label, so it takes no space.
    /// </summary>
    private void Fejl(string? tekst)
    {
        _status.Text = tekst ?? "";
        _status.IsVisible = !string.IsNullOrWhiteSpace(tekst);
    }

    /// <summary>
    /// Only the login button is disabled; boat rows stay tappable and rely on the busy flag
    /// instead.
    /// </summary>
    private void Travl(bool travl)
    {
        _optaget = travl;
        _travl.IsRunning = travl;
        _travl.IsVisible = travl;
        _loginKnap.IsEnabled = !travl;
    }

    protected override bool OnBackButtonPressed()
    {
        // Returning true stops the platform's own back handling, so closing always goes through
        // LukAsync and ShowAsync's caller gets false.
        _ = LukAsync(forbundet: false);
        return true;
    }

    private async Task LukAsync(bool forbundet)
    {
        // TrySetResult lets a later close attempt keep the first result rather than throw.
        _faerdig.TrySetResult(forbundet);
        // Pops only when a modal is on the stack, so closing when nothing modal is shown does not
        // call PopModalAsync.
        if (Navigation.ModalStack.Count > 0)
        {
            await Navigation.PopModalAsync(animated: false);
        }
    }

    private static Label Tekst(string tekst) => new()
    {
        Text = tekst,
        Style = (Style)Application.Current!.Resources["CaptionLabel"],
        TextColor = Color.FromArgb("#AEB4C4"),
        LineBreakMode = LineBreakMode.WordWrap,
    };

    private static Entry Felt(string pladsholder, Keyboard tastatur)
    {
        var felt = new Entry
        {
            Placeholder = pladsholder,
            Keyboard = tastatur,
            BackgroundColor = Colors.Transparent,
            TextColor = Color.FromArgb("#E8EDF5"),
            PlaceholderColor = Color.FromArgb("#AEB4C4"),
            IsSpellCheckEnabled = false,
            IsTextPredictionEnabled = false,
        };
        // The underline is removed once the native handler exists, because it is a property of the
        // platform control.
        felt.HandlerChanged += (_, _) => LicenseGateOverlay.RemoveUnderline(felt);
        return felt;
    }

    /// <summary>
    /// Wraps an entry in the same rounded dark frame that is used for the boat rows.
    /// </summary>
    private static Border Ramme(View indhold) => new()
    {
        BackgroundColor = Color.FromArgb("#1C2647"),
        Stroke = Color.FromArgb("#34406A"),
        StrokeThickness = 1,
        StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 },
        Padding = new Thickness(10, 2),
        Content = indhold,
    };
}
