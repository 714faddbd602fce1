/*
 * Builds a titled, card-style group of rows with an optional header and footer, and draws a thin
 * divider above every visible row except the topmost one. Rows live in an observable collection,
 * so adding or removing rows through it rebuilds the card's stack. The group also listens to each
 * row's property changes so that toggling a row's IsVisible only recomputes the dividers. When no
 * row is visible, the whole group, including header and footer, is hidden.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Microsoft.Maui.Controls.Shapes;

namespace Seltabex.Display.Controls
{
    /// Inset “grouped table” section (iOS Settings style). The rows are plain
    /// views (usually <see cref="SettingsRow"/>). Hairline
    /// separators are inserted between visible rows automatically.
    [ContentProperty(nameof(Rows))]
    public class SettingsGroup : ContentView
    {
        /// <summary>
        /// Title and Footer share one change callback, so setting either refreshes both labels.
        /// While a value is null or whitespace, its label stays hidden.
        /// </summary>
        public static readonly BindableProperty TitleProperty =
            BindableProperty.Create(nameof(Title), typeof(string), typeof(SettingsGroup), propertyChanged: (b, _, _) => ((SettingsGroup)b).UpdateTexts());

        public static readonly BindableProperty FooterProperty =
            BindableProperty.Create(nameof(Footer), typeof(string), typeof(SettingsGroup), propertyChanged: (b, _, _) => ((SettingsGroup)b).UpdateTexts());

        private readonly Label _header;
        private readonly Label _footer;
        private readonly VerticalStackLayout _rowsStack;
        private readonly VerticalStackLayout _root;
        private readonly List<BoxView> _separators = new();
        /// <summary>
        /// Set only while SetRows is replacing the rows, so OnRowsChanged skips the rebuild it
        /// would otherwise run for each Clear and Add.
        /// </summary>
        private bool _bulk;

        public string Title
        {
            get => (string)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        public string Footer
        {
            get => (string)GetValue(FooterProperty);
            set => SetValue(FooterProperty, value);
        }

        /// <summary>
        /// Serves as the XAML content property. The constructor casts it back to
        /// ObservableCollection to subscribe, so it must keep that type.
        /// </summary>
        public IList<View> Rows { get; } = new ObservableCollection<View>();

        public SettingsGroup()
        {
            _header = new Label
            {
                FontSize = 13,
                IsVisible = false,
                Margin = new Thickness(16, 0, 16, 6),
            };
            _footer = new Label
            {
                FontSize = 13,
                IsVisible = false,
                Margin = new Thickness(16, 6, 16, 0),
                LineBreakMode = LineBreakMode.WordWrap,
            };
            _rowsStack = new VerticalStackLayout { Spacing = 0 };

            // The iOS look uses an uppercase grey header, while other platforms get a bold blue
            // one. The card's corner radius below follows the same split.
            if (SettingsRow.IsIos)
            {
                _header.TextTransform = TextTransform.Uppercase;
                _header.SetAppThemeColor(Label.TextColorProperty, Color.FromArgb("#6B7385"), Color.FromArgb("#8A93AB"));
            }
            else
            {
                _header.FontAttributes = FontAttributes.Bold;
                _header.SetAppThemeColor(Label.TextColorProperty, Color.FromArgb("#2A62B0"), Color.FromArgb("#7FA8E0"));
            }
            _footer.SetAppThemeColor(Label.TextColorProperty, Color.FromArgb("#6B7385"), Color.FromArgb("#8A93AB"));

            var card = new Border
            {
                StrokeThickness = 0,
                StrokeShape = new RoundRectangle { CornerRadius = SettingsRow.IsIos ? 10 : 18 },
                Padding = 0,
                Content = _rowsStack,
            };
            card.SetAppThemeColor(Border.BackgroundColorProperty, Colors.White, Color.FromArgb("#111A30"));

            _root = new VerticalStackLayout
            {
                Spacing = 0,
                Margin = new Thickness(0, 0, 0, 24),
                Children = { _header, card, _footer },
            };
            Content = _root;

            ((ObservableCollection<View>)Rows).CollectionChanged += OnRowsChanged;
        }

        private void UpdateTexts()
        {
            _header.Text = Title;
            _header.IsVisible = !string.IsNullOrWhiteSpace(Title);
            _footer.Text = Footer;
            _footer.IsVisible = !string.IsNullOrWhiteSpace(Footer);
        }

        /// Convenience for code-behind construction.
        public void SetRows(IEnumerable<View> rows)
        {
            // The flag is cleared in finally even if enumerating rows throws. After that, a single
            // Rebuild replaces the per-item rebuilds that the flag suppressed.
            _bulk = true;
            try
            {
                foreach (var v in Rows) v.PropertyChanged -= OnRowPropertyChanged;
                Rows.Clear();
                foreach (var v in rows) { v.PropertyChanged += OnRowPropertyChanged; Rows.Add(v); }
            }
            finally { _bulk = false; }
            Rebuild();
        }

        private void OnRowsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Only rows listed in OldItems and NewItems gain or lose the visibility listener. A
            // rebuild follows each unsuppressed change.
            if (_bulk) return;
            if (e.OldItems != null) foreach (View v in e.OldItems) v.PropertyChanged -= OnRowPropertyChanged;
            if (e.NewItems != null) foreach (View v in e.NewItems) v.PropertyChanged += OnRowPropertyChanged;
            Rebuild();
        }

        private void OnRowPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // A visibility change never alters the stack's children, so only the dividers'
            // visibility is recomputed here.
            if (e.PropertyName == nameof(IsVisible)) UpdateSeparators();
        }

        /// Layout is: [separator, row] ... Each separator sits above its row and is
        /// shown only when that row is visible and it isn't the topmost visible row.
        private void Rebuild()
        {
            // Every row gets a fresh divider placed directly before it. This keeps _separators
            // index-aligned with Rows, which UpdateSeparators relies on.
            _rowsStack.Children.Clear();
            _separators.Clear();
            for (int i = 0; i < Rows.Count; i++)
            {
                var sep = new BoxView
                {
                    HeightRequest = 0.7,
                    // iOS indents the hairline; Android uses a full-width one.
                    Margin = new Thickness(SettingsRow.IsIos ? 16 : 0, 0, 0, 0),
                };
                // Low-contrast rule so it reads as a subtle divider.
                sep.SetAppThemeColor(BoxView.ColorProperty, Color.FromArgb("#E3E7EE"), Color.FromArgb("#1E2944"));
                _separators.Add(sep);
                _rowsStack.Children.Add(sep);
                _rowsStack.Children.Add(Rows[i]);
            }
            UpdateSeparators();
        }

        private void UpdateSeparators()
        {
            // For example, with rows hidden, visible, visible: the first divider is hidden because
            // its row is hidden, and the second is hidden because its row is the topmost visible
            // one. Only the third divider shows, and first ends false, so the group stays visible.
            // With no rows at all, first stays true and the group is hidden.
            bool first = true;
            for (int i = 0; i < Rows.Count; i++)
            {
                bool visible = Rows[i].IsVisible;
                _separators[i].IsVisible = visible && !first;
                if (visible) first = false;
            }
            // Hide the whole group (header, radius card, footer) when every row is
            // hidden.
            _root.IsVisible = !first;
        }
    }
}
