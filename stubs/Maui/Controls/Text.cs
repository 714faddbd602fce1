// Stand-in: text controls (Label, FormattedString, Span, Button, InputView, Entry, Editor) — headless replacement for MAUI, not MAUI itself.
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows.Input;

namespace Microsoft.Maui.Controls;

[ContentProperty(nameof(Text))]
public partial class Label : View
{
    public static readonly BindableProperty TextProperty = BP.Create<Label, string?>(nameof(Text), null, changed: (l, o, n) => { if (n != null && l.FormattedText != null) l.FormattedText = null; });
    public static readonly BindableProperty FormattedTextProperty = BP.Create<Label, FormattedString?>(nameof(FormattedText), null, changed: (l, o, n) =>
    {
        if (o != null) Element.ClearParent(o, l);
        if (n != null) { Element.SetParent(n, l); if (l.Text != null) l.Text = null; }
    });
    public static readonly BindableProperty TextColorProperty = BP.Create<Label, Color?>(nameof(TextColor));
    public static readonly BindableProperty FontSizeProperty = BP.Create<Label, double>(nameof(FontSize), 14d);
    public static readonly BindableProperty FontFamilyProperty = BP.Create<Label, string?>(nameof(FontFamily));
    public static readonly BindableProperty FontAttributesProperty = BP.Create<Label, FontAttributes>(nameof(FontAttributes));
    public static readonly BindableProperty FontAutoScalingEnabledProperty = BP.Create<Label, bool>(nameof(FontAutoScalingEnabled), true);
    public static readonly BindableProperty LineBreakModeProperty = BP.Create<Label, LineBreakMode>(nameof(LineBreakMode), LineBreakMode.WordWrap);
    public static readonly BindableProperty MaxLinesProperty = BP.Create<Label, int>(nameof(MaxLines), -1);
    public static readonly BindableProperty HorizontalTextAlignmentProperty = BP.Create<Label, TextAlignment>(nameof(HorizontalTextAlignment));
    public static readonly BindableProperty VerticalTextAlignmentProperty = BP.Create<Label, TextAlignment>(nameof(VerticalTextAlignment));
    public static readonly BindableProperty TextTypeProperty = BP.Create<Label, TextType>(nameof(TextType));
    public static readonly BindableProperty LineHeightProperty = BP.Create<Label, double>(nameof(LineHeight), -1d);
    public static readonly BindableProperty CharacterSpacingProperty = BP.Create<Label, double>(nameof(CharacterSpacing));
    public static readonly BindableProperty TextDecorationsProperty = BP.Create<Label, TextDecorations>(nameof(TextDecorations));
    public static readonly BindableProperty TextTransformProperty = BP.Create<Label, TextTransform>(nameof(TextTransform), TextTransform.Default);
    public static readonly BindableProperty PaddingProperty = BP.Create<Label, Thickness>(nameof(Padding));

    public string? Text { get => (string?)GetValue(TextProperty); set => SetValue(TextProperty, value); }
    public FormattedString? FormattedText { get => (FormattedString?)GetValue(FormattedTextProperty); set => SetValue(FormattedTextProperty, value); }
    public Color? TextColor { get => (Color?)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }
    [System.ComponentModel.TypeConverter(typeof(FontSizeConverter))]
    public double FontSize { get => (double)GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }
    public string? FontFamily { get => (string?)GetValue(FontFamilyProperty); set => SetValue(FontFamilyProperty, value); }
    public FontAttributes FontAttributes { get => (FontAttributes)GetValue(FontAttributesProperty); set => SetValue(FontAttributesProperty, value); }
    public bool FontAutoScalingEnabled { get => (bool)GetValue(FontAutoScalingEnabledProperty); set => SetValue(FontAutoScalingEnabledProperty, value); }
    public LineBreakMode LineBreakMode { get => (LineBreakMode)GetValue(LineBreakModeProperty); set => SetValue(LineBreakModeProperty, value); }
    public int MaxLines { get => (int)GetValue(MaxLinesProperty); set => SetValue(MaxLinesProperty, value); }
    public TextAlignment HorizontalTextAlignment { get => (TextAlignment)GetValue(HorizontalTextAlignmentProperty); set => SetValue(HorizontalTextAlignmentProperty, value); }
    public TextAlignment VerticalTextAlignment { get => (TextAlignment)GetValue(VerticalTextAlignmentProperty); set => SetValue(VerticalTextAlignmentProperty, value); }
    public TextType TextType { get => (TextType)GetValue(TextTypeProperty); set => SetValue(TextTypeProperty, value); }
    public double LineHeight { get => (double)GetValue(LineHeightProperty); set => SetValue(LineHeightProperty, value); }
    public double CharacterSpacing { get => (double)GetValue(CharacterSpacingProperty); set => SetValue(CharacterSpacingProperty, value); }
    public TextDecorations TextDecorations { get => (TextDecorations)GetValue(TextDecorationsProperty); set => SetValue(TextDecorationsProperty, value); }
    public TextTransform TextTransform { get => (TextTransform)GetValue(TextTransformProperty); set => SetValue(TextTransformProperty, value); }
    public Thickness Padding { get => (Thickness)GetValue(PaddingProperty); set => SetValue(PaddingProperty, value); }

    // Not MAUI: the text as shown (formatted spans joined, transform applied) — what the text screen prints.
    public string DisplayText => TextTransformUtil.Apply(FormattedText?.ToString() ?? Text ?? "", TextTransform);

    public override IEnumerable<Element> ChildElements() => FormattedText is { } f ? base.ChildElements().Append(f) : base.ChildElements();
}

internal static class TextTransformUtil
{
    public static string Apply(string text, TextTransform t) => t switch
    {
        TextTransform.Uppercase => text.ToUpperInvariant(),
        TextTransform.Lowercase => text.ToLowerInvariant(),
        _ => text,
    };
}

public partial class FontSizeConverter : System.ComponentModel.TypeConverter
{
    public override bool CanConvertFrom(System.ComponentModel.ITypeDescriptorContext? context, Type sourceType) => sourceType == typeof(string);
    public override object? ConvertFrom(System.ComponentModel.ITypeDescriptorContext? context, System.Globalization.CultureInfo? culture, object value)
    {
        var s = ((string)value).Trim();
        if (double.TryParse(s, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var d)) return d;
        // Unlike MAUI, a string that is neither a number nor one of these names gives 14 here
        // instead of making the converter throw. The named sizes are also fixed numbers here,
        // while MAUI takes them from the platform.
        return s switch { "Micro" => 10d, "Small" => 12d, "Medium" => 16d, "Large" => 22d, "Body" => 14d, "Header" or "Title" => 24d, "Subtitle" => 18d, "Caption" => 12d, _ => 14d };
    }
}

[ContentProperty(nameof(Spans))]
public partial class FormattedString : Element
{
    public FormattedString()
    {
        var spans = new ObservableCollection<Span>();
        spans.CollectionChanged += (_, e) =>
        {
            foreach (Span s in e.OldItems ?? Array.Empty<Span>()) ClearParent(s, this);
            foreach (Span s in e.NewItems ?? Array.Empty<Span>()) SetParent(s, this);
            OnPropertyChanged(nameof(Spans));
        };
        Spans = spans;
    }
    public IList<Span> Spans { get; }
    public override IEnumerable<Element> ChildElements() => Spans;
    public override string ToString() => string.Concat(Spans.Select(s => TextTransformUtil.Apply(s.Text ?? "", s.TextTransform)));
    public static implicit operator FormattedString(string s) => new() { Spans = { new Span { Text = s } } };
}

[ContentProperty(nameof(Text))]
public partial class Span : Element
{
    public static readonly BindableProperty TextProperty = BP.Create<Span, string?>(nameof(Text), "");
    public static readonly BindableProperty TextColorProperty = BP.Create<Span, Color?>(nameof(TextColor));
    public static readonly BindableProperty BackgroundColorProperty = BP.Create<Span, Color?>(nameof(BackgroundColor));
    public static readonly BindableProperty FontSizeProperty = BP.Create<Span, double>(nameof(FontSize), 14d);
    public static readonly BindableProperty FontFamilyProperty = BP.Create<Span, string?>(nameof(FontFamily));
    public static readonly BindableProperty FontAttributesProperty = BP.Create<Span, FontAttributes>(nameof(FontAttributes));
    public static readonly BindableProperty TextDecorationsProperty = BP.Create<Span, TextDecorations>(nameof(TextDecorations));
    public static readonly BindableProperty TextTransformProperty = BP.Create<Span, TextTransform>(nameof(TextTransform), TextTransform.Default);
    public static readonly BindableProperty CharacterSpacingProperty = BP.Create<Span, double>(nameof(CharacterSpacing));
    public static readonly BindableProperty LineHeightProperty = BP.Create<Span, double>(nameof(LineHeight), -1d);

    public string? Text { get => (string?)GetValue(TextProperty); set => SetValue(TextProperty, value); }
    public Color? TextColor { get => (Color?)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }
    public Color? BackgroundColor { get => (Color?)GetValue(BackgroundColorProperty); set => SetValue(BackgroundColorProperty, value); }
    public double FontSize { get => (double)GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }
    public string? FontFamily { get => (string?)GetValue(FontFamilyProperty); set => SetValue(FontFamilyProperty, value); }
    public FontAttributes FontAttributes { get => (FontAttributes)GetValue(FontAttributesProperty); set => SetValue(FontAttributesProperty, value); }
    public TextDecorations TextDecorations { get => (TextDecorations)GetValue(TextDecorationsProperty); set => SetValue(TextDecorationsProperty, value); }
    public TextTransform TextTransform { get => (TextTransform)GetValue(TextTransformProperty); set => SetValue(TextTransformProperty, value); }
    public double CharacterSpacing { get => (double)GetValue(CharacterSpacingProperty); set => SetValue(CharacterSpacingProperty, value); }
    public double LineHeight { get => (double)GetValue(LineHeightProperty); set => SetValue(LineHeightProperty, value); }
    public Span() => GestureRecognizers = new GestureRecognizerList { Owner = this };
    public IList<IGestureRecognizer> GestureRecognizers { get; }
    public override IEnumerable<Element> ChildElements() => GestureRecognizers.OfType<Element>();
}

// A gesture recognizer list that parents its recognizers to the owner (so their bindings see its BindingContext).
internal sealed class GestureRecognizerList : ObservableCollection<IGestureRecognizer>
{
    Element? _owner;
    internal Element? Owner { get => _owner; set { _owner = value; foreach (var g in this) if (g is Element e && value != null) Element.SetParent(e, value); } }
    protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
    {
        foreach (var g in e.OldItems ?? Array.Empty<object>()) if (g is Element el && _owner != null) Element.ClearParent(el, _owner);
        foreach (var g in e.NewItems ?? Array.Empty<object>()) if (g is Element el && _owner != null) Element.SetParent(el, _owner);
        base.OnCollectionChanged(e);
    }
}

public partial class Button : View
{
    public static readonly BindableProperty TextProperty = BP.Create<Button, string?>(nameof(Text));
    public static readonly BindableProperty TextColorProperty = BP.Create<Button, Color?>(nameof(TextColor));
    public static readonly BindableProperty FontSizeProperty = BP.Create<Button, double>(nameof(FontSize), 14d);
    public static readonly BindableProperty FontFamilyProperty = BP.Create<Button, string?>(nameof(FontFamily));
    public static readonly BindableProperty FontAttributesProperty = BP.Create<Button, FontAttributes>(nameof(FontAttributes));
    public static readonly BindableProperty CharacterSpacingProperty = BP.Create<Button, double>(nameof(CharacterSpacing));
    public static readonly BindableProperty TextTransformProperty = BP.Create<Button, TextTransform>(nameof(TextTransform), TextTransform.Default);
    public static readonly BindableProperty LineBreakModeProperty = BP.Create<Button, LineBreakMode>(nameof(LineBreakMode), LineBreakMode.NoWrap);
    public static readonly BindableProperty PaddingProperty = BP.Create<Button, Thickness>(nameof(Padding));
    public static readonly BindableProperty CornerRadiusProperty = BP.Create<Button, int>(nameof(CornerRadius), -1);
    public static readonly BindableProperty BorderColorProperty = BP.Create<Button, Color?>(nameof(BorderColor));
    public static readonly BindableProperty BorderWidthProperty = BP.Create<Button, double>(nameof(BorderWidth), -1d);
    public static readonly BindableProperty ImageSourceProperty = BP.Create<Button, ImageSource?>(nameof(ImageSource));
    public static readonly BindableProperty CommandProperty = BP.Create<Button, ICommand?>(nameof(Command), null, changed: (b, o, n) => b.OnCommandChanged(o, n));
    public static readonly BindableProperty CommandParameterProperty = BP.Create<Button, object?>(nameof(CommandParameter), null, changed: (b, o, n) => b.RefreshCanExecute());
    static readonly BindablePropertyKey IsPressedPropertyKey = BindableProperty.CreateReadOnly(nameof(IsPressed), typeof(bool), typeof(Button), false);
    public static readonly BindableProperty IsPressedProperty = IsPressedPropertyKey.BindableProperty;

    public string? Text { get => (string?)GetValue(TextProperty); set => SetValue(TextProperty, value); }
    public Color? TextColor { get => (Color?)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }
    [System.ComponentModel.TypeConverter(typeof(FontSizeConverter))]
    public double FontSize { get => (double)GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }
    public string? FontFamily { get => (string?)GetValue(FontFamilyProperty); set => SetValue(FontFamilyProperty, value); }
    public FontAttributes FontAttributes { get => (FontAttributes)GetValue(FontAttributesProperty); set => SetValue(FontAttributesProperty, value); }
    public double CharacterSpacing { get => (double)GetValue(CharacterSpacingProperty); set => SetValue(CharacterSpacingProperty, value); }
    public TextTransform TextTransform { get => (TextTransform)GetValue(TextTransformProperty); set => SetValue(TextTransformProperty, value); }
    public LineBreakMode LineBreakMode { get => (LineBreakMode)GetValue(LineBreakModeProperty); set => SetValue(LineBreakModeProperty, value); }
    public Thickness Padding { get => (Thickness)GetValue(PaddingProperty); set => SetValue(PaddingProperty, value); }
    public int CornerRadius { get => (int)GetValue(CornerRadiusProperty); set => SetValue(CornerRadiusProperty, value); }
    public Color? BorderColor { get => (Color?)GetValue(BorderColorProperty); set => SetValue(BorderColorProperty, value); }
    public double BorderWidth { get => (double)GetValue(BorderWidthProperty); set => SetValue(BorderWidthProperty, value); }
    public ImageSource? ImageSource { get => (ImageSource?)GetValue(ImageSourceProperty); set => SetValue(ImageSourceProperty, value); }
    public ICommand? Command { get => (ICommand?)GetValue(CommandProperty); set => SetValue(CommandProperty, value); }
    public object? CommandParameter { get => GetValue(CommandParameterProperty); set => SetValue(CommandParameterProperty, value); }
    public bool IsPressed => (bool)GetValue(IsPressedProperty);

    public event EventHandler? Clicked;
    public event EventHandler? Pressed;
    public event EventHandler? Released;

    // The text as shown (transform applied) — what the text screen prints.
    public string DisplayText => TextTransformUtil.Apply(Text ?? "", TextTransform);

    // A click as the platform sends it: pressed, released, clicked (+ command), only while enabled.
    public void SendClicked()
    {
        if (!IsEnabled) return;
        // Here the Clicked event fires before the command runs. MAUI's button runs Command first
        // and raises Clicked after it, so handlers that depend on what the command changed see a
        // different order in this stub.
        Clicked?.Invoke(this, EventArgs.Empty);
        BP.Run(Command, CommandParameter);
    }
    public void SendPressed() { if (!IsEnabled) return; SetValue(IsPressedPropertyKey, true); Pressed?.Invoke(this, EventArgs.Empty); }
    public void SendReleased() { if (!IsEnabled) return; SetValue(IsPressedPropertyKey, false); Released?.Invoke(this, EventArgs.Empty); }
    // Not MAUI: pressed, released and clicked in one go (what the host's tap does).
    public void Tap() { SendPressed(); SendReleased(); SendClicked(); }

    void OnCommandChanged(ICommand? o, ICommand? n)
    {
        if (o != null) o.CanExecuteChanged -= OnCanExecuteChanged;
        if (n != null) n.CanExecuteChanged += OnCanExecuteChanged;
        RefreshCanExecute();
    }
    void OnCanExecuteChanged(object? sender, EventArgs e) => RefreshCanExecute();
    /// <summary>
    /// This stub writes the CanExecute result straight into IsEnabled, so it overwrites any
    /// IsEnabled the page set by hand. Clearing Command also leaves IsEnabled at its last value.
    /// MAUI combines CanExecute with IsEnabled and re-enables the button when the command is
    /// removed.
    /// </summary>
    void RefreshCanExecute() { if (Command != null) IsEnabled = Command.CanExecute(CommandParameter); }
}

public partial class InputView : View
{
    public static readonly BindableProperty TextProperty = BP.Create<InputView, string?>(nameof(Text), null, BindingMode.TwoWay,
        changed: (v, o, n) => v.OnTextChanged(o, n), coerce: (v, t) => t != null && t.Length > v.MaxLength && v.MaxLength >= 0 ? t[..v.MaxLength] : t);
    public static readonly BindableProperty PlaceholderProperty = BP.Create<InputView, string?>(nameof(Placeholder));
    public static readonly BindableProperty PlaceholderColorProperty = BP.Create<InputView, Color?>(nameof(PlaceholderColor));
    public static readonly BindableProperty TextColorProperty = BP.Create<InputView, Color?>(nameof(TextColor));
    public static readonly BindableProperty FontSizeProperty = BP.Create<InputView, double>(nameof(FontSize), 14d);
    public static readonly BindableProperty FontFamilyProperty = BP.Create<InputView, string?>(nameof(FontFamily));
    public static readonly BindableProperty FontAttributesProperty = BP.Create<InputView, FontAttributes>(nameof(FontAttributes));
    public static readonly BindableProperty CharacterSpacingProperty = BP.Create<InputView, double>(nameof(CharacterSpacing));
    public static readonly BindableProperty KeyboardProperty = BP.Create<InputView, Keyboard>(nameof(Keyboard), Keyboard.Default);
    public static readonly BindableProperty MaxLengthProperty = BP.Create<InputView, int>(nameof(MaxLength), int.MaxValue);
    public static readonly BindableProperty IsReadOnlyProperty = BP.Create<InputView, bool>(nameof(IsReadOnly));
    public static readonly BindableProperty IsSpellCheckEnabledProperty = BP.Create<InputView, bool>(nameof(IsSpellCheckEnabled), true);
    public static readonly BindableProperty IsTextPredictionEnabledProperty = BP.Create<InputView, bool>(nameof(IsTextPredictionEnabled), true);
    public static readonly BindableProperty TextTransformProperty = BP.Create<InputView, TextTransform>(nameof(TextTransform), TextTransform.Default);
    public static readonly BindableProperty CursorPositionProperty = BP.Create<InputView, int>(nameof(CursorPosition));
    public static readonly BindableProperty SelectionLengthProperty = BP.Create<InputView, int>(nameof(SelectionLength));

    public string? Text { get => (string?)GetValue(TextProperty); set => SetValue(TextProperty, value); }
    public string? Placeholder { get => (string?)GetValue(PlaceholderProperty); set => SetValue(PlaceholderProperty, value); }
    public Color? PlaceholderColor { get => (Color?)GetValue(PlaceholderColorProperty); set => SetValue(PlaceholderColorProperty, value); }
    public Color? TextColor { get => (Color?)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }
    [System.ComponentModel.TypeConverter(typeof(FontSizeConverter))]
    public double FontSize { get => (double)GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }
    public string? FontFamily { get => (string?)GetValue(FontFamilyProperty); set => SetValue(FontFamilyProperty, value); }
    public FontAttributes FontAttributes { get => (FontAttributes)GetValue(FontAttributesProperty); set => SetValue(FontAttributesProperty, value); }
    public double CharacterSpacing { get => (double)GetValue(CharacterSpacingProperty); set => SetValue(CharacterSpacingProperty, value); }
    public Keyboard Keyboard { get => (Keyboard)GetValue(KeyboardProperty); set => SetValue(KeyboardProperty, value); }
    public int MaxLength { get => (int)GetValue(MaxLengthProperty); set => SetValue(MaxLengthProperty, value); }
    public bool IsReadOnly { get => (bool)GetValue(IsReadOnlyProperty); set => SetValue(IsReadOnlyProperty, value); }
    public bool IsSpellCheckEnabled { get => (bool)GetValue(IsSpellCheckEnabledProperty); set => SetValue(IsSpellCheckEnabledProperty, value); }
    public bool IsTextPredictionEnabled { get => (bool)GetValue(IsTextPredictionEnabledProperty); set => SetValue(IsTextPredictionEnabledProperty, value); }
    public TextTransform TextTransform { get => (TextTransform)GetValue(TextTransformProperty); set => SetValue(TextTransformProperty, value); }
    public int CursorPosition { get => (int)GetValue(CursorPositionProperty); set => SetValue(CursorPositionProperty, value); }
    public int SelectionLength { get => (int)GetValue(SelectionLengthProperty); set => SetValue(SelectionLengthProperty, value); }

    public event EventHandler<TextChangedEventArgs>? TextChanged;

    /// <summary>
    /// Both soft-input calls here finish at once with true and ignore the token. In MAUI they show
    /// or hide the platform keyboard.
    /// </summary>
    public Task<bool> HideSoftInputAsync(CancellationToken token) => Task.FromResult(true);
    public Task<bool> ShowSoftInputAsync(CancellationToken token) => Task.FromResult(true);

    // Not MAUI: text typed by the user (the host's `type`): replaces the text unless read-only or disabled.
    public virtual void SendTyped(string? text)
    {
        if (IsReadOnly || !IsEnabled) return;
        Text = text;
        CursorPosition = Text?.Length ?? 0;
    }

    protected virtual void OnTextChanged(string? oldValue, string? newValue) => TextChanged?.Invoke(this, new TextChangedEventArgs(oldValue, newValue));
}

public partial class Entry : InputView
{
    public static readonly BindableProperty IsPasswordProperty = BP.Create<Entry, bool>(nameof(IsPassword));
    public static readonly BindableProperty HorizontalTextAlignmentProperty = BP.Create<Entry, TextAlignment>(nameof(HorizontalTextAlignment));
    public static readonly BindableProperty VerticalTextAlignmentProperty = BP.Create<Entry, TextAlignment>(nameof(VerticalTextAlignment), TextAlignment.Center);
    public static readonly BindableProperty ReturnTypeProperty = BP.Create<Entry, ReturnType>(nameof(ReturnType));
    public static readonly BindableProperty ReturnCommandProperty = BP.Create<Entry, ICommand?>(nameof(ReturnCommand));
    public static readonly BindableProperty ReturnCommandParameterProperty = BP.Create<Entry, object?>(nameof(ReturnCommandParameter));
    public static readonly BindableProperty ClearButtonVisibilityProperty = BP.Create<Entry, ClearButtonVisibility>(nameof(ClearButtonVisibility));

    public bool IsPassword { get => (bool)GetValue(IsPasswordProperty); set => SetValue(IsPasswordProperty, value); }
    public TextAlignment HorizontalTextAlignment { get => (TextAlignment)GetValue(HorizontalTextAlignmentProperty); set => SetValue(HorizontalTextAlignmentProperty, value); }
    public TextAlignment VerticalTextAlignment { get => (TextAlignment)GetValue(VerticalTextAlignmentProperty); set => SetValue(VerticalTextAlignmentProperty, value); }
    public ReturnType ReturnType { get => (ReturnType)GetValue(ReturnTypeProperty); set => SetValue(ReturnTypeProperty, value); }
    public ICommand? ReturnCommand { get => (ICommand?)GetValue(ReturnCommandProperty); set => SetValue(ReturnCommandProperty, value); }
    public object? ReturnCommandParameter { get => GetValue(ReturnCommandParameterProperty); set => SetValue(ReturnCommandParameterProperty, value); }
    public ClearButtonVisibility ClearButtonVisibility { get => (ClearButtonVisibility)GetValue(ClearButtonVisibilityProperty); set => SetValue(ClearButtonVisibilityProperty, value); }

    public event EventHandler? Completed;

    // The return key: Completed, then ReturnCommand.
    public void SendCompleted()
    {
        if (!IsEnabled) return;
        Completed?.Invoke(this, EventArgs.Empty);
        BP.Run(ReturnCommand, ReturnCommandParameter);
    }
}

public partial class Editor : InputView
{
    public static readonly BindableProperty AutoSizeProperty = BP.Create<Editor, EditorAutoSizeOption>(nameof(AutoSize));
    public static readonly BindableProperty HorizontalTextAlignmentProperty = BP.Create<Editor, TextAlignment>(nameof(HorizontalTextAlignment));
    public static readonly BindableProperty VerticalTextAlignmentProperty = BP.Create<Editor, TextAlignment>(nameof(VerticalTextAlignment));

    public EditorAutoSizeOption AutoSize { get => (EditorAutoSizeOption)GetValue(AutoSizeProperty); set => SetValue(AutoSizeProperty, value); }
    public TextAlignment HorizontalTextAlignment { get => (TextAlignment)GetValue(HorizontalTextAlignmentProperty); set => SetValue(HorizontalTextAlignmentProperty, value); }
    public TextAlignment VerticalTextAlignment { get => (TextAlignment)GetValue(VerticalTextAlignmentProperty); set => SetValue(VerticalTextAlignmentProperty, value); }

    public event EventHandler? Completed;
    public void SendCompleted() { if (IsEnabled) Completed?.Invoke(this, EventArgs.Empty); }
}

public partial class SearchBar : InputView
{
    public static readonly BindableProperty SearchCommandProperty = BP.Create<SearchBar, ICommand?>(nameof(SearchCommand));
    public static readonly BindableProperty SearchCommandParameterProperty = BP.Create<SearchBar, object?>(nameof(SearchCommandParameter));
    public static readonly BindableProperty HorizontalTextAlignmentProperty = BP.Create<SearchBar, TextAlignment>(nameof(HorizontalTextAlignment));
    public static readonly BindableProperty VerticalTextAlignmentProperty = BP.Create<SearchBar, TextAlignment>(nameof(VerticalTextAlignment), TextAlignment.Center);
    public static readonly BindableProperty CancelButtonColorProperty = BP.Create<SearchBar, Color?>(nameof(CancelButtonColor));
    public ICommand? SearchCommand { get => (ICommand?)GetValue(SearchCommandProperty); set => SetValue(SearchCommandProperty, value); }
    public object? SearchCommandParameter { get => GetValue(SearchCommandParameterProperty); set => SetValue(SearchCommandParameterProperty, value); }
    public TextAlignment HorizontalTextAlignment { get => (TextAlignment)GetValue(HorizontalTextAlignmentProperty); set => SetValue(HorizontalTextAlignmentProperty, value); }
    public TextAlignment VerticalTextAlignment { get => (TextAlignment)GetValue(VerticalTextAlignmentProperty); set => SetValue(VerticalTextAlignmentProperty, value); }
    public Color? CancelButtonColor { get => (Color?)GetValue(CancelButtonColorProperty); set => SetValue(CancelButtonColorProperty, value); }
    public event EventHandler? SearchButtonPressed;
    public void OnSearchButtonPressed()
    {
        if (!IsEnabled) return;
        BP.Run(SearchCommand, SearchCommandParameter);
        SearchButtonPressed?.Invoke(this, EventArgs.Empty);
    }
}

public partial class ImageButton : View
{
    public static readonly BindableProperty SourceProperty = BP.Create<ImageButton, ImageSource?>(nameof(Source));
    public static readonly BindableProperty AspectProperty = BP.Create<ImageButton, Aspect>(nameof(Aspect));
    public static readonly BindableProperty CornerRadiusProperty = BP.Create<ImageButton, int>(nameof(CornerRadius));
    public static readonly BindableProperty BorderColorProperty = BP.Create<ImageButton, Color?>(nameof(BorderColor));
    public static readonly BindableProperty BorderWidthProperty = BP.Create<ImageButton, double>(nameof(BorderWidth), -1d);
    public static readonly BindableProperty PaddingProperty = BP.Create<ImageButton, Thickness>(nameof(Padding));
    /// <summary>
    /// Unlike MAUI's ImageButton, this Command has no change callback. Its CanExecute never updates
    /// IsEnabled, and CanExecuteChanged is not watched.
    /// </summary>
    public static readonly BindableProperty CommandProperty = BP.Create<ImageButton, ICommand?>(nameof(Command));
    public static readonly BindableProperty CommandParameterProperty = BP.Create<ImageButton, object?>(nameof(CommandParameter));
    [System.ComponentModel.TypeConverter(typeof(ImageSourceConverter))]
    public ImageSource? Source { get => (ImageSource?)GetValue(SourceProperty); set => SetValue(SourceProperty, value); }
    public Aspect Aspect { get => (Aspect)GetValue(AspectProperty); set => SetValue(AspectProperty, value); }
    public int CornerRadius { get => (int)GetValue(CornerRadiusProperty); set => SetValue(CornerRadiusProperty, value); }
    public Color? BorderColor { get => (Color?)GetValue(BorderColorProperty); set => SetValue(BorderColorProperty, value); }
    public double BorderWidth { get => (double)GetValue(BorderWidthProperty); set => SetValue(BorderWidthProperty, value); }
    public Thickness Padding { get => (Thickness)GetValue(PaddingProperty); set => SetValue(PaddingProperty, value); }
    public ICommand? Command { get => (ICommand?)GetValue(CommandProperty); set => SetValue(CommandProperty, value); }
    public object? CommandParameter { get => GetValue(CommandParameterProperty); set => SetValue(CommandParameterProperty, value); }
    public event EventHandler? Clicked;
    public event EventHandler? Pressed;
    public event EventHandler? Released;
    public void SendClicked() { if (!IsEnabled) return; Clicked?.Invoke(this, EventArgs.Empty); BP.Run(Command, CommandParameter); }
    /// <summary>
    /// MAUI's ImageButton also flips IsPressed on press and release. This stub has no IsPressed, so
    /// only the events fire.
    /// </summary>
    public void SendPressed() { if (IsEnabled) Pressed?.Invoke(this, EventArgs.Empty); }
    public void SendReleased() { if (IsEnabled) Released?.Invoke(this, EventArgs.Empty); }
}
