// Stand-in: application, window, pages, navigation and dialogs — headless replacement for MAUI, not MAUI itself.
using System.Collections;
using System.Collections.ObjectModel;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Headless;

namespace Microsoft.Maui
{
    public partial interface IActivationState { IMauiContext Context { get; } }
}

namespace Microsoft.Maui.Headless
{
    public sealed partial class PendingDialog
    {
        readonly TaskCompletionSource<string?> _done = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public string? Title { get; init; }
        public string? Message { get; init; }
        public List<string> Buttons { get; } = new();
        public bool IsPrompt { get; init; }
        public bool IsActionSheet { get; init; }
        public string? Accept { get; init; }
        public string? Cancel { get; init; }
        public string? Placeholder { get; init; }
        public string? InitialValue { get; init; }
        public Page? Page { get; init; }
        internal Task<string?> Result => _done.Task;

        // alert: the pressed button's text; action sheet: the chosen text; prompt: the typed text, null (or the cancel text) for cancel.
        public void Answer(string? text)
        {
            lock (DialogHost.Open) DialogHost.Open.Remove(this);
            _done.TrySetResult(text);
        }

        internal Task<string?> Show() { lock (DialogHost.Open) DialogHost.Open.Add(this); return Result; }
    }

    public static partial class DialogHost
    {
        public static List<PendingDialog> Open { get; } = new();
    }
}

namespace Microsoft.Maui.Controls
{
    public partial class AppThemeChangedEventArgs : EventArgs
    {
        public AppThemeChangedEventArgs(AppTheme appTheme) => RequestedTheme = appTheme;
        public AppTheme RequestedTheme { get; }
    }

    public partial class ModalEventArgs : EventArgs
    {
        public ModalEventArgs(Page modal) => Modal = modal;
        public Page Modal { get; }
    }
    public partial class ModalPushedEventArgs : ModalEventArgs { public ModalPushedEventArgs(Page modal) : base(modal) { } }
    public partial class ModalPoppedEventArgs : ModalEventArgs { public ModalPoppedEventArgs(Page modal) : base(modal) { } }
    public partial class ModalPushingEventArgs : ModalEventArgs { public ModalPushingEventArgs(Page modal) : base(modal) { } }
    public partial class ModalPoppingEventArgs : ModalEventArgs { public ModalPoppingEventArgs(Page modal) : base(modal) { } public bool Cancel { get; set; } }

    public partial class NavigationEventArgs : EventArgs
    {
        public NavigationEventArgs(Page page) => Page = page;
        public Page Page { get; }
    }

    public partial class Application : Element
    {
        static Application? _current;
        readonly List<Window> _windows = new();
        AppTheme _userTheme = AppTheme.Unspecified;
        Page? _mainPage;

        public Application() => _current = this;

        public static Application? Current { get => _current; set => _current = value; }
        public IReadOnlyList<Window> Windows => _windows;
        public ResourceDictionary Resources
        {
            get => _resources ??= new ResourceDictionary { Owner = this };
            set { _resources = value; if (value != null) value.Owner = this; ResourcesChangedInSubtree(); }
        }

        /// <summary>
        /// Fixed at Light in this stub, while MAUI reports the operating system's current theme, so
        /// only UserAppTheme changes RequestedTheme here.
        /// </summary>
        public AppTheme PlatformAppTheme => AppTheme.Light;
        public AppTheme RequestedTheme => _userTheme != AppTheme.Unspecified ? _userTheme : PlatformAppTheme;
        public AppTheme UserAppTheme
        {
            get => _userTheme;
            set
            {
                if (_userTheme == value) return;
                var old = RequestedTheme;
                _userTheme = value;
                OnPropertyChanged();
                if (old != RequestedTheme) TriggerThemeChanged();
            }
        }

        public event EventHandler<AppThemeChangedEventArgs>? RequestedThemeChanged;
        public event EventHandler<ModalPoppedEventArgs>? ModalPopped;
        public event EventHandler<ModalPoppingEventArgs>? ModalPopping;
        public event EventHandler<ModalPushedEventArgs>? ModalPushed;
        public event EventHandler<ModalPushingEventArgs>? ModalPushing;
        public event EventHandler<Page>? PageAppearing;
        public event EventHandler<Page>? PageDisappearing;

        internal void TriggerThemeChanged()
        {
            AppThemeSource.ThemeChanged();
            RequestedThemeChanged?.Invoke(this, new AppThemeChangedEventArgs(RequestedTheme));
        }

        [Obsolete("Use CreateWindow")]
        public Page? MainPage
        {
            get => _windows.Count > 0 ? _windows[0].Page : _mainPage;
            set { _mainPage = value; if (_windows.Count > 0) _windows[0].Page = value; }
        }

        protected internal virtual Window CreateWindow(IActivationState? activationState)
        {
            if (_mainPage == null) throw new NotImplementedException("Either set MainPage or override CreateWindow.");
            return new Window(_mainPage);
        }

        // Not MAUI: the host opens the application's window (what the platform does on launch).
        public Window OpenWindowHeadless()
        {
            var w = CreateWindow(null);
            OpenWindow(w);
            return w;
        }

        public void OpenWindow(Window window)
        {
            if (_windows.Contains(window)) return;
            _windows.Add(window);
            SetParent(window, this);
            window.OnOpened();
        }

        public void CloseWindow(Window window)
        {
            if (!_windows.Remove(window)) return;
            window.OnClosed();
            ClearParent(window, this);
        }

        public void Quit() => Environment.Exit(0);
        public override IEnumerable<Element> ChildElements() => _windows;
        protected virtual void OnStart() { }
        protected virtual void OnSleep() { }
        protected virtual void OnResume() { }
        internal void SendStart() => OnStart();

        internal void RaiseModalPushed(Page p) => ModalPushed?.Invoke(this, new ModalPushedEventArgs(p));
        internal void RaiseModalPopped(Page p) => ModalPopped?.Invoke(this, new ModalPoppedEventArgs(p));
        internal void RaiseModalPushing(Page p) => ModalPushing?.Invoke(this, new ModalPushingEventArgs(p));
        internal void RaiseModalPopping(Page p) => ModalPopping?.Invoke(this, new ModalPoppingEventArgs(p));
        internal void RaiseAppearing(Page p, bool appearing) => (appearing ? PageAppearing : PageDisappearing)?.Invoke(this, p);
    }

    [ContentProperty(nameof(Page))]
    public partial class Window : NavigableElement
    {
        public static readonly BindableProperty PageProperty = BindableProperty.Create(nameof(Page), typeof(Page), typeof(Window), null,
            propertyChanged: (b, o, n) => ((Window)b).OnPageChanged((Page?)o, (Page?)n));
        public static readonly BindableProperty TitleProperty = BindableProperty.Create(nameof(Title), typeof(string), typeof(Window), null);
        internal readonly List<Page> _modal = new();
        List<Page> _appeared = new();
        bool _open;
        internal VisualElement? FocusedElement;

        public Window() { }
        public Window(Page page) => Page = page;
        public Page? Page { get => (Page?)GetValue(PageProperty); set => SetValue(PageProperty, value); }
        public string? Title { get => (string?)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
        /// <summary>
        /// Always 0 in this stub, where MAUI reports the window's position on screen; Width and
        /// Height come from the layout pass rather than a real window.
        /// </summary>
        public double X => 0;
        public double Y => 0;
        public double Width => LayoutPass.WindowWidth;
        public double Height => LayoutPass.WindowHeight;
        public IReadOnlyList<Page> ModalStack => _modal;
        public bool IsActivated => _open;

        public event EventHandler? Created;
        public event EventHandler? Activated;
        public event EventHandler? Deactivated;
        public event EventHandler? Stopped;
        public event EventHandler? Resumed;
        public event EventHandler? Destroying;
        public event EventHandler? SizeChanged;

        protected virtual void OnCreated() { }
        protected virtual void OnActivated() { }
        protected virtual void OnDestroying() { }

        public override IEnumerable<Element> ChildElements() => (Page == null ? Enumerable.Empty<Element>() : new Element[] { Page }).Concat(_modal);

        void OnPageChanged(Page? oldPage, Page? newPage)
        {
            ClearParent(oldPage, this);
            SetParent(newPage, this);
            UpdateAppearance();
        }

        internal void OnOpened()
        {
            _open = true;
            OnCreated(); Created?.Invoke(this, EventArgs.Empty);
            OnActivated(); Activated?.Invoke(this, EventArgs.Empty);
            UpdateAppearance();
        }

        internal void OnClosed()
        {
            OnDestroying(); Destroying?.Invoke(this, EventArgs.Empty);
            _open = false;
            UpdateAppearance();
        }

        internal async Task PushModal(Page page)
        {
            Application.Current?.RaiseModalPushing(page);
            _modal.Add(page);
            SetParent(page, this);
            UpdateAppearance();
            Application.Current?.RaiseModalPushed(page);
            await Task.CompletedTask;
        }

        internal Task<Page?> PopModal()
        {
            if (_modal.Count == 0) return Task.FromResult<Page?>(null);
            var page = _modal[^1];
            Application.Current?.RaiseModalPopping(page);
            _modal.RemoveAt(_modal.Count - 1);
            UpdateAppearance();
            ClearParent(page, this);
            Application.Current?.RaiseModalPopped(page);
            return Task.FromResult<Page?>(page);
        }

        // The top page: last modal page if any, else the window's page (containers resolved to their current page).
        public Page? TopPage => _modal.Count > 0 ? _modal[^1] : Page;

        internal void UpdateAppearance()
        {
            var now = new List<Page>();
            if (_open) for (var p = TopPage; p != null; p = p.VisibleChild) now.Add(p);
            var gone = _appeared.Where(p => !now.Contains(p)).Reverse().ToList();
            var come = now.Where(p => !_appeared.Contains(p)).ToList();
            _appeared = now;
            foreach (var p in gone) p.SendDisappearing();
            foreach (var p in come) p.SendAppearing();
        }
    }

    public partial class Page : VisualElement
    {
        public static readonly BindableProperty TitleProperty = BindableProperty.Create(nameof(Title), typeof(string), typeof(Page), null);
        public static readonly BindableProperty PaddingProperty = BindableProperty.Create(nameof(Padding), typeof(Thickness), typeof(Page), default(Thickness));
        public static readonly BindableProperty IsBusyProperty = BindableProperty.Create(nameof(IsBusy), typeof(bool), typeof(Page), false);
        public static readonly BindableProperty IconImageSourceProperty = BindableProperty.Create(nameof(IconImageSource), typeof(ImageSource), typeof(Page), null);
        public string? Title { get => (string?)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
        public Thickness Padding { get => (Thickness)GetValue(PaddingProperty); set => SetValue(PaddingProperty, value); }
        public bool IsBusy { get => (bool)GetValue(IsBusyProperty); set => SetValue(IsBusyProperty, value); }
        public ImageSource? IconImageSource { get => (ImageSource?)GetValue(IconImageSourceProperty); set => SetValue(IconImageSourceProperty, value); }
        public IList<ToolbarItem> ToolbarItems { get; } = new List<ToolbarItem>();
        internal override Thickness PaddingOf => Padding;
        internal bool HasAppeared;

        public event EventHandler? Appearing;
        public event EventHandler? Disappearing;
        public event EventHandler<NavigatedToEventArgs>? NavigatedTo;
        public event EventHandler<NavigatedFromEventArgs>? NavigatedFrom;

        protected virtual void OnAppearing() { }
        protected virtual void OnDisappearing() { }
        protected virtual bool OnBackButtonPressed() => false;
        public bool SendBackButtonPressed() => OnBackButtonPressed();
        protected virtual void OnNavigatedTo(NavigatedToEventArgs args) { }
        protected virtual void OnNavigatedFrom(NavigatedFromEventArgs args) { }

        // The page shown inside this one (NavigationPage: current page; Shell: current content).
        internal virtual Page? VisibleChild => null;

        internal void SendAppearing()
        {
            if (HasAppeared) return;
            HasAppeared = true;
            OnAppearing(); Appearing?.Invoke(this, EventArgs.Empty);
            // PreviousPage is always null in this stub, where MAUI passes the page that was left;
            // NavigatedFrom below likewise gets no destination page.
            OnNavigatedTo(new NavigatedToEventArgs(null)); NavigatedTo?.Invoke(this, new NavigatedToEventArgs(null));
            Application.Current?.RaiseAppearing(this, true);
        }

        internal void SendDisappearing()
        {
            if (!HasAppeared) return;
            HasAppeared = false;
            OnDisappearing(); Disappearing?.Invoke(this, EventArgs.Empty);
            OnNavigatedFrom(new NavigatedFromEventArgs(null)); NavigatedFrom?.Invoke(this, new NavigatedFromEventArgs(null));
            Application.Current?.RaiseAppearing(this, false);
        }

        // ---- dialogs: stay open until the host answers (DialogHost.Open) ----
        public Task DisplayAlert(string? title, string? message, string? cancel) => DisplayAlertAsync(title, message, cancel);
        public Task<bool> DisplayAlert(string? title, string? message, string? accept, string? cancel) => DisplayAlertAsync(title, message, accept, cancel);
        public Task DisplayAlertAsync(string? title, string? message, string? cancel) => DisplayAlertAsync(title, message, null, cancel);
        public async Task<bool> DisplayAlertAsync(string? title, string? message, string? accept, string? cancel)
        {
            var d = new PendingDialog { Title = title, Message = message, Accept = accept, Cancel = cancel, Page = this };
            if (accept != null) d.Buttons.Add(accept);
            if (cancel != null) d.Buttons.Add(cancel);
            var r = await d.Show();
            return accept != null && r == accept;
        }

        public Task<string?> DisplayActionSheet(string? title, string? cancel, string? destruction, params string[] buttons) => DisplayActionSheetAsync(title, cancel, destruction, buttons);
        public Task<string?> DisplayActionSheetAsync(string? title, string? cancel, string? destruction, params string[] buttons)
        {
            var d = new PendingDialog { Title = title, Cancel = cancel, IsActionSheet = true, Page = this };
            if (destruction != null) d.Buttons.Add(destruction);
            d.Buttons.AddRange(buttons.Where(b => b != null));
            if (cancel != null) d.Buttons.Add(cancel);
            return d.Show();
        }

        /// <summary>
        /// The keyboard argument is ignored in this stub, where MAUI uses it for the input field;
        /// the dialog stays pending in DialogHost.Open until the host calls Answer.
        /// </summary>
        public async Task<string?> DisplayPromptAsync(string title, string message, string accept = "OK", string cancel = "Cancel", string? placeholder = null, int maxLength = -1, Keyboard? keyboard = null, string initialValue = "")
        {
            var d = new PendingDialog { Title = title, Message = message, Accept = accept, Cancel = cancel, IsPrompt = true, Placeholder = placeholder, InitialValue = initialValue, Page = this };
            d.Buttons.Add(accept); d.Buttons.Add(cancel);
            var r = await d.Show();
            if (r == null || r == cancel) return null;
            // Answering with exactly the accept text stands for accepting the prefilled value, so
            // it yields initialValue rather than the text itself.
            if (r == accept) return initialValue;
            return maxLength >= 0 && r.Length > maxLength ? r[..maxLength] : r;
        }
    }

    public partial class NavigatedToEventArgs : EventArgs { public NavigatedToEventArgs(Page? previousPage) => PreviousPage = previousPage; public Page? PreviousPage { get; } }
    public partial class NavigatedFromEventArgs : EventArgs { public NavigatedFromEventArgs(Page? destinationPage) => DestinationPage = destinationPage; public Page? DestinationPage { get; } }

    public partial class ToolbarItem : Element
    {
        public string? Text { get; set; }
        public System.Windows.Input.ICommand? Command { get; set; }
        public event EventHandler? Clicked;
    }

    public partial class TemplatedPage : Page
    {
        public static readonly BindableProperty ControlTemplateProperty = BindableProperty.Create(nameof(ControlTemplate), typeof(ControlTemplate), typeof(TemplatedPage), null);
        public ControlTemplate? ControlTemplate { get => (ControlTemplate?)GetValue(ControlTemplateProperty); set => SetValue(ControlTemplateProperty, value); }
    }

    [ContentProperty(nameof(Content))]
    public partial class ContentPage : TemplatedPage
    {
        public static readonly BindableProperty ContentProperty = BindableProperty.Create(nameof(Content), typeof(View), typeof(ContentPage), null,
            propertyChanged: (b, o, n) => SingleContent.Set((Element)b, (View?)o, (View?)n));
        public static readonly BindableProperty HideSoftInputOnTappedProperty = BindableProperty.Create(nameof(HideSoftInputOnTapped), typeof(bool), typeof(ContentPage), false);
        public View? Content { get => (View?)GetValue(ContentProperty); set => SetValue(ContentProperty, value); }
        public bool HideSoftInputOnTapped { get => (bool)GetValue(HideSoftInputOnTappedProperty); set => SetValue(HideSoftInputOnTappedProperty, value); }
        public override IEnumerable<Element> ChildElements() => Content == null ? base.ChildElements() : base.ChildElements().Prepend(Content);
        protected internal override void ArrangeChildren(Rect content) { if (Content is { IsVisible: true } c) c.Place(content); }
    }

    public partial class NavigationPage : Page
    {
        public static readonly BindableProperty HasNavigationBarProperty = BindableProperty.CreateAttached("HasNavigationBar", typeof(bool), typeof(NavigationPage), true);
        public static readonly BindableProperty HasBackButtonProperty = BindableProperty.CreateAttached("HasBackButton", typeof(bool), typeof(NavigationPage), true);
        public static readonly BindableProperty BackButtonTitleProperty = BindableProperty.CreateAttached("BackButtonTitle", typeof(string), typeof(NavigationPage), null);
        public static readonly BindableProperty TitleViewProperty = BindableProperty.CreateAttached("TitleView", typeof(View), typeof(NavigationPage), null);
        public static readonly BindableProperty BarBackgroundColorProperty = BindableProperty.Create(nameof(BarBackgroundColor), typeof(Color), typeof(NavigationPage), null);
        public static readonly BindableProperty BarBackgroundProperty = BindableProperty.Create(nameof(BarBackground), typeof(Brush), typeof(NavigationPage), null);
        public static readonly BindableProperty BarTextColorProperty = BindableProperty.Create(nameof(BarTextColor), typeof(Color), typeof(NavigationPage), null);
        internal readonly List<Page> Stack = new();

        public NavigationPage() { }
        public NavigationPage(Page root) => PushCore(root);

        public static bool GetHasNavigationBar(BindableObject page) => (bool)page.GetValue(HasNavigationBarProperty);
        public static void SetHasNavigationBar(BindableObject page, bool value) => page.SetValue(HasNavigationBarProperty, value);
        public static bool GetHasBackButton(BindableObject page) => (bool)page.GetValue(HasBackButtonProperty);
        public static void SetHasBackButton(BindableObject page, bool value) => page.SetValue(HasBackButtonProperty, value);
        public static string? GetBackButtonTitle(BindableObject page) => (string?)page.GetValue(BackButtonTitleProperty);
        public static void SetBackButtonTitle(BindableObject page, string? value) => page.SetValue(BackButtonTitleProperty, value);
        public static View? GetTitleView(BindableObject page) => (View?)page.GetValue(TitleViewProperty);
        public static void SetTitleView(BindableObject page, View? value) => page.SetValue(TitleViewProperty, value);

        public Color? BarBackgroundColor { get => (Color?)GetValue(BarBackgroundColorProperty); set => SetValue(BarBackgroundColorProperty, value); }
        public Brush? BarBackground { get => (Brush?)GetValue(BarBackgroundProperty); set => SetValue(BarBackgroundProperty, value); }
        public Color? BarTextColor { get => (Color?)GetValue(BarTextColorProperty); set => SetValue(BarTextColorProperty, value); }
        public Page? CurrentPage => Stack.Count > 0 ? Stack[^1] : null;
        public Page? RootPage => Stack.Count > 0 ? Stack[0] : null;
        internal override Page? VisibleChild => CurrentPage;

        public event EventHandler<NavigationEventArgs>? Pushed;
        public event EventHandler<NavigationEventArgs>? Popped;
        public event EventHandler<NavigationEventArgs>? PoppedToRoot;

        public override IEnumerable<Element> ChildElements() => Stack;
        /// <summary>
        /// The content rectangle is ignored in this stub: the current page is placed from the
        /// origin at the navigation page's full width and height, with no room set aside for a
        /// navigation bar as MAUI does.
        /// </summary>
        protected internal override void ArrangeChildren(Rect content) { if (CurrentPage is { } p) p.ArrangeInternal(new Rect(0, 0, Width, Height)); }

        void PushCore(Page page) { Stack.Add(page); SetParent(page, this); }

        public Task PushAsync(Page page) => PushAsync(page, true);
        /// <summary>
        /// The animated flag is ignored in this stub and the push completes at once, while MAUI may
        /// animate the transition.
        /// </summary>
        public Task PushAsync(Page page, bool animated)
        {
            PushCore(page);
            Window?.UpdateAppearance();
            Pushed?.Invoke(this, new NavigationEventArgs(page));
            return Task.CompletedTask;
        }

        public Task<Page?> PopAsync() => PopAsync(true);
        public Task<Page?> PopAsync(bool animated)
        {
            if (Stack.Count <= 1) return Task.FromResult<Page?>(null);
            var page = Stack[^1];
            Stack.RemoveAt(Stack.Count - 1);
            Window?.UpdateAppearance();
            ClearParent(page, this);
            Popped?.Invoke(this, new NavigationEventArgs(page));
            return Task.FromResult<Page?>(page);
        }

        public Task PopToRootAsync() => PopToRootAsync(true);
        public Task PopToRootAsync(bool animated)
        {
            if (Stack.Count <= 1) return Task.CompletedTask;
            var removed = Stack.Skip(1).ToList();
            Stack.RemoveRange(1, Stack.Count - 1);
            Window?.UpdateAppearance();
            foreach (var p in removed) ClearParent(p, this);
            PoppedToRoot?.Invoke(this, new NavigationEventArgs(Stack[0]));
            return Task.CompletedTask;
        }

        /// <summary>
        /// A before page that is not in the stack gives index -1, which Math.Max turns into 0, so
        /// the page goes to the bottom of the stack; MAUI throws instead.
        /// </summary>
        internal void InsertBefore(Page page, Page before) { Stack.Insert(Math.Max(0, Stack.IndexOf(before)), page); SetParent(page, this); }
        /// <summary>
        /// A page that is not in the stack is ignored silently in this stub, where MAUI throws.
        /// </summary>
        internal void Remove(Page page) { if (Stack.Remove(page)) { Window?.UpdateAppearance(); ClearParent(page, this); } }
    }

    public partial interface INavigation
    {
        IReadOnlyList<Page> ModalStack { get; }
        IReadOnlyList<Page> NavigationStack { get; }
        void InsertPageBefore(Page page, Page before);
        Task<Page?> PopAsync();
        Task<Page?> PopAsync(bool animated);
        Task<Page?> PopModalAsync();
        Task<Page?> PopModalAsync(bool animated);
        Task PopToRootAsync();
        Task PopToRootAsync(bool animated);
        Task PushAsync(Page page);
        Task PushAsync(Page page, bool animated);
        Task PushModalAsync(Page page);
        Task PushModalAsync(Page page, bool animated);
        void RemovePage(Page page);
    }

    // INavigation of an element: the nearest NavigationPage/Shell for the stack, its window for the modal stack.
    internal sealed class NavigationProxy : INavigation
    {
        readonly Element _owner;
        NavigationProxy(Element owner) => _owner = owner;
        internal static INavigation For(Element e) => new NavigationProxy(e);

        Window? Win
        {
            get
            {
                for (Element? e = _owner; e != null; e = e.Parent) if (e is Window w) return w;
                return Application.Current?.Windows.FirstOrDefault();
            }
        }

        Page? Host
        {
            get
            {
                for (Element? e = _owner; e != null; e = e.Parent) if (e is NavigationPage or Shell) return (Page)e;
                return null;
            }
        }

        public IReadOnlyList<Page> ModalStack => Win?.ModalStack ?? (IReadOnlyList<Page>)Array.Empty<Page>();
        public IReadOnlyList<Page> NavigationStack => Host switch
        {
            NavigationPage n => n.Stack.ToList(),
            Shell s => s.NavigationStackInternal,
            _ => _owner is Page p ? new[] { p } : Array.Empty<Page>(),
        };

        public void InsertPageBefore(Page page, Page before) { if (Host is NavigationPage n) n.InsertBefore(page, before); }
        public Task<Page?> PopAsync() => PopAsync(true);
        public Task<Page?> PopAsync(bool animated) => Host switch { NavigationPage n => n.PopAsync(animated), Shell s => s.PopInternal(), _ => Task.FromResult<Page?>(null) };
        public Task<Page?> PopModalAsync() => PopModalAsync(true);
        public Task<Page?> PopModalAsync(bool animated) => Win?.PopModal() ?? Task.FromResult<Page?>(null);
        public Task PopToRootAsync() => PopToRootAsync(true);
        public Task PopToRootAsync(bool animated) => Host switch { NavigationPage n => n.PopToRootAsync(animated), Shell s => s.PopToRootInternal(), _ => Task.CompletedTask };
        public Task PushAsync(Page page) => PushAsync(page, true);
        public Task PushAsync(Page page, bool animated) => Host switch
        {
            NavigationPage n => n.PushAsync(page, animated),
            Shell s => s.PushInternal(page),
            _ => throw new InvalidOperationException("PushAsync is not supported globally on Windows, please use a NavigationPage."),
        };
        public Task PushModalAsync(Page page) => PushModalAsync(page, true);
        public Task PushModalAsync(Page page, bool animated) => Win?.PushModal(page) ?? throw new InvalidOperationException("No window to show the modal page in.");
        public void RemovePage(Page page) { if (Host is NavigationPage n) n.Remove(page); }
    }

    // ---- Shell: Shell > ShellItem > ShellSection > ShellContent ----
    public partial class BaseShellItem : NavigableElement
    {
        public static readonly BindableProperty RouteProperty = BindableProperty.Create(nameof(Route), typeof(string), typeof(BaseShellItem), null);
        public static readonly BindableProperty TitleProperty = BindableProperty.Create(nameof(Title), typeof(string), typeof(BaseShellItem), null);
        public string? Route { get => (string?)GetValue(RouteProperty); set => SetValue(RouteProperty, value); }
        public string? Title { get => (string?)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
        public bool IsVisible { get; set; } = true;
    }

    public partial class ShellGroupItem : BaseShellItem { }

    // A list that parents its items and accepts the shorter forms XAML writes (ShellContent directly in Shell).
    public sealed partial class ShellItemList<T> : ObservableCollection<T>, IList where T : Element
    {
        readonly Element _owner; readonly Func<object, T>? _wrap;
        internal ShellItemList(Element owner, Func<object, T>? wrap) { _owner = owner; _wrap = wrap; }
        int IList.Add(object? value) { Add(value is T t ? t : _wrap!(value!)); return Count - 1; }
        protected override void InsertItem(int index, T item) { base.InsertItem(index, item); Element.SetParent(item, _owner); }
        protected override void RemoveItem(int index) { var i = this[index]; base.RemoveItem(index); Element.ClearParent(i, _owner); }
    }

    [ContentProperty(nameof(Items))]
    public partial class ShellItem : ShellGroupItem
    {
        public ShellItem() => Items = new ShellItemList<ShellSection>(this, o => o switch { ShellContent c => (ShellSection)c, _ => throw new ArgumentException($"{o} is not a ShellSection") });
        public ShellItemList<ShellSection> Items { get; }
        public ShellSection? CurrentItem { get => _current ?? Items.FirstOrDefault(); set => _current = value; }
        ShellSection? _current;
        public override IEnumerable<Element> ChildElements() => Items;
        public static implicit operator ShellItem(ShellContent shellContent) => new ShellItem { Items = { shellContent } };
        public static implicit operator ShellItem(ShellSection shellSection) => new ShellItem { Items = { shellSection } };
        public static implicit operator ShellItem(TemplatedPage page) => (ShellContent)page;
    }

    public partial class FlyoutItem : ShellItem { }
    public partial class TabBar : ShellItem { }

    [ContentProperty(nameof(Items))]
    public partial class ShellSection : ShellGroupItem
    {
        public ShellSection() => Items = new ShellItemList<ShellContent>(this, o => o switch { TemplatedPage p => (ShellContent)p, _ => throw new ArgumentException($"{o} is not a ShellContent") });
        public ShellItemList<ShellContent> Items { get; }
        public ShellContent? CurrentItem { get => _current ?? Items.FirstOrDefault(); set => _current = value; }
        ShellContent? _current;
        public override IEnumerable<Element> ChildElements() => Items;
        public static implicit operator ShellSection(ShellContent shellContent) => new ShellSection { Items = { shellContent } };
    }

    public partial class Tab : ShellSection { }

    [ContentProperty(nameof(Content))]
    public partial class ShellContent : BaseShellItem
    {
        public static readonly BindableProperty ContentProperty = BindableProperty.Create(nameof(Content), typeof(object), typeof(ShellContent), null,
            propertyChanged: (b, o, n) => { Element.ClearParent(o as Element, (Element)b); if (n is Element e) Element.SetParent(e, (Element)b); });
        public static readonly BindableProperty ContentTemplateProperty = BindableProperty.Create(nameof(ContentTemplate), typeof(DataTemplate), typeof(ShellContent), null);
        public object? Content { get => GetValue(ContentProperty); set => SetValue(ContentProperty, value); }
        public DataTemplate? ContentTemplate { get => (DataTemplate?)GetValue(ContentTemplateProperty); set => SetValue(ContentTemplateProperty, value); }
        public override IEnumerable<Element> ChildElements() => Content is Element e ? new[] { e } : Array.Empty<Element>();
        internal Page? Page
        {
            get
            {
                // As MAUI: a template of a page type is resolved through the app's services (constructor injection).
                if (Content == null && ContentTemplate != null)
                    Content = ContentTemplate._type is { } t && IPlatformApplication.Current?.Services is { } sp
                        ? Microsoft.Extensions.DependencyInjection.ActivatorUtilities.GetServiceOrCreateInstance(sp, t)
                        : ContentTemplate.CreateContent();
                return Content as Page;
            }
        }
        public static implicit operator ShellContent(TemplatedPage page) => new ShellContent { Content = page };
    }

    [ContentProperty(nameof(Items))]
    public partial class Shell : Page
    {
        public static readonly BindableProperty NavBarIsVisibleProperty = BindableProperty.CreateAttached("NavBarIsVisible", typeof(bool), typeof(Shell), true);
        public static readonly BindableProperty TabBarIsVisibleProperty = BindableProperty.CreateAttached("TabBarIsVisible", typeof(bool), typeof(Shell), true);
        public static readonly new BindableProperty BackgroundColorProperty = BindableProperty.CreateAttached("BackgroundColor", typeof(Color), typeof(Shell), null);
        public static readonly BindableProperty FlyoutBehaviorProperty = BindableProperty.CreateAttached("FlyoutBehavior", typeof(FlyoutBehavior), typeof(Shell), FlyoutBehavior.Flyout);
        readonly List<Page> _stack = new();

        public Shell() => Items = new ShellItemList<ShellItem>(this, o => o switch { ShellContent c => (ShellItem)c, ShellSection s => (ShellItem)s, TemplatedPage p => (ShellItem)p, _ => throw new ArgumentException($"{o} is not a ShellItem") });

        public static Shell? Current => Application.Current?.Windows.FirstOrDefault()?.Page as Shell;
        public ShellItemList<ShellItem> Items { get; }
        public ShellItem? CurrentItem { get => _current ?? Items.FirstOrDefault(); set { _current = value; Window?.UpdateAppearance(); } }
        ShellItem? _current;
        public FlyoutBehavior FlyoutBehavior { get => (FlyoutBehavior)GetValue(FlyoutBehaviorProperty); set => SetValue(FlyoutBehaviorProperty, value); }
        public Page? CurrentPage => _stack.Count > 0 ? _stack[^1] : CurrentItem?.CurrentItem?.CurrentItem?.Page;
        internal override Page? VisibleChild => CurrentPage;

        public static bool GetNavBarIsVisible(BindableObject obj) => (bool)obj.GetValue(NavBarIsVisibleProperty);
        public static void SetNavBarIsVisible(BindableObject obj, bool value) => obj.SetValue(NavBarIsVisibleProperty, value);
        public static bool GetTabBarIsVisible(BindableObject obj) => (bool)obj.GetValue(TabBarIsVisibleProperty);
        public static void SetTabBarIsVisible(BindableObject obj, bool value) => obj.SetValue(TabBarIsVisibleProperty, value);
        public static Color GetBackgroundColor(BindableObject obj) => (Color)obj.GetValue(BackgroundColorProperty);
        public static void SetBackgroundColor(BindableObject obj, Color value) => obj.SetValue(BackgroundColorProperty, value);
        public static FlyoutBehavior GetFlyoutBehavior(BindableObject obj) => (FlyoutBehavior)obj.GetValue(FlyoutBehaviorProperty);
        public static void SetFlyoutBehavior(BindableObject obj, FlyoutBehavior value) => obj.SetValue(FlyoutBehaviorProperty, value);

        public override IEnumerable<Element> ChildElements() => Items.Cast<Element>().Concat(_stack);
        protected internal override void ArrangeChildren(Rect content) { if (CurrentPage is { } p) p.ArrangeInternal(new Rect(0, 0, Width, Height)); }

        internal IReadOnlyList<Page> NavigationStackInternal => (CurrentItem?.CurrentItem?.CurrentItem?.Page is { } root ? new[] { root } : Array.Empty<Page>()).Concat(_stack).ToList();
        internal Task PushInternal(Page page) { _stack.Add(page); SetParent(page, this); Window?.UpdateAppearance(); return Task.CompletedTask; }
        internal Task<Page?> PopInternal()
        {
            if (_stack.Count == 0) return Task.FromResult<Page?>(null);
            var p = _stack[^1]; _stack.RemoveAt(_stack.Count - 1);
            Window?.UpdateAppearance(); ClearParent(p, this);
            return Task.FromResult<Page?>(p);
        }
        internal Task PopToRootInternal() { while (_stack.Count > 0) _ = PopInternal(); return Task.CompletedTask; }

        public Task GoToAsync(string state) => GoToAsync(state, true);
        public async Task GoToAsync(string state, bool animate)
        {
            // Only a narrow form of MAUI routing is handled here. The state is trimmed of slashes
            // and compared whole with each ShellContent route, and ".." pops a single page. A
            // route with several segments or a query string matches no content and is looked up in
            // Routing as a whole. If nothing is found the call does nothing, where MAUI throws.
            // Pages for registered routes are built by their parameterless constructor.
            var route = state.Trim('/');
            if (route == "..") { await PopInternal(); return; }
            foreach (var item in Items) foreach (var sec in item.Items) foreach (var c in sec.Items)
                if (c.Route == route) { PopToRootInternal(); item.CurrentItem = sec; sec.CurrentItem = c; CurrentItem = item; return; }
            if (Routing.Routes.TryGetValue(route, out var t)) await PushInternal((Page)Activator.CreateInstance(t)!);
        }
    }

    public enum FlyoutBehavior { Disabled, Flyout, Locked }

    public static partial class Routing
    {
        internal static readonly Dictionary<string, Type> Routes = new();
        public static void RegisterRoute(string route, Type type) => Routes[route] = type;
        public static void UnRegisterRoute(string route) => Routes.Remove(route);
    }
}
