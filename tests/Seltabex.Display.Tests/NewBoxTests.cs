/*
 * Tests setting up a new box. The static FakeRadio advertises fake devices (FakeSeltabexBox,
 * FakeShelly, FakeDevice), which SeltabexBleClient, ShellyBleProvisioner and the app's pages scan
 * and talk to. Protocol tests await the client calls directly. UI tests open pages and overlays on
 * the app's window and drive them with ScreenHost text commands; each rendered line starts with an
 * element number that Num picks out. Every class in the xUnit "app" collection shares one
 * AppFixture, so these tests never run alongside the others and must leave the app's window as
 * they found it.
 */
using Plugin.BLE.Abstractions;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Headless;
using Seltabex.Display.Core;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Headless;
using Seltabex.Display.Services;
using Seltabex.Display.Views;
using Seltabex.Shared;

namespace Seltabex.Display.Tests;

/// <summary>New box: Bluetooth setup against a box played through the Plugin.BLE stand-in, the sticker code,
/// the box hotspot's QR text and Shelly relays over Bluetooth.</summary>
[Collection("app")]
public sealed class NewBoxTests : IDisposable
{
    /// <summary>
    /// The default box's sticker code in normalized form (lower case, no separators); tests also
    /// feed it dash-grouped, upper-cased or spaced to check that every form is treated as the same
    /// code.
    /// </summary>
    const string Code = "abcd2345efgh";
    readonly AppFixture _app;

    /// <summary>
    /// xUnit builds a new instance for every test, so this resets state before each one: no modal
    /// pages, no advertised devices and the radio on. Tests that switch the radio off depend on
    /// this to restore it.
    /// </summary>
    public NewBoxTests(AppFixture app)
    {
        _app = app;
        app.CloseModals();
        FakeRadio.Clear();
        FakeRadio.State = BluetoothState.On;
    }

    /// <summary>
    /// Repeats the cleanup after the test, so a test that fails part-way leaves no modal page or
    /// fake device behind for the next test in the collection.
    /// </summary>
    public void Dispose() { _app.CloseModals(); FakeRadio.Clear(); }

    /// <summary>The app's window (the pages open above MainPage, as MainPage opens them).</summary>
    static INavigation Nav() => UiLoop.Invoke(() => Application.Current!.Windows[0].Page!.Navigation);

    /// <summary>
    /// Starts a page's ShowAsync on the UI loop but does not await it, because that task completes
    /// only when the page closes. The loop is then settled with a two-second allowance so the page
    /// is on screen before the test drives it, and the test awaits the returned task at the end to
    /// get the page's result.
    /// </summary>
    static Task<T> Open<T>(Func<INavigation, Task<T>> open)
    {
        var nav = Nav();
        Task<T>? started = null;
        // started is assigned inside the delegate so that the open call itself runs on the UI
        // loop.
        UiLoop.Invoke(() => started = open(nav));
        UiLoop.Settle(TimeSpan.FromSeconds(2));
        return started!;
    }

    /// <summary>The number the screen gives the first element whose line holds <paramref name="text"/>.</summary>
    static string Num(string text) =>
        Screen().Split('\n').First(l => l.Contains(text)).Trim().Split(' ')[0];

    /// <summary>An overlay in a page of its own, opened like the app's pages.</summary>
    static T Host<T>(Func<T> make) where T : View
    {
        // The view is created and pushed in the same UI-loop call, and GetResult blocks until the
        // push has finished. The returned overlay is therefore already hosted, and any exception
        // from building or pushing it surfaces in the test.
        var nav = Nav();
        T view = null!;
        UiLoop.InvokeAsync(() => { view = make(); return nav.PushModalAsync(new ContentPage { Content = view }); }).GetAwaiter().GetResult();
        return view;
    }

    /// <summary>
    /// Each read settles the UI loop first so that queued layouts and posted callbacks appear in
    /// the rendering.
    /// </summary>
    static string Screen() { UiLoop.Settle(TimeSpan.FromSeconds(2)); return ScreenHost.Render(); }

    /// <summary>The screen once it shows <paramref name="text"/> (scans and splash timers run in real time).</summary>
    static string WaitFor(string text, double seconds = 15)
    {
        // Re-renders every 250 ms until the text appears or the deadline passes. It returns the
        // last screen even on timeout, so a caller's Assert.Contains on the result fails with the
        // full rendering in its message.
        var until = DateTime.UtcNow.AddSeconds(seconds);
        var screen = Screen();
        while (!screen.Contains(text) && DateTime.UtcNow < until) { Thread.Sleep(250); screen = Screen(); }
        return screen;
    }

    /// <summary>
    /// flags and rssi go into the box's advertisement. Tests pass SeltabexBleClient.FlagActivated
    /// and FlagOnWifi to advertise an existing box, and -95 to make one too weak for a
    /// requireReachable scan.
    /// </summary>
    static FakeSeltabexBox AddBox(string code = Code, byte flags = 0, int rssi = -55)
    {
        var box = new FakeSeltabexBox(code, flags, rssi);
        FakeRadio.Add(box.Device);
        return box;
    }

    /// <summary>
    /// A 300 ms scan window keeps tests short. requireReachable is left false by default so that
    /// weak boxes are listed too.
    /// </summary>
    static Task<(IReadOnlyList<DiscoveredSeltabex> Boxes, BleScanProblem Problem)> Scan(bool requireReachable = false) =>
        new SeltabexBleClient().ScanAsync(TimeSpan.FromMilliseconds(300), CancellationToken.None, includeThisDevice: true, requireReachable);

    [Fact]
    public async Task Ble_setup_finds_the_box_puts_it_on_wifi_and_activation_stays_refused()
    {
        var fake = AddBox();
        var (boxes, problem) = await Scan();
        Assert.Equal(BleScanProblem.None, problem);
        var box = Assert.Single(boxes);
        Assert.Equal(fake.Name, box.Name);
        // The box was added with flags 0, so it advertises as not activated.
        Assert.False(box.IsActivated);

        // await using disposes the Bluetooth session when the test ends.
        await using var session = await new SeltabexBleClient().ConnectAsync(box, CancellationToken.None);
        // The calls follow a fixed order (hello, open, status, ...). The fake records every
        // operation, and the assertion at the end compares the whole list, so an extra, missing or
        // reordered call fails the test.
        await session.HelloAsync();
        Assert.True(await session.OpenAsync());
        var before = BleSetupResult.FromStatus(box.Name, await session.StatusAsync(), session)!;
        // Before joining a network the box reports "ap" mode. Its hotspot is named after the box,
        // and its password is the sticker code in dash-grouped form.
        Assert.Equal(("ap", fake.Name, "abcd-2345-efgh"), (before.Mode, before.HotspotSsid, before.HotspotPassword));

        var nets = await session.ScanWifiAsync();
        Assert.Equal(["Havnen", "Klubhuset-5G"], nets.Select(n => n.Ssid));
        var steps = new List<string>();
        var done = new TaskCompletionSource();
        // A null return means the request was accepted; a refusal comes back as a code string (see
        // the next test). Progress arrives through the callback, which is guarded by a lock and
        // completes the TaskCompletionSource on "done". The test therefore waits up to five
        // seconds for the step list instead of assuming it is complete when the call returns.
        Assert.Null(await session.ConnectWifiAsync("Havnen", "havnen123", s => { lock (steps) steps.Add(s.Step); if (s.Step == "done") done.TrySetResult(); }));
        await done.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(["associated", "done"], steps);
        var after = BleSetupResult.FromStatus(box.Name, await session.StatusAsync(), session)!;
        // After joining, the status switches to client mode with the network's name and a loopback
        // address, and the box is still not activated.
        Assert.Equal(("client", "Havnen", "127.0.0.1", false), (after.Mode, after.Ssid, after.Ip, after.Activated));

        // The login crosses the air sealed; the box opens it, and the licence is refused.
        var result = await session.ActivateAsync("ole@example.dk", "Hemmelig1", "", "", "");
        // A refused licence is a result with Success false and a message, not an exception.
        Assert.False(result!.Success);
        Assert.Equal("Licensen blev ikke aktiveret.", result.Message);
        // "status" appears twice because StatusAsync was called once before and once after the
        // Wi-Fi connect.
        Assert.Equal(["hello", "open", "status", "scan", "connect", "status", "activate"], fake.Ops);
    }

    [Fact]
    public async Task Ble_box_that_wants_its_code_accepts_only_the_sticker_code_and_wifi_failures_are_reported()
    {
        var fake = AddBox();
        // RequireCode makes the box refuse OpenAsync until AuthenticateAsync has been given the
        // right sticker code.
        fake.RequireCode = true;
        var box = Assert.Single((await Scan()).Boxes);
        await using var session = await new SeltabexBleClient().ConnectAsync(box, CancellationToken.None);
        await session.HelloAsync();
        Assert.False(await session.OpenAsync());
        // While the session is unauthenticated, the connect call itself is refused with an error
        // code instead of null.
        Assert.Equal("notAuthenticated", await session.ConnectWifiAsync("Havnen", "x", _ => { }));
        Assert.Equal((false, "wrongCode"), await session.AuthenticateAsync("zzzz-zzzz-zzzz"));
        // Upper case and spaces are accepted, so the box compares the normalized code; the wrong
        // code above gave (false, "wrongCode").
        Assert.Equal((true, null), await session.AuthenticateAsync("ABCD 2345 EFGH"));

        var failed = new TaskCompletionSource<SeltabexWifiStep>();
        // A wrong Wi-Fi password is not refused by the call (it returns null). It is reported
        // later as a "failed" step whose Code is "wrongPassword".
        Assert.Null(await session.ConnectWifiAsync("Havnen", "forkert", s => { if (s.Step == "failed") failed.TrySetResult(s); }));
        Assert.Equal("wrongPassword", (await failed.Task.WaitAsync(TimeSpan.FromSeconds(5))).Code);
    }

    [Fact]
    public async Task Ble_scan_says_why_it_cannot_scan_and_leaves_out_boxes_too_weak_to_reach()
    {
        // An activated box on Wi-Fi is still listed by a plain scan; the advertised flags become
        // IsActivated and OnWifi, and the other properties stay false.
        AddBox(flags: SeltabexBleClient.FlagActivated | SeltabexBleClient.FlagOnWifi);
        AddBox("qqqq1111wwww", rssi: -95);
        // A device that is not a box is left out, so three advertised devices give two boxes.
        FakeRadio.Add(new FakeDevice("Naboens højttaler", -40));
        var all = (await Scan()).Boxes;
        // all[0] is expected to be the activated box, which is both the first added and the
        // stronger of the two.
        Assert.Equal(2, all.Count);
        Assert.True(all[0].IsActivated && all[0].OnWifi && !all[0].IsPreparing && !all[0].HasCellular);
        // With requireReachable set, the box at -95 is dropped and only the box at -55 remains.
        Assert.Single((await Scan(requireReachable: true)).Boxes);

        // A radio problem is reported in Problem rather than thrown. Off maps to
        // BleScanProblem.Off, and Unavailable maps to NoRadio.
        FakeRadio.State = BluetoothState.Off;
        Assert.Equal(BleScanProblem.Off, (await Scan()).Problem);
        FakeRadio.State = BluetoothState.Unavailable;
        Assert.Equal(BleScanProblem.NoRadio, (await Scan()).Problem);
    }

    [Fact]
    public void Sticker_code_belongs_to_its_box_and_the_hotspot_qr_is_read()
    {
        var name = new FakeSeltabexBox(Code).Name;
        // Normalize trims, lowers the case and drops dashes and spaces. A code with only two
        // groups gives null instead of throwing.
        Assert.Equal("abcd2345efgh", HotspotCode.Normalize(" ABCD-2345 efgh "));
        Assert.Null(HotspotCode.Normalize("abcd-2345"));
        Assert.Equal("abcd-2345-efgh", HotspotCode.Format("ABCD2345EFGH"));
        // IsValid ties a code to the box name FakeSeltabexBox gives for Code. It accepts any
        // spacing or case of the same code, refuses a code that differs in its last character, and
        // refuses any code paired with a name that is not a box name.
        Assert.True(HotspotCode.IsValid(name, "abcd 2345 EFGH"));
        Assert.False(HotspotCode.IsValid(name, "abcd2345efgj"));
        Assert.False(HotspotCode.IsValid("Havnen", Code));

        // ParseWifi reads the S (network name) and P (password) fields of a WIFI: QR payload.
        // Backslash escapes are undone, so "\;" becomes ";" and "\\" becomes "\". Text that is not
        // a WIFI: payload gives null.
        Assert.Equal((name, "abcd-2345-efgh"), QrScanPage.ParseWifi($"WIFI:T:WPA;S:{name};P:abcd-2345-efgh;;"));
        Assert.Equal(("Båd;1", "a\\b"), QrScanPage.ParseWifi("WIFI:S:Båd\\;1;P:a\\\\b;;"));
        Assert.Null(QrScanPage.ParseWifi("https://seltabex.example"));
    }

    [Fact]
    public void Protocol_chunks_join_across_braces_in_strings_and_sealing_needs_the_key()
    {
        // The string value holds "}{" and an escaped quote inside a nested object and array. The
        // reassembler has to track string and escape state; counting braces alone would cut the
        // message early.
        var json = "{\"op\":\"x\",\"s\":\"}{\\\"\",\"n\":{\"a\":[1,2]}}";
        var joiner = new SeltabexBleProtocol.Reassembler();
        // Split cuts the text into 7-character chunks and Add returns a complete message or null.
        // Leading text before the first brace is dropped, and two messages sent back to back come
        // out as two separate messages.
        var outputs = SeltabexBleProtocol.Split("noise" + json + json, 7).Select(joiner.Add).Where(t => t != null).ToList();
        Assert.Equal([json, json], outputs);

        // KeyFromCode normalizes the code, so the upper-case dashed form gives the same key. A key
        // from a code that differs in its first group makes Decrypt return null rather than throw.
        var key = SeltabexBleProtocol.KeyFromCode(Code);
        var sealedText = SeltabexBleProtocol.Encrypt(key, "havnen123");
        Assert.Equal("havnen123", SeltabexBleProtocol.Decrypt(SeltabexBleProtocol.KeyFromCode("ABCD-2345-EFGH"), sealedText));
        Assert.Null(SeltabexBleProtocol.Decrypt(SeltabexBleProtocol.KeyFromCode("zzzz2345efgh"), sealedText));
    }

    [Fact]
    public async Task Shelly_scan_finds_relays_by_name_or_maker_id_but_not_nameless_ones()
    {
        // A relay named like this is listed with its whole name as DeviceId and the part before
        // the dash as Model.
        FakeRadio.Add(new FakeDevice("shellyplus1pm-f012345678ab", -50));
        FakeRadio.Add(new FakeDevice("", -45, new AdvertisementRecord(AdvertisementRecordType.ManufacturerSpecificData, [0xA9, 0x0B, 1])));
        FakeRadio.Add(new FakeDevice("Naboens højttaler", -40));
        // Only the named relay is listed. TotalSeen counts every advertising device, including the
        // nameless one and the unrelated one.
        var result = await new ShellyBleProvisioner().ScanAsync(TimeSpan.FromMilliseconds(300));
        var relay = Assert.Single(result.Shellys);
        Assert.Equal(("shellyplus1pm-f012345678ab", "shellyplus1pm"), (relay.DeviceId, relay.Model));
        Assert.Equal(3, result.TotalSeen);
    }
    [Fact]
    public async Task Shelly_search_in_the_settings_finds_a_relay_and_its_prompt_puts_it_on_the_boats_wifi()
    {
        // FakeShelly records the network name, password, given name and Wi-Fi status it is sent,
        // which the test checks at the end.
        var shelly = new FakeShelly("ShellyPlus1-AABBCC");
        FakeRadio.Add(shelly.Device);
        // Clears the app box's request log so the Received checks at the end see only this test's
        // requests.
        _app.Box.ClearRequests();
        // MainPage takes the settings' search once the startup notice is acknowledged (a test may not have done so).
        UiLoop.Invoke(() => _app.Main.GetType().GetMethod("StartShellyScanning", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(_app.Main, null));
        var settings = _app.Get<ViewModels.SettingsViewModel>();
        await UiLoop.InvokeAsync(settings.ScanForShellysNowAsync);   // the settings' "Søg efter Shelly-relæer"
        // The status text is the formatted resource string with the model taken from the relay's
        // name.
        Assert.Equal(Strings.Format("Settings_ShellyScanFound", "ShellyPlus1"), settings.ShellyScanStatusText);

        // MainPage's prompt lies under the licence gate: lent to a page above it (its events stay MainPage's).
        var prompt = UiLoop.Invoke(() => _app.Main.FindByName<View>("ShellyPrompt"));
        // Remembers the prompt's grid and its index so the finally block can put it back exactly
        // where it was. The prompt is taken out of the grid before it becomes the test page's
        // content.
        var (grid, index) = UiLoop.Invoke(() => { var g = (Grid)prompt.Parent; var i = g.Children.IndexOf(prompt); g.Children.Remove(prompt); return (g, i); });
        try
        {
            // The network name and password the relay receives come from the box
            // (api/shelly/provisioning/wifi); only the relay's name is typed here.
            _app.Open(new ContentPage { Content = prompt });
            ScreenHost.Execute("type NameEntry Landstrøm");
            ScreenHost.Execute("tap ConfirmButton");
            // Eventually keeps checking for up to 15 seconds. On failure the message shows the
            // rendered screen.
            Assert.True(AppFixture.Eventually(() => UiLoop.Invoke(() => !prompt.IsVisible), 15), ScreenHost.Render());
        }
        finally
        {
            _app.CloseModals();
            // The prompt is detached from the test page before being reinserted, so MainPage is
            // restored for later tests even when the test fails.
            UiLoop.Invoke(() => { ((ContentPage)prompt.Parent).Content = null; grid.Children.Insert(index, prompt); });
        }
        // The network name and password come from the app's box, the name is what was typed, and
        // "got ip" is the relay's final status.
        Assert.Equal(("Lynetten-Gaest", "lynetten2026", "Landstrøm", "got ip"), (shelly.Ssid, shelly.Password, shelly.GivenName, shelly.WifiStatus));
        Assert.True(_app.Box.Received("GET", "api/shelly/provisioning/wifi") && _app.Box.Received("POST", "api/shelly/provisioning/names"));
    }

    [Fact]
    public async Task Bluetooth_status_page_lists_new_boxes_and_hands_back_the_one_tapped()
    {
        // An activated box is added so the test can check that the page lists only new boxes.
        AddBox(flags: SeltabexBleClient.FlagActivated);
        var fresh = AddBox("qqqq1111wwww");
        // picked completes with the box the user taps, so it is awaited only after the tap.
        var picked = Open(BluetoothStatusPage.ShowAsync);
        var screen = WaitFor("Bluetooth er klar");
        Assert.Contains("Bluetooth er klar", screen);
        // Building a FakeSeltabexBox with the same code gives the activated box's name without
        // keeping a reference to it.
        Assert.DoesNotContain(new FakeSeltabexBox(Code).Name, screen);
        ScreenHost.Execute("tap " + fresh.Name);
        Assert.Equal(fresh.Name, (await picked.WaitAsync(TimeSpan.FromSeconds(5)))!.Name);
    }

    [Fact]
    public async Task Code_login_sends_the_code_shows_what_the_sign_in_says_and_closes_on_success()
    {
        var sent = new List<string>();
        var tries = 0;
        // The send delegate records each value and succeeds only when it contains '@'. The verify
        // delegate refuses the first try with a message and accepts the second. The page starts
        // with a prefilled value that has no '@'.
        var ok = Open(nav => CodeLoginPage.ShowAsync(nav, c => { sent.Add(c); return Task.FromResult(c.Contains('@')); },
            (c, k) => Task.FromResult<string?>(++tries == 1 ? "Forkert kode." : null), "12345678"));
        const string send = "Button \"Log ind med kode\"";
        // The first tap sends the prefilled value, which fails the '@' check, so the page shows
        // the send error; the value is still recorded.
        Assert.Contains("Koden kunne ikke sendes.", ScreenHost.Execute("tap " + Num(send)));
        ScreenHost.Execute($"type {Num("Entry")} ole@example.dk");
        Assert.Contains("Vi har sendt en kode til ole@example.dk", ScreenHost.Execute("tap " + Num(send)));
        ScreenHost.Execute($"type {Num("Entry")} 4711");
        // The first verify returns a message, which the page shows. The second returns null, so
        // the page closes and its task completes with true.
        Assert.Contains("Forkert kode.", ScreenHost.Execute("tap Log ind"));
        ScreenHost.Execute("tap Log ind");
        Assert.True(await ok.WaitAsync(TimeSpan.FromSeconds(5)));
        // Both values were passed to the send delegate, in the order they were sent.
        Assert.Equal(["12345678", "ole@example.dk"], sent);
    }

    [Fact]
    public void Network_access_intro_explains_the_prompt_and_goes_away_on_continue()
    {
        var intro = Host(() => new NetworkAccessIntroOverlay());
        var acknowledged = false;
        intro.Acknowledged += (_, _) => acknowledged = true;
        // ShowIntro touches the view, so it runs on the UI loop.
        UiLoop.Invoke(intro.ShowIntro);
        Assert.Contains("PromptLabel", Screen());
        ScreenHost.Execute("tap ContinueButton");
        // The assertions come straight after the tap, so Acknowledged must be raised and the
        // overlay hidden by the time Execute returns.
        Assert.True(acknowledged);
        Assert.False(intro.IsVisible);
    }

    [Fact]
    public async Task Ble_setup_page_finds_the_box_puts_it_on_wifi_and_the_activation_is_refused()
    {
        var fake = AddBox();
        // The search flow is opened with a delegate that always answers true.
        var done = Open(nav => SeltabexBleSetupPage.ShowSearchAsync(nav, _ => Task.FromResult(true)));
        // The network name appears only after the box is found and has scanned for Wi-Fi, so
        // WaitFor on it also covers the Bluetooth scan.
        Assert.Contains(fake.Name, WaitFor("Havnen"));
        ScreenHost.Execute("tap Havnen");
        ScreenHost.Execute($"type {Num("Entry")} havnen123");
        ScreenHost.Execute("tap Forbind");
        // The activation form appears only once the box has joined the network.
        WaitFor("placeholder=\"E-mail\"");
        ScreenHost.Execute($"type {Num("placeholder=\"E-mail\"")} ole@example.dk");
        ScreenHost.Execute($"type {Num("placeholder=\"Adgangskode\"")} Hemmelig1");
        // The link in the terms text opens TermsPage as a modal above the setup page; "back"
        // closes it.
        Assert.Contains("1 TermsPage", ScreenHost.Execute("tap vilkårene"));   // the link in the terms text
        ScreenHost.Execute("back");
        // The first toggle ticks the first checkbox. After that, "CheckBox [ ]" matches only the
        // unticked one, so the second toggle ticks the other checkbox.
        ScreenHost.Execute($"toggle {Num("CheckBox")}");
        ScreenHost.Execute($"toggle {Num("CheckBox [ ]")}");
        ScreenHost.Execute($"tap {Num("Button \"Aktivér\"")}");
        Assert.Contains("Licensen blev ikke aktiveret.", WaitFor("Licensen blev ikke aktiveret."));
        // The page makes the same sequence of calls as the protocol-level test above.
        Assert.Equal(["hello", "open", "status", "scan", "connect", "status", "activate"], fake.Ops);
        ScreenHost.Execute("tap ✕");
        // Closing with ✕ after a refused activation ends the flow with a null result.
        Assert.Null(await done.WaitAsync(TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public async Task Welcome_shows_the_choice_after_the_splash_and_logs_in_with_mail_and_password()
    {
        var welcome = Host(() => new WelcomeOverlay());
        (string Email, string Password)? login = null;
        var setUp = 0;
        welcome.LoginRequested += (_, e) => login = e;
        welcome.BleSetupRequested += (_, _) => setUp++;
        // SetNewBox reports a nearby box while the searching panel is shown; the splash timer then
        // switches to ChoicePanel in real time.
        UiLoop.Invoke(() => { welcome.ShowSearching(); welcome.SetNewBox("SELTABEX-28E0", -60); });
        Assert.Contains("SearchingPanel", Screen());
        WaitFor("ChoicePanel");
        // "Sæt op" raises BleSetupRequested (counted in setUp); "Jeg har en boks" opens the login
        // form.
        ScreenHost.Execute("tap Sæt op");
        ScreenHost.Execute("tap Jeg har en boks");
        // Logging in with empty fields shows a message and does not raise LoginRequested.
        Assert.Contains("Udfyld e-mail og adgangskode.", ScreenHost.Execute("tap Log ind"));
        // The e-mail is typed with spaces around it; the login event carries it trimmed.
        ScreenHost.Execute("type EmailEntry  ole@example.dk ");
        ScreenHost.Execute("type PasswordEntry Hemmelig1");
        ScreenHost.Execute("tap Log ind");
        Assert.Equal(("ole@example.dk", "Hemmelig1"), login);
        Assert.Equal(1, setUp);
        // Going back from the login form returns to the choice panel.
        Assert.Contains("ChoicePanel", ScreenHost.Execute("tap Tilbage"));
    }

    [Fact]
    public void Welcome_reads_the_box_hotspot_qr_and_checks_the_sticker_code_against_the_box()
    {
        var name = new FakeSeltabexBox(Code).Name;
        var welcome = Host(() => new WelcomeOverlay());
        // ShowLoginFromGate opens the login view that has the QR scan button.
        UiLoop.Invoke(welcome.ShowLoginFromGate);
        ScreenHost.Execute($"tap {Num("Button \"Scan QR-kode\"")}");
        // The "qr" command feeds the scanner a payload. A WIFI: code whose network name is not a
        // box name is refused with a message.
        Assert.Contains("QR-koden er ikke fra en Seltabex-boks.", ScreenHost.Execute("qr WIFI:T:WPA;S:Naboen;P:x;;"));

        ScreenHost.Execute($"tap {Num("Button \"Scan QR-kode\"")}");
        // The box's own hotspot QR is accepted, and the overlay asks to connect to that box's
        // Wi-Fi.
        ScreenHost.Execute($"qr WIFI:T:WPA;S:{name};P:abcd-2345-efgh;;");
        var screen = Screen();
        Assert.Contains($"Forbind denne enhed til boksens wifi {name}.", screen);

        // A whole code typed into the first entry is spread over the three entries (the second
        // shows "2345"). It is checked against the box name, so a wrong last group shows the
        // error.
        ScreenHost.Execute("type CodeEntry1 ABCD-2345-EFGJ");
        Assert.Contains("Forkert kode", Screen());
        // Correcting only the third group clears the error and enables the connect button.
        ScreenHost.Execute("type CodeEntry3 efgh");
        screen = Screen();
        Assert.DoesNotContain("Forkert kode", screen);
        Assert.Contains("CodeEntry2 \"2345\"", screen);
        Assert.True(UiLoop.Invoke(() => welcome.FindByName<Button>("HotspotConnectButton").IsEnabled));
    }

    [Fact]
    public void Open_source_licences_show_the_licence_text()
    {
        UiLoop.InvokeAsync(() => OpenSourceLicensesPage.ShowAsync(Nav())).GetAwaiter().GetResult();
        // The button label comes from the same string resource the page uses, so the test follows
        // text changes.
        WaitFor(Strings.Get("OpenSource_ShowLicense"));
        ScreenHost.Execute("tap " + Strings.Get("OpenSource_ShowLicense"));
        Assert.Contains("TERMS AND CONDITIONS FOR USE, REPRODUCTION, AND DISTRIBUTION", WaitFor("TERMS AND CONDITIONS", 5));
    }

    [Fact]
    public async Task Onboarding_wizard_walks_boat_alarm_equipment_access_and_internet_to_the_download()
    {
        var wizard = Host(() => new OnboardingWizardOverlay());
        var sent = new List<string>();
        // Invariant formatting makes the height print with a dot, so "14,5" typed in the form
        // comes out as 14.5.
        wizard.BoatInfoSubmitted += (_, e) => sent.Add(FormattableString.Invariant($"{e.BoatName} {e.BoatType} {e.LengthFeet} {e.FuelType} {e.AlarmEmail} {e.Height}"));
        // Both handlers post their answer back to the UI loop; the wizard waits on ShowEquipment
        // and ShowDownload before it moves on.
        wizard.EquipmentRequested += (_, _) => UiLoop.Post(() => wizard.ShowEquipment(null, [new("tank", "1", "tank", "Tank 1", "Diesel", "")]));
        wizard.EquipmentNamed += (_, e) => sent.Add(string.Join(";", e));
        wizard.AccessSubmitted += (_, e) => sent.Add($"access {e.Closed}");
        wizard.DownloadRequested += (_, _) => UiLoop.Post(() => wizard.ShowDownload(new() { Finished = true,
            Items = [new() { Key = "firmware", State = "done" }, new() { Key = "maps", State = "done" }, new() { Key = "marinas", State = "done" }] }));
        wizard.Completed += (_, _) => sent.Add("completed");
        // The alarm contact is prefilled before the steps start, and the greeting uses the
        // prefilled name.
        UiLoop.Invoke(() => { wizard.Show(); wizard.PrefillAlarmContact("ejer@example.dk", "12345678", "Ole"); });
        Assert.Contains("Hej Ole.", Screen());
        WaitFor("StepBoatInfo");
        // "Næste" with no boat name is refused with a message and the wizard stays on the step.
        Assert.Contains("Angiv bådens navn.", ScreenHost.Execute("tap Næste"));
        ScreenHost.Execute("type BoatNameEntry Havørnen");
        ScreenHost.Execute("tap SailLabel");
        ScreenHost.Execute("tap +");
        ScreenHost.Execute("tap DieselLabel");
        ScreenHost.Execute("tap Næste");
        // Decimals are typed with a comma or a dot; the submitted height shows the comma form read
        // as 14.5.
        ScreenHost.Execute("type HeightEntry 14,5");
        ScreenHost.Execute("type BeamEntry 3,9");
        ScreenHost.Execute("type DraftEntry 1.9");
        ScreenHost.Execute("tap Næste");
        ScreenHost.Execute("tap AlarmNextButton");
        // The new name goes out through EquipmentNamed together with the item's type and id,
        // printed as "(tank, 1, Dieseltank)".
        ScreenHost.Execute($"type {Num("placeholder=\"Navn\"")} Dieseltank");
        ScreenHost.Execute("tap Næste");
        // Choosing open access makes AccessSubmitted report Closed as False.
        ScreenHost.Execute("tap AccessOpenLabel");
        ScreenHost.Execute("tap Næste");
        // Choosing 4G leads to the download step, which the handler answers at once with every
        // item done.
        ScreenHost.Execute("tap 4G");
        Assert.Contains("Alt er hentet.", Screen());
        ScreenHost.Execute("tap FinishButton");
        // The events arrive in step order, and the wizard hides itself after Completed.
        Assert.Equal(["Havørnen sail 30 Diesel ejer@example.dk 14.5", "(tank, 1, Dieseltank)", "access False", "completed"], sent);
        Assert.False(wizard.IsVisible);
    }
}

