using System.Collections.ObjectModel;
using System.Text.Json;
using Seltabex.Display.Controls;
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;

namespace Seltabex.Display.Views
{
    public partial class LightsPage : ContentView
    {
        private void SizeBoat()
        {
            // The stage is at least 360 tall, otherwise the refresh view's height less 40.
            double height = Math.Max(360, LightsRefresh.Height - 40);
            // This is the room left beside the cards: page width less padding, a fixed 760 and two
            // column gaps.
            double available = Width - RootGrid.Padding.HorizontalThickness - 760 - 2 * LightsLayout.ColumnSpacing;
            // The width is capped by the room left, 55% of the height and 26% of the page width,
            // and floored at BoatMinWidth. Height 600 on a 1600-wide page gives min(330, 416) =
            // 330.
            double width = Math.Max(BoatMinWidth, Math.Min(available, Math.Min(height * 0.55, Width * 0.26)));
            double aspect = BoatAspect() * BoatWiden;
            // The boat takes at most 62% of the height and 90% of the width. Width 330 at aspect
            // 0.5 allows 594, height 600 allows 372, so it is 372.
            double boatHeight = Math.Min(height * 0.62, width * 0.9 / aspect);

            // Don't re-layout and re-allocate bitmaps for the same size.
            if (Math.Abs(BoatStage.HeightRequest - height) < 2 && Math.Abs(BoatStage.WidthRequest - width) < 2 &&
                Math.Abs(BoatImage.HeightRequest - boatHeight) < 2) return;

            BoatStage.HeightRequest = height;
            BoatStage.WidthRequest = width;
            BoatImage.HeightRequest = boatHeight;
            BoatImage.WidthRequest = boatHeight * aspect;

            // Publish the rectangle the boat is drawn in, so the water and the shade
            // are painted around the boat at its new size.
            double drawnWidth = boatHeight * aspect;
            // The boat is centred in the stage. Stage 330 wide with the boat 186 wide gives x =
            // 72.
            _boatRect = new Microsoft.Maui.Graphics.RectF(
                (float)((width - drawnWidth) / 2), (float)((height - boatHeight) / 2), (float)drawnWidth, (float)boatHeight);
            BoatWater.SetBoat(_boatRect);
            BoatShade.SetBoat(_boatRect, _boatHulls.GetValueOrDefault(_boatType),
                Application.Current?.RequestedTheme == AppTheme.Dark);
        }

        // The picture's width:height, read from the PNG header itself.
        private double BoatAspect()
        {
            // 0.25 is used when there is no picture or it is too short to hold a PNG header.
            if (!_boatImages.TryGetValue(_boatType, out var png) || png.Length < 24) return 0.25;
            // This reads a big-endian 32-bit value; the PNG IHDR chunk stores width at byte 16 and
            // height at byte 20.
            int Be(int o) => (png[o] << 24) | (png[o + 1] << 16) | (png[o + 2] << 8) | png[o + 3];
            int width = Be(16), height = Be(20);
            // A zero or negative value (top bit set) falls back to 0.25.
            return width > 0 && height > 0 ? (double)width / height : 0.25;
        }

        // Without a valid group: hidden while closed, otherwise the last visible group.
        private int GroupOf(LightCardItem item)
        {
            // A null or out-of-range group never reaches the caller: such items land in group 4
            // when closed and group 3 otherwise.
            if (item.Group is int group && group >= 0 && group < LightGroups.Length) return group;
            return _access.IsClosed ? 4 : 3;
        }

        // "Hide" in words: off the board, but known - decided by GroupOf like every other group.
        private bool IsHidden(LightCardItem item) => GroupOf(item) == 4;

        private static string GroupName(int g)
        {
            // The saved names are bounds-checked, so a short or empty list simply yields default
            // names.
            if (g != 4)
                if (LoadGroupNames() is { } names && g < names.Length && !string.IsNullOrWhiteSpace(names[g]))
                    return names[g];
            return Strings.Get("LightsPage_Group_" + LightGroups[g]);
        }

        // The rooms are named by whoever owns the boat. An empty entry means "use the
        // default"; anything unreadable is treated as no names at all.
        private static string[]? LoadGroupNames()
        {
            // A missing key reads as "[]", an empty list. JSON "null" gives null, the same as
            // unreadable text.
            try { return JsonSerializer.Deserialize<string[]>(Microsoft.Maui.Storage.Preferences.Default.Get(GroupNamesKey, "[]")); }
            catch { return null; }
        }

        private void UpdateGroupLabels()
        {
            // Nothing can be labelled before BuildGroupSections has run.
            if (_groupLabels == null) return;
            for (int g = 0; g < LightGroups.Length; g++)
                _groupLabels[g].Text = GroupName(g) + (_arranging && g != 4 ? "  ✎" : "");
        }

        // One heading style for every group.
        private static View GroupHeader(string text, out Label title, out Label count, out BoxView line)
        {
            title = new Label { Text = text, Style = (Style)Application.Current!.Resources["SectionLabel"], FontSize = 14, Margin = new Thickness(3, 0, 0, 0) };
            count = new Label
            {
                Style = (Style)Application.Current!.Resources["CaptionLabel"],
                FontSize = 11,
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Center
            };
            line = new BoxView { HeightRequest = 1, Margin = new Thickness(0, 6, 0, 10) };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            // The title takes the free width and the count sits right-aligned in the Auto column.
            grid.Add(title, 0, 0);
            grid.Add(count, 1, 0);

            return new VerticalStackLayout { Children = { grid, line } };
        }

        // Whether the dark palette applies: anything but an explicit light theme counts as dark.
        private static bool IsDarkTheme =>
            Application.Current is not { } app || app.RequestedTheme != AppTheme.Light;

        // Tells the groups apart in both themes.
        private static Color GroupAccent(int g) => g switch
        {
            0 => IsDarkTheme ? Color.FromArgb("#4CC9A0") : Color.FromArgb("#138A6E"),
            1 => IsDarkTheme ? Color.FromArgb("#F2B24C") : Color.FromArgb("#B7791F"),
            2 => IsDarkTheme ? Color.FromArgb("#5AA9E6") : Color.FromArgb("#1F6FB5"),
            3 => IsDarkTheme ? Color.FromArgb("#A78BFA") : Color.FromArgb("#6D4FC2"),
            _ => IsDarkTheme ? Color.FromArgb("#7A8499") : Color.FromArgb("#6B7385")
        };

        // Moves t of the way from a towards b, factors 0-1.
        private static Color Mix(Color a, Color b, float t) =>
            new Color(a.Red + (b.Red - a.Red) * t, a.Green + (b.Green - a.Green) * t, a.Blue + (b.Blue - a.Blue) * t);

        // Paints each group box by whether any of its lights is on, and shows how many are.
        private void PaintGroupSections()
        {
            if (_groupSections == null || _groupLabels == null || _groupCounts == null || _groupLines == null) return;
            // Boxes glow only outside the boat layout.
            bool glow = !_boatLayout;
            var card = Color.FromArgb(IsDarkTheme ? "#0D1328" : "#FFFFFF");
            for (int g = 0; g < LightGroups.Length; g++)
            {
                var inGroup = _items.Where(i => GroupOf(i) == g).ToList();
                // Only reachable lights that are on count as lit.
                int onCount = inGroup.Count(i => i.IsOn && i.IsReachable);
                StyleSection(_groupSections[g], _groupLines[g], g, onCount > 0, glow, card);
                _groupLabels[g].TextColor = GroupAccent(g);
                // The count stays blank for empty groups and for the hidden group.
                _groupCounts[g].Text = inGroup.Count == 0 || g == 4 ? "" : Strings.Format("LightsPage_GroupOnCount", onCount, inGroup.Count);
                // Groups with nothing on show their count in the grey accent of group 4.
                _groupCounts[g].TextColor = onCount > 0 ? GroupAccent(g) : GroupAccent(4);
            }
            // The box that takes the overflow lights.
            if (_overflowSection != null && _overflowLine != null && _overflowGroup >= 0)
                StyleSection(_overflowSection, _overflowLine, _overflowGroup, _items.Any(IsLitInOverflow), glow, card);
        }

        // "Hide" has to be explained, or the empty bin is just something unoccupied (and unusable).
        private static Label HiddenHint() => new()
        {
            Text = Strings.Get("LightsPage_HiddenHint"),
            Style = (Style)Application.Current!.Resources["CaptionLabel"],
            Margin = new Thickness(3, -4, 0, 8)
        };

        private void BuildGroupSections()
        {
            // Everything is built once; later calls only reuse the boxes.
            if (_groupSections != null) return;

            var template = (DataTemplate)Resources["LightTemplate"];
            _groupSections = new Border[LightGroups.Length];
            _groupHints = new Label[LightGroups.Length];
            _groupLabels = new Label[LightGroups.Length];
            _groupCounts = new Label[LightGroups.Length];
            _groupLines = new BoxView[LightGroups.Length];

            // Registered only once, so repeated builds can't stack theme handlers.
            if (!_themeHooked)
            {
                _themeHooked = true;
                Application.Current!.RequestedThemeChanged += (_, _) => PaintGroupSections();
            }

            for (int g = 0; g < LightGroups.Length; g++)
            {
                var header = GroupHeader(GroupName(g), out _groupLabels[g], out _groupCounts[g], out _groupLines[g]);
                // The closure needs its own copy; the shared loop variable would equal
                // LightGroups.Length by the time of the tap.
                int renameGroup = g;
                header.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => RenameGroup(renameGroup)) });
                var flex = new FlexLayout
                {
                    Wrap = FlexWrap.Wrap,
                    Direction = FlexDirection.Row,
                    AlignItems = FlexAlignItems.Start,
                    AlignContent = FlexAlignContent.Start
                };
                BindableLayout.SetItemTemplate(flex, template);
                // Each box shows its group's collection, which FillColumns keeps in step through
                // Sync.
                BindableLayout.SetItemsSource(flex, _groupItems[g]);

                var empty = new Label
                {
                    Text = Strings.Get("LightsPage_DropHere"),
                    Style = (Style)Application.Current!.Resources["CaptionLabel"],
                    HorizontalOptions = LayoutOptions.Center,
                    Margin = new Thickness(0, 14),
                    IsVisible = false
                };

                var section = new Border
                {
                    StrokeThickness = 0,
                    StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 14 },
                    StrokeDashArray = new DoubleCollection { 4, 3 },
                    Content = g == 4 ? new VerticalStackLayout { Children = { header, HiddenHint(), flex, empty } }
                                     : new VerticalStackLayout { Children = { header, flex, empty } }
                };
                int group = g;
                var drop = new DropGestureRecognizer { AllowDrop = true };
                // Without an accepted operation the drop never fires.
                drop.DragOver += (_, e) => e.AcceptedOperation = DataPackageOperation.Copy;
                drop.Drop += (_, e) =>
                {
                    // Only drags that carry a LightCardItem under "light", as set in
                    // OnArrangeDragStarting, move anything.
                    if (e.Data.Properties.TryGetValue("light", out var o) && o is LightCardItem item)
                        MoveToGroup(item, group);
                };
                section.GestureRecognizers.Add(drop);

                _groupSections[g] = section;
                _groupHints[g] = empty;
            }
        }

        // The lights are spread into their groups; a lone group with several lights is
        // split over a second box in the boat layout.
        private void FillColumns()
        {
            BuildGroupSections();

            var members = Enumerable.Range(0, LightGroups.Length)
                .Select(g => _items.Where(i => GroupOf(i) == g).ToList()).ToArray();
            // The hidden group never counts towards a split.
            var candidates = Enumerable.Range(0, LightGroups.Length)
                .Where(g => g != 4 && members[g].Count > 0).ToList();

            void Sync(ObservableCollection<LightCardItem> target, List<LightCardItem> wanted)
            {
                // An unchanged list is left alone, so its cards aren't torn down and rebuilt.
                if (wanted.SequenceEqual(target)) return;
                target.Clear();
                foreach (var item in wanted) target.Add(item);
            }

            // A split happens only in the boat layout, outside arranging, when exactly one visible
            // group has lights and it has more than one.
            int split = _boatLayout && !_arranging && candidates.Count == 1 && members[candidates[0]].Count > 1
                ? candidates[0] : -1;
            var overflow = new List<LightCardItem>();
            if (split >= 0)
            {
                var all = members[split];
                // The first half gets the odd light: 5 lights split into 3 and 2.
                int first = (all.Count + 1) / 2;
                overflow = all.Skip(first).ToList();
                members[split] = all.Take(first).ToList();
            }

            for (int g = 0; g < LightGroups.Length; g++) Sync(_groupItems[g], members[g]);
            // With no split the overflow list is emptied.
            Sync(_overflowItems, overflow);
            LayoutGroupSections(split);
        }

        // Every box is a child of one of the columns or of none - never hidden in place.
        private void LayoutGroupSections(int split)
        {
            if (_groupSections == null || _groupHints == null) return;
            var left = new List<View>();
            var right = new List<View>();
            double heightLeft = 0, heightRight = 0;

            for (int g = 0; g < LightGroups.Length; g++)
            {
                var box = _groupSections[g];
                int count = _groupItems[g].Count;
                // While arranging, every box shows a dashed outline.
                box.StrokeThickness = _arranging ? 1.5 : 0;
                box.Padding = _arranging ? new Thickness(10) : _boatLayout ? new Thickness(0) : new Thickness(14, 12, 14, 8);
                // The "Drop here" placeholder only makes sense while arranging.
                _groupHints[g].IsVisible = _arranging && count == 0;
                // Outside arranging, empty boxes and the hidden box are not shown at all.
                if (!_arranging && (count == 0 || g == 4)) continue;
                // Outside the boat layout all boxes stack in one column.
                if (!_boatLayout) left.Add(box);
                else if (_arranging) (g < 2 ? left : right).Add(box);
                else
                {
                    // How much screen a box asks for: wide lamps take a row each, the rest share rows of two.
                    int wide = _groupItems[g].Count(i => i.IsWide);
                    // The 0.5 is the header. 5 lights with 1 wide give 0.5 + 1 + 2 = 3.5 rows.
                    double height = 0.5 + wide + Math.Ceiling((count - wide) / 2.0);
                    // Each box goes to the shorter column, and a tie goes left.
                    if (heightLeft <= heightRight)
                    {
                        left.Add(box);
                        heightLeft += height;
                    }
                    else
                    {
                        right.Add(box);
                        heightRight += height;
                    }
                }
            }

            // This must be set before PaintGroupSections, which reads it.
            _overflowGroup = split;
            // The overflow box always comes last in the right column.
            if (split >= 0) right.Add(OverflowSection());
            PaintGroupSections();

            // Reorder the live columns only when their contents changed.
            if (LeftGroups.Children.Cast<IView>().SequenceEqual(left) && RightColumn.Children.Cast<IView>().SequenceEqual(right))
                return;
            LeftGroups.Children.Clear();
            RightColumn.Children.Clear();
            foreach (var v in left) LeftGroups.Children.Add(v);
            foreach (var v in right) RightColumn.Children.Add(v);
        }

        // The box that takes the second half of a split group, with a blank header.
        private Border OverflowSection()
        {
            if (_overflowSection != null) return _overflowSection;

            // A blank title keeps the header the same height as the other boxes.
            var header = GroupHeader(" ", out _, out _, out _overflowLine);
            var flex = new FlexLayout
            {
                Wrap = FlexWrap.Wrap,
                Direction = FlexDirection.Row,
                AlignItems = FlexAlignItems.Start,
                AlignContent = FlexAlignContent.Start
            };
            BindableLayout.SetItemTemplate(flex, (DataTemplate)Resources["LightTemplate"]);
            BindableLayout.SetItemsSource(flex, _overflowItems);

            return _overflowSection = new Border
            {
                StrokeThickness = 0,
                Background = Colors.Transparent,
                Content = new VerticalStackLayout { Children = { header, flex } }
            };
        }

        private void MoveToGroup(LightCardItem item, int group)
        {
            // This is a no-op when the light is already there; a light shown in a fallback group
            // and dropped onto that same group keeps no stored group.
            if (GroupOf(item) == group) return;
            item.Group = group;
            // The group is saved before the relayout.
            SaveConfig(item);
            FillColumns();
            UpdateActiveCount();
        }

        // Turning it on switches every card over to its arranging face - and back again.
        private void SetArranging(bool on)
        {
            if (_arranging == on) return;
            _arranging = on;
            foreach (var item in _items) item.IsArranging = on;
            // The bus relay bar appears only while arranging and only on board.
            BusRelayBar.IsVisible = on && !_remote.IsRemote;
            EditBadgeLabel.Text = Strings.Get(on ? "LightsPage_FAeRDIG" : "LightsPage_REDIGER");
            UpdateGroupLabels();
            FillColumns();
        }

        private async void OnEditModeTapped(object sender, TappedEventArgs e)
        {
            bool on = !_arranging;
            // Arranging the lights needs editing to be unlocked first.
            if (on && !await _access.EnsureEditUnlockedAsync()) return;
            SetArranging(on);
        }

        // Custom button to change a specific light.
        private void OnArrangeEditTapped(object sender, TappedEventArgs e)
        {
            if ((sender as Element)?.BindingContext is LightCardItem item) OpenEditor(item);
        }

        // Carries the dragged light, taken from the card or its parent.
        private void OnArrangeDragStarting(object sender, DragStartingEventArgs e)
        {
            // Falls back to the parent's context when the drag source has none.
            var context = (sender as Element)?.BindingContext
                       ?? (sender as Element)?.Parent?.BindingContext;
            if (context is LightCardItem item) e.Data.Properties["light"] = item;
        }

        // While arranging, a tap opens the light's editor; otherwise it toggles the light.
        private async void OnArrangeTapped(object sender, TappedEventArgs e)
        {
            if (_arranging && (sender as Element)?.BindingContext is LightCardItem item)
            {
                OpenEditor(item);
                return;
            }

            // Outside arranging, a toggle also needs editing unlocked.
            if (await _access.EnsureEditUnlockedAsync()) ToggleItem(sender);
        }

        // The saved choice first, then the boat settings' type; falls back to the first boat with a picture.
        private BoatType PreferredBoatType()
        {
            // A saved choice always wins. Otherwise "sail" means Sailing and anything else Yacht.
            var type = Microsoft.Maui.Storage.Preferences.Default.ContainsKey(BoatTypeKey)
                ? (BoatType)Microsoft.Maui.Storage.Preferences.Default.Get(BoatTypeKey, (int)BoatType.Yacht)
                : _store.BoatSettings?.BoatType == "sail" ? BoatType.Sailing : BoatType.Yacht;
            // A type without a picture gives way to the first one loaded; with none loaded this is
            // default(BoatType).
            return _boatImages.ContainsKey(type) ? type : _boatImages.Keys.FirstOrDefault();
        }
    }
}
