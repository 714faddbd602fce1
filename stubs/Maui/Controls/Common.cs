// Stand-in: controls' shared pieces (enums, event args, Keyboard, property helper) — headless replacement for MAUI, not MAUI itself.
using System.ComponentModel;
using System.Globalization;
using Microsoft.Maui.Controls;

namespace Microsoft.Maui
{
    public enum LineBreakMode { NoWrap, WordWrap, CharacterWrap, HeadTruncation, TailTruncation, MiddleTruncation }
    public enum TextAlignment { Start, Center, End, Justify }
    [Flags] public enum TextDecorations { None = 0, Underline = 1, Strikethrough = 2 }
    public enum TextTransform { None, Default, Lowercase, Uppercase }
    public enum TextType { Text, Html }
    public enum Aspect { AspectFit, AspectFill, Fill, Center }
    public enum GestureStatus { Started = 0, Running = 1, Completed = 2, Canceled = 3 }
    public enum ReturnType { Default, Done, Go, Next, Search, Send }
    public enum ClearButtonVisibility { Never, WhileEditing }
    public enum WebNavigationResult { Success = 1, Cancel = 2, Timeout = 3, Failure = 4 }
    public enum WebNavigationEvent { Back = 1, Forward = 2, NewPage = 3, Refresh = 4 }
    [Flags] public enum KeyboardFlags { None = 0, CapitalizeSentence = 1, Spellcheck = 2, Suggestions = 4, CapitalizeWord = 8, CapitalizeCharacter = 16, CapitalizeNone = 32, All = -1 }

    [TypeConverter(typeof(Microsoft.Maui.Controls.KeyboardTypeConverter))]
    public partial class Keyboard
    {
        readonly string _name;
        internal Keyboard(string name) => _name = name;
        public static Keyboard Plain { get; } = new("Plain");
        public static Keyboard Default { get; } = new("Default");
        public static Keyboard Chat { get; } = new("Chat");
        public static Keyboard Email { get; } = new("Email");
        public static Keyboard Numeric { get; } = new("Numeric");
        public static Keyboard Telephone { get; } = new("Telephone");
        public static Keyboard Text { get; } = new("Text");
        public static Keyboard Url { get; } = new("Url");
        public static Keyboard Date { get; } = new("Date");
        public static Keyboard Time { get; } = new("Time");
        public static Keyboard Password { get; } = new("Password");
        /// <summary>
        /// Only the flags' text survives, folded into the name; MAUI returns a CustomKeyboard whose
        /// Flags property keeps the flags themselves.
        /// </summary>
        public static Keyboard Create(KeyboardFlags flags) => new("Custom:" + flags);
        public override string ToString() => _name;
    }

    public static partial class SoftInputExtensions
    {
        /// <summary>
        /// These complete at once with true without showing or hiding anything, and
        /// IsSoftInputShowing is always false; in MAUI they drive the platform soft keyboard and
        /// report its real state.
        /// </summary>
        public static Task<bool> HideSoftInputAsync(this InputView targetView, CancellationToken token) => Task.FromResult(true);
        public static Task<bool> ShowSoftInputAsync(this InputView targetView, CancellationToken token) => Task.FromResult(true);
        public static bool IsSoftInputShowing(this InputView targetView) => false;
    }
}

namespace Microsoft.Maui.Controls
{
    public enum FontAttributes { None = 0, Bold = 1, Italic = 2 }
    public enum EditorAutoSizeOption { Disabled, TextChanges }
    public enum SelectionMode { None, Single, Multiple }
    public enum ListViewSelectionMode { None, Single }
    public enum ItemsLayoutOrientation { Vertical, Horizontal }
    public enum ItemSizingStrategy { MeasureAllItems, MeasureFirstItem }
    public enum ItemsUpdatingScrollMode { KeepItemsInView, KeepScrollOffset, KeepLastItemInView }
    [Flags] public enum SwipeDirection { Right = 1, Left = 2, Up = 4, Down = 8 }
    [Flags] public enum ButtonsMask { Primary = 1, Secondary = 2 }
    [Flags] public enum DataPackageOperation { None = 0, Copy = 1 }
    public enum Stretch { None, Fill, Uniform, UniformToFill }
    public enum IndicatorShape { Circle, Square }

    public static partial class SemanticProperties
    {
        /// <summary>
        /// Only Description and Hint exist in this stub, while MAUI's SemanticProperties also
        /// offers HeadingLevel.
        /// </summary>
        public static readonly BindableProperty DescriptionProperty = BindableProperty.CreateAttached("Description", typeof(string), typeof(SemanticProperties), null);
        public static readonly BindableProperty HintProperty = BindableProperty.CreateAttached("Hint", typeof(string), typeof(SemanticProperties), null);
        public static string? GetDescription(BindableObject bindable) => (string?)bindable.GetValue(DescriptionProperty);
        public static void SetDescription(BindableObject bindable, string? value) => bindable.SetValue(DescriptionProperty, value);
        public static string? GetHint(BindableObject bindable) => (string?)bindable.GetValue(HintProperty);
        public static void SetHint(BindableObject bindable, string? value) => bindable.SetValue(HintProperty, value);
    }

    // Compact BindableProperty creation for the controls (typed callbacks).
    internal static class BP
    {
        public static BindableProperty Create<TOwner, T>(string name, T def = default!, BindingMode mode = BindingMode.OneWay,
            Action<TOwner, T, T>? changed = null, Func<TOwner, T, T>? coerce = null) where TOwner : BindableObject
            => BindableProperty.Create(name, typeof(T), typeof(TOwner), def, mode,
                propertyChanged: changed == null ? null : (b, o, n) => changed((TOwner)b, (T)o, (T)n),
                coerceValue: coerce == null ? null : (b, v) => coerce((TOwner)b, (T)v)!);

        // Runs a command the way MAUI controls do: only when it can execute.
        public static void Run(System.Windows.Input.ICommand? command, object? parameter)
        {
            if (command?.CanExecute(parameter) == true) command.Execute(parameter);
        }

        // Position of an element in window coordinates (sum of X/Y up the parents).
        public static Point Origin(Element? e)
        {
            double x = 0, y = 0;
            for (; e != null; e = e.Parent) if (e is VisualElement v) { x += v.X + v.TranslationX; y += v.Y + v.TranslationY; }
            return new Point(x, y);
        }

        public static Point Center(Element? e) => e is VisualElement v ? new Point(Math.Max(v.Width, 0) / 2, Math.Max(v.Height, 0) / 2) : Point.Zero;
    }

    public partial class KeyboardTypeConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext? context, Type sourceType) => sourceType == typeof(string);
        public override object? ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object value)
        {
            var s = ((string)value).Trim();
            if (s.StartsWith("Keyboard.")) s = s[9..];
            // The property lookup ignores case here, so "numeric" or " Keyboard.Email " both
            // resolve, whereas MAUI's converter looks the name up exactly as written.
            return typeof(Keyboard).GetProperty(s, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.IgnoreCase)?.GetValue(null) as Keyboard
                ?? throw new FormatException($"Cannot convert \"{value}\" into Keyboard");
        }
    }

    public partial class TextChangedEventArgs : EventArgs
    {
        public TextChangedEventArgs(string? oldTextValue, string? newTextValue) { OldTextValue = oldTextValue; NewTextValue = newTextValue; }
        public string? OldTextValue { get; }
        public string? NewTextValue { get; }
    }

    public partial class ValueChangedEventArgs : EventArgs
    {
        public ValueChangedEventArgs(double oldValue, double newValue) { OldValue = oldValue; NewValue = newValue; }
        public double OldValue { get; }
        public double NewValue { get; }
    }

    public partial class ToggledEventArgs : EventArgs
    {
        public ToggledEventArgs(bool value) => Value = value;
        public bool Value { get; }
    }

    public partial class CheckedChangedEventArgs : EventArgs
    {
        public CheckedChangedEventArgs(bool value) => Value = value;
        public bool Value { get; }
    }

    public partial class DateChangedEventArgs : EventArgs
    {
        public DateChangedEventArgs(DateTime? oldDate, DateTime? newDate) { OldDate = oldDate; NewDate = newDate; }
        public DateTime? OldDate { get; }
        public DateTime? NewDate { get; }
    }

    public partial class TimeChangedEventArgs : EventArgs
    {
        public TimeChangedEventArgs(TimeSpan? oldTime, TimeSpan? newTime) { OldTime = oldTime; NewTime = newTime; }
        public TimeSpan? OldTime { get; }
        public TimeSpan? NewTime { get; }
    }

    public partial class TouchEventArgs : EventArgs
    {
        public TouchEventArgs() { Touches = Array.Empty<PointF>(); }
        public TouchEventArgs(PointF[] points, bool isInsideBounds) { Touches = points; IsInsideBounds = isInsideBounds; }
        public PointF[] Touches { get; }
        public bool IsInsideBounds { get; }
    }

    public partial class WebNavigationEventArgs : EventArgs
    {
        protected WebNavigationEventArgs(WebNavigationEvent navigationEvent, WebViewSource? source, string url) { NavigationEvent = navigationEvent; Source = source; Url = url; }
        public WebNavigationEvent NavigationEvent { get; }
        public WebViewSource? Source { get; }
        public string Url { get; }
    }

    public partial class WebNavigatingEventArgs : WebNavigationEventArgs
    {
        public WebNavigatingEventArgs(WebNavigationEvent navigationEvent, WebViewSource? source, string url) : base(navigationEvent, source, url) { }
        public bool Cancel { get; set; }
    }

    public partial class WebNavigatedEventArgs : WebNavigationEventArgs
    {
        public WebNavigatedEventArgs(WebNavigationEvent navigationEvent, WebViewSource? source, string url, WebNavigationResult result) : base(navigationEvent, source, url) => Result = result;
        public WebNavigationResult Result { get; }
    }

    public partial class SelectionChangedEventArgs : EventArgs
    {
        public SelectionChangedEventArgs(IReadOnlyList<object> previousSelection, IReadOnlyList<object> currentSelection) { PreviousSelection = previousSelection; CurrentSelection = currentSelection; }
        public IReadOnlyList<object> PreviousSelection { get; }
        public IReadOnlyList<object> CurrentSelection { get; }
    }

    public partial class ItemTappedEventArgs : EventArgs
    {
        public ItemTappedEventArgs(object? group, object? item, int itemIndex) { Group = group; Item = item; ItemIndex = itemIndex; }
        public object? Group { get; }
        public object? Item { get; }
        public int ItemIndex { get; }
    }

    public partial class SelectedItemChangedEventArgs : EventArgs
    {
        public SelectedItemChangedEventArgs(object? selectedItem, int selectedItemIndex) { SelectedItem = selectedItem; SelectedItemIndex = selectedItemIndex; }
        public object? SelectedItem { get; }
        public int SelectedItemIndex { get; }
    }

    public partial class PositionChangedEventArgs : EventArgs
    {
        public PositionChangedEventArgs(int previousPosition, int currentPosition) { PreviousPosition = previousPosition; CurrentPosition = currentPosition; }
        public int PreviousPosition { get; }
        public int CurrentPosition { get; }
    }

    public partial class CurrentItemChangedEventArgs : EventArgs
    {
        public CurrentItemChangedEventArgs(object? previousItem, object? currentItem) { PreviousItem = previousItem; CurrentItem = currentItem; }
        public object? PreviousItem { get; }
        public object? CurrentItem { get; }
    }
}
