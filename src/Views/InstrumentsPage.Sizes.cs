/*
 * Works out, for each card on the instruments board, when its data last arrived, which sizes it
 * may take and how many grid slots it covers at each size. GetDataStamp gives the newest reading
 * time for a card, either from the store directly or through BusStamp for cards fed by the bus
 * snapshot. DefaultSize, AllowedSizes and SizeOf settle a card's size, with sizes chosen per slot
 * kept in _slotSizes. BoxFor turns that size into a width and height in slots. ChooseSizeAsync
 * lets the user pick a size, writes it to the matching layout entry and the cache, then redraws
 * and saves.
 */
using Seltabex.Display.Controls;
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using Microsoft.Maui.Controls.Shapes;

namespace Seltabex.Display.Views;

public partial class InstrumentsPage : ContentView
{
    // When the data behind a card last arrived; null for a card without a timestamped reading.
    private DateTime? GetDataStamp(InstrumentCardType type)
    {
        switch (type)
        {
            case InstrumentCardType.Speed:
                return _store.Speed?.Timestamp;
            case InstrumentCardType.Depth:
                return _store.Depth?.Timestamp;
            case InstrumentCardType.Wind:
                return _store.Wind?.Timestamp;
            case InstrumentCardType.Autopilot:
                return _store.Autopilot?.Timestamp;
            case InstrumentCardType.Rudder:
                return _store.Rudder?.Timestamp;
            case InstrumentCardType.ShorePower:
                return _store.ShorePowerSeenUtc;
            case InstrumentCardType.Position:
                return _store.Position?.Timestamp;
            case InstrumentCardType.Climate:
                // Climate takes pressures, humidities and only sea or outside temperatures, so a
                // newer reading from any other temperature source does not refresh it.
                return BusStamp(b => b.Pressures.Select(p => p.ReceivedUtc)
                    .Concat(b.Humidities.Select(h => h.ReceivedUtc))
                    .Concat(b.Temperatures
                        .Where(t => t.TemperatureSource is TemperatureSource.Sea or TemperatureSource.Outside)
                        .Select(t => t.ReceivedUtc)));
            case InstrumentCardType.Temperatures:
                return BusStamp(b => b.Temperatures.Select(t => t.ReceivedUtc));
            case InstrumentCardType.Motion:
                return _store.BusData?.Motion?.ReceivedUtc;
            case InstrumentCardType.DistanceLog:
                return _store.BusData?.DistanceLog?.ReceivedUtc;
            case InstrumentCardType.Solar:
                return _store.SolarSeenUtc;
            case InstrumentCardType.Charger:
                return BusStamp(b => b.Chargers.Select(c => c.ReceivedUtc)
                    .Concat(b.BatteryConfigs.Select(c => c.ReceivedUtc))
                    .Concat(b.Inverters.Select(i => i.ReceivedUtc))
                    .Concat(b.AcOutputs.Select(a => a.ReceivedUtc))
                    .Concat(b.AcPhases.Select(a => a.ReceivedUtc))
                    .Concat(b.Converters.Select(c => c.ReceivedUtc)));
            case InstrumentCardType.Drive:
                return BusStamp(b =>
                {
                    var stamps = b.Transmissions.Select(t => t.ReceivedUtc)
                        .Concat(b.TripFuel.Select(t => t.ReceivedUtc));
                    // TrimTabs is a single optional reading, so it becomes a sequence of zero or
                    // one stamp before joining the others.
                    IEnumerable<DateTime> trim = b.TrimTabs is { } tabs ? [tabs.ReceivedUtc] : [];
                    return stamps.Concat(trim);
                });
            case InstrumentCardType.Windlass:
                return BusStamp(b => b.Windlasses.Select(w => w.ReceivedUtc));
            case InstrumentCardType.Switches:
                return BusStamp(b => b.SwitchBanks.Select(s => s.ReceivedUtc)
                    .Concat(b.LightingZones.Select(z => z.ReceivedUtc)));
            case InstrumentCardType.Battery:
                // Max throws on an empty list, so an empty store gives null instead.
                return _store.Batteries.Count != 0 ? _store.Batteries.Max(b => b.Timestamp) : null;
            case InstrumentCardType.Fuel:
                return _store.Tanks.Count != 0 ? _store.Tanks.Max(t => t.Timestamp) : null;
            case InstrumentCardType.EngineRpm:
            {
                // OfType drops engines without that reading; if none are left, DefaultIfEmpty
                // yields default(DateTime), whose zero Ticks the next line turns into null.
                var latest = _store.Engines.Select(e => e.Rapid?.Timestamp).OfType<DateTime>().DefaultIfEmpty().Max();
                return latest.Ticks > 0 ? latest : null;
            }
            case InstrumentCardType.EngineTemp:
            {
                var latest = _store.Engines.Select(e => e.Dynamic?.Timestamp).OfType<DateTime>().DefaultIfEmpty().Max();
                return latest.Ticks > 0 ? latest : null;
            }
            default:
                return null;
        }
    }

    // The newest of the bus timestamps the picker selects, or null when there is no bus data or none of it.
    private DateTime? BusStamp(Func<BusDataSnapshot, IEnumerable<DateTime>> pick)
    {
        if (_store.BusData is not { } bus)
        {
            return null;
        }
        // As with the engine cards, an empty pick gives default(DateTime), and its zero Ticks
        // become null.
        var latest = pick(bus).DefaultIfEmpty().Max();
        return latest.Ticks > 0 ? latest : null;
    }

    private bool HasEverBeenSeen(InstrumentCardType type)
        => _everSeen.Contains(type);

    // A card's default size follows from the area of its footprint.
    private static CardSize DefaultSize(InstrumentCardType type)
    {
        // A type with no entry counts as 1×1. The area picks the size: 1×1 is Small, 1×2 or 2×1 is
        // Medium, 3 or 4 slots such as 2×2 is Large, and 3×2 (area 6) is ExtraLarge.
        var (width, height) = CardSizes.GetValueOrDefault(type, (1, 1));
        return (width * height) switch
        {
            1 => CardSize.Small,
            2 => CardSize.Medium,
            <= 4 => CardSize.Large,
            _ => CardSize.ExtraLarge,
        };
    }

    private static IReadOnlyList<CardSize> AllowedSizes(InstrumentCardType type)
    {
        var standard = DefaultSize(type);
        if (CardFamily(type) != type || type == InstrumentCardType.Light)
        {
            // A family member, or the light: only its default size.
            return [standard];
        }
        if (type == InstrumentCardType.Container)
        {
            // A container's size is how many rows of the board it shows: one, two or three.
            return [CardSize.Small, CardSize.Medium, CardSize.Large];
        }
        var sizes = new List<CardSize>();
        // Small is offered if it is the default or the card has a compact reading. After that come
        // all enum values above Small that are not below the default, in enum order. For example,
        // a compact card with a Large default offers Small, then Large and every value above it.
        if (standard == CardSize.Small || HasCompactReading(type))
        {
            sizes.Add(CardSize.Small);
        }
        sizes.AddRange(Enum.GetValues<CardSize>().Where(s => s > CardSize.Small && s >= standard));
        return sizes;
    }

    // The size badge: the size's code, or for a container its width share and its row count.
    private string SizeBadgeText(CardSlot slot)
    {
        if (slot.Type != InstrumentCardType.Container)
        {
            // Fill shows a localised label, and every other size shows its code.
            return SizeOf(slot) == CardSize.Fill ? Strings.Get("CardSize_Fill") : CardSizeCodes.Code(SizeOf(slot));
        }
        // With no reference or no stored divisor, the width counts as the full board (divisor 1).
        var divisor = slot.Ref is { } reference && _containerDivisors.TryGetValue(reference, out var found) ? found : 1;
        return WidthPrefix(divisor) + ContainerRowsText(BoxFor(slot).H);
    }

    private static string ContainerRowsText(int rows)
        => rows == 1 ? Strings.Get("Container_Rows_One") : Strings.Format("Container_Rows_Many", rows);

    /// <summary>
    /// A stored size that is no longer allowed for the type is ignored in favour of the default.
    /// </summary>
    private CardSize SizeOf(CardSlot slot)
        => _slotSizes.TryGetValue(slot, out var size) && AllowedSizes(slot.Type).Contains(size) ? size : DefaultSize(slot.Type);

    // Older layouts had separate wide and large card types; they become the base type at the matching size.
    private static bool MigrateWideCards(List<InstrumentCardSetting> layout)
    {
        (InstrumentCardType Wide, InstrumentCardType Base, CardSize Size)[] migrations =
        [
            (InstrumentCardType.ClockWide, InstrumentCardType.Clock, CardSize.Medium),
            (InstrumentCardType.ClockLarge, InstrumentCardType.Clock, CardSize.Large),
            (InstrumentCardType.MarinaWide, InstrumentCardType.Marina, CardSize.ExtraLarge),
            (InstrumentCardType.MapWide, InstrumentCardType.Map, CardSize.ExtraLarge),
        ];
        var changed = false;
        foreach (var (wide, baseType, size) in migrations)
        {
            // Only entries without a Ref are migrated; entries with a Ref are left as they are.
            var old = layout.FirstOrDefault(c => c.Type == wide.ToString() && c.Ref == null);
            if (old == null)
            {
                continue;
            }
            changed = true;
            var existing = layout.FirstOrDefault(c => c.Type == baseType.ToString() && c.Ref == null);
            // A disabled wide entry is simply dropped, and any base entry already there stays.
            if (!old.Enabled)
            {
                layout.Remove(old);
            }
            else
            {
                // The enabled wide entry takes over the base type, so an existing base entry is
                // removed first to avoid two entries for one type.
                if (existing != null)
                {
                    layout.Remove(existing);
                }
                old.Type = baseType.ToString();
                old.Size = CardSizeCodes.Code(size);
            }
        }
        // True whenever a wide entry was found, even if it was only removed.
        return changed;
    }

    private (int W, int H) BoxFor(CardSlot slot)
    {
        var box = BoxFor(slot.Type, SizeOf(slot));
        if (slot.Type == InstrumentCardType.Container
            && slot.Ref is { } reference
            && _containerDivisors.TryGetValue(reference, out var divisor))
        {
            // The width is the board's share for the divisor, never below one. For example, 6
            // columns with divisor 4 gives 1, and 2 columns with divisor 4 gives 0, raised to 1.
            return (Math.Max(1, Columns / divisor), box.H);
        }
        return box;
    }

    // A card's footprint in slots (width, height) at the given size.
    private (int W, int H) BoxFor(InstrumentCardType type, CardSize size)
    {
        if (type == InstrumentCardType.Container)
        {
            // Containers always span every column; Small is one row, Medium two, and any other
            // size three.
            return (Columns, size switch
            {
                CardSize.Small => 1,
                CardSize.Medium => 2,
                _ => 3,
            });
        }
        var (width, height) = CardSizes.GetValueOrDefault(type, (1, 1));
        // At its default size a card keeps its declared footprint, which can differ from the
        // generic shape for that size below.
        if (size == DefaultSize(type))
        {
            return (width, height);
        }
        // Medium follows the declared orientation: a taller-than-wide card becomes 1×2, any other
        // card 2×1. ExtraLarge and anything beyond take half the columns (at least 2) and
        // ExtraLargeRows rows.
        return size switch
        {
            CardSize.Small => (1, 1),
            CardSize.Medium => height > width ? (1, 2) : (2, 1),
            CardSize.Large => (2, 2),
            _ => (Math.Max(2, Columns / 2), ExtraLargeRows),
        };
    }

    // As many rows as fit in the visible height, at least three.
    private int ExtraLargeRows
    {
        get
        {
            var height = CardsScroll.Height;
            if (height <= 0)
            {
                // Before layout the height is zero or negative, so the minimum is used.
                return 3;
            }
            var spacing = CardsGrid.RowSpacing;
            // n rows fit when n·row + (n−1)·spacing ≤ height, which gives floor((height +
            // spacing)/(row + spacing)). For example, height 500, spacing 10 and row 110 give
            // 510/120 = 4.25, so 4 rows.
            return Math.Max(3, (int)Math.Floor((height + spacing) / (EffectiveRowHeight + spacing)));
        }
    }

    /// <summary>
    /// On compact layouts, shore power at any size but Small shows as a full card rather than a
    /// tile.
    /// </summary>
    private bool PhoneFullCard(CardSlot slot)
        => CompactCards && slot.Type == InstrumentCardType.ShorePower && SizeOf(slot) != CardSize.Small;

    /// <summary>
    /// Medium takes 2 rows and Large 3; every other size, Small included, takes 4.
    /// </summary>
    private int PhoneRows(CardSlot slot)
        => SizeOf(slot) switch
        {
            CardSize.Medium => 2,
            CardSize.Large => 3,
            _ => 4,
        };

    // A card with a compact reading shows its tile on compact layouts, or when it is shrunk to Small from a larger default.
    private bool UseTile(CardSlot slot)
        => HasCompactReading(slot.Type)
           && !PhoneFullCard(slot)
           && (CompactCards || SizeOf(slot) == CardSize.Small && DefaultSize(slot.Type) != CardSize.Small);

    private async Task ChooseSizeAsync(CardSlot slot)
    {
        // The sheet needs a Grid to sit in, and the choice needs settings to write to.
        if (_store.BoatSettings is not { } settings || Content is not Grid content)
        {
            return;
        }
        if (FindEntry(settings, slot) is not { } entry)
        {
            return;
        }
        var allowed = AllowedSizes(slot.Type);
        // With fewer than two allowed sizes there is nothing to choose.
        if (allowed.Count < 2)
        {
            return;
        }
        var current = allowed.ToList().IndexOf(SizeOf(slot));
        if (slot.Type == InstrumentCardType.Container)
        {
            // A container's size is how many rows of the board it shows, and its width is the share of the board it takes.
            var allocation = ContainerWidthIndex(entry);
            // The result pairs the group that was changed (0 for height, 1 for width) with the
            // index of the option picked in that group.
            if (await SizeChoiceSheet.ShowAsync(content, Strings.Get("SizeChoice_Title"), [
                    new(Strings.Get("SizeChoice_Height"),
                    allowed.Select((_, i) => new ChoiceOption((i + 1).ToString(), ContainerRowsText(i + 1))).ToList(), current),
                    new(Strings.Get("SizeChoice_Width"), [
                        new("1/1", Strings.Get("SizeChoice_WidthFull")),
                        new("½", Strings.Get("SizeChoice_WidthHalf")),
                        new("¼", Strings.Get("SizeChoice_WidthQuarter")),
                    ], allocation)]) is not var (row, fraction))
            {
                return; // cancelled
            }
            // Settings and the entry are looked up again after the sheet closes, so the write goes
            // to whatever settings are current then.
            if (_store.BoatSettings is not { } membersSettings || FindEntry(membersSettings, slot) is not { } member)
            {
                return;
            }
            // Only the group that changed is applied; the other keeps its current value.
            var size = row == 0 ? allowed[fraction] : SizeOf(slot);
            var container = row == 1 ? fraction : allocation;
            // The default size is stored as null, so the entry follows the type's default.
            member.Size = size == DefaultSize(slot.Type) ? null : CardSizeCodes.Code(size);
            // The width is kept in the entry's Name, as the alignment followed by the width
            // suffix.
            member.Name = ContainerAlignmentOf(member) + ContainerWidthSuffixes[container];
            // The cache is updated before Tick so the redraw already uses the new size.
            _slotSizes[slot] = size;
            Tick();
            await SaveLayoutAsync();
            return;
        }
        var chosen = await SizeChoiceSheet.ShowAsync(content, Strings.Get("SizeChoice_Title"),
        [
            new(null, allowed.Select(s => new ChoiceOption(s == CardSize.Fill ? Strings.Get("CardSize_Fill") : CardSizeCodes.Code(s), SizeName(s))).ToList(), current),
        ]);
        // The second element is an index into allowed; picking the current index changes nothing.
        if (chosen is not var (_, size2) || size2 == current)
        {
            return; // cancelled, or the current size reaffirmed
        }
        if (_store.BoatSettings is not { } settings2 || FindEntry(settings2, slot) is not { } entry2)
        {
            return;
        }
        var descriptor = allowed[size2];
        // As for containers, choosing the default stores null.
        entry2.Size = descriptor == DefaultSize(slot.Type) ? null : CardSizeCodes.Code(descriptor);
        _slotSizes[slot] = descriptor;
        Tick();
        await SaveLayoutAsync();
    }

}
