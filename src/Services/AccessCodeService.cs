using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Views;

namespace Seltabex.Display.Services;

/// <summary>
/// Dørens adgangskode.
///
/// Koden gemmes pr. adresse, og det samme gør oplysningen om døren er
/// lukket (i remote under én fælles nøgle). Er døren lukket, skal koden
/// indtastes før betjeningen må ændres.
/// </summary>
public sealed class AccessCodeService
{
    /// <summary>
    /// Once a code is accepted, edits are allowed without asking for 15 minutes; an address change,
    /// ForgetCode or CloseAsync ends this early.
    /// </summary>
    private static readonly TimeSpan EditUnlockTime = TimeSpan.FromMinutes(15);
    /// <summary>
    /// A stored code is checked against the door at most once per interval; setting _lastCheckUtc
    /// to MinValue forces the next status round to check.
    /// </summary>
    private static readonly TimeSpan RecheckInterval = TimeSpan.FromMinutes(3);
    /// <summary>
    /// The connection-code prompt is not shown again within this time of the last one opening.
    /// </summary>
    private static readonly TimeSpan AskAgainAfter = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Old shared key, read only to move its value to the per-address key.
    /// </summary>
    private const string CodeKey = "access_code";
    private const string ClosedKey = "access_closed";

    private readonly IApiClient _api;
    private readonly RemoteConnectionState _remote;
    private DateTime _editUnlockedUntilUtc;
    private DateTime _lastCheckUtc;
    private DateTime _askedUtc;
    private bool _asking;
    private bool _checking;

    /// <summary>
    /// Den LAN-adresse forbindelsen sidst pegede på. Går forbindelsen via
    /// remote, hører koden stadig til den dør.
    /// </summary>
    private string? _sidsteLokale;

    /// <summary>
    /// Det igangværende spørgsmål om at låse op for redigering – der stilles
    /// kun ét ad gangen.
    /// </summary>
    private Task<bool>? _redigerSpoergsmaal;

    public AccessCodeService(IApiClient api, RemoteConnectionState remote)
    {
        _api = api;
        _remote = remote;
        // Koden findes fra starten, inden serveren svarer første gang.
        _api.AccessCode = Code;

        // A remote URL yields no address, so _sidsteLokale keeps the last LAN door and remote
        // connections keep using that door's code.
        _api.BaseUrlChanged += (_, _) =>
        {
            // Ændres adressen, gælder en anden kode.
            var adresse = Adresse(_api.BaseUrl);
            if (adresse is not null) _sidsteLokale = adresse;
            _api.AccessCode = Code;
            // All timers are reset so the state of the previous address is not carried over to the
            // new one.
            _editUnlockedUntilUtc = DateTime.MinValue;
            _lastCheckUtc = DateTime.MinValue;
            _askedUtc = DateTime.MinValue;
            // Vis låsen for den forbindelse brugeren er på.
            MainThread.BeginInvokeOnMainThread(() => ClosedChanged?.Invoke(this, EventArgs.Empty));
        };

        // wasRemote makes the event fire only on a real switch between LAN and remote, not on
        // every Changed.
        var wasRemote = _remote.IsRemote;
        _remote.Changed += (_, _) =>
        {
            if (_remote.IsRemote == wasRemote)
                return;
            wasRemote = _remote.IsRemote;
            MainThread.BeginInvokeOnMainThread(() => ClosedChanged?.Invoke(this, EventArgs.Empty));
        };
    }

    /// <summary>
    /// Host:port for døren, eller null hvis adressen ikke kan læses eller
    /// peger på remote.
    /// </summary>
    private static string? Adresse(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return null;

        // A path ending in "/remote", ignoring case and a trailing slash, counts as remote and has
        // no door address.
        if (uri.AbsolutePath.TrimEnd('/').EndsWith("/remote", StringComparison.OrdinalIgnoreCase))
            return null;

        return $"{uri.Host.ToLowerInvariant()}:{uri.Port}";
    }

    /// <summary>
    /// Koden gælder for den dør man er forbundet til, ikke for alle.
    /// </summary>
    private string? NoeglePrAdresse
    {
        get
        {
            var adresse = Adresse(_api.BaseUrl) ?? _sidsteLokale;
            return adresse is null ? null : "access_code@" + adresse;
        }
    }

    /// <summary>
    /// Den gemte kode til den dør man er forbundet til.
    /// </summary>
    public string? Code
    {
        get
        {
            var noegle = NoeglePrAdresse;
            if (noegle is null)
                return null;

            var kode = Preferences.Default.Get<string?>(noegle, null);

            // Engangsflytning fra den delte nøgle til nøglen pr. dør.
            if (kode is null)
            {
                var delt = Preferences.Default.Get<string?>(CodeKey, null);
                if (delt is not null)
                {
                    Preferences.Default.Set(noegle, delt);
                    // Removing the shared key means only the first door read after the move
                    // inherits the old code.
                    Preferences.Default.Remove(CodeKey);
                    kode = delt;
                }
            }
            return kode;
        }
        private set
        {
            var noegle = NoeglePrAdresse;
            // With no known address nothing is stored, and the API client's code is not changed
            // either.
            if (noegle is null)
                return;

            if (value is null)
                Preferences.Default.Remove(noegle);
            else
                Preferences.Default.Set(noegle, value);
            // Keeps the API client's code in step with the stored one, including clearing it.
            _api.AccessCode = value;
        }
    }

    /// <summary>
    /// Om døren er lukket – gemt pr. adresse i LAN og under én nøgle i remote.
    /// </summary>
    public bool IsClosed
    {
        get
        {
            return Preferences.Default.Get(ClosedNoegle, false);
        }
    }

    private string ClosedNoegle
    {
        get
        {
            if (_remote.IsRemote)
                return ClosedKey + "@remote";

            var adresse = Adresse(_api.BaseUrl) ?? _sidsteLokale;
            // When no address has ever been known, all such connections share the "@?" flag.
            return adresse is null ? ClosedKey + "@?" : ClosedKey + "@" + adresse;
        }
    }

    private void SetClosed(bool closed)
    {
        Preferences.Default.Set(ClosedNoegle, closed);
    }

    /// <summary>Låsens tilstand har skiftet.</summary>
    public event EventHandler? ClosedChanged;

    public void UpdateFromStatus(IReadOnlyList<ModuleStatus>? status)
    {
        if (status is null)
            return;

        bool lukket;
        if (_remote.IsRemote)
        {
            // In remote a missing AccessLock entry leaves the stored state as it is; in LAN a
            // missing entry counts as open.
            if (status.FirstOrDefault(m => m.Module == "AccessLock") is not { } laas)
                return;
            lukket = laas.Connected;
        }
        else
        {
            lukket = status.Any(m => m.Module == "AccessLock" && m.Connected);
        }

        // Only an actual change is stored, raises the event and forces a new check.
        if (lukket != IsClosed)
        {
            SetClosed(lukket);
            // Ny tilstand – tjek koden igen ved næste lejlighed.
            _lastCheckUtc = DateTime.MinValue;
            MainThread.BeginInvokeOnMainThread(() => ClosedChanged?.Invoke(this, EventArgs.Empty));
        }

        // Lukket i LAN: tjek at den gemte kode stadig passer.
        if (lukket && !_remote.IsRemote)
            _ = CheckConnectionAsync();
    }

    /// <summary>
    /// Tjekker at den gemte kode stadig passer til døren, og beder om en ny
    /// ellers – dog højst med de givne mellemrum.
    /// </summary>
    private async Task CheckConnectionAsync()
    {
        // _checking stops overlapping checks when status rounds arrive while a verification is
        // still pending.
        if (_checking || DateTime.UtcNow - _lastCheckUtc < RecheckInterval)
            return;

        _checking = true;
        try
        {
            var kode = Code;
            if (kode is not null)
            {
                var svar = await _api.VerifyAccessCodeAsync(kode).ConfigureAwait(false);

                // Kan døren ikke svare, røres koden ikke.
                if (svar is AccessCodeCheck.LockedOut or AccessCodeCheck.Unreachable)
                    return;

                // The check time is recorded only after a definite answer, so LockedOut and
                // Unreachable are retried on the next status round.
                _lastCheckUtc = DateTime.UtcNow;
                if (svar == AccessCodeCheck.Ok)
                    return;             // koden passer stadig

                // A wrong code is dropped and the flow continues to asking for a new one, as it
                // also does when no code is stored.
                Code = null;
            }

            if (DateTime.UtcNow - _askedUtc < AskAgainAfter)
                return;

            // Spørgsmålet vises fra hovedtråden.
            MainThread.BeginInvokeOnMainThread(() => _ = AskForConnectionCodeAsync());
        }
        finally
        {
            _checking = false;
        }
    }

    /// <summary>
    /// Brugeren vil hellere forbinde via remote.
    /// </summary>
    public event EventHandler? RemoteRequested;

    /// <summary>
    /// Beder om forbindelseskoden med det samme.
    /// </summary>
    public Task AskForConnectionCodeNowAsync() => AskForConnectionCodeAsync();

    private async Task AskForConnectionCodeAsync()
    {
        // Never asks in remote, without a visible page, or while a prompt is already open.
        if (_asking || _remote.IsRemote || CurrentPage is not { } side)
            return;

        _asking = true;
        // Set before the dialog opens, so AskAgainAfter counts from when the prompt appeared.
        _askedUtc = DateTime.UtcNow;
        try
        {
            var anlaeg = await AnlaegsnavnAsync();
            var outcome = await AccessCodePage.ShowAsync(side,
                new AccessCodePage(
                    Strings.Get("Access_ConnectTitle"),
                    Strings.Get("Access_ConnectMessage"),
                    Strings.Get("Access_Unlock"),
                    anlaeg,
                    remoteAction: true,
                    tryAsync: async code =>
                    {
                        var svar = await _api.VerifyAccessCodeAsync(code);
                        if (svar != AccessCodeCheck.Ok)
                            return Describe(svar);

                        Code = code;
                        _lastCheckUtc = DateTime.UtcNow;
                        // An accepted connection code also unlocks editing, so the user is not
                        // asked twice in a row.
                        _editUnlockedUntilUtc = DateTime.UtcNow + EditUnlockTime;
                        return null;
                    },
                    false));

            // Only raises the event; switching to remote is left to subscribers.
            if (outcome == AccessCodeOutcome.Remote)
                RemoteRequested?.Invoke(this, EventArgs.Empty);
        }
        finally
        {
            _asking = false;
        }
    }

    /// <summary>
    /// A code that no longer works (the door refused it): ask for a new one.
    /// </summary>
    public void ForgetCode()
    {
        // Clearing through the setter also clears the API client's code when an address is known.
        Code = null;
        _editUnlockedUntilUtc = DateTime.MinValue;
        _lastCheckUtc = DateTime.MinValue;
        _askedUtc = DateTime.MinValue;
    }

    /// <summary>
    /// Sikrer at betjeningen må ændres. Er døren åben, eller er koden for
    /// nylig godkendt, gives lov med det samme; ellers spørges der – og kun
    /// ét spørgsmål ad gangen.
    /// </summary>
    public Task<bool> EnsureEditUnlockedAsync(bool allowWhenUnverifiable = false)
    {
        if (!IsClosed || DateTime.UtcNow < _editUnlockedUntilUtc)
            return Task.FromResult(true);

        // A second caller while a prompt is open gets false at once, not the result of the open
        // prompt.
        if (_redigerSpoergsmaal is { IsCompleted: false })
            return Task.FromResult(false);

        return _redigerSpoergsmaal = AskEditUnlockAsync(allowWhenUnverifiable);
    }

    private async Task<bool> AskEditUnlockAsync(bool allowWhenUnverifiable)
    {
        if (CurrentPage is not { } side)
            return false;

        // I LAN: spørg døren kort om den stadig er lukket.
        if (!_remote.IsRemote)
        {
            // The door gets 1.5 seconds, so an unresponsive door only briefly delays the prompt.
            using var kort = new CancellationTokenSource(TimeSpan.FromSeconds(1.5));
            var lukket = await _api.GetAccessClosedAsync(kort.Token);
            // false means the door reports itself open: the stored flag is corrected and editing
            // is allowed without a code. null means no answer.
            if (lukket == false)
            {
                SetClosed(false);
                MainThread.BeginInvokeOnMainThread(() => ClosedChanged?.Invoke(this, EventArgs.Empty));
                return true;
            }

            if (lukket is null && allowWhenUnverifiable)
                return true;
        }

        // In remote there is neither a door to ask nor a stored code to compare with.
        if (_remote.IsRemote && Code is null)
        {
            // In remote without a known code nothing can be verified.
            if (allowWhenUnverifiable)
                return true;

            await side.DisplayAlertAsync(
                Strings.Get("Access_EditTitle"), Strings.Get("Access_RemoteNoCode"), Strings.Get("Common_Ok"));
            return false;
        }

        var uverificerbar = false;
        var outcome = await AccessCodePage.ShowAsync(side, new AccessCodePage(
            Strings.Get("Access_EditTitle"),
            Strings.Get("Access_EditMessage"),
            Strings.Get("Access_Unlock"),
            null,
            remoteAction: false,
            tryAsync: async code =>
            {
                AccessCodeCheck result;
                if (_remote.IsRemote)
                {
                    // In remote the door cannot be asked – only the saved
                    // code or the master code is accepted.
                    result = code == Code || Seltabex.Shared.AccessMasterCode.Matches(code)
                        ? AccessCodeCheck.Ok
                        : AccessCodeCheck.Wrong;
                }
                else
                {
                    result = await _api.VerifyAccessCodeAsync(code);
                }

                // The flag makes the method return true even when the dialog does not report Ok.
                if (result == AccessCodeCheck.Unreachable && allowWhenUnverifiable)
                {
                    uverificerbar = true;
                    return null;        // close – the code cannot be verified
                }
                if (result != AccessCodeCheck.Ok)
                    return Describe(result);

                // The unlock window starts only after a successful check.
                _editUnlockedUntilUtc = DateTime.UtcNow + EditUnlockTime;
                // In remote the code is NOT saved.
                if (!_remote.IsRemote)
                    Code = code;
                return null;
            },
            true)) == AccessCodeOutcome.Ok;

        return outcome || uverificerbar;
    }

    /// <summary>
    /// Bed om en kode uden at tjekke den. Null, hvis brugeren annullerer.
    /// </summary>
    public static async Task<string?> PromptCodeAsync(string title, string message)
    {
        if (CurrentPage is not { } side)
            return null;

        string? entered = null;
        var outcome = await AccessCodePage.ShowAsync(side, new AccessCodePage(
            title, message, Strings.Get("Common_Ok"), null, false,
            tryAsync: code =>
            {
                // Any text is accepted unchecked; the last one entered is kept.
                entered = code;
                return Task.FromResult<string?>(null);
            },
            true));

        return outcome == AccessCodeOutcome.Ok ? entered : null;
    }

    private string Describe(AccessCodeCheck result)
    {
        var text = result switch
        {
            AccessCodeCheck.LockedOut => Strings.Get("Access_LockedOut"),
            AccessCodeCheck.Unreachable => WithDetail(Strings.Get("Access_Unreachable"), _api),
            _ => Strings.Get("Access_WrongCode"),
        };
        return text;
    }

    /// <summary>
    /// Appends the last access error, if there is one.
    /// </summary>
    public static string WithDetail(string text, IApiClient api)
    {
        // An error that is empty or only whitespace is not appended.
        if (!string.IsNullOrWhiteSpace(api.LastAccessError))
            text += "\n" + api.LastAccessError;

        return text;
    }

    /// <summary>
    /// Navnet på anlægget der vises i spørgsmålet – de navne døren selv
    /// oplyser, ellers dens adresse.
    /// </summary>
    private async Task<string?> AnlaegsnavnAsync()
    {
        (string?, string?)? id = null;
        // A failed identity lookup is ignored; the door address is shown instead.
        try
        {
            id = await _api.GetAccessIdentityAsync();
        }
        catch
        {
        }

        // Blank names are dropped, the rest trimmed and deduplicated ignoring case. Example:
        // ("Main", "main ") gives "Main"; ("Main", "Aft") gives "Main (Aft)".
        var kandidater = new[] { id?.Item1, id?.Item2 }
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Select(n => n!.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        switch (kandidater.Count)
        {
            case 0:
                // Unlike Adresse this keeps the host's casing and does not treat a remote path
                // specially.
                return Uri.TryCreate(_api.BaseUrl, UriKind.Absolute, out var uden)
                    ? $"{uden.Host}:{uden.Port}"
                    : null;
            case 1:
                return kandidater[0];
            default:
                return kandidater[0] + " (" + kandidater[1] + ")";
        }
    }

    /// <summary>Close door – deliberately, with code.</summary>
    public async Task<AccessCodeCheck> CloseAsync(string newCode, string? currentCode = null)
    {
        var result = await _api.SetAccessLockAsync(true, newCode, currentCode);
        if (result == AccessCodeCheck.Ok)
        {
            Code = newCode;
            SetClosed(true);
            // Editing after closing needs the code again even though it was just entered.
            _editUnlockedUntilUtc = DateTime.MinValue;
            _lastCheckUtc = DateTime.UtcNow;            // code just set, no check needed now
            // Raised on the calling thread, unlike the status paths, which go through the main
            // thread.
            ClosedChanged?.Invoke(this, EventArgs.Empty);
        }
        return result;
    }

    /// <summary>
    /// The door is reported closed – shown straight away, without waiting
    /// for the next status round.
    /// </summary>
    public void MarkClosed()
    {
        // No event when the door is already marked closed.
        if (IsClosed)
            return;

        SetClosed(true);
        ClosedChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Open door.</summary>
    public async Task<AccessCodeCheck> OpenAsync(string currentCode)
    {
        var result = await _api.SetAccessLockAsync(false, null, currentCode);
        if (result == AccessCodeCheck.Ok)
        {
            // Opening the door forgets the stored code for this address.
            Code = null;
            SetClosed(false);
            ClosedChanged?.Invoke(this, EventArgs.Empty);
        }
        return result;
    }

    private static Page? CurrentPage
    {
        get
        {
            var application = Application.Current;
            // Only the first window is used; with no application or window the prompts return
            // without asking.
            return application?.Windows.FirstOrDefault()?.Page;
        }
    }
}
