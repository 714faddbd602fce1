/*
 * Builds the marina page's whole visual tree in code and stores each named element in a field for
 * the rest of the class. The tree has a four-tab bar, a hidden search-and-filter card, four
 * content hosts stacked in one grid cell, and a hidden wide-layout detail host. Visibility decides
 * which host shows. At start only the nearby host and its tab indicator are visible. Static
 * helpers build the repeated tabs, status labels and lists, and apply translated bindings, app
 * styles and light/dark theme values.
 */
using Seltabex.Display.Core;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Controls.Xaml.Internals;
using Microsoft.Maui.Layouts;
using Path = Microsoft.Maui.Controls.Shapes.Path;

namespace Seltabex.Display.Views;

public partial class MarinasPage : ContentView
{
    #region Navngivne elementer

    /// <summary>
    /// Each field stays null until InitializeComponent assigns it, so touching a member of one
    /// earlier throws.
    /// </summary>
    private Grid RootGrid = null!;
    private Grid TabBar = null!;
    private Path FavoritesTabIcon = null!;
    private Label FavoritesTabLabel = null!;
    private BoxView FavoritesTabIndicator = null!;
    private Path NearbyTabIcon = null!;
    private Label NearbyTabLabel = null!;
    private BoxView NearbyTabIndicator = null!;
    private Path AllTabIcon = null!;
    private Label AllTabLabel = null!;
    private BoxView AllTabIndicator = null!;
    private VerticalStackLayout MapTab = null!;
    private Path MapTabIcon = null!;
    private Label MapTabLabel = null!;
    private BoxView MapTabIndicator = null!;
    private Border SearchArea = null!;
    private Grid SearchRow = null!;
    private Entry SearchEntry = null!;
    private Border FilterToggleButton = null!;
    private Label FilterToggleLabel = null!;
    private Border FilterPanel = null!;
    private Label ClearFiltersLink = null!;
    private FlexLayout CountryFilterFlex = null!;
    private FlexLayout ServiceFilterFlex = null!;
    private Grid FavoritesHost = null!;
    private Label FavoritesStatusLabel = null!;
    private CollectionView FavoritesList = null!;
    private Grid NearbyHost = null!;
    private Label NearbyStatusLabel = null!;
    private CollectionView NearbyList = null!;
    private Grid AllHost = null!;
    private Label ResultCountLabel = null!;
    private Label AllStatusLabel = null!;
    private CollectionView AllMarinasList = null!;
    private Grid MapHost = null!;
    private WebView MapBrowser = null!;
    private Label MapStatusLabel = null!;
    private Grid WideDetailHost = null!;
    private Label WidePickLabel = null!;
    private ContentView MarinaWideHost = null!;

    #endregion

    #region Layout

    /// <summary>
    /// The row template goes into Resources and is shared by all three marina lists. Each tab's
    /// icon, label and indicator are created before CreateTab, which only configures the objects it
    /// is handed.
    /// </summary>
    private void InitializeComponent()
    {
        var marinaRowTemplate = new DataTemplate(LoadMarinaRowTemplate);
        Resources.Add("MarinaRowTemplate", marinaRowTemplate);

        // Fanelinje
        FavoritesTabIcon = new Path();
        FavoritesTabLabel = new Label();
        FavoritesTabIndicator = new BoxView();
        var favoritesTab = CreateTab(0, OnFavoritesTabTapped,
            FavoritesTabIcon,
            "F1 M12 2 L14.9 8.6 L22 9.3 L16.6 14 L18.2 21 L12 17.3 L5.8 21 L7.4 14 L2 9.3 L9.1 8.6 Z",
            FavoritesTabLabel, "MarinasPage_FAVORITTER",
            FavoritesTabIndicator, false);

        NearbyTabIcon = new Path();
        NearbyTabLabel = new Label();
        NearbyTabIndicator = new BoxView();
        var nearbyTab = CreateTab(1, OnNearbyTabTapped,
            NearbyTabIcon,
            "F0 M11.1 2.2 H12.9 V5.2 H11.1 Z M11.1 18.8 H12.9 V21.8 H11.1 Z M2.2 11.1 H5.2 V12.9 H2.2 Z M18.8 11.1 H21.8 V12.9 H18.8 Z M12 5.9 A6.1 6.1 0 1 1 11.99 5.9 Z M12 7.7 A4.3 4.3 0 1 0 12.01 7.7 Z M12 9.6 A2.4 2.4 0 1 1 11.99 9.6 Z",
            NearbyTabLabel, "MarinasPage_INAeRHEDEN",
            NearbyTabIndicator, true);

        AllTabIcon = new Path();
        AllTabLabel = new Label();
        AllTabIndicator = new BoxView();
        var allTab = CreateTab(2, OnAllTabTapped,
            AllTabIcon,
            "F1 M3 5 H5.6 V7.6 H3 Z M7.8 5.3 H21 V7.3 H7.8 Z M3 10.7 H5.6 V13.3 H3 Z M7.8 11 H21 V13 H7.8 Z M3 16.4 H5.6 V19 H3 Z M7.8 16.7 H21 V18.7 H7.8 Z",
            AllTabLabel, "MarinasPage_ALLE",
            AllTabIndicator, false);

        MapTabIcon = new Path();
        MapTabLabel = new Label();
        MapTabIndicator = new BoxView();
        MapTab = CreateTab(3, OnMapTabTapped,
            MapTabIcon,
            "F1 M2.4 5.2 L8 3 V18.8 L2.4 21 Z M9.4 3 L14.6 5 V21 L9.4 19 Z M16 5 L21.6 2.8 V18.8 L16 21 Z",
            MapTabLabel, "MarinasPage_KORT",
            MapTabIndicator, false);

        TabBar = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)
            },
            Margin = new Thickness(0, 0, 0, 12),
            Children = { favoritesTab, nearbyTab, allTab, MapTab }
        };
        Grid.SetRow(TabBar, 0);

        // Søgefelt og filterknap
        SearchEntry = new Entry();
        Grid.SetColumn(SearchEntry, 0);
        SearchEntry.SetBinding(Entry.PlaceholderProperty, Translate("MarinasPage_SoegEfterNavnEllerBy"));
        SearchEntry.TextChanged += OnSearchTextChanged;
        SearchEntry.Focused += OnSearchEntryFocused;

        FilterToggleLabel = new Label
        {
            FontSize = 13,
            FontAttributes = FontAttributes.Bold,
            VerticalOptions = LayoutOptions.Center
        };
        FilterToggleLabel.SetBinding(Label.TextProperty, Translate("MarinasPage_FILTRE"));
        SetThemeColor(FilterToggleLabel, Label.TextColorProperty, "#D97706", "#C8A96E");

        FilterToggleButton = new Border
        {
            Padding = new Thickness(14, 0),
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(8) },
            StrokeThickness = 1,
            Content = FilterToggleLabel
        };
        Grid.SetColumn(FilterToggleButton, 1);
        SetThemeColor(FilterToggleButton, VisualElement.BackgroundColorProperty, "#F5EDD8", "#1F1810");
        SetThemeBrush(FilterToggleButton, Border.StrokeProperty, "#D97706", "#C8A96E");
        AddTap(FilterToggleButton, OnFilterToggleTapped);

        SearchRow = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 10,
            Children = { SearchEntry, FilterToggleButton }
        };

        // Filterpanel
        var countryHeader = new Label
        {
            Style = FindStyle("SectionLabel"),
            FontSize = 12
        };
        countryHeader.SetBinding(Label.TextProperty, Translate("MarinasPage_FILTREREFTERLAND"));
        Grid.SetColumn(countryHeader, 0);

        ClearFiltersLink = new Label
        {
            FontSize = 12,
            FontAttributes = FontAttributes.Bold,
            IsVisible = false
        };
        Grid.SetColumn(ClearFiltersLink, 1);
        ClearFiltersLink.SetBinding(Label.TextProperty, Translate("MarinasPage_RYDFILTRE"));
        SetThemeColor(ClearFiltersLink, Label.TextColorProperty, "#D97706", "#C8A96E");
        AddTap(ClearFiltersLink, OnClearFiltersTapped);

        var countryHeaderRow = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            },
            Children = { countryHeader, ClearFiltersLink }
        };

        CountryFilterFlex = new FlexLayout
        {
            Wrap = FlexWrap.Wrap,
            JustifyContent = FlexJustify.Start
        };

        var serviceHeader = new Label
        {
            Style = FindStyle("SectionLabel"),
            FontSize = 12
        };
        serviceHeader.SetBinding(Label.TextProperty, Translate("MarinasPage_FILTREREFTERFACILITETER"));

        ServiceFilterFlex = new FlexLayout
        {
            Wrap = FlexWrap.Wrap,
            JustifyContent = FlexJustify.Start
        };

        var filterScroll = new ScrollView
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Never,
            VerticalScrollBarVisibility = ScrollBarVisibility.Never,
            HeightRequest = 230,
            Content = new VerticalStackLayout
            {
                Spacing = 10,
                Children = { countryHeaderRow, CountryFilterFlex, serviceHeader, ServiceFilterFlex }
            }
        };

        var fadeStart = new GradientStop { Offset = 0 };
        SetThemeColor(fadeStart, GradientStop.ColorProperty, "#00E2E7F0", "#000D1328");
        var fadeEnd = new GradientStop { Offset = 1 };
        SetThemeColor(fadeEnd, GradientStop.ColorProperty, "#E2E7F0", "#0D1328");

        var filterFade = new BoxView
        {
            HeightRequest = 28,
            VerticalOptions = LayoutOptions.End,
            InputTransparent = true,
            Background = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(0, 1),
                GradientStops = { fadeStart, fadeEnd }
            }
        };

        FilterPanel = new Border
        {
            Style = FindStyle("CardBorder"),
            Padding = new Thickness(8, 4, 8, 0),
            Stroke = Brush.Transparent,
            IsVisible = false,
            Content = new Grid { Children = { filterScroll, filterFade } }
        };
        SetThemeColor(FilterPanel, VisualElement.BackgroundColorProperty, "#E2E7F0", "#0D1328");

        SearchArea = new Border
        {
            Padding = new Thickness(12, 10),
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(10) },
            IsVisible = false,
            Margin = new Thickness(0, 0, 0, 12),
            Content = new VerticalStackLayout
            {
                Spacing = 10,
                Children = { SearchRow, FilterPanel }
            }
        };
        Grid.SetRow(SearchArea, 1);
        SetThemeColor(SearchArea, VisualElement.BackgroundColorProperty, "#E2E7F0", "#0D1328");
        SetThemeBrush(SearchArea, Border.StrokeProperty, "#D3DAE6", "#1A2240");

        // Indholdsområder
        FavoritesStatusLabel = CreateStatusLabel();
        FavoritesList = CreateMarinaList(marinaRowTemplate);
        FavoritesHost = new Grid
        {
            IsVisible = false,
            Children = { FavoritesStatusLabel, FavoritesList }
        };

        NearbyStatusLabel = CreateStatusLabel();
        NearbyList = CreateMarinaList(marinaRowTemplate);
        NearbyHost = new Grid
        {
            IsVisible = true,
            Children = { NearbyStatusLabel, NearbyList }
        };

        ResultCountLabel = new Label
        {
            Style = FindStyle("CaptionLabel"),
            FontSize = 12,
            Margin = new Thickness(4, 0, 0, 8),
            IsVisible = false
        };
        Grid.SetRow(ResultCountLabel, 0);

        AllStatusLabel = new Label
        {
            Style = FindStyle("CaptionLabel"),
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            IsVisible = false
        };
        AllMarinasList = CreateMarinaList(marinaRowTemplate);

        var allListArea = new Grid { Children = { AllStatusLabel, AllMarinasList } };
        Grid.SetRow(allListArea, 1);

        AllHost = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star)
            },
            IsVisible = false,
            Children = { ResultCountLabel, allListArea }
        };

        MapBrowser = new WebView { IsVisible = false };
        MapStatusLabel = CreateStatusLabel();
        MapHost = new Grid
        {
            IsVisible = false,
            Children = { MapBrowser, MapStatusLabel }
        };

        var contentArea = new Grid
        {
            Children = { FavoritesHost, NearbyHost, AllHost, MapHost }
        };
        Grid.SetRow(contentArea, 2);

        // Detaljepanel i bredt layout
        WidePickLabel = new Label
        {
            Style = FindStyle("CaptionLabel"),
            FontSize = 15,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        };
        WidePickLabel.SetBinding(Label.TextProperty, Translate("MarinasPage_PickMarina"));

        MarinaWideHost = new ContentView();

        WideDetailHost = new Grid
        {
            IsVisible = false,
            Margin = new Thickness(28, 0, 0, 0),
            Children = { WidePickLabel, MarinaWideHost }
        };
        Grid.SetColumn(WideDetailHost, 1);
        Grid.SetRowSpan(WideDetailHost, 3);

        RootGrid = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star)
            },
            Padding = new Thickness(28, 16, 28, 0),
            Children = { TabBar, SearchArea, contentArea, WideDetailHost }
        };

        Content = RootGrid;
    }

    /// <summary>
    /// Configures the given icon, label and indicator in place. It stacks them vertically in the
    /// given tab-bar column and makes the whole stack tappable.
    /// </summary>
    private static VerticalStackLayout CreateTab(
        int column,
        EventHandler<TappedEventArgs> tapped,
        Path icon,
        string iconData,
        Label label,
        string textKey,
        BoxView indicator,
        bool indicatorVisible)
    {
        // Icons start hidden, so a tab shows only its label until other code reveals the icon.
        icon.IsVisible = false;
        icon.Aspect = Stretch.Uniform;
        icon.WidthRequest = 22;
        icon.HeightRequest = 22;
        icon.HorizontalOptions = LayoutOptions.Center;
        // Parses the SVG-style path string with the invariant culture. The null-forgiving operator
        // assumes the string is a valid geometry.
        icon.Data = (Geometry)new PathGeometryConverter().ConvertFromInvariantString(iconData)!;

        label.SetBinding(Label.TextProperty, Translate(textKey));
        label.Style = FindStyle("SectionLabel");
        label.HorizontalOptions = LayoutOptions.Center;

        indicator.HeightRequest = 2;
        indicator.CornerRadius = new CornerRadius(1);
        SetThemeColor(indicator, VisualElement.BackgroundColorProperty, "#D97706", "#C8A96E");
        // Only the nearby tab passes true, which matches NearbyHost being the one host visible at
        // start.
        indicator.IsVisible = indicatorVisible;

        var tab = new VerticalStackLayout
        {
            Spacing = 6,
            Children = { icon, label, indicator }
        };
        Grid.SetColumn(tab, column);
        AddTap(tab, tapped);
        return tab;
    }

    private static Label CreateStatusLabel() => new()
    {
        Style = FindStyle("CaptionLabel"),
        HorizontalOptions = LayoutOptions.Center,
        VerticalOptions = LayoutOptions.Center,
        HorizontalTextAlignment = TextAlignment.Center,
        Margin = new Thickness(24, 0),
        IsVisible = false
    };

    /// <summary>
    /// MeasureFirstItem sizes every row from the first item, so rows from the shared template
    /// should share one height.
    /// </summary>
    private static CollectionView CreateMarinaList(DataTemplate template) => new()
    {
        ItemTemplate = template,
        ItemSizingStrategy = ItemSizingStrategy.MeasureFirstItem,
        IsVisible = false
    };

    private static void AddTap(View view, EventHandler<TappedEventArgs> tapped)
    {
        var tap = new TapGestureRecognizer();
        tap.Tapped += tapped;
        view.GestureRecognizers.Add(tap);
    }

    /// <summary>
    /// Runs the markup extension from code with a fresh service provider and returns the binding it
    /// produces, for use with SetBinding.
    /// </summary>
    private static BindingBase Translate(string key) =>
        ((IMarkupExtension<BindingBase>)new TranslateExtension { Key = key })
            .ProvideValue(new XamlServiceProvider());

    /// <summary>
    /// Needs Application.Current with the key already in its resources, and the entry must be a
    /// Style for the cast to succeed.
    /// </summary>
    private static Style FindStyle(string key) =>
        (Style)Application.Current!.Resources[key];

    /// <summary>
    /// Color.FromArgb reads eight-digit hex with alpha first. The fade's start stop is therefore
    /// fully transparent while its end is the opaque panel colour.
    /// </summary>
    private static void SetThemeColor(BindableObject target, BindableProperty property, string light, string dark) =>
        target.SetAppThemeColor(property, Color.FromArgb(light), Color.FromArgb(dark));

    /// <summary>
    /// Border.Stroke takes a Brush, so each hex colour is wrapped in a SolidColorBrush per theme.
    /// </summary>
    private static void SetThemeBrush(BindableObject target, BindableProperty property, string light, string dark) =>
        target.SetAppTheme<Brush>(
            property,
            new SolidColorBrush(Color.FromArgb(light)),
            new SolidColorBrush(Color.FromArgb(dark)));

    #endregion
}
