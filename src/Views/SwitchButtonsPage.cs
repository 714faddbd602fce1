/*
 * Shows a modal page that loads switch buttons and switch modules from the API and draws each one
 * as a card with an edit or change-bank action. On every Appearing event it reloads both lists. If
 * the page was built with a button id, it then opens the editor for that button once. An edit
 * copies the current list, applies the editor's result by id, saves the whole list, and adopts
 * only what the server returns before raising Changed. A bank change goes through a numeric prompt
 * and reloads both lists afterwards.
 */
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;

namespace Seltabex.Display.Views;

/// <summary>
/// Oversigt over definerede knapper og switchmoduler —
/// med redigering af knapper og skift af bank på moduler.
/// </summary>
public sealed class SwitchButtonsPage : ContentPage
{
    private readonly IApiClient _api;
    private readonly LiveDataStore _store;
    private readonly VerticalStackLayout _moduler = new() { Spacing = 10 };
    private readonly VerticalStackLayout _knapper = new() { Spacing = 10 };
    /// <summary>
    /// Last list that loaded or saved successfully. A failed load keeps it, so the page still shows
    /// the previous buttons.
    /// </summary>
    private List<SwitchButtonInfo> _liste = new();
    /// <summary>
    /// Id of a button to open in the editor on appearing. It is cleared only when a matching button
    /// is found, so an unmatched id is tried again on the next Appearing.
    /// </summary>
    private string? _aabn;

    /// <summary>
    /// Raised only after the server has accepted a save.
    /// </summary>
    public event EventHandler? Changed;

    public SwitchButtonsPage(IApiClient api, LiveDataStore store, string? aabn = null)
    {
        _api = api;
        _store = store;
        _aabn = aabn;

        this.SetAppThemeColor(BackgroundColorProperty, Color.FromArgb("#EDF0F5"), Color.FromArgb("#07091A"));

        var ny = Knap(Strings.Get("SwitchButtons_New"), primaer: true);
        ny.Clicked += async (_, _) => await RedigerAsync(null);

        var leje = new VerticalStackLayout
        {
            Spacing = 14,
            Padding = new Thickness(20, 18, 20, 32),
            MaximumWidthRequest = 760,
            Children =
            {
                Ui.Tekst(Strings.Get("SwitchButtons_Buttons"), str: 15, bold: true,
                    lys: "#0F1A2E", moerk: "#E8EDF5"),
                _knapper,
                ny,
                Ui.Tekst(Strings.Get("SwitchButtons_Modules"), str: 15, bold: true,
                    lys: "#0F1A2E", moerk: "#E8EDF5"),
                Ui.Tekst(Strings.Get("SwitchButtons_ModulesHint"), str: 12,
                    lys: "#5A6880", moerk: "#8A9AB8"),
                _moduler,
            },
        };

        var gitter = new Grid
        {
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) },
        };
        gitter.Add(Ui.Hoved(Strings.Get("SwitchButtons_Title"),
            async () => await Navigation.PopModalAsync(animated: false)), 0, 0);
        gitter.Add(new ScrollView { Content = leje }, 0, 1);
        Content = gitter;

        // Appearing can fire more than once, for example after the editor modal closes, so both
        // lists are fetched again each time.
        Appearing += async (_, _) =>
        {
            await HentAsync();
            if (_aabn is { } id)
            {
                var knap = _liste.FirstOrDefault(d => d.Id == id);
                if (knap is not null)
                {
                    _aabn = null;
                    await RedigerAsync(knap);
                }
            }
        };
    }

    // ----- Hent -----

    private async Task HentAsync()
    {
        var knapper = await _api.GetSwitchButtonsAsync();
        var moduler = await _api.GetYdSwitchDevicesAsync();

        // A null result means the button fetch failed, so the cached list is kept rather than
        // cleared.
        _liste = knapper ?? _liste;
        TegnKnapper(fejl: knapper is null);
        TegnModuler(moduler);
    }

    private void TegnKnapper(bool fejl)
    {
        _knapper.Children.Clear();

        // The unavailable text appears only when the fetch failed and nothing is cached. With a
        // cached list, the old buttons are drawn instead.
        if (fejl && _liste.Count == 0)
        {
            _knapper.Children.Add(Ui.Tekst(Strings.Get("SwitchButtons_Unavailable"),
                str: 13, lys: "#0F1A2E", moerk: "#E8EDF5"));
            return;
        }
        if (_liste.Count == 0)
        {
            _knapper.Children.Add(Ui.Tekst(Strings.Get("SwitchButtons_NoButtons"),
                str: 13, lys: "#5A6880", moerk: "#8A9AB8"));
            return;
        }

        foreach (var knap in _liste)
        {
            // Each member is formatted from its bank and channel and the results are joined with
            // commas. An empty member list gives an empty string, which is replaced by the
            // no-members text below.
            var medlemmer = string.Join(", ", knap.Members.Select(
                m => Strings.Format("SwitchButtons_Channel", m.Bank, m.Channel)));

            var boks = new VerticalStackLayout
            {
                Spacing = 2,
                Children =
                {
                    Ui.Tekst(knap.Name, str: 15, bold: true,
                        lys: "#0F1A2E", moerk: "#E8EDF5"),
                    Ui.Tekst(medlemmer.Length > 0 ? medlemmer : Strings.Get("SwitchButtons_NoMembers"),
                        str: 12, lys: "#5A6880", moerk: "#8A9AB8"),
                },
            };
            if (knap.ConfirmOff)
            {
                boks.Children.Add(Ui.Tekst(Strings.Get("SwitchButtons_ConfirmOff"), str: 12,
                    lys: "#047857", moerk: "#6EE7A8"));
            }

            var redigerKnap = Knap(Strings.Get("SwitchButtons_Edit"));
            // Each card's handler captures its own button.
            var valgt = knap;
            redigerKnap.Clicked += async (_, _) => await RedigerAsync(valgt);

            _knapper.Children.Add(Ui.Kort(Ui.Raekke(boks, redigerKnap, false)));
        }
    }

    private void TegnModuler(List<YdSwitchDeviceInfo>? moduler)
    {
        _moduler.Children.Clear();

        if (moduler is null)
        {
            _moduler.Children.Add(Ui.Tekst(Strings.Get("SwitchButtons_Unavailable"), str: 13,
                lys: "#0F1A2E", moerk: "#E8EDF5"));
            return;
        }
        if (moduler.Count == 0)
        {
            _moduler.Children.Add(Ui.Tekst(Strings.Get("SwitchButtons_NoModules"), str: 13,
                lys: "#5A6880", moerk: "#8A9AB8"));
            return;
        }

        foreach (var m in moduler)
        {
            // A module without a known bank shows the bank-unknown text.
            var bank = m.Bank?.ToString() ?? Strings.Get("SwitchButtons_BankUnknown");
            // Channels are sorted by number, and state 1 becomes a filled dot while any other
            // state becomes a hollow one. For example, channel 2 in state 0 and channel 1 in state
            // 1 give "1:●  2:○".
            var kanaler = string.Join("  ", m.Channels.OrderBy(c => c.Channel)
                .Select(c => $"{c.Channel}:{(c.State == 1 ? "●" : "○")}"));

            var boks = new VerticalStackLayout
            {
                Spacing = 2,
                Children =
                {
                    Ui.Tekst(m.ModelId, str: 15, bold: true,
                        lys: "#0F1A2E", moerk: "#E8EDF5"),
                    Ui.Tekst(Strings.Format("SwitchButtons_ModuleLine", bank, m.Source, m.SerialCode ?? "-"),
                        str: 12, lys: "#5A6880", moerk: "#8A9AB8"),
                },
            };
            // The channel line is added only when the module reports at least one channel.
            if (kanaler.Length > 0)
            {
                boks.Children.Add(Ui.Tekst(kanaler, str: 12,
                    lys: "#5A6880", moerk: "#8A9AB8"));
            }

            var bankKnap = Knap(Strings.Get("SwitchButtons_ChangeBank"));
            var valgt = m;
            bankKnap.Clicked += async (_, _) => await SkiftBankAsync(valgt);

            _moduler.Children.Add(Ui.Kort(Ui.Raekke(boks, bankKnap, false)));
        }
    }

    private async Task SkiftBankAsync(YdSwitchDeviceInfo m)
    {
        // The prompt is pre-filled with the current bank, or "0" when the bank is unknown, and
        // accepts at most three characters.
        var svar = await DisplayPromptAsync(
            Strings.Get("SwitchButtons_BankPromptTitle"),
            Strings.Format("SwitchButtons_BankPromptText", m.ModelId),
            Strings.Get("Common_Ok"),
            Strings.Get("Common_Cancel"),
            maxLength: 3,
            initialValue: m.Bank?.ToString() ?? "0",
            keyboard: Keyboard.Numeric);
        // A null answer means the user cancelled, so nothing is sent.
        if (svar is null)
        {
            return;
        }

        // Trimmed input must parse to an integer from 0 to 252. For example, "253", "-1" or "ab"
        // shows the invalid message and sends nothing.
        if (!int.TryParse(svar.Trim(), out var bank) || bank < 0 || bank > 252)
        {
            await DisplayAlertAsync(Strings.Get("SwitchButtons_BankPromptTitle"),
                Strings.Get("SwitchButtons_BankInvalid"), Strings.Get("Common_Ok"));
            return;
        }

        // The result has three states: true means confirmed, false means not confirmed, and null
        // means the call failed.
        var resultat = await _api.SetYdSwitchBankAsync(m.Source, bank);
        var besked = resultat switch
        {
            true => Strings.Format("SwitchButtons_BankConfirmed", bank),
            false => Strings.Get("SwitchButtons_BankNotConfirmed"),
            null => Strings.Get("SwitchButtons_BankFailed"),
        };
        await DisplayAlertAsync(Strings.Get("SwitchButtons_BankPromptTitle"),
            besked, Strings.Get("Common_Ok"));
        // The page reloads whatever the outcome, so the cards show the banks the modules now
        // report.
        await HentAsync();
    }

    // ----- Redigering -----

    private async Task RedigerAsync(SwitchButtonInfo? knap)
    {
        var editor = new SwitchButtonEditPage(knap, _store, _liste);
        // A null result means the editor was closed without a change.
        editor.Done += async (_, resultat) =>
        {
            if (resultat is null)
            {
                return;
            }

            // The edit works on a copy, so _liste stays unchanged if the save fails.
            var liste = _liste.ToList();
            // A new button has no index (-1) and is appended. Deleting a button that was never in
            // the list leaves the copy unchanged, but the list is still saved.
            var ix = knap is null ? -1 : liste.FindIndex(b => b.Id == knap.Id);
            if (resultat.Delete)
            {
                if (ix >= 0) { liste.RemoveAt(ix); }
            }
            else if (ix >= 0) { liste[ix] = resultat.Button; }
            else { liste.Add(resultat.Button); }

            // The whole list is sent, and a null reply means the save failed.
            var gemt = await _api.SaveSwitchButtonsAsync(liste);
            if (gemt is null)
            {
                await DisplayAlertAsync(Strings.Get("SwitchButtons_Title"),
                    Strings.Get("SwitchButtons_SaveFailed"), Strings.Get("Common_Ok"));
                return;
            }

            // The list returned by the server replaces the local one, so the cards show what was
            // actually stored.
            _liste = gemt;
            // Only the buttons are redrawn; the module cards are left as they were.
            TegnKnapper(fejl: false);
            Changed?.Invoke(this, EventArgs.Empty);
        };

        // The editor is wrapped in a NavigationPage with its bar hidden and shown modally without
        // animation.
        NavigationPage.SetHasNavigationBar(editor, false);
        await Navigation.PushModalAsync(new NavigationPage(editor), animated: false);
    }

    private static Button Knap(string tekst, bool primaer = false) => Ui.Knap(tekst, primaer);
}
