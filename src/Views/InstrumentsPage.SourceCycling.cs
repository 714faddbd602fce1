using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Seltabex.Display.Controls;
using Seltabex.Display.Models;

namespace Seltabex.Display.Views;

public partial class InstrumentsPage : ContentView
{
    /// <summary>Cycles a card in place: a container card steps its alignment
    /// (left, center, right), any other card moves on to the next source of its
    /// type that no other card on the page already shows. The card keeps its
    /// size and the layout is saved.</summary>
    private async Task CycleSourceAsync(CardSlot slot)
    {
        if (_store.BoatSettings is not { } settings) return;
        var entry = FindEntry(settings, slot);
        if (entry == null) return;

        if (slot.Type == InstrumentCardType.Container)
        {
            // Any value other than left or center, including none, moves to left, so the cycle is
            // left, center, right, left.
            var alignment = ContainerAlignmentOf(entry) switch
            {
                "left" => "center",
                "center" => "right",
                _ => "left",
            };
            entry.Name = alignment + ContainerWidthSuffixes[ContainerWidthIndex(entry)];
            Tick();
            await SaveLayoutAsync();
            return;
        }

        var taken = PageEntries(settings.InstrumentLayout)
            .Where(c => c.Enabled && c != entry && c.Type == slot.Type.ToString())
            .Select(c => c.Ref)
            .ToHashSet();
        // A null key stands for the unreferenced source. The card's own reference stays an option
        // even if it is taken.
        var options = SourceOptions(slot.Type)
            .Select(k => k != null ? CardSource.MakeRef(k) : null)
            .Where(r => r == slot.Ref || !taken.Contains(r))
            .ToList();
        if (options.Count < 2) return;

        // If the current reference is not among the options, IndexOf gives −1 and the card moves
        // to the first option.
        var next = options[(options.IndexOf(slot.Ref) + 1) % options.Count];
        // Disabled unreferenced entries of this type on this page are removed before this card
        // takes the null reference.
        if (next == null)
            settings.InstrumentLayout.RemoveAll(c =>
                !c.Enabled
                && c.Type == slot.Type.ToString()
                && c.Ref == null
                && PageOf(c) == _currentPage);

        // The size is read first because the slot key includes Ref, and it is stored again under
        // the new key.
        CardSize? size = _slotSizes.TryGetValue(slot, out var current) ? current : null;
        entry.Ref = next;
        if (size is { } kept)
        {
            _slotSizes[slot with { Ref = next }] = kept;
        }
        Tick();
        await SaveLayoutAsync();
    }
}
