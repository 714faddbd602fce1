// Stand-in: value controls (Picker, DatePicker, TimePicker, Switch, CheckBox, Slider, ActivityIndicator, ProgressBar) — headless replacement for MAUI, not MAUI itself.
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace Microsoft.Maui.Controls;

public partial class Picker : View
{
    public static readonly BindableProperty TitleProperty = BP.Create<Picker, string?>(nameof(Title));
    public static readonly BindableProperty TitleColorProperty = BP.Create<Picker, Color?>(nameof(TitleColor));
    public static readonly BindableProperty TextColorProperty = BP.Create<Picker, Color?>(nameof(TextColor));
    public static readonly BindableProperty FontSizeProperty = BP.Create<Picker, double>(nameof(FontSize), 14d);
    public static readonly BindableProperty FontFamilyProperty = BP.Create<Picker, string?>(nameof(FontFamily));
    public static readonly BindableProperty FontAttributesProperty = BP.Create<Picker, FontAttributes>(nameof(FontAttributes));
    public static readonly BindableProperty CharacterSpacingProperty = BP.Create<Picker, double>(nameof(CharacterSpacing));
    public static readonly BindableProperty HorizontalTextAlignmentProperty = BP.Create<Picker, TextAlignment>(nameof(HorizontalTextAlignment));
    public static readonly BindableProperty VerticalTextAlignmentProperty = BP.Create<Picker, TextAlignment>(nameof(VerticalTextAlignment), TextAlignment.Center);
    public static readonly BindableProperty ItemsSourceProperty = BP.Create<Picker, IList?>(nameof(ItemsSource), null, changed: (p, o, n) => p.OnItemsSourceChanged(o, n));
    public static readonly BindableProperty SelectedIndexProperty = BP.Create<Picker, int>(nameof(SelectedIndex), -1, BindingMode.TwoWay,
        changed: (p, o, n) => p.OnSelectedIndexChanged(), coerce: (p, i) => p.Items.Count == 0 ? -1 : Math.Clamp(i, -1, p.Items.Count - 1));
    public static readonly BindableProperty SelectedItemProperty = BP.Create<Picker, object?>(nameof(SelectedItem), null, BindingMode.TwoWay,
        changed: (p, o, n) => p.OnSelectedItemChanged(n));

    /// <summary>
    /// Items here is a plain collection that stays writable while ItemsSource is set, and
    /// ResetItems overwrites any such edits on the next source change; MAUI locks Items once
    /// ItemsSource is set, so adding to it then throws InvalidOperationException.
    /// </summary>
    readonly ObservableCollection<string> _items = new();
    BindingBase? _displayBinding;
    bool _syncing;

    public Picker() => _items.CollectionChanged += (_, _) => { if (!_syncing) ClampIndex(); };

    public string? Title { get => (string?)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    public Color? TitleColor { get => (Color?)GetValue(TitleColorProperty); set => SetValue(TitleColorProperty, value); }
    public Color? TextColor { get => (Color?)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }
    [System.ComponentModel.TypeConverter(typeof(FontSizeConverter))]
    public double FontSize { get => (double)GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }
    public string? FontFamily { get => (string?)GetValue(FontFamilyProperty); set => SetValue(FontFamilyProperty, value); }
    public FontAttributes FontAttributes { get => (FontAttributes)GetValue(FontAttributesProperty); set => SetValue(FontAttributesProperty, value); }
    public double CharacterSpacing { get => (double)GetValue(CharacterSpacingProperty); set => SetValue(CharacterSpacingProperty, value); }
    public TextAlignment HorizontalTextAlignment { get => (TextAlignment)GetValue(HorizontalTextAlignmentProperty); set => SetValue(HorizontalTextAlignmentProperty, value); }
    public TextAlignment VerticalTextAlignment { get => (TextAlignment)GetValue(VerticalTextAlignmentProperty); set => SetValue(VerticalTextAlignmentProperty, value); }
    public IList? ItemsSource { get => (IList?)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
    public int SelectedIndex { get => (int)GetValue(SelectedIndexProperty); set => SetValue(SelectedIndexProperty, value); }
    public object? SelectedItem { get => GetValue(SelectedItemProperty); set => SetValue(SelectedItemProperty, value); }
    public IList<string> Items => _items;
    public BindingBase? ItemDisplayBinding { get => _displayBinding; set { _displayBinding = value; ResetItems(); } }

    public event EventHandler? SelectedIndexChanged;

    // Not MAUI: the text shown for the selection (what the text screen prints).
    public string? SelectedText => SelectedIndex >= 0 && SelectedIndex < Items.Count ? Items[SelectedIndex] : null;

    // Not MAUI: a choice made by the user (the host's `pick N index|text`): index, or the item text.
    public bool Pick(string indexOrText)
    {
        int i = int.TryParse(indexOrText, out var n) ? n : Items.IndexOf(indexOrText);
        if (i < 0) i = Items.ToList().FindIndex(t => string.Equals(t, indexOrText, StringComparison.OrdinalIgnoreCase));
        if (i < 0 || i >= Items.Count || !IsEnabled) return false;
        SelectedIndex = i;
        return true;
    }

    public string GetDisplayText(object? item)
    {
        // Only a Binding with a dotted property path is honored here, read by reflection one
        // property at a time, so converters, StringFormat and indexer paths are ignored and a
        // missing property gives an empty string; MAUI evaluates ItemDisplayBinding through its
        // binding engine, where those do apply.
        if (_displayBinding is Binding b && !string.IsNullOrEmpty(b.Path) && b.Path != "." && item != null)
        {
            object? v = item;
            foreach (var part in b.Path.Split('.')) v = v?.GetType().GetProperty(part)?.GetValue(v);
            return v?.ToString() ?? "";
        }
        return item?.ToString() ?? "";
    }

    void OnItemsSourceChanged(IList? o, IList? n)
    {
        if (o is INotifyCollectionChanged oc) oc.CollectionChanged -= OnSourceCollectionChanged;
        if (n is INotifyCollectionChanged nc) nc.CollectionChanged += OnSourceCollectionChanged;
        ResetItems();
    }

    void OnSourceCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) => ResetItems();

    void ResetItems()
    {
        if (ItemsSource == null) return;
        _syncing = true;
        try { _items.Clear(); foreach (var it in ItemsSource) _items.Add(GetDisplayText(it)); }
        finally { _syncing = false; }
        var sel = SelectedItem;
        if (sel != null && ItemsSource.IndexOf(sel) is var idx && idx >= 0) SelectedIndex = idx; else ClampIndex();
    }

    void ClampIndex()
    {
        var i = SelectedIndex;
        var c = Items.Count == 0 ? -1 : Math.Clamp(i, -1, Items.Count - 1);
        if (c != i) SelectedIndex = c; else UpdateSelectedItem();
    }

    void OnSelectedIndexChanged()
    {
        UpdateSelectedItem();
        SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
    }

    void UpdateSelectedItem()
    {
        var i = SelectedIndex;
        object? item = i < 0 ? null : ItemsSource != null ? (i < ItemsSource.Count ? ItemsSource[i] : null) : (i < Items.Count ? Items[i] : null);
        if (!Equals(SelectedItem, item)) SelectedItem = item;
    }

    void OnSelectedItemChanged(object? item)
    {
        int i = item == null ? -1 : ItemsSource != null ? ItemsSource.IndexOf(item) : Items.IndexOf(item as string ?? item.ToString()!);
        if (SelectedIndex != i) SelectedIndex = i;
    }
}

public partial class DatePicker : View
{
    /// <summary>
    /// The coercion here only strips the time of day; MAUI also clamps Date between MinimumDate and
    /// MaximumDate, while this stub keeps a date outside that range as given.
    /// </summary>
    public static readonly BindableProperty DateProperty = BP.Create<DatePicker, DateTime?>(nameof(Date), null, BindingMode.TwoWay,
        changed: (p, o, n) => p.DateSelected?.Invoke(p, new DateChangedEventArgs(o, n)), coerce: (p, d) => d?.Date);
    public static readonly BindableProperty MinimumDateProperty = BP.Create<DatePicker, DateTime?>(nameof(MinimumDate), new DateTime(1900, 1, 1));
    public static readonly BindableProperty MaximumDateProperty = BP.Create<DatePicker, DateTime?>(nameof(MaximumDate), new DateTime(2100, 12, 31));
    public static readonly BindableProperty FormatProperty = BP.Create<DatePicker, string>(nameof(Format), "d");
    public static readonly BindableProperty TextColorProperty = BP.Create<DatePicker, Color?>(nameof(TextColor));
    public static readonly BindableProperty FontSizeProperty = BP.Create<DatePicker, double>(nameof(FontSize), 14d);
    public static readonly BindableProperty FontFamilyProperty = BP.Create<DatePicker, string?>(nameof(FontFamily));
    public static readonly BindableProperty FontAttributesProperty = BP.Create<DatePicker, FontAttributes>(nameof(FontAttributes));

    public DatePicker() => Date = DateTime.Today;
    public DateTime? Date { get => (DateTime?)GetValue(DateProperty); set => SetValue(DateProperty, value); }
    public DateTime? MinimumDate { get => (DateTime?)GetValue(MinimumDateProperty); set => SetValue(MinimumDateProperty, value); }
    public DateTime? MaximumDate { get => (DateTime?)GetValue(MaximumDateProperty); set => SetValue(MaximumDateProperty, value); }
    public string Format { get => (string)GetValue(FormatProperty); set => SetValue(FormatProperty, value); }
    public Color? TextColor { get => (Color?)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }
    [System.ComponentModel.TypeConverter(typeof(FontSizeConverter))]
    public double FontSize { get => (double)GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }
    public string? FontFamily { get => (string?)GetValue(FontFamilyProperty); set => SetValue(FontFamilyProperty, value); }
    public FontAttributes FontAttributes { get => (FontAttributes)GetValue(FontAttributesProperty); set => SetValue(FontAttributesProperty, value); }
    public event EventHandler<DateChangedEventArgs>? DateSelected;
    public string DisplayText => Date?.ToString(Format) ?? "";
}

public partial class TimePicker : View
{
    /// <summary>
    /// Any TimeSpan is accepted here, negative or a day or longer included; MAUI rejects a Time
    /// that is negative or reaches 24 hours and throws ArgumentException on such a set.
    /// </summary>
    public static readonly BindableProperty TimeProperty = BP.Create<TimePicker, TimeSpan?>(nameof(Time), TimeSpan.Zero, BindingMode.TwoWay,
        changed: (p, o, n) => p.TimeSelected?.Invoke(p, new TimeChangedEventArgs(o, n)));
    public static readonly BindableProperty FormatProperty = BP.Create<TimePicker, string>(nameof(Format), "t");
    public static readonly BindableProperty TextColorProperty = BP.Create<TimePicker, Color?>(nameof(TextColor));
    public static readonly BindableProperty FontSizeProperty = BP.Create<TimePicker, double>(nameof(FontSize), 14d);
    public static readonly BindableProperty FontFamilyProperty = BP.Create<TimePicker, string?>(nameof(FontFamily));
    public static readonly BindableProperty FontAttributesProperty = BP.Create<TimePicker, FontAttributes>(nameof(FontAttributes));

    public TimeSpan? Time { get => (TimeSpan?)GetValue(TimeProperty); set => SetValue(TimeProperty, value); }
    public string Format { get => (string)GetValue(FormatProperty); set => SetValue(FormatProperty, value); }
    public Color? TextColor { get => (Color?)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }
    [System.ComponentModel.TypeConverter(typeof(FontSizeConverter))]
    public double FontSize { get => (double)GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }
    public string? FontFamily { get => (string?)GetValue(FontFamilyProperty); set => SetValue(FontFamilyProperty, value); }
    public FontAttributes FontAttributes { get => (FontAttributes)GetValue(FontAttributesProperty); set => SetValue(FontAttributesProperty, value); }
    public event EventHandler<TimeChangedEventArgs>? TimeSelected;
    public string DisplayText => Time is { } t ? DateTime.Today.Add(t).ToString(Format) : "";
}

public partial class Switch : View
{
    public static readonly BindableProperty IsToggledProperty = BP.Create<Switch, bool>(nameof(IsToggled), false, BindingMode.TwoWay,
        changed: (s, o, n) => s.Toggled?.Invoke(s, new ToggledEventArgs(n)));
    public static readonly BindableProperty OnColorProperty = BP.Create<Switch, Color?>(nameof(OnColor));
    public static readonly BindableProperty ThumbColorProperty = BP.Create<Switch, Color?>(nameof(ThumbColor));
    public bool IsToggled { get => (bool)GetValue(IsToggledProperty); set => SetValue(IsToggledProperty, value); }
    public Color? OnColor { get => (Color?)GetValue(OnColorProperty); set => SetValue(OnColorProperty, value); }
    public Color? ThumbColor { get => (Color?)GetValue(ThumbColorProperty); set => SetValue(ThumbColorProperty, value); }
    public event EventHandler<ToggledEventArgs>? Toggled;
    // Not MAUI: the user flips the switch (the host's `toggle`).
    public void Toggle() { if (IsEnabled) IsToggled = !IsToggled; }
}

public partial class CheckBox : View
{
    public static readonly BindableProperty IsCheckedProperty = BP.Create<CheckBox, bool>(nameof(IsChecked), false, BindingMode.TwoWay,
        changed: (c, o, n) => c.OnChecked(n));
    public static readonly BindableProperty ColorProperty = BP.Create<CheckBox, Color?>(nameof(Color));
    public static readonly BindableProperty CommandProperty = BP.Create<CheckBox, System.Windows.Input.ICommand?>(nameof(Command));
    public static readonly BindableProperty CommandParameterProperty = BP.Create<CheckBox, object?>(nameof(CommandParameter));
    public bool IsChecked { get => (bool)GetValue(IsCheckedProperty); set => SetValue(IsCheckedProperty, value); }
    public Color? Color { get => (Color?)GetValue(ColorProperty); set => SetValue(ColorProperty, value); }
    public System.Windows.Input.ICommand? Command { get => (System.Windows.Input.ICommand?)GetValue(CommandProperty); set => SetValue(CommandProperty, value); }
    public object? CommandParameter { get => GetValue(CommandParameterProperty); set => SetValue(CommandParameterProperty, value); }
    public event EventHandler<CheckedChangedEventArgs>? CheckedChanged;
    void OnChecked(bool value) { CheckedChanged?.Invoke(this, new CheckedChangedEventArgs(value)); BP.Run(Command, CommandParameter); }
    // Not MAUI: the user ticks/unticks the box (the host's `toggle` / `tap`).
    public void Toggle() { if (IsEnabled) IsChecked = !IsChecked; }
}

public partial class Slider : View
{
    public static readonly BindableProperty MinimumProperty = BP.Create<Slider, double>(nameof(Minimum), 0d, changed: (s, o, n) => s.Value = s.Value);
    public static readonly BindableProperty MaximumProperty = BP.Create<Slider, double>(nameof(Maximum), 1d, changed: (s, o, n) => s.Value = s.Value);
    public static readonly BindableProperty ValueProperty = BP.Create<Slider, double>(nameof(Value), 0d, BindingMode.TwoWay,
        changed: (s, o, n) => s.ValueChanged?.Invoke(s, new ValueChangedEventArgs(o, n)), coerce: (s, v) => Math.Clamp(v, Math.Min(s.Minimum, s.Maximum), Math.Max(s.Minimum, s.Maximum)));
    public static readonly BindableProperty MinimumTrackColorProperty = BP.Create<Slider, Color?>(nameof(MinimumTrackColor));
    public static readonly BindableProperty MaximumTrackColorProperty = BP.Create<Slider, Color?>(nameof(MaximumTrackColor));
    public static readonly BindableProperty ThumbColorProperty = BP.Create<Slider, Color?>(nameof(ThumbColor));
    public static readonly BindableProperty DragStartedCommandProperty = BP.Create<Slider, System.Windows.Input.ICommand?>(nameof(DragStartedCommand));
    public static readonly BindableProperty DragCompletedCommandProperty = BP.Create<Slider, System.Windows.Input.ICommand?>(nameof(DragCompletedCommand));

    public Slider() { }
    public Slider(double min, double max, double val) { Maximum = max; Minimum = min; Value = val; }
    public double Minimum { get => (double)GetValue(MinimumProperty); set => SetValue(MinimumProperty, value); }
    public double Maximum { get => (double)GetValue(MaximumProperty); set => SetValue(MaximumProperty, value); }
    public double Value { get => (double)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
    public Color? MinimumTrackColor { get => (Color?)GetValue(MinimumTrackColorProperty); set => SetValue(MinimumTrackColorProperty, value); }
    public Color? MaximumTrackColor { get => (Color?)GetValue(MaximumTrackColorProperty); set => SetValue(MaximumTrackColorProperty, value); }
    public Color? ThumbColor { get => (Color?)GetValue(ThumbColorProperty); set => SetValue(ThumbColorProperty, value); }
    public System.Windows.Input.ICommand? DragStartedCommand { get => (System.Windows.Input.ICommand?)GetValue(DragStartedCommandProperty); set => SetValue(DragStartedCommandProperty, value); }
    public System.Windows.Input.ICommand? DragCompletedCommand { get => (System.Windows.Input.ICommand?)GetValue(DragCompletedCommandProperty); set => SetValue(DragCompletedCommandProperty, value); }

    public event EventHandler<ValueChangedEventArgs>? ValueChanged;
    public event EventHandler? DragStarted;
    public event EventHandler? DragCompleted;

    public void SendDragStarted() { if (!IsEnabled) return; DragStarted?.Invoke(this, EventArgs.Empty); BP.Run(DragStartedCommand, null); }
    public void SendDragCompleted() { if (!IsEnabled) return; DragCompleted?.Invoke(this, EventArgs.Empty); BP.Run(DragCompletedCommand, null); }
    // Not MAUI: the user drags the thumb to a value (drag started, value, drag completed).
    public void Drag(double value) { if (!IsEnabled) return; SendDragStarted(); Value = value; SendDragCompleted(); }
}

public partial class ActivityIndicator : View
{
    public static readonly BindableProperty IsRunningProperty = BP.Create<ActivityIndicator, bool>(nameof(IsRunning));
    public static readonly BindableProperty ColorProperty = BP.Create<ActivityIndicator, Color?>(nameof(Color));
    public bool IsRunning { get => (bool)GetValue(IsRunningProperty); set => SetValue(IsRunningProperty, value); }
    public Color? Color { get => (Color?)GetValue(ColorProperty); set => SetValue(ColorProperty, value); }
}

public partial class ProgressBar : View
{
    public static readonly BindableProperty ProgressProperty = BP.Create<ProgressBar, double>(nameof(Progress), 0d, coerce: (p, v) => Math.Clamp(v, 0, 1));
    public static readonly BindableProperty ProgressColorProperty = BP.Create<ProgressBar, Color?>(nameof(ProgressColor));
    public double Progress { get => (double)GetValue(ProgressProperty); set => SetValue(ProgressProperty, value); }
    public Color? ProgressColor { get => (Color?)GetValue(ProgressColorProperty); set => SetValue(ProgressColorProperty, value); }
    // Animations jump to their end value in the stand-in.
    public Task<bool> ProgressTo(double value, uint length, Easing easing) { Progress = value; return Task.FromResult(true); }
}

public partial class Stepper : View
{
    public static readonly BindableProperty MinimumProperty = BP.Create<Stepper, double>(nameof(Minimum), 0d, changed: (s, o, n) => s.Value = s.Value);
    public static readonly BindableProperty MaximumProperty = BP.Create<Stepper, double>(nameof(Maximum), 100d, changed: (s, o, n) => s.Value = s.Value);
    public static readonly BindableProperty ValueProperty = BP.Create<Stepper, double>(nameof(Value), 0d, BindingMode.TwoWay,
        changed: (s, o, n) => s.ValueChanged?.Invoke(s, new ValueChangedEventArgs(o, n)), coerce: (s, v) => Math.Clamp(v, Math.Min(s.Minimum, s.Maximum), Math.Max(s.Minimum, s.Maximum)));
    public static readonly BindableProperty IncrementProperty = BP.Create<Stepper, double>(nameof(Increment), 1d);
    public double Minimum { get => (double)GetValue(MinimumProperty); set => SetValue(MinimumProperty, value); }
    public double Maximum { get => (double)GetValue(MaximumProperty); set => SetValue(MaximumProperty, value); }
    public double Value { get => (double)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
    public double Increment { get => (double)GetValue(IncrementProperty); set => SetValue(IncrementProperty, value); }
    public event EventHandler<ValueChangedEventArgs>? ValueChanged;
    // Not MAUI: the + (1) or − (-1) button.
    public void Step(int direction) { if (IsEnabled) Value += direction * Increment; }
}

[ContentProperty(nameof(Content))]
public partial class RadioButton : View
{
    public static readonly BindableProperty ContentProperty = BP.Create<RadioButton, object?>(nameof(Content));
    public static readonly BindableProperty ValueProperty = BP.Create<RadioButton, object?>(nameof(Value));
    public static readonly BindableProperty GroupNameProperty = BP.Create<RadioButton, string?>(nameof(GroupName));
    public static readonly BindableProperty TextColorProperty = BP.Create<RadioButton, Color?>(nameof(TextColor));
    public static readonly BindableProperty FontSizeProperty = BP.Create<RadioButton, double>(nameof(FontSize), 14d);
    public static readonly BindableProperty IsCheckedProperty = BP.Create<RadioButton, bool>(nameof(IsChecked), false, BindingMode.TwoWay, changed: (r, o, n) => r.OnChecked(n));
    public object? Content { get => GetValue(ContentProperty); set => SetValue(ContentProperty, value); }
    public object? Value { get => GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
    public string? GroupName { get => (string?)GetValue(GroupNameProperty); set => SetValue(GroupNameProperty, value); }
    public Color? TextColor { get => (Color?)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }
    public double FontSize { get => (double)GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }
    public bool IsChecked { get => (bool)GetValue(IsCheckedProperty); set => SetValue(IsCheckedProperty, value); }
    public event EventHandler<CheckedChangedEventArgs>? CheckedChanged;

    // Checking one unchecks the others of its group (same GroupName in the tree, or siblings without a name).
    void OnChecked(bool value)
    {
        if (value)
        {
            Element? scope = Parent;
            if (!string.IsNullOrEmpty(GroupName)) while (scope?.Parent != null) scope = scope.Parent;
            foreach (var r in Descendants(scope).OfType<RadioButton>())
                if (r != this && r.GroupName == GroupName && (string.IsNullOrEmpty(GroupName) ? r.Parent == Parent : true)) r.IsChecked = false;
        }
        CheckedChanged?.Invoke(this, new CheckedChangedEventArgs(value));
    }

    static IEnumerable<Element> Descendants(Element? e)
    {
        if (e == null) yield break;
        foreach (var c in e.ChildElements()) { yield return c; foreach (var d in Descendants(c)) yield return d; }
    }
}
