/*
 * Handles the page's tap actions: running scene chips, opening the editor or moving a light card
 * to a group, toggling a card from a nearby surface, choosing the boat type and renaming groups.
 * The dialog handlers get the first window's page and return silently when there is none. The boat
 * type and custom group names are saved in Preferences and then redrawn, through SizeBoat then
 * UpdateBoat, or UpdateGroupLabels. After a successful scene run, local mode refreshes polling,
 * while remote mode calls HentVentendeAsync and reports the scene as queued.
 */
using System.Text.Json;
using Seltabex.Display.Controls;
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;

namespace Seltabex.Display.Views;

/// <summary>Shellys in switch mode, plus some services: on/off chips.</summary>
public partial class LightsPage : ContentView
{
    static readonly TimeSpan PressGrace = TimeSpan.FromSeconds(4);

    static readonly TimeSpan SwitchFetchInterval = TimeSpan.FromSeconds(3);

    static readonly string[] LightGroups = ["Navigation", "Interior", "Exterior", "More", "Unlisted"];

    static readonly TimeSpan PendingPollInterval = TimeSpan.FromSeconds(20);

    /// <summary>
    /// The engine counts as running only when Rapid data is present and above 100 RPM; missing
    /// Rapid data means not running.
    /// </summary>
    static bool IsEngineRunning(EngineSummary e) => e.Rapid is { } rapid && rapid.Rpm > 100;

    bool IsLitInOverflow(LightCardItem i) => GroupOf(i) == _overflowGroup && i.IsOn && i.IsReachable;

    static void StyleSection(Border section, BoxView line, int g, bool lit, bool glow, Color card)
    {
        var accent = GroupAccent(g);
        // Glow strength is 0.07 on dark and 0.04 on light themes, times 1.5 when lit, so a lit
        // dark-theme section mixes 0.105 of the accent into the card colour.
        var strength = (IsDarkTheme ? 0.07f : 0.04f) * (lit ? 1.5f : 1f);
        // With glow off the section is transparent; with glow on, the diagonal gradient fades to a
        // fully transparent card colour by 75%.
        section.Background = !glow
            ? Colors.Transparent
            : new LinearGradientBrush(new GradientStopCollection
            {
                new GradientStop(Mix(card, accent, strength), 0f),
                new GradientStop(card.WithAlpha(0f), 0.75f),
            }, new Point(0, 0), new Point(1, 1));
        section.Stroke = accent.WithAlpha(0.6f);
        var lineColor = accent.WithAlpha(0.4f);
        // The horizontal divider fades in over its first 20% and out over its last 20%.
        line.Background = new LinearGradientBrush(new GradientStopCollection
        {
            new GradientStop(lineColor.WithAlpha(0f), 0f),
            new GradientStop(lineColor, 0.2f),
            new GradientStop(lineColor, 0.8f),
            new GradientStop(lineColor.WithAlpha(0f), 1f),
        }, new Point(0, 0), new Point(1, 0));
    }

    /// <summary>How strongly a light function shows on the boat: the brightest lit item of that function.</summary>
    double FunctionLevel(LightFunction f) =>
        _items.Where(i => i.Function == f && i.IsOn)
              .Select(i => i.IsLightComponent ? Math.Clamp(i.Brightness / 100d, 0.2, 1d) : 1d)
              .DefaultIfEmpty(0d)
              .Max();

    /// <summary>
    /// Each call of the returned factory builds a new MemoryStream over the same byte array.
    /// </summary>
    static Func<Stream> StreamOf(byte[] bytes) => () => new MemoryStream(bytes);

    async void RunSceneChip(Border chip, AutomationScene scene, Color trykBg, Color normalBg)
    {
        // The chip keeps the pressed colour for the whole request and 600 ms more on success; on
        // failure it reverts at once.
        chip.BackgroundColor = trykBg;
        var ok = await _api.RunSceneAsync(scene.Id);
        await Task.Delay(ok ? 600 : 0);
        chip.BackgroundColor = normalBg;

        if (ok && !_remote.IsRemote)
        {
            // Runs in the background without being awaited: it refreshes at once and again 2.5 s
            // later, and any exception is swallowed.
            _ = Task.Run(async () =>
            {
                try
                {
                    await _polling.RefreshNowAsync();
                    await Task.Delay(2500);
                    await _polling.RefreshNowAsync();
                }
                catch
                {
                }
            });
        }
        else if (ok)
        {
            HentVentendeAsync();
        }

        var page = Application.Current?.Windows.FirstOrDefault()?.Page;
        if (page == null) return;

        // A failure shows the API's last error, or "?" when there is none; in remote mode a
        // success says the scene was queued.
        if (!ok)
            await page.DisplayAlertAsync(Strings.Get("Flows_RunFailed"), _api.LastError ?? "?", Strings.Get("Common_Ok"));
        else if (_remote.IsRemote)
            await page.DisplayAlertAsync(scene.Name, Strings.Get("Flows_Queued"), Strings.Get("Common_Ok"));
    }

    async void OnCardTapped(object? sender, TappedEventArgs e)
    {
        if ((sender as Element)?.BindingContext is not LightCardItem item) return;
        var page = Application.Current?.Windows.FirstOrDefault()?.Page;
        if (page == null) return;

        // A tap inside the card's top-right 60×60 corner opens the editor instead of the group
        // menu.
        if (sender is View view && e.GetPosition(view) is Point p && p.X > view.Width - 60 && p.Y < 60)
        {
            OpenEditor(item);
            return;
        }

        var names = Enumerable.Range(0, LightGroups.Length).Select(GroupName).ToArray();
        var choice = await page.DisplayActionSheet(Strings.Get("LightsPage_MoveToGroup"), Strings.Get("Common_Cancel"), null, names);
        // Cancelling returns a value that is not in names, so the index is -1 and the card stays
        // put.
        var g = Array.IndexOf(names, choice);
        if (g >= 0) MoveToGroup(item, g);
    }

    // Skifter lyset på kortet bag den trykkede flade, som et tryk på selve kortet.
    void ToggleItem(object sender)
    {
        // Walks up the parents to the first layout holding a LightCardView and stops there,
        // leaving an unreachable card unchanged.
        for (var e = sender as Element; e != null; e = e.Parent)
            if (e is Layout layout && layout.Children.OfType<LightCardView>().FirstOrDefault() is { } card)
            {
                if (card.IsReachable) card.SetOn(!card.IsOn);
                return;
            }
    }

    // ---- Boat --------------------------------------------------------------

    async void ChooseBoatType()
    {
        // Only boat types that have an image are offered; with fewer than two there is nothing to
        // choose.
        var types = Enum.GetValues<BoatType>().Where(_boatImages.ContainsKey).ToArray();
        if (types.Length < 2) return;
        var page = Application.Current?.Windows.FirstOrDefault()?.Page;
        if (page == null) return;

        var names = types.Select(t => Strings.Get("LightsPage_BoatType_" + t)).ToArray();
        var choice = await page.DisplayActionSheet(Strings.Get("LightsPage_BoatTypeTitle"), Strings.Get("Common_Cancel"), null, names);
        var index = Array.IndexOf(names, choice);
        if (index < 0) return;

        _boatType = types[index];
        Preferences.Default.Set(BoatTypeKey, (int)_boatType);
        SizeBoat();
        UpdateBoat();
    }

    async void RenameGroup(int g)
    {
        // Group 4, the last one ("Unlisted"), cannot be renamed, and renaming works only while
        // arranging.
        if (!_arranging || g == 4) return;
        var page = Application.Current?.Windows.FirstOrDefault()?.Page;
        if (page == null) return;

        var current = LoadGroupNames()?.ElementAtOrDefault(g);
        var name = await page.DisplayPromptAsync(
            Strings.Get("LightsPage_RenameGroup"),
            Strings.Get("LightsPage_RenameGroupHint"),
            Strings.Get("Common_Ok"),
            Strings.Get("Common_Cancel"),
            maxLength: 40,
            initialValue: current ?? GroupName(g));
        if (name == null) return;

        var names = LoadGroupNames() ?? Array.Empty<string>();
        // The stored array is padded to four entries so that groups 0–3 can be indexed; padded
        // slots stay null.
        if (names.Length < 4) Array.Resize(ref names, 4);
        // A blank name, or one equal to the default localized name, is stored as null, which
        // clears the custom name.
        names[g] = string.IsNullOrWhiteSpace(name) || name.Trim() == Strings.Get("LightsPage_Group_" + LightGroups[g])
            ? null!
            : name.Trim();
        Preferences.Default.Set(GroupNamesKey, JsonSerializer.Serialize(names));
        UpdateGroupLabels();
    }
}
