/*
 * Builds a modal page that creates or edits a switch button as a name, a set of (bank, channel)
 * members and an optional confirm-before-off text. The constructor builds the channel list from
 * the store's bus data and the button's existing members, and a manual row can add more channels
 * later. Every checkbox row is recorded in _kanaler. Saving, deleting, the header close and the
 * back button all end in LukAsync, which pops the modal once and raises Done with a Result, or
 * null for a cancel.
 */
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;

namespace Seltabex.Display.Views;

/// <summary>Rediger eller tilføj en kontakt ud fra kanaler. Returnerer hele kontakten — eller sletning.</summary>
public sealed class SwitchButtonEditPage : ContentPage
{
    readonly Entry _navn;
    readonly CheckBox _bekraeft;
    readonly Entry _bekraeftTekst;
    readonly VerticalStackLayout _bekraeftFelt;
    /// <summary>
    /// One entry per channel row, in display order: the sorted initial channels first, then manual
    /// additions. Gem builds the members from the checked entries, and the manual add looks here
    /// first so no channel gets a second row.
    /// </summary>
    readonly List<(int Bank, int Kanal, CheckBox Boks)> _kanaler = [];
    readonly SwitchButtonInfo? _original;
    /// <summary>
    /// Set by the first LukAsync call. Later taps on save, delete, close or back then neither pop
    /// the modal again nor raise Done twice.
    /// </summary>
    bool _faerdig;

    /// <param name="knap">Den eksisterende kontakt, der redigeres; ellers ny (null).</param>
    /// <param name="store">Til kanalnavne og hvilke kanaler bussen allerede bruger.</param>
    /// <param name="alle">Alle kontakter — der markeres med hvilke kanaler andre allerede bruger.</param>
    public SwitchButtonEditPage(SwitchButtonInfo? knap, LiveDataStore store, IReadOnlyList<SwitchButtonInfo> alle)
    {
        _original = knap;
        this.SetAppThemeColor(BackgroundColorProperty, Color.FromArgb("#EDF0F5"), Color.FromArgb("#07091A"));

        _navn = Ui.Felt(knap?.Name ?? "", Strings.Get("SwitchButtons_NamePlaceholder"));

        _bekraeft = new CheckBox { IsChecked = knap?.ConfirmOff ?? false, Color = Color.FromArgb("#10B981"), VerticalOptions = LayoutOptions.Center };
        _bekraeftTekst = Ui.Felt(knap?.ConfirmText ?? "", Strings.Get("SwitchButtons_ConfirmTextPlaceholder"));
        var bekraeftIndhold = new VerticalStackLayout { Spacing = 6, IsVisible = _bekraeft.IsChecked };
        bekraeftIndhold.Children.Add(Ui.Tekst(Strings.Get("SwitchButtons_ConfirmText"), 13, true));
        bekraeftIndhold.Children.Add(Ui.Ramme(_bekraeftTekst));
        _bekraeftFelt = bekraeftIndhold;
        // The text field only shows while confirmation is on, and Gem drops the text when the box
        // is unchecked, so a hidden stale text is never saved.
        _bekraeft.CheckedChanged += (_, e) => _bekraeftFelt.IsVisible = e.Value;

        // Kanalerne: dem bussen kender, plus dem der allerede findes på kontakten, men ikke høres
        // — så en kontakt aldrig kun vises delvist. Sorteret efter bank og kanal.
        var valgte = knap?.Members.Select(m => (m.Bank, m.Channel)).ToHashSet() ?? [];
        // Example: the bus has bank 1 with channels 1 and 2, and the button holds (1,2) and (3,5).
        // The list becomes (1,1), (1,2), (3,5), because Distinct drops the repeated (1,2) and the
        // sort orders by bank, then channel.
        var kanaler = (store.BusData?.SwitchBanks ?? [])
            .SelectMany(b => b.Channels.Select(c => (b.Instance, c.Channel)))
            .Concat(valgte)
            .Distinct()
            .OrderBy(k => k.Item1).ThenBy(k => k.Item2)
            .ToList();

        // Hvilke kanaler andre kontakter allerede bruger — en kanal kan godt sidde på flere.
        var brugtAf = alle.Where(b => b.Id != knap?.Id)
            .SelectMany(b => b.Members.Select(m => (Kanal: (m.Bank, m.Channel), b.Name)))
            .GroupBy(x => x.Kanal)
            .ToDictionary(g => g.Key, g => string.Join(", ", g.Select(x => x.Name)));

        var kanalListe = new VerticalStackLayout { Spacing = 2 };
        // Unlike kanaler, this holds only channels the bus reports. In the example above, (3,5) is
        // missing from this set, so its row is marked as not heard.
        var paaBussen = (store.BusData?.SwitchBanks ?? []).SelectMany(b => b.Channels.Select(c => (b.Instance, c.Channel))).ToHashSet();

        // Shared by the initial loop and the manual add, so manually added rows get the same
        // sensor name, not-heard marker and other-button names. Each call appends one row to
        // kanalListe and one entry to _kanaler.
        void TilfoejKanal(int bank, int kanal, bool valgt)
        {
            var boks = new CheckBox { IsChecked = valgt, Color = Color.FromArgb("#10B981"), VerticalOptions = LayoutOptions.Center };
            var sensorNavn = store.FindSensorName("switch", $"{bank}:{kanal}");
            var tekst = Strings.Format("SwitchButtons_Channel", bank, kanal) + (!string.IsNullOrEmpty(sensorNavn) ? " · " + sensorNavn : "");
            if (!paaBussen.Contains((bank, kanal)))
                tekst += " · " + Strings.Get("SwitchButtons_NotHeard");
            // brugtAf excludes the button being edited, so only other buttons are listed, e.g. "
            // (Lys, Pumpe)".
            if (brugtAf.TryGetValue((bank, kanal), out var andre))
                tekst += "  (" + andre + ")";
            var label = Ui.Tekst(tekst, 14);
            label.VerticalOptions = LayoutOptions.Center;
            // Tapping the label toggles the checkbox, so the whole row acts as the hit target.
            label.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => boks.IsChecked = !boks.IsChecked) });
            kanalListe.Children.Add(Ui.Raekke(boks, label));
            _kanaler.Add((bank, kanal, boks));
        }

        // Kept in a variable so the manual add can remove the "no channels" placeholder when it
        // adds the first row.
        Label? ingen = null;
        if (kanaler.Count == 0)
        {
            ingen = Ui.Tekst(Strings.Get("SwitchButtons_NoChannels"), 13, false, "#5A6880", "#8A9AB8");
            kanalListe.Children.Add(ingen);
        }
        foreach (var (bank, kanal) in kanaler)
            TilfoejKanal(bank, kanal, valgte.Contains((bank, kanal)));

        // Kanaler der ikke er med i busbilledet endnu — bussens lister kan komme senere eller være
        // tomme den ene gang. Skrives banken og kanalen selv, kan kontakten oprettes (og udvides)
        // uden først at klikke sig gennem busbilledet.
        var manuelBank = Ui.Felt("", Strings.Get("SwitchButtons_ManualBank"));
        manuelBank.Keyboard = Keyboard.Numeric;
        var manuelKanal = Ui.Felt("", Strings.Get("SwitchButtons_ManualChannel"));
        manuelKanal.Keyboard = Keyboard.Numeric;
        var tilfoej = Ui.Knap(Strings.Get("SwitchButtons_ManualAdd"), false);
        tilfoej.Clicked += async (_, _) =>
        {
            // After trimming, the bank must be 0 to 252 and the channel 1 to 28. Empty or
            // non-numeric text fails TryParse and gets the same alert, and nothing is added.
            if (!int.TryParse(manuelBank.Text?.Trim(), out var bank) || bank is < 0 or > 252
                || !int.TryParse(manuelKanal.Text?.Trim(), out var kanal) || kanal is < 1 or > 28)
            {
                await DisplayAlertAsync(Strings.Get("SwitchButtons_EditTitle"), Strings.Get("SwitchButtons_ManualInvalid"), Strings.Get("Common_Ok"));
                return;
            }
            // For a value tuple, FirstOrDefault returns a default tuple whose Boks is null when no
            // row matches. The null check below relies on this.
            var findes = _kanaler.FirstOrDefault(k => k.Bank == bank && k.Kanal == kanal);
            if (findes.Boks is not null)
            {
                findes.Boks.IsChecked = true;
                return; // findes i forvejen — blot markér den
            }
            if (ingen is not null)
            {
                kanalListe.Children.Remove(ingen);
                ingen = null;
            }
            TilfoejKanal(bank, kanal, true);
            // Only the channel field is cleared, so several channels on one bank can be added
            // without retyping the bank.
            manuelKanal.Text = "";
        };
        var manuelRaekke = new Grid { ColumnSpacing = 10 };
        manuelRaekke.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        manuelRaekke.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        manuelRaekke.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        manuelRaekke.Add(Ui.Ramme(manuelBank), 0, 0);
        manuelRaekke.Add(Ui.Ramme(manuelKanal), 1, 0);
        tilfoej.VerticalOptions = LayoutOptions.Center;
        manuelRaekke.Add(tilfoej, 2, 0);

        var bekraeftLabel = Ui.Tekst(Strings.Get("SwitchButtons_ConfirmOff"), 14);
        bekraeftLabel.VerticalOptions = LayoutOptions.Center;
        bekraeftLabel.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => _bekraeft.IsChecked = !_bekraeft.IsChecked) });

        var gem = Ui.Knap(Strings.Get("SwitchButtons_Save"));
        gem.Clicked += async (_, _) => await Gem();
        var handlinger = new HorizontalStackLayout { Spacing = 10, HorizontalOptions = LayoutOptions.End, Children = { gem } };
        // Delete only exists for an existing button. Inserting at index 0 places it before the
        // save button.
        if (knap is not null)
        {
            var slet = Ui.Knap(Strings.Get("SwitchButtons_Delete"), false);
            slet.Clicked += async (_, _) =>
            {
                // The delete result carries the unchanged original button with Delete set, and it
                // is sent only if the user confirms the alert.
                if (await DisplayAlertAsync(knap.Name, Strings.Format("SwitchButtons_DeleteConfirm", knap.Name),
                    Strings.Get("SwitchButtons_Delete"), Strings.Get("Common_Cancel")))
                    await LukAsync(new(knap, Delete: true));
            };
            handlinger.Children.Insert(0, slet);
        }

        var indhold = new VerticalStackLayout { Spacing = 14, Padding = new Thickness(20, 18, 20, 32), MaximumWidthRequest = 760,
            Children =
            {
                Ui.Tekst(Strings.Get("SwitchButtons_Name"), 13, true),
                Ui.Ramme(_navn),
                Ui.Tekst(Strings.Get("SwitchButtons_Channels"), 13, true),
                Ui.Kort(kanalListe),
                Ui.Tekst(Strings.Get("SwitchButtons_ManualTitle"), 13, true),
                Ui.Tekst(Strings.Get("SwitchButtons_ManualHint"), 12, false, "#5A6880", "#8A9AB8"),
                manuelRaekke,
                Ui.Raekke(_bekraeft, bekraeftLabel),
                Ui.Tekst(Strings.Get("SwitchButtons_ConfirmOffHint"), 12, false, "#5A6880", "#8A9AB8"),
                _bekraeftFelt,
                handlinger,
            }
        };

        var side = new Grid { RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) } };
        // The header's close action counts as a cancel and sends a null result.
        side.Add(Ui.Hoved(Strings.Get(knap is null ? "SwitchButtons_NewTitle" : "SwitchButtons_EditTitle"), () => LukAsync(null)), 0, 0);
        side.Add(new ScrollView { Content = indhold }, 0, 1);
        Content = side;
    }

    /// <summary>
    /// Checks happen in order: first a non-blank trimmed name, then at least one checked channel.
    /// Either failure shows an alert and leaves the page open with its input intact.
    /// </summary>
    async Task Gem()
    {
        var navn = _navn.Text?.Trim() ?? "";
        if (navn.Length == 0)
        {
            await DisplayAlertAsync(Strings.Get("SwitchButtons_EditTitle"), Strings.Get("SwitchButtons_NameMissing"), Strings.Get("Common_Ok"));
            return;
        }
        var medlemmer = _kanaler.Where(k => k.Boks.IsChecked)
            .Select(k => new SwitchButtonMember { Bank = k.Bank, Channel = k.Kanal })
            .ToList();
        if (medlemmer.Count == 0)
        {
            await DisplayAlertAsync(Strings.Get("SwitchButtons_EditTitle"), Strings.Get("SwitchButtons_ChannelsMissing"), Strings.Get("Common_Ok"));
            return;
        }
        var tekst = _bekraeftTekst.Text?.Trim();
        // ConfirmText becomes null when confirmation is off or the text is blank. The Id stays
        // empty for a new button, as the inline comment notes.
        var resultat = new SwitchButtonInfo
        {
            Id = _original?.Id ?? "", // tom = ny
            Name = navn,
            Members = medlemmer,
            ConfirmOff = _bekraeft.IsChecked,
            ConfirmText = _bekraeft.IsChecked && !string.IsNullOrWhiteSpace(tekst) ? tekst : null,
        };
        await LukAsync(new(resultat, Delete: false));
    }

    /// <summary>
    /// A null r means cancel. The modal is popped without animation before Done is raised, so
    /// handlers run after the page has left the modal stack.
    /// </summary>
    async Task LukAsync(Result? r)
    {
        if (_faerdig) return;
        _faerdig = true;
        await Navigation.PopModalAsync(false);
        Done?.Invoke(this, r);
    }

    /// <summary>
    /// Returning true stops the default back navigation, and the close then goes through LukAsync
    /// as a cancel, so Done still fires exactly once.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        _ = LukAsync(null);
        return true;
    }

    /// <summary>
    /// Raised once per page, with null for a cancel, or a Result holding either the saved button or
    /// the delete request.
    /// </summary>
    public event EventHandler<Result?>? Done;

    /// <param name="Button">Den redigerede kontakt (null når det kun drejer sig om sletningen).</param>
    /// <param name="Delete">Skal kontakten slettes?</param>
    public sealed record Result(SwitchButtonInfo? Button, bool Delete);
}
