/*
 * Lets the user add single cards to the instrument page, or replace the page with a ready-made
 * template. OnAddCardTapped builds a list that pairs each picker item with the layout entry it
 * would create. It covers missing card types, the Shelly switch and light channels, per-engine and
 * per-battery copies, a spacer and container variants. It shows the list in a picker sheet, writes
 * the chosen entry into BoatSettings.InstrumentLayout and saves. The sheet returns an index into
 * the same list, so the item order and the option order must stay matched. OnLayoutsTapped
 * previews every template from Templates() against the current settings and applies the one
 * picked.
 */
using Seltabex.Display.Controls;
using Seltabex.Display.Models;

namespace Seltabex.Display.Views;

public partial class InstrumentsPage : global::Microsoft.Maui.Controls.ContentView
{
    /// <summary>
    /// Returns early without any prompt when the store has no boat settings yet.
    /// </summary>
    private async void OnAddCardTapped(object sender, global::Microsoft.Maui.Controls.TappedEventArgs e)
    {
        var settings = _store.BoatSettings;
        if (settings is null) return;
        // Kun eksplicitte kort (Ref == null) blokerer en type - standard-placeringen fra BuildCards,
        // som dækker alle tilsluttede motorer og batterier, må aldrig hindre tilføjelse af flere.
        var present = PageAndContainerEntries(settings.InstrumentLayout)
            .Where(c => c.Enabled)
            .Select(c => c.Ref is null ? c.Type : $"{c.Type}:{c.Ref}")
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Each tuple keeps the picker item and its prepared layout entry together, so reordering
        // or inserting never separates the two.
        var options = new List<(CardPickerItem Item, InstrumentCardSetting Setting)>();
        // OrderBy is stable, so types with equal group order stay in enum declaration order.
        foreach (var t in Enum.GetValues<InstrumentCardType>().OrderBy(t => CardGroup(t).Order))
        {
            if (t is InstrumentCardType.Light or InstrumentCardType.LightWide or InstrumentCardType.BusInfo
                or InstrumentCardType.PageLeft or InstrumentCardType.PageCenter or InstrumentCardType.PageRight or InstrumentCardType.PageHidden
                or InstrumentCardType.ContainerGroup or InstrumentCardType.ContainerCenter) continue; // lagt til via kortets egen menu/knap
            // A type is skipped only when an enabled ref-less entry of that type exists, because
            // only those add the bare type name to present. Entries with a Ref add "Type:Ref" and
            // never match here.
            if (present.Contains(t.ToString())) continue;
            options.Add((PickerItem(t, null, null), new InstrumentCardSetting { Type = t.ToString(), Enabled = true }));
        }
        // Lys, pr. sikrings-/relækanal, frit bundet til matchende Shelly-komponenter.
        var lightsGroup = Seltabex.Display.Core.Strings.Get("CardPicker_GroupLights");
        var lightOptions = new List<(CardPickerItem Item, InstrumentCardSetting Setting)>();
        foreach (var device in _store.ShellyDevices)
        {
            foreach (var component in device.Components ?? new List<ShellyComponent>())
            {
                // Only components of kind "switch" or "light" become light cards; all other kinds
                // are ignored.
                if (component.Kind is not ("switch" or "light")) continue;
                var lightRef = LightInstrumentCard.MakeRef(device.Name, component.Id);
                var lightName = component.DisplayName ?? device.DisplayName ?? device.Name;
                // The Id suffix is added only when the component has no own name and the device
                // lists more than one component. For example, Id 0 becomes " · 1". The count
                // includes components of every kind.
                if (component.DisplayName == null && (device.Components?.Count ?? 0) > 1) lightName += $" · {component.Id + 1}";
                // Each channel is offered as a narrow 1x1 card and as a wide 2x1 card, and each is
                // checked on its own against present. Adding one width leaves the other still
                // offered.
                if (!present.Contains($"{InstrumentCardType.Light}:{lightRef}"))
                {
                    lightOptions.Add((new CardPickerItem(lightsGroup, lightName, CardIcons.For(InstrumentCardType.Light), null,
                            () => new LightInstrumentCard(device.Name, component.Id, _api, _remote, false), 1, 1),
                        new InstrumentCardSetting { Type = InstrumentCardType.Light.ToString(), Enabled = true, Ref = lightRef }));
                }

                if (!present.Contains($"{InstrumentCardType.LightWide}:{lightRef}"))
                {
                    lightOptions.Add((new CardPickerItem(lightsGroup, lightName, CardIcons.For(InstrumentCardType.LightWide), Seltabex.Display.Core.Strings.Get("InstrumentCard_WidthFull"),
                            () => new LightInstrumentCard(device.Name, component.Id, _api, _remote, true), 2, 1),
                        new InstrumentCardSetting { Type = InstrumentCardType.LightWide.ToString(), Enabled = true, Ref = lightRef }));
                }
            }
        }

        // Samme motor- og batterikort fast i den automatiske opsætning kan også føjes til bruger-listen som flere kopier.
        foreach (var t in new[] { InstrumentCardType.EngineRpm, InstrumentCardType.EngineTemp })
        {
            // Single-engine boats: no engine picker.
            if (_store.Engines.Count <= 1) break;
            // Ordering by Instance keeps the inserted copies in instance order, since each one
            // lands after the last option of its type.
            foreach (var engine in _store.Engines.OrderBy(x => x.Instance))
            {
                var ref_ = CardSource.MakeRef(engine.Instance.ToString());
                if (present.Contains($"{t}:{ref_}")) continue;
                // The fallback name is one-based, so instance 0 becomes "Motor 1".
                var name = _store.FindSensorName("engine", engine.Instance.ToString()) ?? $"Motor {engine.Instance + 1}";
                InsertAfterType(options, t, (PickerItem(t, ref_, name), new InstrumentCardSetting { Type = t.ToString(), Enabled = true, Ref = ref_ }));
            }
        }

        // A spacer is always offered. Its ref ends in eight random hex characters, so any number
        // of spacers can coexist and the duplicate check further down never matches one.
        options.Add((new CardPickerItem(Seltabex.Display.Core.Strings.Get(CardGroup(InstrumentCardType.Spacer).Item1), CardTypeLabel(InstrumentCardType.Spacer), CardIcons.For(InstrumentCardType.Spacer), null, null, 1, 1),
            new InstrumentCardSetting { Type = InstrumentCardType.Spacer.ToString(), Enabled = true, Ref = "plads:" + Guid.NewGuid().ToString("N")[..8] }));
        // This gives three options for each width suffix: one row with no size, two rows with
        // Medium and three rows with Large. ContainerWidthSuffixes and ContainerDivisors are read
        // with the same index. Each option gets its own random ref.
        for (var id = 0; id < ContainerWidthSuffixes.Length; id++)
        foreach (var (rows, size) in new[] { (1, (string?)null), (2, CardSizeCodes.Code(CardSize.Medium)), (3, CardSizeCodes.Code(CardSize.Large)) })
        {
            options.Add((new CardPickerItem(Seltabex.Display.Core.Strings.Get(CardGroup(InstrumentCardType.Container).Item1), CardTypeLabel(InstrumentCardType.Container), CardIcons.For(InstrumentCardType.Container), WidthPrefix(ContainerDivisors[id]) + ContainerRowsText(rows), null, 1, 1),
                new InstrumentCardSetting { Type = InstrumentCardType.Container.ToString(), Enabled = true, Ref = ContainerPrefix + Guid.NewGuid().ToString("N")[..8], Name = "left" + ContainerWidthSuffixes[id], Size = size }));
        }
        // Per-battery cards are offered only when more than one battery is known. They are ordered
        // by Source, then Instance, and a battery is skipped when a card with its ref is already
        // present.
        if (_store.Batteries.Count > 1)
        {
            foreach (var b in _store.Batteries.OrderBy(b => b.Source).ThenBy(b => b.Instance))
            {
                var ref_ = CardSource.MakeRef(b.Key);
                if (present.Contains($"{InstrumentCardType.Battery}:{ref_}")) continue;
                var label = Seltabex.Display.Controls.BatteryLabel.For(_store, b, _store.Batteries.Count);
                InsertAfterType(options, InstrumentCardType.Battery, (PickerItem(InstrumentCardType.Battery, ref_, label), new InstrumentCardSetting { Type = InstrumentCardType.Battery.ToString(), Enabled = true, Ref = ref_ }));
            }
        }

        // Light options go last, after every grouped type option.
        options.AddRange(lightOptions);
        if (options.Count == 0)
        {
            await DisplayAlertAsync(Seltabex.Display.Core.Strings.Get("CardPicker_Title"), "Alle kort ligger allerede på siden.",
                Seltabex.Display.Core.Strings.Get("Common_Ok"));
            return;
        }

        // The picker sheet is hosted in the page's root Grid, so nothing is shown when Content has
        // a different type.
        if (Content is not global::Microsoft.Maui.Controls.Grid root) return;
        var selection = await Seltabex.Display.Controls.CardPickerSheet.ShowAsync(
            root,
            global::Seltabex.Display.Core.Strings.Get("CardPicker_Title"),
            options.Select(o => o.Item).ToList(),
            Seltabex.Display.Services.CardPreviewData.Build(_store));
        // A null selection means the sheet was dismissed. Otherwise the value indexes both the
        // items list and options.
        if (selection is not { } i) return;

        var setting = options[i].Setting;
        // Settings are read again after the await, so the change goes into the settings object the
        // store holds now. If those settings are gone, nothing is changed.
        settings = _store.BoatSettings;
        if (settings is null) return;
        // An empty current page name is stored as a null Page.
        setting.Page = _currentPage == "" ? null : _currentPage; // lagt til på den aktuelle side
        // Et aktivt kort af samme familie, men af en anden type, erstattes af det tilføjede kort i stedet for at stå dobbelt.
        var chosen = Enum.TryParse<InstrumentCardType>(setting.Type, out var parsed) ? parsed : (InstrumentCardType?)null;
        // The replacement candidate is the first enabled, ref-less entry on the page whose type
        // differs from the added type but has the same CardFamily. A type that fails to parse
        // never has a candidate.
        var replacement = chosen is InstrumentCardType addedType
            ? PageEntries(settings.InstrumentLayout).FirstOrDefault(c => c.Enabled && c.Ref is null && Enum.TryParse<InstrumentCardType>(c.Type, out var type) && type != addedType && CardFamily(type) == CardFamily(addedType))
            : null;
        // An exact match needs both Type and Ref to be equal, and it also finds disabled entries,
        // so a hidden card is reused rather than duplicated.
        var same = PageEntries(settings.InstrumentLayout).FirstOrDefault(c => c.Type == setting.Type && c.Ref == setting.Ref);
        if (same is not null)
        {
            // Findes kortet allerede, vises det igen med den valgte størrelse.
            same.Enabled = true;
            // Only Enabled and Size are updated. The existing entry keeps its own Page and
            // position.
            same.Size = setting.Size;
        }
        else if (replacement is not null)
        {
            // Inserting at the replacement's index puts the new card in the place of the card it
            // replaces.
            settings.InstrumentLayout.Insert(settings.InstrumentLayout.IndexOf(replacement), setting);
        }
        else
        {
            settings.InstrumentLayout.Add(setting);
        }
        // The family card is disabled in both the reused-entry case and the new-entry case, so two
        // cards of one family never stay active side by side.
        if (replacement is not null) replacement.Enabled = false;
        await SaveLayoutAsync();
    }

    /// <summary>
    /// Inserts an option directly after the last option of the same card type. If there is none,
    /// for example because that type was already on the page and left out, it goes after the last
    /// option in the same picker group. Otherwise it is appended.
    /// </summary>
    static void InsertAfterType(List<(CardPickerItem Item, InstrumentCardSetting Setting)> options, InstrumentCardType type, (CardPickerItem Item, InstrumentCardSetting Setting) option)
    {
        var index = options.FindLastIndex(o => o.Setting.Type == type.ToString());
        if (index < 0) index = options.FindLastIndex(o => o.Item.Group == option.Item.Group);
        options.Insert(index < 0 ? options.Count : index + 1, option);
    }

    /// <summary>
    /// Each template name is a string key. It is localized as the title, and with "_Desc" appended
    /// as the description. The overview template lists each type that is its own family
    /// representative, leaving out Anchor, Light and BusInfo, in group order.
    /// </summary>
    IReadOnlyList<(string Name, IReadOnlyList<TemplateCard> Page)> Templates() => new (string, IReadOnlyList<TemplateCard>)[]
    {
        ("Layout_Navigation", new[] {
            new TemplateCard(InstrumentCardType.Map, CardSize.ExtraLarge),
            new TemplateCard(InstrumentCardType.Speed, CardSize.Large),
            new TemplateCard(InstrumentCardType.Depth, CardSize.Medium),
            new TemplateCard(InstrumentCardType.Navigation),
            new TemplateCard(InstrumentCardType.Wind),
            new TemplateCard(InstrumentCardType.Autopilot),
            new TemplateCard(InstrumentCardType.Rudder),
            new TemplateCard(InstrumentCardType.Position),
            new TemplateCard(InstrumentCardType.Clock)}),
        ("Layout_Engine", new[] {
            new TemplateCard(InstrumentCardType.EngineRpm, CardSize.Large),
            new TemplateCard(InstrumentCardType.EngineTemp, CardSize.Medium),
            new TemplateCard(InstrumentCardType.Speed, CardSize.Large),
            new TemplateCard(InstrumentCardType.Fuel),
            new TemplateCard(InstrumentCardType.Battery, CardSize.Medium),
            new TemplateCard(InstrumentCardType.Drive),
            new TemplateCard(InstrumentCardType.Charger),
            new TemplateCard(InstrumentCardType.Depth)}),
        ("Layout_Sailing", new[] {
            new TemplateCard(InstrumentCardType.Wind, CardSize.Large),
            new TemplateCard(InstrumentCardType.Speed, CardSize.Large),
            new TemplateCard(InstrumentCardType.Depth, CardSize.Medium),
            new TemplateCard(InstrumentCardType.Motion),
            new TemplateCard(InstrumentCardType.Autopilot),
            new TemplateCard(InstrumentCardType.Rudder),
            new TemplateCard(InstrumentCardType.Map, CardSize.Large),
            new TemplateCard(InstrumentCardType.Position)}),
        ("Layout_Harbour", new[] {
            new TemplateCard(InstrumentCardType.Battery, CardSize.Large),
            new TemplateCard(InstrumentCardType.ShorePower),
            new TemplateCard(InstrumentCardType.Charger),
            new TemplateCard(InstrumentCardType.Climate),
            new TemplateCard(InstrumentCardType.Temperatures),
            new TemplateCard(InstrumentCardType.Fuel),
            new TemplateCard(InstrumentCardType.Switches),
            new TemplateCard(InstrumentCardType.Weather),
            new TemplateCard(InstrumentCardType.Clock, CardSize.Medium)}),
        ("Layout_Overview", Enum.GetValues<InstrumentCardType>()
            .Where(t => CardFamily(t) == t && t is not (InstrumentCardType.Anchor or InstrumentCardType.Light or InstrumentCardType.BusInfo))
            .OrderBy(t => CardGroup(t).Order).Select(t => new TemplateCard(t)).ToList())
    };

    async void OnLayoutsTapped(object sender, global::Microsoft.Maui.Controls.TappedEventArgs e)
    {
        var settings = _store.BoatSettings;
        if (settings is null || Content is not global::Microsoft.Maui.Controls.Grid root) return;
        // Templates() is called once here, so the returned index refers to this exact list when it
        // is applied below.
        var templates = Templates();
        // Each preview is built from the template and the current settings through
        // BuildTemplateLayout.
        var items = templates.Select(t => BuildTemplatePreview(Seltabex.Display.Core.Strings.Get(t.Name), Seltabex.Display.Core.Strings.Get(t.Name + "_Desc"), BuildTemplateLayout(t.Page, settings))).ToList();
        var selection = await Seltabex.Display.Controls.LayoutPickerSheet.ShowAsync(root,
            Seltabex.Display.Core.Strings.Get("Layouts_Title"), Seltabex.Display.Core.Strings.Get("Layouts_Replace"),
            Seltabex.Display.Core.Strings.Get("Layouts_Apply"), Seltabex.Display.Core.Strings.Get("Common_Cancel"), items);
        // A null result means the sheet was cancelled, and the layout stays as it is.
        if (selection is not { } index) return;
        await ApplyTemplateAsync(templates[index].Page);
    }
}
