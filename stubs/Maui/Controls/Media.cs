// Stand-in: Image/ImageSource, BoxView, GraphicsView, WebView — headless replacement for MAUI, not MAUI itself.
using System.ComponentModel;
using System.Globalization;

namespace Microsoft.Maui.Controls;

public partial class Image : View
{
    public static readonly BindableProperty SourceProperty = BP.Create<Image, ImageSource?>(nameof(Source), null, changed: (i, o, n) => { if (n != null) SetParent(n, i); });
    public static readonly BindableProperty AspectProperty = BP.Create<Image, Aspect>(nameof(Aspect));
    public static readonly BindableProperty IsOpaqueProperty = BP.Create<Image, bool>(nameof(IsOpaque));
    public static readonly BindableProperty IsAnimationPlayingProperty = BP.Create<Image, bool>(nameof(IsAnimationPlaying));
    [TypeConverter(typeof(ImageSourceConverter))]
    public ImageSource? Source { get => (ImageSource?)GetValue(SourceProperty); set => SetValue(SourceProperty, value); }
    public Aspect Aspect { get => (Aspect)GetValue(AspectProperty); set => SetValue(AspectProperty, value); }
    public bool IsOpaque { get => (bool)GetValue(IsOpaqueProperty); set => SetValue(IsOpaqueProperty, value); }
    public bool IsAnimationPlaying { get => (bool)GetValue(IsAnimationPlayingProperty); set => SetValue(IsAnimationPlayingProperty, value); }
    /// <summary>
    /// Always false in this stub, since nothing is ever loaded; in MAUI this reads a read-only
    /// bindable property that is true while the source is loading.
    /// </summary>
    public bool IsLoading => false;
}

[TypeConverter(typeof(ImageSourceConverter))]
public abstract partial class ImageSource : Element
{
    public virtual bool IsEmpty => false;
    public static ImageSource FromFile(string file) => new FileImageSource { File = file };
    public static ImageSource FromStream(Func<Stream> stream) => new StreamImageSource { Stream = _ => Task.FromResult(stream()) };
    public static ImageSource FromStream(Func<CancellationToken, Task<Stream>> stream) => new StreamImageSource { Stream = stream };
    public static ImageSource FromUri(Uri uri) => new UriImageSource { Uri = uri };
    /// <summary>
    /// In this stub this gives a FileImageSource holding the resource name as a file name and
    /// ignores resolvingType, unlike MAUI, which returns a StreamImageSource that reads the
    /// resource from an assembly's manifest resources.
    /// </summary>
    public static ImageSource FromResource(string resource, Type? resolvingType = null) => new FileImageSource { File = resource };
    public static implicit operator ImageSource(string source) => Uri.TryCreate(source, UriKind.Absolute, out var uri) && uri.Scheme != "file" ? FromUri(uri) : FromFile(source);
    public static implicit operator ImageSource(Uri uri) => FromUri(uri);
    /// <summary>
    /// Always false in this stub; in MAUI this cancels a load that is in progress and reports
    /// whether there was one to cancel.
    /// </summary>
    public virtual Task<bool> Cancel() => Task.FromResult(false);
}

public sealed partial class FileImageSource : ImageSource
{
    public static readonly BindableProperty FileProperty = BP.Create<FileImageSource, string?>(nameof(File));
    public string? File { get => (string?)GetValue(FileProperty); set => SetValue(FileProperty, value); }
    public override bool IsEmpty => string.IsNullOrEmpty(File);
    public override string ToString() => "File: " + File;
    public static implicit operator FileImageSource(string file) => new() { File = file };
    public static implicit operator string?(FileImageSource? file) => file?.File;
}

public partial class StreamImageSource : ImageSource
{
    public static readonly BindableProperty StreamProperty = BP.Create<StreamImageSource, Func<CancellationToken, Task<Stream>>?>(nameof(Stream));
    public Func<CancellationToken, Task<Stream>>? Stream { get => (Func<CancellationToken, Task<Stream>>?)GetValue(StreamProperty); set => SetValue(StreamProperty, value); }
    public override bool IsEmpty => Stream == null;
    public override string ToString() => "Stream";
}

public sealed partial class UriImageSource : ImageSource
{
    public static readonly BindableProperty UriProperty = BP.Create<UriImageSource, Uri?>(nameof(Uri));
    public Uri? Uri { get => (Uri?)GetValue(UriProperty); set => SetValue(UriProperty, value); }
    /// <summary>
    /// Plain properties in this stub, unlike MAUI, where CacheValidity and CachingEnabled are
    /// bindable properties, so bindings and styles cannot set them here.
    /// </summary>
    public TimeSpan CacheValidity { get; set; } = TimeSpan.FromDays(1);
    public bool CachingEnabled { get; set; } = true;
    public override bool IsEmpty => Uri == null;
    public override string ToString() => "Uri: " + Uri;
}

public sealed partial class ImageSourceConverter : TypeConverter
{
    public override bool CanConvertFrom(ITypeDescriptorContext? context, Type sourceType) => sourceType == typeof(string) || sourceType == typeof(Uri);
    public override object? ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object value)
        => value is Uri u ? ImageSource.FromUri(u) : string.IsNullOrWhiteSpace((string)value) ? null : (ImageSource)((string)value).Trim();
}

public partial class BoxView : View
{
    public static readonly BindableProperty ColorProperty = BP.Create<BoxView, Color?>(nameof(Color));
    public static readonly BindableProperty CornerRadiusProperty = BP.Create<BoxView, CornerRadius>(nameof(CornerRadius));
    public Color? Color { get => (Color?)GetValue(ColorProperty); set => SetValue(ColorProperty, value); }
    public CornerRadius CornerRadius { get => (CornerRadius)GetValue(CornerRadiusProperty); set => SetValue(CornerRadiusProperty, value); }
}

public partial class GraphicsView : View
{
    public static readonly BindableProperty DrawableProperty = BP.Create<GraphicsView, IDrawable?>(nameof(Drawable), null, changed: (g, o, n) => g.Invalidate());
    public IDrawable? Drawable { get => (IDrawable?)GetValue(DrawableProperty); set => SetValue(DrawableProperty, value); }

    // Not MAUI: how many times a redraw was asked for (the text screen re-draws on its own).
    public int InvalidateCount { get; private set; }
    public void Invalidate() => InvalidateCount++;

    public event EventHandler<TouchEventArgs>? StartHoverInteraction;
    public event EventHandler<TouchEventArgs>? MoveHoverInteraction;
    public event EventHandler? EndHoverInteraction;
    public event EventHandler<TouchEventArgs>? StartInteraction;
    public event EventHandler<TouchEventArgs>? DragInteraction;
    public event EventHandler<TouchEventArgs>? EndInteraction;
    public event EventHandler? CancelInteraction;

    bool Inside(PointF[] p) => p.Length > 0 && p[0].X >= 0 && p[0].Y >= 0 && (Width < 0 || p[0].X <= Width) && (Height < 0 || p[0].Y <= Height);
    public void SendStartInteraction(params PointF[] points) { if (IsEnabled) StartInteraction?.Invoke(this, new TouchEventArgs(points, Inside(points))); }
    public void SendDragInteraction(params PointF[] points) { if (IsEnabled) DragInteraction?.Invoke(this, new TouchEventArgs(points, Inside(points))); }
    public void SendEndInteraction(params PointF[] points) { if (IsEnabled) EndInteraction?.Invoke(this, new TouchEventArgs(points, Inside(points))); }
    public void SendCancelInteraction() => CancelInteraction?.Invoke(this, EventArgs.Empty);
    public void SendStartHoverInteraction(params PointF[] points) => StartHoverInteraction?.Invoke(this, new TouchEventArgs(points, Inside(points)));
    public void SendMoveHoverInteraction(params PointF[] points) => MoveHoverInteraction?.Invoke(this, new TouchEventArgs(points, Inside(points)));
    public void SendEndHoverInteraction() => EndHoverInteraction?.Invoke(this, EventArgs.Empty);
    // Not MAUI: a touch at one point (start + end), as the host's tap does; default the middle.
    public void Touch(PointF? at = null)
    {
        var p = at ?? new PointF((float)Math.Max(Width, 0) / 2, (float)Math.Max(Height, 0) / 2);
        SendStartInteraction(p); SendEndInteraction(p);
    }
}

[TypeConverter(typeof(WebViewSourceTypeConverter))]
public abstract partial class WebViewSource : BindableObject
{
    public static implicit operator WebViewSource(string url) => new UrlWebViewSource { Url = url };
    public static implicit operator WebViewSource(Uri url) => new UrlWebViewSource { Url = url.AbsoluteUri };
    internal abstract string Address { get; }
}

public partial class UrlWebViewSource : WebViewSource
{
    public static readonly BindableProperty UrlProperty = BP.Create<UrlWebViewSource, string?>(nameof(Url));
    public string? Url { get => (string?)GetValue(UrlProperty); set => SetValue(UrlProperty, value); }
    internal override string Address => Url ?? "";
    public override string ToString() => Url ?? "";
}

public partial class HtmlWebViewSource : WebViewSource
{
    public static readonly BindableProperty HtmlProperty = BP.Create<HtmlWebViewSource, string?>(nameof(Html));
    public static readonly BindableProperty BaseUrlProperty = BP.Create<HtmlWebViewSource, string?>(nameof(BaseUrl));
    public string? Html { get => (string?)GetValue(HtmlProperty); set => SetValue(HtmlProperty, value); }
    public string? BaseUrl { get => (string?)GetValue(BaseUrlProperty); set => SetValue(BaseUrlProperty, value); }
    internal override string Address => BaseUrl ?? "about:blank";
    public override string ToString() => "html(" + (Html?.Length ?? 0) + " chars)";
}

public sealed partial class WebViewSourceTypeConverter : TypeConverter
{
    public override bool CanConvertFrom(ITypeDescriptorContext? context, Type sourceType) => sourceType == typeof(string);
    public override object? ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object value) => new UrlWebViewSource { Url = (string)value };
}

// A browser is not rebuilt: a source "loads" at once (Navigating, then Navigated Success unless cancelled);
// scripts are recorded and answer null.
public partial class WebView : View
{
    public static readonly BindableProperty SourceProperty = BP.Create<WebView, WebViewSource?>(nameof(Source), null, changed: (w, o, n) => w.OnSourceChanged(n));
    static readonly BindablePropertyKey CanGoBackPropertyKey = BindableProperty.CreateReadOnly(nameof(CanGoBack), typeof(bool), typeof(WebView), false);
    static readonly BindablePropertyKey CanGoForwardPropertyKey = BindableProperty.CreateReadOnly(nameof(CanGoForward), typeof(bool), typeof(WebView), false);
    public static readonly BindableProperty CanGoBackProperty = CanGoBackPropertyKey.BindableProperty;
    public static readonly BindableProperty CanGoForwardProperty = CanGoForwardPropertyKey.BindableProperty;
    public static readonly BindableProperty UserAgentProperty = BP.Create<WebView, string?>(nameof(UserAgent));

    [TypeConverter(typeof(WebViewSourceTypeConverter))]
    public WebViewSource? Source { get => (WebViewSource?)GetValue(SourceProperty); set => SetValue(SourceProperty, value); }
    public bool CanGoBack => (bool)GetValue(CanGoBackProperty);
    public bool CanGoForward => (bool)GetValue(CanGoForwardProperty);
    public string? UserAgent { get => (string?)GetValue(UserAgentProperty); set => SetValue(UserAgentProperty, value); }

    public event EventHandler<WebNavigatingEventArgs>? Navigating;
    public event EventHandler<WebNavigatedEventArgs>? Navigated;

    // Not MAUI: every script handed to Eval/EvaluateJavaScriptAsync, in order (a test can read them).
    public List<string> EvaluatedScripts { get; } = new();
    // Not MAUI: the pages navigated to (the last is the current one).
    public List<string> History { get; } = new();
    public string? CurrentUrl => History.Count > 0 ? History[^1] : null;

    public Task<string?> EvaluateJavaScriptAsync(string script) { EvaluatedScripts.Add(script); return Task.FromResult<string?>(null); }
    public void Eval(string script) => EvaluatedScripts.Add(script);
    public void Reload() { if (CurrentUrl is { } u) Navigate(u, WebNavigationEvent.Refresh, Source, false); }
    public void GoBack()
    {
        if (History.Count < 2) return;
        History.RemoveAt(History.Count - 1);
        Navigate(History[^1], WebNavigationEvent.Back, null, false);
    }
    /// <summary>
    /// Does nothing in this stub, and CanGoForward stays false, unlike MAUI, where this goes
    /// forward in the page history.
    /// </summary>
    public void GoForward() { }

    void OnSourceChanged(WebViewSource? source)
    {
        if (source == null) return;
        Dispatcher.Dispatch(() => { if (Source == source) Navigate(source.Address, WebNavigationEvent.NewPage, source, true); });
    }

    // Not MAUI: the page asks to go to url (a link, a script's location change): Navigating (may cancel), then Navigated.
    // Returns false when a Navigating handler cancelled it.
    public bool SendNavigation(string url) => Navigate(url, WebNavigationEvent.NewPage, new UrlWebViewSource { Url = url }, true);

    bool Navigate(string url, WebNavigationEvent kind, WebViewSource? source, bool push)
    {
        var ing = new WebNavigatingEventArgs(kind, source, url);
        Navigating?.Invoke(this, ing);
        if (ing.Cancel) return false;
        if (push) History.Add(url);
        SetValue(CanGoBackPropertyKey, History.Count > 1);
        Navigated?.Invoke(this, new WebNavigatedEventArgs(kind, source, url, WebNavigationResult.Success));
        return true;
    }
}
